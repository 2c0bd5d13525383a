using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Completion
{
    /// <summary>
    /// Retroactive repair of Completed-page dates. Auto-detected 100% completions get their
    /// CompletedDate set to the date of the last earned achievement, as resolved by
    /// LastAchievementDateResolver (cache first, network optionally, throttled).
    /// The pass runs once per process, deferred after startup, on each launch until every
    /// candidate resolves (the persisted run marker is then retired at 999) or until the
    /// maximum number of runs is reached.
    /// </summary>
    public sealed class CompletedDateHealService
    {
        // ---- Tunables ----
        private const int DeferSeconds = 120;          // startup defer behind first paint
        private const int MaxLiveFetchesPerRun = 40;   // cap network calls per pass
        private const int ThrottleMs = 500;            // delay between live fetches
        private const int MaxRuns = 3;                 // give up after this many unresolved launches
        private const int RetiredMarker = 999;         // sentinel: all rows confirmed, heal retired
        private const string LogFileName = "Completed-Date-Heal.txt";

        private readonly CompletedGameService _completedService;
        private bool _started; // once per process

        public CompletedDateHealService(CompletedGameService completedService)
        {
            _completedService = completedService ?? throw new ArgumentNullException(nameof(completedService));
        }

        /// <summary>Fire-and-forget entry point. Repeat calls are no-ops after the first.</summary>
        public async Task RunOnceDeferredAsync(Func<List<GameData>> librarySnapshot, Func<List<GameData>> historySnapshot)
        {
            if (_started) return;
            _started = true;
            try
            {
                int runs = ThemeSettings.GetCompletedDateHealRuns();
                if (runs >= MaxRuns) return; // retired (999) or gave up after MaxRuns

                await Task.Delay(TimeSpan.FromSeconds(DeferSeconds)).ConfigureAwait(false);
                await HealAsync(librarySnapshot, historySnapshot, runs).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Append($"{DateTime.Now:u}  ERROR {ex.GetType().Name}: {ex.Message}");
            }
        }

        private async Task HealAsync(Func<List<GameData>> librarySnapshot, Func<List<GameData>> historySnapshot, int priorRuns)
        {
            // 1) GameData lookup keyed by both ID and AppId. Snapshots may fail; never assume
            //    they succeed.
            var byKey = new Dictionary<string, GameData>(StringComparer.OrdinalIgnoreCase);
            foreach (var gd in SafeSnapshot(librarySnapshot).Concat(SafeSnapshot(historySnapshot)))
            {
                if (gd == null) continue;
                if (!string.IsNullOrWhiteSpace(gd.ID) && !byKey.ContainsKey(gd.ID)) byKey[gd.ID] = gd;
                if (!string.IsNullOrWhiteSpace(gd.AppId) && !byKey.ContainsKey(gd.AppId)) byKey[gd.AppId] = gd;
            }

            // 2) Repair candidates: auto-detected 100% completions with a SourceGameId.
            var completions = await _completedService.GetAllAsync().ConfigureAwait(false);
            if (completions == null || completions.Count == 0)
            {
                ThemeSettings.SetCompletedDateHealRuns(RetiredMarker);
                return; // nothing to repair — safe to retire
            }

            var candidates = completions
                .Where(c => c != null
                             && c.Source == CompletionSource.AutoDetected
                             && c.HundredPercent
                             && !string.IsNullOrWhiteSpace(c.SourceGameId))
                .ToList();

            if (candidates.Count == 0)
            {
                ThemeSettings.SetCompletedDateHealRuns(RetiredMarker);
                return; // no candidates — retire
            }

            // 3) Per candidate: resolve the earned time, then update the CompletedDate through the service.
            int unresolved = 0;
            int liveFetches = 0;

            foreach (var c in candidates)
            {
                try
                {
                    if (!byKey.TryGetValue(c.SourceGameId!, out var gd) || gd == null) { unresolved++; continue; }

                    bool allowNetwork = liveFetches < MaxLiveFetchesPerRun;
                    var earned = await EvmeRen.Helpers.LastAchievementDateResolver.TryResolveAsync(gd, allowNetwork).ConfigureAwait(false);
                    if (allowNetwork) { liveFetches++; await Task.Delay(ThrottleMs).ConfigureAwait(false); }

                    // No confirmed earned time — leave the date untouched. Never null-write.
                    if (!earned.HasValue)      { unresolved++; continue; }
                    if (c.CompletedDate.Date == earned.Value.Date) { continue; } // already correct — no churn

                    c.CompletedDate = earned.Value;
                    await _completedService.UpdateAsync(c).ConfigureAwait(false);
                    gd = null; // drop snapshot reference promptly
                }
                catch
                {
                    // skip this row, continue loop (never let one game break the heal)
                }
            }

            // Retire only when every candidate resolved; otherwise retry next launch up to MaxRuns.
            int next = (unresolved == 0) ? RetiredMarker : priorRuns + 1;
            ThemeSettings.SetCompletedDateHealRuns(next);
        }

        // ============================== helpers ==============================

        /// <summary>Invoke a snapshot callback (or return empty), swallowing errors.</summary>
        private static List<GameData> SafeSnapshot(Func<List<GameData>> snap)
        {
            try { return snap?.Invoke() ?? new List<GameData>(); }
            catch { return new List<GameData>(); }
        }

        private static void Append(string line)
        {
            try { DebugLog.WriteToDebugFiles(LogFileName, line + Environment.NewLine); } catch { }
        }
    }
}
