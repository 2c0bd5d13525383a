/*
 * Keeps per-account GOG playtime up to date for the caller's GOG games. It uses the same one-shot
 * startup run, optional delayed trigger and single-runner guard with merged reruns as the
 * achievement sync. Fetch times live only in the in-memory _lastFetchUtc map keyed by AppId, so a
 * new instance treats every game as due. Each sweep builds a list of GOG accounts (the
 * token-resolved user, then linked extras) and fetches each game's minutes once per account. It
 * records them through PlaytimeAccountLedger.Apply and saves once at the end only if some entry
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.GOG;

namespace EvmeRen.Services.Completion
{
    public sealed class GogPlaytimeSyncService
    {
        /// <summary>
        /// Startup delay, equal to TriggerAsync's default.
        /// </summary>
        private const int DeferMs = 8000;
        private const int ThrottleMs = 700;
        private const int MaxPerSweep = 120;
        /// <summary>
        /// Every game becomes due again 29 minutes after its last attempt, regardless of result.
        /// </summary>
        private const int RefetchMinutes = 29;
        private const int AbortAfterFailures = 8;

        private readonly GogPlaytimeProgressClient _client;
        /// <summary>
        /// Used only to look up a game's client id.
        /// </summary>
        private readonly GogAchievementProgressClient _resolver;
        private bool _startupStarted;
        private int _running;
        private bool _pendingRerun;
        private bool _pendingForce;
        private readonly object _gate = new();
        /// <summary>
        /// Read and written only under _gate because sweeps and the due check touch it from
        /// background tasks; keys match case-insensitively.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastFetchUtc = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Static and raised once per account whose ledger entry changed, so one game can raise it
        /// several times in a sweep.
        /// </summary>
        public static event Action<GameData>? GamePlaytimeChanged;

        public GogPlaytimeSyncService(GogPlaytimeProgressClient? client = null,
                                      GogAchievementProgressClient? resolver = null)
        {
            _client = client ?? new GogPlaytimeProgressClient();
            _resolver = resolver ?? new GogAchievementProgressClient();
        }

        public Task RunOnceDeferredAsync(
            Func<IReadOnlyList<GameData>> getGogGames,
            Func<Task> saveAsync,
            Func<Task<(string userId, string accessToken)>> getCreds)
        {
            lock (_gate)
            {
                // Later calls return a completed task and start nothing.
                if (_startupStarted) return Task.CompletedTask;
                _startupStarted = true;
            }
            // All exceptions are swallowed inside the task, so the returned task never faults.
            return Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(DeferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getGogGames, saveAsync, getCreds, force: false).ConfigureAwait(false);
                }
                catch { }
            });
        }

        public Task TriggerAsync(
            Func<IReadOnlyList<GameData>> getGogGames,
            Func<Task> saveAsync,
            Func<Task<(string userId, string accessToken)>> getCreds,
            int deferMs = 8000,
            bool force = false)
        {
            return Task.Run(async () =>
            {
                try
                {
                    // A deferMs of zero or less starts at once.
                    if (deferMs > 0) await Task.Delay(deferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getGogGames, saveAsync, getCreds, force).ConfigureAwait(false);
                }
                catch { }
            });
        }

        private async Task GuardedSweepAsync(
            Func<IReadOnlyList<GameData>> getGogGames,
            Func<Task> saveAsync,
            Func<Task<(string userId, string accessToken)>> getCreds,
            bool force)
        {
            // If a sweep is already running, only a rerun note (and any force) is left, and this
            // call returns.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                lock (_gate) { _pendingRerun = true; _pendingForce |= force; }
                return;
            }
            try
            {
                do
                {
                    // Clearing pending flags first means requests during this pass cause one more
                    // pass, forced if any of them was.
                    lock (_gate) { _pendingRerun = false; force |= _pendingForce; _pendingForce = false; }
                    await SweepAsync(getGogGames, saveAsync, getCreds, force).ConfigureAwait(false);
                    force = false;
                } while (ConsumePendingRerun());
            }
            finally
            {
                // Released even if the sweep throws.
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
            Func<IReadOnlyList<GameData>> getGogGames,
            Func<Task> saveAsync,
            Func<Task<(string userId, string accessToken)>> getCreds,
            bool force)
        {
            string fallbackUserId;
            string accessToken;
            try
            {
                var creds = await getCreds().ConfigureAwait(false);
                fallbackUserId = creds.userId ?? string.Empty;
                accessToken = creds.accessToken ?? string.Empty;
            }
            catch { return; }

            // Without a primary token nothing runs, even if linked accounts exist.
            if (string.IsNullOrWhiteSpace(accessToken)) return;

            try
            {
                // galaxyLibrary's userId is often numeric; resolve the real GalaxyId.
                string tokenUser = await GogTokenUser.ResolveAsync(accessToken).ConfigureAwait(false);
                // If resolution fails, the id from getCreds is kept.
                if (!string.IsNullOrWhiteSpace(tokenUser)) fallbackUserId = tokenUser;
            }
            catch { }

            List<GameData> targets;
            try
            {
                var now = DateTime.UtcNow;
                // Games never attempted in this instance sort first; at most 120 are taken per
                // sweep.
                targets = (getGogGames() ?? Array.Empty<GameData>())
                    .Where(g => g != null
                                && string.Equals(g.Platform, "GOG", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(g.AppId)
                                && (force || IsDueForRefresh(g.AppId, now)))
                    .OrderBy(g => LastFetch(g.AppId))
                    .Take(MaxPerSweep)
                    .ToList();
            }
            catch { return; }

            if (targets.Count == 0) return;

            // Every GOG login we know: the token-resolved user first, then linked extra accounts.
            var gogAccounts = new List<(string key, string userId, string token)>();
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                // The ledger key for the primary account is built from just the platform and the
                // resolved user id.
                gogAccounts.Add((PlaytimeAccountLedger.AccountKeyForCredentials(
                        "GOG",
                        new PlatformCredentials { Platform = "GOG", UserId = fallbackUserId }),
                    fallbackUserId, accessToken));
            }
            foreach (var extra in LinkedAccountsForSweep.Extras("GOG", fallbackUserId))
            {
                // Linked accounts without both a user id and a token are skipped.
                if (string.IsNullOrWhiteSpace(extra.UserId) || string.IsNullOrWhiteSpace(extra.AccessToken))
                    continue;
                gogAccounts.Add((PlaytimeAccountLedger.AccountKeyForCredentials("GOG", extra),
                    extra.UserId, extra.AccessToken));
            }
            if (gogAccounts.Count == 0) return;

            int updated = 0;
            int consecutiveFailures = 0;

            foreach (var game in targets)
            {
                try
                {
                    string? clientId = game.GogClientId;
                    if (string.IsNullOrWhiteSpace(clientId))
                    {
                        // A resolved client id is cached on the game for later sweeps.
                        clientId = await _resolver.ResolveClientIdAsync(game.AppId).ConfigureAwait(false) ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(clientId)) game.GogClientId = clientId;
                    }

                    // The attempt is stamped before the client-id check, so games without a client
                    // id or with failed fetches also wait the full 29 minutes.
                    lock (_gate) { _lastFetchUtc[game.AppId] = DateTime.UtcNow; }

                    if (string.IsNullOrWhiteSpace(clientId))
                    {
                        // Continue inside the try skips the bottom throttle, so this branch waits
                        // itself.
                        await Task.Delay(ThrottleMs).ConfigureAwait(false);
                        continue;
                    }

                    // Record each account's minutes in its own ledger entry.
                    bool anyAccountOk = false;
                    foreach (var account in gogAccounts)
                    {
                        if (string.IsNullOrWhiteSpace(account.userId)) continue;
                        var result = await _client.FetchMinutesAsync(
                            clientId!, account.userId, account.token).ConfigureAwait(false);
                        // A failing account is skipped without counting as a game failure.
                        if (!result.Ok) continue;
                        anyAccountOk = true;
                        // A true result counts as an update, which later triggers the save, and
                        // raises the event.
                        if (PlaytimeAccountLedger.Apply(game, account.key, result.Minutes))
                        {
                            updated++;
                            try { GamePlaytimeChanged?.Invoke(game); } catch { }
                        }
                    }

                    // A game counts as failed only when no account succeeded; 8 such games in a
                    // row end the sweep.
                    if (!anyAccountOk)
                    {
                        if (++consecutiveFailures >= AbortAfterFailures) break;
                        await Task.Delay(ThrottleMs).ConfigureAwait(false);
                        continue;
                    }

                    consecutiveFailures = 0;
                }
                catch { }

                // Throttle between games that ended normally or threw.
                await Task.Delay(ThrottleMs).ConfigureAwait(false);
            }

            // Successful fetches that changed no ledger entry do not cause a save.
            if (updated > 0)
            {
                try { await saveAsync().ConfigureAwait(false); } catch { }
            }
        }

        private DateTime LastFetch(string appId)
        {
            // Games not yet attempted return DateTime.MinValue so they sort first.
            lock (_gate) { return _lastFetchUtc.TryGetValue(appId, out var t) ? t : DateTime.MinValue; }
        }

        private bool IsDueForRefresh(string appId, DateTime now)
        {
            lock (_gate)
            {
                if (!_lastFetchUtc.TryGetValue(appId, out var t)) return true;
                // Example: stamped at 10:00, it is not due at exactly 10:29 because of the strict
                // comparison, and it is due at 10:30.
                return now - t > TimeSpan.FromMinutes(RefetchMinutes);
            }
        }
    }
}
