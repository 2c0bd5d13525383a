using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Fills How Long To Beat lengths (MainStoryHours / CompletionistHours) for backlog games that
    /// have none, once per run and a little after start so it never competes with the first load.
    /// Rows the user edited (HltbUserOverride) are never touched, and a title already looked up
    /// recently (HltbFetchedUtc) is not asked for again until RetryAfter has passed.
    /// </summary>
    public class HltbBackfillService
    {
        private static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan RetryAfter = TimeSpan.FromDays(30);
        // Pause between lookups so a large backlog doesn't flood the site.
        private static readonly TimeSpan Spacing = TimeSpan.FromSeconds(1.5);

        private readonly HltbService? _hltb;
        private int _started;

        /// <summary>A null client means a new HltbService is used when the run starts.</summary>
        public HltbBackfillService(HltbService? hltb)
        {
            _hltb = hltb;
        }

        /// <summary>
        /// Runs the backfill once per process, after a short delay. <paramref name="getGames"/>
        /// supplies the current backlog rows; <paramref name="save"/> is called once at the end
        /// when any row changed. Never throws.
        /// </summary>
        public async Task RunOnceDeferredAsync(Func<IReadOnlyList<GameData>> getGames, Func<Task> save, CancellationToken ct = default)
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            try
            {
                await Task.Delay(StartDelay, ct).ConfigureAwait(false);
                var hltb = _hltb ?? new HltbService();
                var games = getGames();
                bool changed = false;
                foreach (var game in games)
                {
                    ct.ThrowIfCancellationRequested();
                    var now = DateTime.UtcNow;
                    if (!NeedsHours(game, now)) continue;

                    var (main, completionist) = await hltb.FetchHoursAsync(game.Name, ct).ConfigureAwait(false);
                    // The user may have entered hours while the lookup was in flight.
                    if (game.HltbUserOverride) continue;
                    if (main.HasValue) game.MainStoryHours = main;
                    if (completionist.HasValue) game.CompletionistHours = completionist;
                    game.HltbFetchedUtc = now;
                    changed = true;
                    await Task.Delay(Spacing, ct).ConfigureAwait(false);
                }
                if (changed && save != null) await save().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                try { Helpers.CrashLogger.Breadcrumb("HLTB backfill (suppressed): " + ex.Message); } catch { }
            }
        }

        private static bool NeedsHours(GameData game, DateTime nowUtc)
        {
            if (game == null || game.HltbUserOverride) return false;
            if (string.IsNullOrWhiteSpace(game.Name)) return false;
            if (game.MainStoryHours.HasValue && game.CompletionistHours.HasValue) return false;
            return !game.HltbFetchedUtc.HasValue || nowUtc - game.HltbFetchedUtc.Value >= RetryAfter;
        }
    }
}
