/*
 * Four slot directions: Up 0, Down 1, Left 2 and Right 3.
 */
namespace EvmeRen.Models
{
    public enum LauncherSlotDirection
    {
        Up,
        Down,
        Left,
        Right,
    }
}
