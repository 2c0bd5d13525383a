/*
 * Renames library rows on two listed platforms back to the name of their existing install folder
 * when the recorded title doesn't plausibly match that folder, and wipes the metadata and art that
 * came with the wrong title. Run does its work at most once per process, through an interlocked
 * flag, and at most once per installation, through a saved config flag that is set after the first
 * pass whether or not anything changed. The scan and renames run synchronously on the given
 * dispatcher across the main and historical collections. ShouldHeal picks the rows and
 * ClearWrongGameMetadata resets them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// One-time rename of Battle.net and Valdemex rows whose title does not match their existing
    /// install folder.
    /// </summary>
    public static class MisnamedInstalledGameHeal
    {
        /// <summary>
        /// Swapped to 1 by the first Run call that has a collection and a dispatcher; later calls
        /// in the same process return at once, even when that first call stopped at the saved flag.
        /// </summary>
        private static int _started;

        private const string HealedFlagKey = "MisnamedInstalledGameHealDone_v1";

        /// <summary>
        /// Compared ignoring case against the row's Platform; rows on any other platform are never
        /// touched.
        /// </summary>
        private static readonly string[] AffectedPlatforms =
        {
            "Battlenet",
            "Valdemex",
        };

        public static void Run(
            ObservableCollection<GameData> games,
            ObservableCollection<GameData> historicalGames,
            Dispatcher dispatcher,
            Func<Task> saveGames,
            Func<Task> saveHistorical)
        {
            if (games == null || dispatcher == null) return;

            if (Interlocked.Exchange(ref _started, 1) == 1) return;

            try
            {
                // An unreadable config counts as not yet healed, so the pass still runs.
                if (ThemeSettings.GetBacklogConfigBool(HealedFlagKey, false)) return;
            }
            catch
            {
            }

            // Invoke blocks until the pass finishes on the dispatcher's thread; the loops walk
            // ToList copies of the collections.
            dispatcher.Invoke(() =>
            {
                try
                {
                    List<string> changed = new List<string>();

                    foreach (GameData game in games.ToList())
                    {
                        try
                        {
                            string folderName;
                            if (!ShouldHeal(game, out folderName)) continue;

                            string oldName = game.Name ?? string.Empty;
                            game.Name = folderName;
                            ClearWrongGameMetadata(game);

                            // Only renames in the main collection are recorded; renames in the
                            // historical collection below are not counted.
                            changed.Add($"'{oldName}' -> '{folderName}'");
                        }
                        catch
                        {
                        }
                    }

                    if (historicalGames != null)
                    {
                        foreach (GameData game in historicalGames.ToList())
                        {
                            try
                            {
                                string folderName;
                                if (!ShouldHeal(game, out folderName)) continue;

                                game.Name = folderName;
                                ClearWrongGameMetadata(game);
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Persist the one-time flag even on a launch that found
                    // nothing to heal, so the heal never reruns.
                    try
                    {
                        ThemeSettings.SetBacklogConfigValue(HealedFlagKey, true);
                    }
                    catch
                    {
                    }

                    // Saving and logging happen only when a row in the main collection was
                    // renamed.
                    if (changed.Count == 0) return;

                    if (saveGames != null)
                    {
                        // Each save delegate runs only if it was supplied.
                        saveGames();
                    }

                    if (saveHistorical != null)
                    {
                        saveHistorical();
                    }

                    try
                    {
                        DebugLog.WriteToDebugFiles("non-game-cleanup.txt",
                            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  Renamed {changed.Count} misnamed installed game(s) back to their install folder: " +
                            string.Join(", ", changed) + Environment.NewLine);
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Example: Name "Alpha" with Path pointing at an existing folder named "Beta Quest" gives
        /// true and folderName "Beta Quest", unless the two titles are judged a plausible match. A
        /// row with no name, no path, a missing folder or a folder that can't be read gives false.
        /// </summary>
        private static bool ShouldHeal(GameData game, out string folderName)
        {
            folderName = string.Empty;
            if (game == null) return false;

            string platform = game.Platform ?? string.Empty;
            if (!AffectedPlatforms.Any(p => string.Equals(p, platform, StringComparison.OrdinalIgnoreCase)))
                return false;

            string recordedName = (game.Name ?? string.Empty).Trim();
            if (recordedName.Length == 0) return false;

            string installPath = (game.Path ?? string.Empty).Trim();
            if (installPath.Length == 0) return false;

            try
            {
                if (!Directory.Exists(installPath)) return false;
            }
            catch
            {
                return false;
            }

            string leaf;
            try
            {
                // DirectoryInfo.Name gives the last path segment, such as "Beta Quest" for a path
                // ending in that folder.
                leaf = new DirectoryInfo(installPath).Name?.Trim() ?? string.Empty;
            }
            catch
            {
                return false;
            }

            if (leaf.Length == 0) return false;

            // A generic container folder or drive root names no game at all.
            if (IsNotATitle(leaf)) return false;

            // The folder already plausibly matches the recorded title — nothing to heal.
            if (StoreTitleMatch.IsPlausibleSameTitle(leaf, recordedName)) return false;

            folderName = leaf;
            return true;
        }

        /// <summary>
        /// Matches are exact and ignore case, so "Games" or "BIN" is rejected but "My Games" isn't.
        /// Any name of two characters or fewer, or ending in a colon, is also rejected.
        /// </summary>
        private static bool IsNotATitle(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return true;
            if (folder.Length <= 2) return true;
            if (folder.EndsWith(":", StringComparison.Ordinal)) return true;

            string[] genericFolders =
            {
                "games", "program files", "program files (x86)", "steamapps", "common",
                "battle.net", "valdemex", "valdemex game launcher", "epic games", "gog galaxy",
                "windowsapps", "xboxgames", "data", "bin", "binaries", "install", "installed",
            };

            foreach (string generic in genericFolders)
            {
                if (string.Equals(folder, generic, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        /// <summary>
        /// Text fields become empty, the cover and header go back to the bundled placeholder
        /// images, and the row thumbnail is cleared; a setter that throws stops the remaining
        /// resets, and the exception is swallowed.
        /// </summary>
        private static void ClearWrongGameMetadata(GameData game)
        {
            try
            {
                game.Description = string.Empty;
                game.LongDescription = string.Empty;
                game.Developer = string.Empty;
                game.Publisher = string.Empty;
                game.Genre = string.Empty;
                game.MetacriticScore = string.Empty;
                game.GamePrice = string.Empty;
                game.GameWebsite = string.Empty;
                game.ReleaseDate = string.Empty;
                game.ReleaseYear = string.Empty;
                game.NewsHeadline = string.Empty;
                game.NewsLink = string.Empty;
                game.LatestNewsDescription = string.Empty;
                game.LatestArticleHeadline = string.Empty;
                game.LatestArticleLink = string.Empty;
                game.LatestArticleDescription = string.Empty;
                game.CoverImagePath = "pack://application:,,,/img/placeholder_portrait.png";
                game.HeaderImagePath = "pack://application:,,,/img/placeholder_wide.png";
                game.BackgroundImagePath = string.Empty;
                game.CustomBackgroundImagePath = string.Empty;
                game.LogoImagePath = string.Empty;
                game.RowThumbnailPath = null;
                game.RowThumbnail = null;
            }
            catch
            {
            }
        }
    }
}
