/*
 * Four furniture kinds, numbered in order from WallMount 0 to Shelf 3.
 */
using EvmeRen.Services.Core;

namespace EvmeRen.Models.Career
{
    public enum TrophyFurnitureType
    {
        WallMount,
        DisplayCase,
        Cabinet,
        Shelf,
    }
}
