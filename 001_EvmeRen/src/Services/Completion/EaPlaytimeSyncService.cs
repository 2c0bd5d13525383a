/*
 * Refreshes EA playtime for EA games by finding each game's slug and asking the EA Juno client for
 * minutes per linked account, then recording them per account through PlaytimeAccountLedger.
 * RunOnceDeferredAsync schedules one delayed sweep per instance, TriggerAsync requests more, and
 * GuardedSweepAsync runs one sweep at a time with at most one queued rerun. Fetch times are kept
 * only in the in-memory _lastFetchUtc map keyed by AppId, so a new instance treats every game as
 * due. Slugs missing on a game are backfilled from the owned-games list and saved before playtime
 * is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Ea;

namespace EvmeRen.Services.Completion
{
    public sealed class EaPlaytimeSyncService
    {
        /// <summary>
        /// 74000 ms is a 74-second startup delay; at most 300 games per sweep, each refetched no
        /// sooner than 29 minutes after its last stamp.
        /// </summary>
        private const int DeferMs       = 74000;
        private const int MaxPerSweep   = 300;
        private const int RefetchMinutes = 29;

        private readonly object _gate = new object();
        /// <summary>
        /// Maps AppId to the last time a sweep stamped it, compared case-insensitively and touched
        /// only under _gate.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastFetchUtc =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private bool _startupStarted;
        private int  _running;
        private bool _pendingRerun;

        /// <summary>
        /// Raised on the sweep's background thread for each game whose ledger entry changed, once
        /// per account that changed it; handler errors are swallowed.
        /// </summary>
        public static event Action<GameData> GamePlaytimeChanged;

        public Task RunOnceDeferredAsync(
            Func<IReadOnlyList<GameData>> getEaGames,
            Func<Task> saveAsync,
            Func<string> getToken)
        {
            lock (_gate)
            {
                // Only the first call on an instance schedules a sweep; later calls get a
                // completed task.
                if (_startupStarted) return Task.CompletedTask;
                _startupStarted = true;
            }

            return Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(DeferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getEaGames, saveAsync, getToken).ConfigureAwait(false);
                }
                catch { }
            });
        }

        public Task TriggerAsync(
            Func<IReadOnlyList<GameData>> getEaGames,
            Func<Task> saveAsync,
            Func<string> getToken,
            int deferMs = 8000)
            => Task.Run(async () =>
            {
                try
                {
                    // A deferMs of zero or less sweeps at once.
                    if (deferMs > 0) await Task.Delay(deferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getEaGames, saveAsync, getToken).ConfigureAwait(false);
                }
                catch { }
            });

        private async Task GuardedSweepAsync(
            Func<IReadOnlyList<GameData>> getEaGames,
            Func<Task> saveAsync,
            Func<string> getToken)
        {
            // If a sweep is already running, this only flags a rerun, which the running loop picks
            // up once after its current pass.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                lock (_gate) _pendingRerun = true;
                return;
            }
            try
            {
                do
                {
                    // Cleared before each pass so requests arriving during the pass produce
                    // exactly one more pass.
                    lock (_gate) _pendingRerun = false;
                    await SweepAsync(getEaGames, saveAsync, getToken).ConfigureAwait(false);
                }
                while (ConsumePendingRerun());
            }
            finally
            {
                // Released in finally so a thrown sweep cannot leave _running stuck at 1.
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

        private async Task SweepAsync(
            Func<IReadOnlyList<GameData>> getEaGames,
            Func<Task> saveAsync,
            Func<string> getToken)
        {
            string accessToken;
            // A failing or blank primary token ends the sweep before any work.
            try { accessToken = getToken() ?? string.Empty; }
            catch { return; }

            if (string.IsNullOrWhiteSpace(accessToken)) return;

            var eaAccounts = new List<(string Key, string Tok)>();
            // The first linked entry kept uses the primary token from getToken and later entries
            // their own stored token; later entries with a blank token are skipped.
            foreach (var acct in Platform.LinkedAccountsForSweep.Extras("EA", null))
            {
                string atok = eaAccounts.Count != 0 ? (acct.AccessToken ?? string.Empty) : accessToken;
                if (string.IsNullOrWhiteSpace(atok)) continue;
                eaAccounts.Add((PlaytimeAccountLedger.AccountKeyForCredentials("EA", acct), atok));
            }
            // With no linked entries, the primary token alone is used under the ledger key
            // "unknown".
            if (eaAccounts.Count == 0)
                eaAccounts.Add(("unknown", accessToken));

            List<GameData> targets;
            try
            {
                var now = DateTime.UtcNow;
                // Due games are ordered never-stamped first (DateTime.MinValue), then oldest, and
                // capped at 300, so a large library is covered over several sweeps.
                targets = (getEaGames() ?? Array.Empty<GameData>())
                    .Where(g => g != null
                                && string.Equals(g.Platform, "EA", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(g.AppId)
                                && IsDueForRefresh(g.AppId, now))
                    .OrderBy(g => LastFetch(g.AppId))
                    .Take(MaxPerSweep)
                    .ToList();
            }
            catch { return; }

            if (targets.Count == 0) return;

            var juno = new EaJunoClient();

            // Backfill missing slugs from Juno owned games.
            try
            {
                var needSlug = targets.Where(g => string.IsNullOrWhiteSpace(g.EaGameSlug)).ToList();
                if (needSlug.Count > 0)
                {
                    // Owned games are fetched with the primary token only; an empty or failed
                    // answer just leaves slugs blank.
                    var owned = await juno.GetOwnedGamesAsync(accessToken).ConfigureAwait(false);
                    if (owned != null && owned.Count > 0)
                    {
                        var slugByOffer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var o in owned)
                            if (!string.IsNullOrWhiteSpace(o.OfferId) && !string.IsNullOrWhiteSpace(o.GameSlug))
                                slugByOffer[o.OfferId] = o.GameSlug;

                        int backfilled = 0;
                        foreach (var g in needSlug)
                            if (slugByOffer.TryGetValue(g.AppId, out var slug) && !string.IsNullOrWhiteSpace(slug))
                            { g.EaGameSlug = slug; backfilled++; }

                        // Saved right away so backfilled slugs persist even if the playtime
                        // requests later fail.
                        if (backfilled > 0)
                        {
                            try { await saveAsync().ConfigureAwait(false); } catch { }
                        }
                    }
                }
            }
            catch { }

            // Groups targets by slug, case-insensitively; the keys become the slug list sent to
            // Juno, and games without a slug are left out.
            var slugToGames = new Dictionary<string, List<GameData>>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in targets)
            {
                if (string.IsNullOrWhiteSpace(g.EaGameSlug)) continue;
                if (!slugToGames.TryGetValue(g.EaGameSlug, out var lst))
                    slugToGames[g.EaGameSlug] = lst = new List<GameData>();
                lst.Add(g);
            }

            // With no slugs at all, targets are still stamped so they wait 29 minutes before the
            // next try.
            if (slugToGames.Count == 0)
            {
                foreach (var g in targets) Stamp(g.AppId);
                return;
            }

            int updated = 0;
            // Every target is stamped before any request, so failures on all accounts still delay
            // the next attempt.
            foreach (var game in targets) Stamp(game.AppId);

            foreach (var account in eaAccounts)
            {
                var accountToken = account.Tok;
                List<EaJunoClient.EaPlaytime> playtimes;
                try
                {
                    // A failed request skips only this account.
                    playtimes = await juno.GetPlaytimeAsync(accountToken, slugToGames.Keys.ToList())
                                     .ConfigureAwait(false);
                }
                catch { continue; }

                // Repeated slugs in one answer keep the largest positive minute count, and zero or
                // negative values are ignored. Example: entries of 30 and 45 for one slug give 45.
                var minutesBySlug = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                if (playtimes != null)
                {
                    foreach (var p in playtimes)
                        if (!string.IsNullOrWhiteSpace(p.GameSlug) && p.Minutes > 0)
                            minutesBySlug[p.GameSlug] = Math.Max(
                                minutesBySlug.TryGetValue(p.GameSlug, out var m) ? m : 0, p.Minutes);
                }

                if (minutesBySlug.Count == 0) continue;

                foreach (var game in targets)
                {
                    if (string.IsNullOrWhiteSpace(game.EaGameSlug)) continue;
                    if (!minutesBySlug.TryGetValue(game.EaGameSlug, out var minutes) || minutes <= 0) continue;
                    // Minutes are recorded under this account's key; the game counts as updated
                    // only when Apply returns true.
                    if (PlaytimeAccountLedger.Apply(game, account.Key, minutes))
                    {
                        updated++;
                        try { GamePlaytimeChanged?.Invoke(game); } catch { }
                    }
                }
            }

            // Saves once, and only if at least one game changed.
            if (updated > 0)
            {
                try { await saveAsync().ConfigureAwait(false); } catch { }
            }
        }

        private void Stamp(string appId)
        {
            // Blank ids are ignored, so they never get a stamp.
            if (string.IsNullOrWhiteSpace(appId)) return;
            lock (_gate) _lastFetchUtc[appId] = DateTime.UtcNow;
        }

        private DateTime LastFetch(string appId)
        {
            lock (_gate)
                return _lastFetchUtc.TryGetValue(appId, out var t) ? t : DateTime.MinValue;
        }

        /// <summary>
        /// Due when never stamped or last stamped more than 29 minutes before now. Example: stamped
        /// 30 minutes ago is due; 20 minutes ago is not.
        /// </summary>
        private bool IsDueForRefresh(string appId, DateTime now)
        {
            lock (_gate)
            {
                if (!_lastFetchUtc.TryGetValue(appId, out var t)) return true;
                return (now - t) > TimeSpan.FromMinutes(RefetchMinutes);
            }
        }
    }
}
