/*
 * Fills empty fields of completed-game rows once, using Library and History game data.
 * RunOnceDeferredAsync waits 90 seconds and checks the persisted flag. It then indexes the
 * snapshot GameData by ID and AppId. For each completion that has a SourceGameId and lacks a
 * rating, playtime, tags or a cover, it copies values only into fields that are empty or unset.
 * Each changed row is saved through CompletedGameService.UpdateAsync. The flag is set only after
 * the whole pass finishes; an exception is written to a debug log file and leaves the flag unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Completion
{
    /// <summary>
    /// One-time, low-priority refresh of completed-game metadata from Library and History game data.
    /// Runs ~90s after start, matches by SourceGameId only, fill-only, stamps
    /// ThemeSettings.CompletedHistoryBackfilled so it never reruns.
    /// </summary>
    public class CompletedHistoryBackfillService
    {
        private readonly CompletedGameService _completedService;
        /// <summary>
        /// Set before the delay, so a second call in the same session returns at once, even if the
        /// first run failed.
        /// </summary>
        private bool _started;

        private const string LogFileName = "Completed-History-Backfill.txt";

        public CompletedHistoryBackfillService(CompletedGameService completedService)
        {
            _completedService = completedService ?? throw new ArgumentNullException(nameof(completedService));
        }

        /// <summary>
        /// Delayed one-shot refresh of completed game rows from current Library/History GameData.
        /// </summary>
        public async Task RunOnceDeferredAsync(
            Func<List<GameData>> librarySnapshot,
            Func<List<GameData>> historySnapshot)
        {
            if (_started) return;
            _started = true;

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(90));

                if (ThemeSettings.GetCompletedHistoryBackfilled())
                    return;

                var library = SafeSnapshot(librarySnapshot);
                var history = SafeSnapshot(historySnapshot);

                // Library entries come before history and the first entry for a key is kept, so
                // library data wins when both share an ID or AppId. Both ID and AppId go into this
                // one dictionary, so a SourceGameId equal to either finds the game.
                var byKey = new Dictionary<string, GameData>(StringComparer.OrdinalIgnoreCase);
                foreach (var gd in library.Concat(history))
                {
                    if (!string.IsNullOrWhiteSpace(gd.ID) && !byKey.ContainsKey(gd.ID))
                        byKey[gd.ID] = gd;
                    if (!string.IsNullOrWhiteSpace(gd.AppId) && !byKey.ContainsKey(gd.AppId))
                        byKey[gd.AppId] = gd;
                }

                var completions = await _completedService.GetAllAsync();
                foreach (var c in completions)
                {
                    if (string.IsNullOrWhiteSpace(c.SourceGameId)) continue;

                    // A row is examined only if at least one of these four is missing. A row with
                    // all four set is skipped, even when its review, Hall of Fame flag or journal
                    // count are empty.
                    var looksMissing = !c.Rating.HasValue ||
                                       c.PlaytimeMinutes == 0 ||
                                       string.IsNullOrWhiteSpace(c.Tags) ||
                                       string.IsNullOrWhiteSpace(c.CoverImagePath);
                    if (!looksMissing) continue;

                    if (!byKey.TryGetValue(c.SourceGameId, out var gd)) continue;

                    var changed = false;

                    if (!c.Rating.HasValue)
                    {
                        var r = EvmeRen.Helpers.LibraryGameToCompletedMapper.ParseRating(gd.PersonalRating);
                        if (r.HasValue) { c.Rating = r; changed = true; }
                    }
                    if (string.IsNullOrWhiteSpace(c.PersonalReview) && !string.IsNullOrWhiteSpace(gd.PersonalReview))
                    { c.PersonalReview = gd.PersonalReview; changed = true; }
                    if (string.IsNullOrWhiteSpace(c.Tags) && !string.IsNullOrWhiteSpace(gd.CustomTags))
                    { c.Tags = gd.CustomTags; changed = true; }
                    if (!c.IsHallOfFame && gd.IsHallOfFame)
                    { c.IsHallOfFame = true; changed = true; }
                    if (c.JournalEntryCount == 0)
                    {
                        var jc = EvmeRen.Helpers.LibraryGameToCompletedMapper.CountJournalEntries(gd.JournalEntriesJson);
                        if (jc > 0) { c.JournalEntryCount = jc; changed = true; }
                    }
                    // Playtime is rounded to whole minutes, so 42.6 becomes 43.
                    if (c.PlaytimeMinutes == 0 && gd.PlaytimeMinutes > 0)
                    { c.PlaytimeMinutes = (int)Math.Round(gd.PlaytimeMinutes); changed = true; }
                    if (string.IsNullOrWhiteSpace(c.CoverImagePath))
                    {
                        // Candidates are tried in this order: cover, custom cover, row thumbnail,
                        // hero image. If none is set, the result is an empty string and the cover
                        // stays unchanged.
                        var cover = FirstNonEmpty(gd.CoverImagePath, gd.CustomCoverImagePath, gd.RowThumbnailPath, gd.HeroImagePath);
                        if (!string.IsNullOrWhiteSpace(cover)) { c.CoverImagePath = cover; changed = true; }
                    }

                    if (changed)
                    {
                        await _completedService.UpdateAsync(c);
                    }
                }

                // Reached only when every row has been processed without an exception, so a failed
                // pass runs again in a later session.
                ThemeSettings.SetCompletedHistoryBackfilled(true);
            }
            catch (Exception ex)
            {
                Append($"{DateTime.Now:u}  ERROR {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static string FirstNonEmpty(params string?[] paths)
        {
            foreach (var p in paths)
                if (!string.IsNullOrWhiteSpace(p)) return p!;
            return string.Empty;
        }

        private static List<GameData> SafeSnapshot(Func<List<GameData>>? snap)
        {
            // A null delegate, or one that throws, yields an empty list, so that source just
            // contributes no matches.
            try { return snap?.Invoke() ?? new List<GameData>(); }
            catch { return new List<GameData>(); }
        }

        private static void Append(string line)
        {
            // Logging errors are swallowed so the outer catch block never throws.
            try
            {
                DebugLog.WriteToDebugFiles(LogFileName, $"{line}{System.Environment.NewLine}");
            }
            catch { }
        }
    }
}
