/*
 * Reads Xbox minutes played for the library's Xbox games and records them per linked account.
 * RunOnceDeferredAsync (once per instance, after 72 s) and TriggerAsync (default 8 s) both start
 * GuardedSweepAsync on a background task. GuardedSweepAsync runs one sweep at a time and folds
 * overlapping triggers into a single rerun. SweepAsync resolves credentials and games, maps each
 * game to a decimal title id and fetches minutes for the primary and linked accounts. It then
 * applies those minutes through PlaytimeAccountLedger, raises GamePlaytimeChanged per changed game
 * and saves once. Failures at each stage end the sweep or skip the item instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Completion
{
    /// <summary>
    /// Passive Xbox playtime sweep. Runs once deferred after startup, or when triggered.
    ///
    /// Mapping note: Xbox games may store AppIDs and store ids that are not the decimal
    /// classic titleId the playtime read keys on. XboxManager.FetchTitleHistoryAsync
    /// returns every identity per title; this service builds classic-titleId ->
    /// (title,pfn,modern titleId) lookups so a game can be matched by any of them.
    /// </summary>
    public sealed class XboxPlaytimeSyncService
    {
        /// <summary>
        /// Startup delay of 72,000 ms, which is 72 s.
        /// </summary>
        private const int DeferMs = 72000;
        /// <summary>
        /// A sweep starting within 60 s of the last sweep that read at least one account returns at
        /// once.
        /// </summary>
        private const int MinIntervalSeconds = 60;
        private readonly XboxManager _xboxManager;
        /// <summary>
        /// _gate guards _startupStarted and _pendingRerun, while _running is changed only through
        /// Interlocked.
        /// </summary>
        private readonly object _gate = new();
        private bool _startupStarted;
        private int _running;
        private bool _pendingRerun;
        /// <summary>
        /// MinValue makes the first interval check pass.
        /// </summary>
        private DateTime _lastSweepUtc = DateTime.MinValue;

        public XboxPlaytimeSyncService(XboxManager? xboxManager = null)
        {
            // Without an injected manager, each service creates its own.
            _xboxManager = xboxManager ?? new XboxManager();
        }

        /// <summary>
        /// The event is static, so subscribers receive changes from every instance. It is raised
        /// from the background sweep rather than a captured context.
        /// </summary>
        public static event Action<GameData>? GamePlaytimeChanged;

        public Task RunOnceDeferredAsync(Func<IReadOnlyList<GameData>> getXboxGames, Func<Task> saveAsync, Func<(string xuid, string authHeader)> getAuth)
        {
            // The flag is set before the delay, so later calls return at once even while the first
            // is still waiting.
            lock (_gate) { if (_startupStarted) return Task.CompletedTask; _startupStarted = true; }
            return Task.Run(async () =>
            {
                try { await Task.Delay(DeferMs).ConfigureAwait(false); await GuardedSweepAsync(getXboxGames, saveAsync, getAuth).ConfigureAwait(false); }
                catch { }
            });
        }

        /// <summary>
        /// Unlike the startup entry, this can be called any number of times. A deferMs of 0 or less
        /// skips the delay.
        /// </summary>
        public Task TriggerAsync(Func<IReadOnlyList<GameData>> getXboxGames, Func<Task> saveAsync, Func<(string xuid, string authHeader)> getAuth, int deferMs = 8000)
        {
            return Task.Run(async () =>
            {
                try
                {
                    if (deferMs > 0) await Task.Delay(deferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getXboxGames, saveAsync, getAuth).ConfigureAwait(false);
                }
                catch { }
            });
        }

        // Bounded self-guarded re-run: Interlocked single-flight; an overlap trigger is
        // captured and replayed exactly once when the current sweep ends. No unbounded queue.
        private async Task GuardedSweepAsync(Func<IReadOnlyList<GameData>> getXboxGames, Func<Task> saveAsync, Func<(string xuid, string authHeader)> getAuth)
        {
            // A caller that finds a sweep running only sets the rerun flag, and its task completes
            // without waiting for that sweep.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                lock (_gate) { _pendingRerun = true; }
                return;
            }
            try
            {
                do
                {
                    // Clearing the flag before each pass means triggers that arrived earlier are
                    // covered by this pass, and only triggers during the pass cause one more.
                    lock (_gate) { _pendingRerun = false; }
                    await SweepAsync(getXboxGames, saveAsync, getAuth).ConfigureAwait(false);
                }
                while (ConsumePendingRerun());
            }
            finally { Interlocked.Exchange(ref _running, 0); }
        }

        private bool ConsumePendingRerun()
        {
            lock (_gate)
            {
                if (_pendingRerun) { _pendingRerun = false; return true; }
                return false;
            }
        }

        private async Task SweepAsync(Func<IReadOnlyList<GameData>> getXboxGames, Func<Task> saveAsync, Func<(string xuid, string authHeader)> getAuth)
        {
            // A rerun right after a sweep that read data therefore does nothing until 60 s have
            // passed.
            if ((DateTime.UtcNow - _lastSweepUtc).TotalSeconds < MinIntervalSeconds) return;
            string xuid; string authHeader;
            // A throwing auth callback or a null part ends the sweep quietly.
            try { var a = getAuth(); xuid = a.xuid ?? string.Empty; authHeader = a.authHeader ?? string.Empty; }
            catch { return; }
            if (string.IsNullOrWhiteSpace(xuid) || string.IsNullOrWhiteSpace(authHeader)) return;

            List<GameData> xboxGames;
            try
            {
                // Keeps non-null games that are flagged as Xbox or have platform "Xbox" in any
                // case, and that have an AppId.
                xboxGames = (getXboxGames() ?? Array.Empty<GameData>())
                    .Where(g => g != null && (g.IsXboxGame || string.Equals(g.Platform, "Xbox", StringComparison.OrdinalIgnoreCase))
                                && !string.IsNullOrWhiteSpace(g.AppId))
                    .ToList();
            }
            catch { return; }
            if (xboxGames.Count == 0) return;

            // Ingest ONCE: classic titleId -> title entry, indexed by every identity the
            // ingest produced for the same title (titleId, modernTitleId and pfn).
            Dictionary<string, XboxTitleInfo> byId;
            // If the history fetch throws, the index stays empty and matching falls back to
            // decimal AppIds alone.
            try
            {
                var titles = await _xboxManager.FetchTitleHistoryAsync(xuid, authHeader).ConfigureAwait(false);
                byId = new(StringComparer.OrdinalIgnoreCase);
                foreach (var t in titles ?? new List<XboxTitleInfo>())
                {
                    // Titles whose TitleId is not decimal are skipped entirely, so their modern id
                    // and pfn are not indexed either.
                    if (t == null || !XboxManager.IsDecimalId(t.TitleId)) continue;
                    // A TitleId always overwrites its entry, but aliases are added only to free
                    // keys. A classic id therefore wins over an alias, and the first title keeps a
                    // shared alias.
                    byId[t.TitleId] = t;
                    if (!string.IsNullOrWhiteSpace(t.ModernTitleId) && !byId.ContainsKey(t.ModernTitleId)) byId[t.ModernTitleId] = t;
                    if (!string.IsNullOrWhiteSpace(t.Pfn) && !byId.ContainsKey(t.Pfn)) byId[t.Pfn] = t;
                }
            }
            catch { byId = new(StringComparer.OrdinalIgnoreCase); }

            // Resolve each game to a classic titleId read key: exact match against
            // any identity, else the AppId itself when it is already a decimal titleId
            // (covers games whose metadata lookup yielded nothing).
            var classicIdByGame = new Dictionary<GameData, string>();
            // Distinct ids, so two games on one title request it only once.
            var requestIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in xboxGames)
            {
                string appId = (g.AppId ?? string.Empty).Trim();
                string? classicId = null;
                // For example, an AppId equal to a pfn in the index maps to that title's TitleId,
                // and an unindexed AppId "12345" is used as is. Any other game is skipped.
                if (byId.TryGetValue(appId, out var info) && info != null && XboxManager.IsDecimalId(info.TitleId))
                    classicId = info.TitleId.Trim();
                else if (XboxManager.IsDecimalId(appId)) classicId = appId;
                if (classicId == null) continue;
                classicIdByGame[g] = classicId;
                requestIds.Add(classicId);
            }
            if (requestIds.Count == 0) return;

            // Multi-account union: read every linked Xbox account and apply each
            // through its own per-account ledger entry.
            var xboxAccounts = new List<(string ledgerKey, string xuid, string authHeader)>
            {
                (PlaytimeAccountLedger.AccountKeyForCredentials(
                    "Xbox", new PlatformCredentials { Platform = "Xbox", UserId = xuid }), xuid, authHeader)
            };
            // The primary account comes first. A linked account needs a user id, user hash, XSTS
            // token and a non-empty built header, and a missing piece or a build exception skips
            // only that account.
            foreach (var extra in LinkedAccountsForSweep.Extras("Xbox", xuid))
            {
                if (string.IsNullOrWhiteSpace(extra.UserId) || string.IsNullOrWhiteSpace(extra.XblUserHash)
                    || string.IsNullOrWhiteSpace(extra.XstsToken)) continue;
                string header;
                try { header = EvmeRen.Helpers.XboxAuthHelper.BuildAuthHeader(extra.XblUserHash, extra.XstsToken); }
                catch { continue; }
                if (string.IsNullOrWhiteSpace(header)) continue;
                xboxAccounts.Add((PlaytimeAccountLedger.AccountKeyForCredentials("Xbox", extra), extra.UserId, header));
            }

            int accountsRead = 0;
            bool anyChange = false;
            foreach (var account in xboxAccounts)
            {
                Dictionary<string, int> minutesByTitle;
                try
                {
                    // Every account queries the same ids, which were resolved from the primary
                    // account's title history.
                    minutesByTitle = await _xboxManager.FetchMinutesPlayedAsync(account.xuid, account.authHeader, requestIds).ConfigureAwait(false);
                }
                catch { continue; }
                // A failed or empty read does not count as an account read.
                if (minutesByTitle.Count == 0) continue;
                accountsRead++;
                foreach (var g in xboxGames)
                {
                    try
                    {
                        if (!classicIdByGame.TryGetValue(g, out var classicId)) continue;
                        // Zero or negative minutes are ignored.
                        if (!minutesByTitle.TryGetValue(classicId, out int minutes) || minutes <= 0) continue;
                        // The event is raised only when Apply returns true for this game and
                        // account key.
                        if (PlaytimeAccountLedger.Apply(g, account.ledgerKey, minutes))
                        {
                            anyChange = true;
                            try { GamePlaytimeChanged?.Invoke(g); } catch { }
                        }
                    }
                    catch { /* per-game-isolated: one bad game never aborts the sweep */ }
                }
            }
            // When no account returned data, the timestamp stays unchanged, so the next trigger is
            // not held back by the 60 s interval.
            if (accountsRead == 0) return;

            // The timestamp advances before the save, so a failed save still starts the 60 s
            // interval.
            _lastSweepUtc = DateTime.UtcNow;
            if (anyChange)
            {
                // The save runs once per sweep after all accounts are applied, and a save
                // exception is swallowed.
                try { await saveAsync().ConfigureAwait(false); } catch { }
            }
        }
    }
}
