/*
 * Keeps Epic playtime current by fetching minutes for the primary Epic account and each linked
 * Epic account with a token, then recording each account's minutes against matching games through
 * PlaytimeAccountLedger. One delayed startup sweep and any number of triggered sweeps share a
 * single-runner guard that folds overlapping requests into one rerun. Throttling is per sweep, not
 * per game: an unforced sweep is dropped if the last one reached the fetch stage less than 4
 * minutes ago, and a force flag carried with queued reruns bypasses that. The startup sweep is
 * always forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Epic;

namespace EvmeRen.Services.Completion
{
    public sealed class EpicPlaytimeSyncService
    {
        /// <summary>
        /// 72000 ms is a 72-second startup delay; unforced sweeps within 4 minutes of the last one
        /// are dropped.
        /// </summary>
        private const int DeferMs = 72000;
        private const int RefetchMinutes = 4;

        private readonly object _gate = new object();
        private readonly EpicPlaytimeClient _client;
        private bool _startupStarted;
        private int _running;
        private bool _pendingRerun;
        /// <summary>
        /// Set when a forced request arrives during a running sweep, so the queued rerun runs
        /// forced.
        /// </summary>
        private bool _pendingForce;
        /// <summary>
        /// When the last sweep reached the fetch stage; MinValue means the first unforced sweep is
        /// never throttled.
        /// </summary>
        private DateTime _lastSweepUtc = DateTime.MinValue;

        public static event Action<GameData> GamePlaytimeChanged;

        public EpicPlaytimeSyncService(EpicPlaytimeClient client = null)
        {
            // A default client is created when none is passed.
            _client = client ?? new EpicPlaytimeClient();
        }

        public Task RunOnceDeferredAsync(
            Func<IReadOnlyList<GameData>> getEpicGames,
            Func<Task> saveAsync,
            Func<Task<(string AccountId, string AccessToken)>> getCreds)
        {
            lock (_gate)
            {
                if (_startupStarted) return Task.CompletedTask;
                _startupStarted = true;
            }

            return Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(DeferMs).ConfigureAwait(false);
                    // Forced so the startup sweep runs whatever _lastSweepUtc holds.
                    await GuardedSweepAsync(getEpicGames, saveAsync, getCreds, force: true)
                        .ConfigureAwait(false);
                }
                catch { }
            });
        }

        public Task TriggerAsync(
            Func<IReadOnlyList<GameData>> getEpicGames,
            Func<Task> saveAsync,
            Func<Task<(string AccountId, string AccessToken)>> getCreds,
            int deferMs = 8000,
            bool force = false)
            => Task.Run(async () =>
            {
                try
                {
                    if (deferMs > 0) await Task.Delay(deferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getEpicGames, saveAsync, getCreds, force)
                        .ConfigureAwait(false);
                }
                catch { }
            });

        private async Task GuardedSweepAsync(
            Func<IReadOnlyList<GameData>> getEpicGames,
            Func<Task> saveAsync,
            Func<Task<(string AccountId, string AccessToken)>> getCreds,
            bool force)
        {
            // When a sweep is already running, the request is queued as a rerun and its force flag
            // is kept for that rerun.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                lock (_gate)
                {
                    _pendingRerun = true;
                    if (force) _pendingForce = true;
                }
                return;
            }
            try
            {
                // The caller's force applies only to the first pass; a later pass is forced only
                // if a forced request was queued meanwhile. Example: an unforced trigger during a
                // forced sweep gives an unforced rerun, which the 4-minute check may drop.
                bool runForce = force;
                do
                {
                    lock (_gate) _pendingRerun = false;
                    await SweepAsync(getEpicGames, saveAsync, getCreds, runForce)
                        .ConfigureAwait(false);
                    runForce = false;
                    lock (_gate)
                    {
                        if (_pendingForce) { runForce = true; _pendingForce = false; }
                    }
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

        private async Task SweepAsync(
            Func<IReadOnlyList<GameData>> getEpicGames,
            Func<Task> saveAsync,
            Func<Task<(string AccountId, string AccessToken)>> getCreds,
            bool force)
        {
            // Forced passes skip the throttle. Example: with the last sweep 3 minutes ago an
            // unforced pass returns; at 5 minutes it proceeds.
            if (!force)
            {
                lock (_gate)
                {
                    if ((DateTime.UtcNow - _lastSweepUtc) < TimeSpan.FromMinutes(RefetchMinutes))
                        return;
                }
            }

            string accountId;
            string accessToken;
            try
            {
                // getCreds is awaited; both the account id and the token must be non-blank.
                var creds = await getCreds().ConfigureAwait(false);
                accountId = creds.AccountId ?? string.Empty;
                accessToken = creds.AccessToken ?? string.Empty;
            }
            catch { return; }
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accessToken)) return;

            List<GameData> epicGames;
            try
            {
                epicGames = (getEpicGames() ?? Array.Empty<GameData>())
                    .Where(g => g != null
                                && string.Equals(g.Platform, "Epic", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(g.AppId))
                    .ToList();
            }
            catch { return; }
            if (epicGames.Count == 0) return;

            // Primary Epic account plus every other linked Epic account with a stored token;
            // each account's minutes are kept apart in the PlaytimeAccountLedger.
            var accounts = new List<(string Key, string AccountId, string Token)>
                { (PlaytimeAccountLedger.AccountKeyForCredentials("Epic",
                       new PlatformCredentials { Platform = "Epic", AccountId = accountId }),
                   accountId, accessToken) };
            foreach (var extra in Platform.LinkedAccountsForSweep.Extras("Epic", accountId))
            {
                // Extras excludes the primary account id; linked entries missing an id or token
                // are skipped.
                if (string.IsNullOrWhiteSpace(extra.AccountId)
                    || string.IsNullOrWhiteSpace(extra.AccessToken)) continue;
                accounts.Add((PlaytimeAccountLedger.AccountKeyForCredentials("Epic", extra),
                              extra.AccountId, extra.AccessToken));
            }

            // Stamped before the network calls, so the next unforced sweep waits 4 minutes even if
            // every fetch fails; the early returns above leave the stamp untouched.
            lock (_gate) _lastSweepUtc = DateTime.UtcNow;

            int updated = 0;
            foreach (var account in accounts)
            {
                // An account whose fetch is not Ok is skipped and the others still apply; minutes
                // are matched by game AppId in the artifact map.
                var result = await _client.FetchAllMinutesAsync(account.AccountId, account.Token)
                                          .ConfigureAwait(false);
                if (!result.Ok) continue;

                foreach (var game in epicGames)
                {
                    try
                    {
                        if (!result.MinutesByArtifact.TryGetValue(game.AppId, out var minutes))
                            continue;
                        if (minutes <= 0) continue;

                        // Minutes are recorded under this account's key; the game counts as
                        // updated only when Apply returns true.
                        if (PlaytimeAccountLedger.Apply(game, account.Key, minutes))
                        {
                            updated++;
                            try { GamePlaytimeChanged?.Invoke(game); } catch { }
                        }
                    }
                    catch { }
                }
            }

            // Saves once, only when at least one game changed.
            if (updated > 0)
            {
                try { await saveAsync().ConfigureAwait(false); } catch { }
            }
        }
    }
}
