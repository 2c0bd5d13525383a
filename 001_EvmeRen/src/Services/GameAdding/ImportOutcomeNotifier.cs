using System.Collections.Generic;
using System.Linq;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Shows a toast for the outcome of a platform import whenever an import
    /// completes without actually adding any games, so the user is never left
    /// staring at a silent scan.
    /// </summary>
    internal static class ImportOutcomeNotifier
    {
        /// <summary>
        /// Nothing new to add - the user already owns all of these games.
        /// </summary>
        public static void NotifyAlreadyOwned(MainWindow mainWindow, IReadOnlyList<string> platformNames)
        {
            // Any exception from toast creation is swallowed, so a notification problem can never
            // abort or surface from the import that called it.
            try
            {
                // With no window there is no grid to host the toast, so nothing is shown.
                if (mainWindow == null) return;
                var platforms = FormatPlatformList(platformNames);
                // An empty or all-blank platform list falls back to the generic wording rather
                // than leaving "{0}" filled with nothing.
                var message = string.IsNullOrEmpty(platforms)
                    ? LocalizationManager.Tr("Your library is already up to date — there was nothing new to add.")
                    : string.Format(
                        LocalizationManager.Tr("Your {0} games are already in your EvmeRen library — there was nothing new to add."),
                        platforms);
                // Slide and visible durations of 0 are passed through unchanged; what zero means
                // is decided by the toast control.
                AchievementToast.ShowAchievementToast(
                    mainWindow.MainContentGrid,
                    iconPath: "",
                    title: LocalizationManager.Tr("ALREADY IN YOUR LIBRARY"),
                    description: message,
                    titleColorHex: "#00C853",   // green
                    slideDuration: 0,
                    visibleDuration: 0,
                    badgeLabel: LocalizationManager.Tr("LIBRARY UP TO DATE"));
            }
            catch { }
        }

        /// <summary>
        /// Games were found but could not be added (e.g. a transient metadata /
        /// image-fetch failure). Distinct from "already owned" so the user knows
        /// the problem is on our side, not theirs.
        /// </summary>
        public static void NotifyImportFailed(MainWindow mainWindow, IReadOnlyList<string> platformNames)
        {
            try
            {
                if (mainWindow == null) return;
                var platforms = FormatPlatformList(platformNames);
                var message = string.IsNullOrEmpty(platforms)
                    ? LocalizationManager.Tr("EvmeRen found games to add but could not add them. Please try again.")
                    : string.Format(
                        LocalizationManager.Tr("EvmeRen found your {0} games but could not add them. Please try again."),
                        platforms);
                AchievementToast.ShowAchievementToast(
                    mainWindow.MainContentGrid,
                    iconPath: "",
                    title: LocalizationManager.Tr("GAMES NOT ADDED"),
                    description: message,
                    titleColorHex: "#C9A84C",   // amber
                    slideDuration: 0,
                    visibleDuration: 0,
                    badgeLabel: LocalizationManager.Tr("IMPORT INCOMPLETE"));
            }
            catch { }
        }

        /// <summary>
        /// Renders ["Epic Games Store"] -> "Epic Games Store",
        /// e.g. ["Epic Games Store", "itch.io"] -> "Epic Games Store and itch.io".
        /// </summary>
        private static string FormatPlatformList(IReadOnlyList<string> platformNames)
        {
            // Null and empty lists both yield "", which the callers read as "use the
            // platform-neutral message".
            if (platformNames == null || platformNames.Count == 0) return "";
            // Normalize each platform name to its full display name, so the
            // toast says "Epic Games Store" instead of the bare "Epic".
            var names = platformNames
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(PlatformDisplayNameConverter.ToDisplayName)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .ToList();
            // Every name was blank or mapped to an empty display name, so there is nothing to
            // render.
            if (names.Count == 0) return "";
            if (names.Count == 1) return names[0];
            if (names.Count == 2) return names[0] + " and " + names[1];
            // Three or more names use a serial comma, e.g. ["Epic", "Steam", "itch.io"] becomes
            // "Epic Games Store, Steam, and itch.io" once mapped to display names.
            return string.Join(", ", names.Take(names.Count - 1)) + ", and " + names[names.Count - 1];
        }
    }
}
