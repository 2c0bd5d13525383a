/*
 * Runs one bounded background pass that refills game mode data for library rows. It copies the
 * window's game list on the UI thread, then picks up to 25 rows that still need modes, were not
 * tried this session, and carry a heal stamp different from the running assembly version. It looks
 * each row up in turn with a pause between lookups, counts rows whose mode fields actually change,
 * and saves once at the end. A static busy flag keeps passes from overlapping, and the per-session
 * attempt set is shared across passes.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform
{
    public static class GameModeHealSweep
    {
        /// <summary>
        /// Keys of rows already tried in this process, compared case-insensitively; guarded by
        /// _attemptedLock because selection reads it and the loop writes it.
        /// </summary>
        private static readonly HashSet<string> _attemptedThisSession = new(System.StringComparer.OrdinalIgnoreCase);
        private static readonly object _attemptedLock = new();

        /// <summary>
        /// With the 250 ms pause after each lookup, a full pass of 25 rows spends about 6.25
        /// seconds in delays alone.
        /// </summary>
        private const int MaxGamesPerSweep = 25;
        private const int PerLookupDelayMs = 250;

        /// <summary>
        /// 0 when idle and 1 while a pass runs; it is claimed with CompareExchange and released in
        /// the finally block, so an overlapping call returns 0 at once.
        /// </summary>
        private static int _busy;

        /// <summary>
        /// A row whose saved stamp equals this value is skipped even in a fresh session, so each
        /// row is attempted once per assembly version; a missing or unreadable version falls back
        /// to 0.0.0.0.
        /// </summary>
        private static readonly string CurrentStamp = ReadVersionStamp();

        private static string ReadVersionStamp()
        {
            try { return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0"; }
            catch { return "0.0.0.0"; }
        }

        public static async Task<int> RunAsync(MainWindow mainWindow)
        {
            if (mainWindow == null) return 0;
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return 0;
            try
            {
                List<GameData> snapshot = new();
                try
                {
                    // The collection is read on the UI dispatcher and copied, so the rest of the
                    // pass works on a snapshot that UI changes cannot alter mid-loop.
                    mainWindow.Dispatcher.Invoke(() =>
                    {
                        var all = mainWindow.ViewModel?.Games;
                        if (all != null) snapshot.AddRange(all);
                    });
                }
                catch { return 0; }
                if (snapshot.Count == 0) return 0;

                var due = new List<GameData>();
                lock (_attemptedLock)
                {
                    foreach (var game in snapshot)
                    {
                        if (game == null || string.IsNullOrWhiteSpace(game.Name)) continue;
                        if (!InstalledGamesMetadataEnricher.NeedsGameModes(game)) continue;
                        if (_attemptedThisSession.Contains(AttemptKey(game))) continue;
                        if (string.Equals(game.GameModeHealStamp, CurrentStamp, System.StringComparison.Ordinal)) continue;

                        due.Add(game);
                        if (due.Count >= MaxGamesPerSweep) break;
                    }
                }
                if (due.Count == 0) return 0;

                CrashLogger.Breadcrumb($"[GameModeHealSweep] starting: {due.Count} row(s) this pass (library {snapshot.Count})");

                int healed = 0;
                bool changed = false;
                bool stampsMoved = false;
                foreach (var game in due)
                {
                    // Marked before the lookup, so a row whose fetch throws or returns nothing is
                    // still not retried by a later pass this session.
                    lock (_attemptedLock) { _attemptedThisSession.Add(AttemptKey(game)); }

                    if (!string.Equals(game.GameModeHealStamp, CurrentStamp, System.StringComparison.Ordinal))
                    {
                        // The stamp advances whether or not the lookup succeeds, and moving it
                        // forces the final save even when no row is healed.
                        game.GameModeHealStamp = CurrentStamp;
                        stampsMoved = true;
                    }

                    SteamMetadataHelper.SteamGameDetails details = null;
                    try { details = await GameMetadataResolver.FetchAsync(game.Name).ConfigureAwait(false); }
                    catch { }

                    // Details with no usable mode data are ignored, so an empty response cannot
                    // overwrite existing fields.
                    if (details != null && HasRealModeData(details))
                    {
                        string beforeModes = game.GameModes ?? string.Empty;
                        string beforeMode = game.GameMode ?? string.Empty;
                        bool beforeTogether = game.SupportsPlayingTogether;

                        bool applied = true;
                        try { InstalledGamesMetadataEnricher.ApplySteamDetails(game, details); }
                        catch { applied = false; }

                        // A row counts as healed only when the apply did not throw and modes, mode
                        // or the together flag differs from its earlier value.
                        bool moved = applied &&
                                     (!string.Equals(beforeModes, game.GameModes ?? string.Empty, System.StringComparison.Ordinal) ||
                                      !string.Equals(beforeMode, game.GameMode ?? string.Empty, System.StringComparison.Ordinal) ||
                                      beforeTogether != game.SupportsPlayingTogether);
                        if (moved)
                        {
                            healed++;
                            changed = true;
                            CrashLogger.Breadcrumb($"[GameModeHealSweep] '{game.Name}' ({DisplayPlatform(game)}): " +
                                $"modes '{Short(beforeModes)}' -> '{Short(game.GameModes)}', " +
                                $"together {beforeTogether} -> {game.SupportsPlayingTogether}");
                        }
                    }

                    try { await Task.Delay(PerLookupDelayMs).ConfigureAwait(false); }
                    catch { break; }
                    details = null;
                }

                if (changed | stampsMoved)
                {
                    try { await mainWindow.SaveGamesAsync().ConfigureAwait(false); }
                    catch { }
                }

                CrashLogger.Breadcrumb($"[GameModeHealSweep] done: {healed} of {due.Count} row(s) healed, saved={changed | stampsMoved}");
                return healed;
            }
            catch (System.Exception ex)
            {
                try { CrashLogger.Breadcrumb("[GameModeHealSweep] error: " + ex.Message); } catch { }
                return 0;
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        /// <summary>
        /// True when either mode string holds something other than blank or N/A, or the together
        /// flag is set; modes 'N/A', mode '' and together false give false.
        /// </summary>
        private static bool HasRealModeData(SteamMetadataHelper.SteamGameDetails details)
            => !(IsEmptyOrNa(details.GameModes) && IsEmptyOrNa(details.GameMode)) || details.SupportsPlayingTogether;

        /// <summary>
        /// Trimmed platform, app id and name joined with '|'; ' pc', '42', 'Doom ' becomes
        /// 'pc|42|Doom'.
        /// </summary>
        private static string AttemptKey(GameData game)
            => (game.Platform ?? string.Empty).Trim() + "|" + (game.AppId ?? string.Empty).Trim() + "|" + (game.Name ?? string.Empty).Trim();

        private static bool IsEmptyOrNa(string value)
            => string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "N/A", System.StringComparison.OrdinalIgnoreCase);

        private static string DisplayPlatform(GameData game)
        {
            try { var d = PlatformDisplayNameConverter.ToDisplayName(game.Platform); return string.IsNullOrWhiteSpace(d) ? "unknown" : d; }
            catch { return "unknown"; }
        }

        private static string Short(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Longer values are cut to 59 characters plus an ellipsis, 60 in all.
            return value.Length <= 60 ? value : value.Substring(0, 59) + "…";
        }
    }
}
