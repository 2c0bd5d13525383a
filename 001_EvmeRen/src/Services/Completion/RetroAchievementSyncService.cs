/*
 * Sweeps the ROM library in the background to refresh RetroAchievements progress and auto-complete
 * games that reach 100 percent. TriggerAsync can skip periodic calls inside the scan interval and
 * waits a deferral. GuardedSweepAsync lets one sweep run at a time and folds triggers that arrive
 * during a run into one more pass. SweepAsync loads the completion ledger and picks up to 40
 * compatible games not completed in the ledger or on the completed page, oldest check first. It
 * queries each game with a pause between them and stops after a run of failures, with library
 * saves suspended until the sweep ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.Services.Completion
{
    public sealed class RetroAchievementSyncService
    {
        private const int ThrottleMs          = 2000;
        private const int MaxPerSweep         = 40;
        private const int ScanIntervalMinutes = 29;
        /// <summary>
        /// Counts consecutive null progress results and is reset by each success.
        /// </summary>
        private const int AbortAfterFailures  = 6;

        private readonly IRomLibraryService         _libraryService;
        private readonly IRetroAchievementsService  _raService;
        /// <summary>
        /// IsCompleted is only used after SweepAsync awaits EnsureLoadedAsync.
        /// </summary>
        private readonly RetroCompletionLedger      _ledger;

        private int _running;
        private bool _pendingRerun;
        /// <summary>
        /// 0 means no sweep has started, so the first periodic trigger always proceeds.
        /// </summary>
        private long _lastSweepUtcTicks;
        private readonly object _gate = new();

        public RetroAchievementSyncService(
            IRomLibraryService        libraryService,
            IRetroAchievementsService raService,
            RetroCompletionLedger     ledger)
        {
            // All three dependencies are required; a null argument throws here rather than in a
            // later sweep.
            _libraryService = libraryService ?? throw new ArgumentNullException(nameof(libraryService));
            _raService      = raService      ?? throw new ArgumentNullException(nameof(raService));
            _ledger         = ledger         ?? throw new ArgumentNullException(nameof(ledger));
        }

        public Task TriggerAsync(int deferMs = 8000, bool periodic = false)
        {
            if (periodic)
            {
                long last = Interlocked.Read(ref _lastSweepUtcTicks);
                if (last != 0)
                {
                    var age = DateTime.UtcNow - new DateTime(last, DateTimeKind.Utc);
                    // Example: a periodic trigger 15 minutes after the last sweep start does
                    // nothing; non-periodic triggers ignore the interval.
                    if (age < TimeSpan.FromMinutes(ScanIntervalMinutes)) return Task.CompletedTask;
                }
            }
            return Task.Run(async () =>
            {
                try
                {
                    if (deferMs > 0) await Task.Delay(deferMs).ConfigureAwait(false);
                    await GuardedSweepAsync().ConfigureAwait(false);
                }
                catch { }
            });
        }

        private async Task GuardedSweepAsync()
        {
            // A concurrent caller only flags a rerun and returns at once.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                lock (_gate) { _pendingRerun = true; }
                return;
            }

            Interlocked.Exchange(ref _lastSweepUtcTicks, DateTime.UtcNow.Ticks);
            try
            {
                do
                {
                    // Clearing the flag before each pass means triggers during a pass ask for
                    // exactly one more pass.
                    lock (_gate) { _pendingRerun = false; }
                    await SweepAsync().ConfigureAwait(false);
                }
                while (ConsumePendingRerun());
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        private bool ConsumePendingRerun()
        {
            lock (_gate)
            {
                if (_pendingRerun) { _pendingRerun = false; return true; }
                return false;
            }
        }

        private async Task SweepAsync()
        {
            // The ledger loads before the sign-in check. An exception here ends the sweep and is
            // swallowed in TriggerAsync.
            await _ledger.EnsureLoadedAsync().ConfigureAwait(false);
            if (!_raService.IsSignedIn) return;

            var completedSvc = App.Services?.GetService<CompletedGameService>();

            List<RetroGame> targets;
            try
            {
                // RaCompatible must be exactly true, not null. Games never checked sort first, and
                // at most 40 are taken.
                targets = (_libraryService.Games ?? Array.Empty<RetroGame>())
                          .Where(g => g != null
                                   && g.RaCompatible == true
                                   && g.RetroAchievementsGameId.HasValue
                                   && !_ledger.IsCompleted(g.Id)
                                   && !(completedSvc?.IsAlreadyCompleted(g.Id) ?? false))
                          .OrderBy(g => g.RaProgressCheckedUtc ?? DateTime.MinValue)
                          .Take(MaxPerSweep)
                          .ToList();
            }
            catch { return; }
            if (targets.Count == 0) return;

            int consecutiveFailures = 0;

            // Saves stay suspended for the whole loop. The finally block resumes and flushes
            // however the loop ends, including by break or exception.
            _libraryService.SuspendSaves();
            try
            {
                foreach (var rom in targets)
                {
                    try
                    {
                        // Stamped before the request, so even a failed game moves behind the
                        // others next time.
                        rom.RaProgressCheckedUtc = DateTime.UtcNow;

                        var progress = await _raService.GetProgressAsync(
                            rom, CancellationToken.None).ConfigureAwait(false);

                        if (progress == null)
                        {
                            // Example: six null results in a row break out at the sixth without a
                            // final pause. Any success in between restarts the count.
                            if (++consecutiveFailures >= AbortAfterFailures) break;
                            await Task.Delay(ThrottleMs).ConfigureAwait(false);
                            continue;
                        }

                        consecutiveFailures = 0;

                        // Reads the counts from the rom object, not from progress. Total must be
                        // above zero, and 30/30 or 31/30 both count as 100 percent.
                        bool isHundred = rom.AchievementsTotal > 0
                                       && rom.AchievementsEarned >= rom.AchievementsTotal;

                        if (isHundred)
                        {
                            var summary = await AutoCompletionHelper
                                .TryAutoAddRetroHundredPercentAsync(rom)
                                .ConfigureAwait(false);
                            // The overlay appears only when the helper returns a summary.
                            if (summary != null)
                            {
                                GameCompletedOverlay.ShowSummary(summary);
                            }
                        }
                    }
                    catch { }

                    // Runs after every game that got a result, including ones that threw. Null
                    // results already paused and skipped this line with continue.
                    await Task.Delay(ThrottleMs).ConfigureAwait(false);
                }
            }
            finally
            {
                try { await _libraryService.ResumeSavesAndFlushAsync().ConfigureAwait(false); }
                catch { }
            }
        }
    }
}
