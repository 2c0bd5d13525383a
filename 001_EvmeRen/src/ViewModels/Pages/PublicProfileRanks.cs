/*
 * Record of optional rank numbers for profile stats; every rank defaults to null, so callers set
 * only the ranks they know.
 */
namespace EvmeRen.ViewModels.Pages;

public sealed record PublicProfileRanks(
    long? GsAllTime = null,
    long? CrEarned = null,
    long? Xp = null,
    long? Completed = null,
    long? GamesTotal = null,
    long? Playtime = null,
    long? BestRig = null,
    long? FriendCount = null,
    long? RetroGames = null,
    long? AchHunter = null);
