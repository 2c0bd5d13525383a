/*
 * Holds strings for one Riot game entry: product id, patchline, name, install path and icon path,
 * each empty by default.
 */
namespace EvmeRen.Models
{
    public sealed class RiotLocalGame
    {
        public string ProductId { get; set; } = "";
        public string Patchline { get; set; } = "";
        public string Name { get; set; } = "";
        public string InstallPath { get; set; } = "";
        public string IconPath { get; set; } = "";
    }
}
