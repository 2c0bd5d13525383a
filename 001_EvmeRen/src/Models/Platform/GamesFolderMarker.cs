/*
 * None is 0, followed by one marker each for GOG, Epic and Steam.
 */
namespace EvmeRen.Models.Platform
{
    public enum GamesFolderMarker
    {
        None,
        Gog,
        Epic,
        Steam,
    }
}
