using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using EvmeRen.ViewModels;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// One-time, idempotent migration for games that were imported from a
    /// store scan while the library's sign-in state for that store was false.
    ///
    /// STATUS — DORMANT. <see cref="RunOnceIfEnabledAsync"/> always returns
    /// without doing any work.
    ///
    /// Decision rule (runs once per user data folder):
    ///   A game is a candidate when ALL of these hold:
    ///     - AddedByInstalledScanner is true
    ///     - Platform is one of the real store platforms (case-insensitive)
    ///     - that platform's library sign-in state is currently FALSE
    ///     - AppId is blank AND ID is blank
    ///     - TotalAchievements is 0
    ///   For each candidate: re-stamp it as a local game by setting
    ///   <see cref="GameData.LocalSuspectedPlatform"/> to its current
    ///   platform, forcing LocalSuspectedAppId empty,
    ///   AddedAsLocalUnsigned=true, Platform="EvmeRen". No store data,
    ///   badge, or achievement data is fetched.
    /// </summary>
    public static class LocalGameRestampMigrator
    {
        // Kill switch: the migration stays dormant.
        public const bool Enabled = false;

        private const string DoneMarkerFileName = "M4RST.sysdat";

        /// <summary>
        /// Entry point for the migration. Currently a silent no-op.
        /// </summary>
        public static Task RunOnceIfEnabledAsync(MainWindow mainWindow)
        {
            // Enabled is never read here, so RunAsync is never reached from this entry point.
            return Task.CompletedTask;
        }

        private static async Task RunAsync(MainWindow mainWindow)
        {
            try
            {
                // The marker file's existence alone decides completion; its encrypted content is
                // never read back.
                if (IsAlreadyDone()) return;

                // The snapshot is taken on the UI thread because the Games collection belongs to
                // it; filtering then runs on the copy.
                List<GameData> games = await mainWindow.Dispatcher.InvokeAsync(() =>
                    mainWindow.ViewModel.Games?.ToList() ?? new List<GameData>());

                MultiPlatformAuthViewModel auth = mainWindow.AuthViewModel;
                var toRestamp = new List<(GameData Game, string Platform)>();

                foreach (GameData g in games)
                {
                    if (g == null) continue;
                    string platform = (g.Platform ?? string.Empty).Trim();

                    if (!g.AddedByInstalledScanner) continue;
                    // Platform is trimmed before this comparison, so " steam " still matches.
                    if (!RealStorePlatforms.Any(p => string.Equals(p, platform, StringComparison.OrdinalIgnoreCase))) continue;
                    if (PlatformSignInState.IsSignedIn(auth, platform)) continue; // store connected — leave alone
                    // A game with either identifier is bound to a real store entry and is left
                    // untouched.
                    if (!string.IsNullOrWhiteSpace(g.AppId) || !string.IsNullOrWhiteSpace(g.ID)) continue; // has a real binding
                    if (g.TotalAchievements > 0) continue; // has real store data

                    toRestamp.Add((g, platform));
                }

                // The marker is still written when nothing qualifies, so the scan does not repeat
                // on later starts.
                if (toRestamp.Count == 0)
                {
                    MarkDone(0);
                    return;
                }

                // Edits to the game objects, the saves and the list refresh run on the UI thread,
                // after all candidates are chosen.
                await mainWindow.Dispatcher.InvokeAsync(() =>
                {
                    foreach (var (g, platform) in toRestamp)
                    {
                        // Re-stamp as a local, unsigned game.
                        g.LocalSuspectedPlatform = platform;
                        g.LocalSuspectedAppId = string.Empty;
                        g.AddedAsLocalUnsigned = true;
                        g.Platform = "EvmeRen";
                    }

                    // Each step is wrapped separately so a failure in one still lets the others
                    // run.
                    try { mainWindow.SaveGamesAsync(); } catch { }
                    try { mainWindow.SaveHistoricalGamesAsync(); } catch { }
                    try { mainWindow.RefreshListItems(); } catch { }
                });

                // The marker is written only after the re-stamp block finishes; an exception
                // before this point leaves no marker, so the next run scans again.
                MarkDone(toRestamp.Count);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("LocalGameRestampMigrator (suppressed): " + ex.Message);
            }
        }

        // Store platforms this migrator considers.
        private static readonly string[] RealStorePlatforms =
        {
            "Steam",
            "Epic",
            "GOG",
            "Xbox",
            "EA",
            "Valdemex",
            "Battlenet",
            "Riot",
            "itch"
        };

        private static string MarkerPath() =>
            Path.Combine(SettingsService.GetDataFolderPath(), DoneMarkerFileName);

        private static bool IsAlreadyDone()
        {
            try { return File.Exists(MarkerPath()); }
            catch { return false; }
        }

        private static void MarkDone(int restamped)
        {
            try
            {
                // Braces are doubled to emit literal JSON braces, e.g.
                // {"doneUtc":"…","restamped":3}.
                string payload = $"{{\"doneUtc\":\"{DateTime.UtcNow:o}\",\"restamped\":{restamped}}}";
                string cipher = EncryptionService.EncryptString(payload);
                SecureFileService.AtomicWriteAllText(MarkerPath(), cipher);
            }
            catch
            {
                // Best effort.
            }
        }
    }
}
