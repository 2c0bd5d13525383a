using EvmeRen.Services.Core;

namespace EvmeRen.Models.Career
{
    /// <summary>
    /// What each profile-showcase slot can hold.
    /// </summary>
    public enum ShowcaseSlotKind
    {
        /// <summary>
        /// Kinds of item a showcase slot can hold.
        /// </summary>
        Achievement,
        Challenge,
        LeaderboardRank,
    }
}
