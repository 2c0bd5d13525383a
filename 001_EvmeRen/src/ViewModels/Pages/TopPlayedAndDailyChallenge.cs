using System.Windows;
using EvmeRen.Helpers;

namespace EvmeRen.ViewModels.Pages
{
    // -- TopPlayedSummary -------------------------------
    public sealed record TopPlayedSummary(
        string Name,
        string CoverPath,
        double HoursPlayed,
        int CompletionPercent,
        string LastPlayedRelative);

    /// <summary>
    /// One row in the "on-deck daily challenges" panel.
    /// </summary>
    public sealed record DailyChallenge(
        string Key,
        string Title,
        string Description,
        int Progress,
        int Target,
        long RewardXp,
        long RewardGs,
        bool IsCompleted,
        bool CanClaim,
        string ProgressLabel = "",  // optional override for the "{Progress} / {Target}" label
                                     // (e.g. "additional X / target Y" when the base library is already at target)
        bool IsWeekly = false,
        string Tier = "normal",      // normal | challenging | hard | extreme | master
        string ThemeKey = "play",    // play | explore | grind | systems (drives card accent)
        string IconKey = "shield",   // geometric glyph key for the card
        bool IsMinutesUnit = false,  // true -> "{Progress} of {Target} minutes" phrasing
        string? DestinationPage = null,  // optional "Open" link target: "Achievements" | "Playtime" | "Library"
        string? DestinationLocKey = null)
    {
        /// <summary>
        /// Only DestinationPage decides whether the "Open" link shows; a null or empty string hides
        /// it, and DestinationLocKey is not consulted. Setting a key without a page still leaves
        /// the card with no destination, so both must be populated together for a working link.
        /// </summary>
        public bool HasDestination => !string.IsNullOrEmpty(DestinationPage);
    }
}
