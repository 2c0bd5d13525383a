/*
 * Six trophy room ids, numbered in order from Armory 0 to Arcade 5.
 */
using EvmeRen.Services.Core;

namespace EvmeRen.Models.Career
{
    public enum TrophyRoomId
    {
        Armory,
        VeteransHall,
        Blacksite,
        Keep,
        Observatory,
        Arcade,
    }
}
