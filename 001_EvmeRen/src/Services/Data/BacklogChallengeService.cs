using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Year-based backlog completion challenge. One goal per calendar year; the
    /// player picks a target and beats that many games in-year to claim it.
    /// The goal registry and claim state live in the server-sealed
    /// XQ7VN.sysdat. Fails closed when the server file is locked
    /// (feature key page.backlog).
    /// </summary>
    public sealed class BacklogChallengeService
    {
        /// <summary>
        /// Feature key passed to every sealed read and write; the server's lock state for this key
        /// decides IsLocked.
        /// </summary>
        private const string FeatureKey = "page.backlog";
        private readonly string _filePath;
        /// <summary>
        /// Null until first load; every access goes through _lock, because loads and claims resume
        /// on thread-pool threads after ConfigureAwait(false).
        /// </summary>
        private List<BacklogChallenge>? _cache;
        private readonly object _lock = new();

        public BacklogChallengeService()
        {
            _filePath = Path.Combine(SettingsService.GetDataFolderPath(), "XQ7VN.sysdat");
        }

        public bool IsLocked { get; private set; }
        private static ServerSealedFile? Sealed => App.Services?.GetService<ServerSealedFile>();
        private List<BacklogChallenge> Cache
        {
            get
            {
                // Lazily creates an empty list so callers never see null, even before
                // EnsureLoadedAsync has run.
                lock (_lock) return _cache ?? (_cache = new List<BacklogChallenge>());
            }
        }

        public async Task<List<BacklogChallenge>> LoadAsync()
        {
            await EnsureLoadedAsync().ConfigureAwait(false);
            // Returns the live cached list rather than a copy, so callers share it with later
            // loads and claims.
            return Cache;
        }

        public async Task EnsureLoadedAsync(CancellationToken ct = default)
        {
            // With no ServerSealedFile registered the service fails closed: empty registry and
            // IsLocked true.
            var sealedFile = Sealed;
            if (sealedFile == null)
            {
                lock (_lock) { _cache = new List<BacklogChallenge>(); IsLocked = true; }
                return;
            }
            // The read runs outside the lock because it is awaited; only the cache swap below is
            // guarded.
            var r = await sealedFile.ReadSealedAsync<List<BacklogChallenge>>(_filePath, FeatureKey, ct).ConfigureAwait(false);
            lock (_lock)
            {
                // A locked file never exposes its contents; the cache is replaced with an empty
                // list so stale goals from an earlier unlocked read disappear.
                if (r.IsLocked)
                {
                    _cache = new List<BacklogChallenge>();
                    IsLocked = true;
                }
                else
                {
                    // A missing or empty file reads as no goals rather than an error.
                    _cache = r.Value ?? new List<BacklogChallenge>();
                    IsLocked = false;
                }
            }
        }

        public async Task<bool> SaveAsync()
        {
            var sealedFile = Sealed;
            // Returns false without writing when no sealed-file service is registered.
            if (sealedFile == null) return false;
            List<BacklogChallenge> snapshot;
            // Copies under the lock so the awaited write serialises a stable list while other
            // threads keep mutating the cache.
            lock (_lock) snapshot = (_cache ?? new List<BacklogChallenge>()).ToList();
            return await sealedFile.WriteSealedAsync(_filePath, snapshot, FeatureKey).ConfigureAwait(false);
        }

        /// <summary>
        /// Get (or create) the challenge for the given calendar year. Ensures
        /// exactly one goal per year; a target change is only applied while
        /// the goal is unclaimed.
        /// </summary>
        public async Task<BacklogChallenge> GetOrCreateForYearAsync(int year, int target)
        {
            // Reloads first so a goal created or claimed elsewhere is found instead of duplicated.
            await EnsureLoadedAsync().ConfigureAwait(false);
            bool changed = false;
            BacklogChallenge ch;
            lock (_lock)
            {
                _cache ??= new List<BacklogChallenge>();
                ch = _cache.FirstOrDefault(c => c.Year == year);
                if (ch == null)
                {
                    // A target of zero or below still creates a goal of at least 1, so the year
                    // always has a reachable target.
                    ch = new BacklogChallenge { Year = year, TargetCount = Math.Max(1, target) };
                    _cache.Add(ch);
                    changed = true;
                }
                else if (target > 0 && !ch.ClaimedUtc.HasValue && ch.TargetCount != target)
                {
                    ch.TargetCount = Math.Max(1, target);
                    changed = true;
                }
            }
            // Saves outside the lock because the write is awaited; the save result is not checked
            // here.
            if (changed) await SaveAsync().ConfigureAwait(false);
            return ch;
        }

        public BacklogChallenge? GetForYear(int year)
        {
            // Reads only the in-memory cache and does no load, so it returns null before the first
            // EnsureLoadedAsync.
            lock (_lock) return (_cache ??= new List<BacklogChallenge>()).FirstOrDefault(c => c.Year == year);
        }

        /// <summary>
        /// Count games completed (IsCompleted with a completion date) in the given year.
        /// Pure over the supplied enumerable; does no I/O.
        /// </summary>
        public int CountBeatenThisYear(IEnumerable<GameData> games, int year)
        {
            if (games == null) return 0;
            int n = 0;
            foreach (var g in games)
            {
                // A game counts only when marked completed and carrying a non-blank completion
                // date; null entries are skipped.
                if (g == null || !g.IsCompleted || string.IsNullOrWhiteSpace(g.DateCompleted)) continue;
                // Dates are parsed with the invariant culture; an unparseable date is skipped
                // rather than throwing. Example: "2024-03-15" counts toward year 2024 only.
                if (DateTime.TryParse(g.DateCompleted, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && d.Year == year) n++;
            }
            return n;
        }

        /// <summary>
        /// Claim reward when beaten-count hits target. Performs the verified
        /// award through ServerEconomyClient with one marker for the goal
        /// (once claimed, never re-awards). Returns the result to drive a
        /// toast, or null if not complete / already claimed.
        /// </summary>
        public async Task<ServerEconomyClient.ActionResult?> TryCompleteAsync(IEnumerable<GameData> games, int year)
        {
            await EnsureLoadedAsync().ConfigureAwait(false);
            var ch = GetForYear(year);
            // A missing goal or a non-positive target never claims, so a goal of zero cannot pay
            // out for free.
            if (ch == null || ch.TargetCount <= 0) return null;
            // A claimed goal returns null before any server call, so a reward is requested at most
            // once per goal from this client.
            if (ch.ClaimedUtc.HasValue) return null;
            int beaten = CountBeatenThisYear(games, year);
            // Example: target 12 with 11 games beaten that year returns null; 12 or more proceeds
            // to the server.
            if (beaten < ch.TargetCount) return null;

            var client = App.Services.GetService<EvmeRen.Services.Server.ServerEconomyClient>();
            if (client == null) return null;
            var form = new Dictionary<string, string>
            {
                ["goalId"] = ch.Id,
                ["year"] = year.ToString(),
                ["target"] = ch.TargetCount.ToString()
            };
            // The per-year marker "backlog-goal:{year}" is passed with the action, so the server
            // can refuse a second award for the same year.
            var result = await client.PostActionAsync("/api/actions/backlog-goal-complete", form, $"backlog-goal:{year}").ConfigureAwait(false);
            if (result != null && result.Ok)
            {
                lock (_lock)
                {
                    // CompletedUtc keeps its first value if it was already set; ClaimedUtc is
                    // always stamped on success.
                    ch.CompletedUtc ??= DateTime.UtcNow;
                    ch.ClaimedUtc = DateTime.UtcNow;
                }
                // Claim state is persisted only after the server confirms; a failed or rejected
                // post leaves the goal unclaimed so it can be retried.
                await SaveAsync().ConfigureAwait(false);
                ActivityEvents.RecordBacklogGoalCompleted(year);
                return result;
            }
            return null;
        }
    }
}
