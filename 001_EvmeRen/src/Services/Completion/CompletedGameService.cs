using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Completion
{
    /// <summary>
    /// Owns the cached completed-game data and the on-disk file. Every read-modify-save goes
    /// through _semaphore, and events and server pushes fire only after the semaphore is released
    /// so listeners can call back into the service without deadlocking.
    /// </summary>
    public class CompletedGameService
    {
        private const string DataFileName = "CG4XR.sysdat";
        private readonly SecureFileService _secureFileService;
        /// <summary>
        /// Not reentrant: a method holding it must call LoadInternalAsync, never LoadAsync, or it
        /// waits on itself forever.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private CompletedGameData? _cachedData;

        // One-time backfill flags
        private bool _serverBackfilled = false;
        /// <summary>
        /// Session-only flag, reset on each app start, so the reconcile runs at most once per
        /// process after a successful fetch.
        /// </summary>
        private bool _serverReconciled = false; // one-shot cross-PC reconcile

        public CompletedGameService(SecureFileService secureFileService)
        {
            _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));
        }

        private string GetFilePath()
        {
            var folder = SettingsService.GetDataFolderPath();
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return Path.Combine(folder, DataFileName);
        }

        public event EventHandler<CompletedGame>? GameAdded;
        public event EventHandler<CompletedGame>? GameUpdated;
        public event EventHandler<CompletedGame>? GameRemoved;
        public event EventHandler? DataChanged;

        /// <summary>
        /// Number of completed games in the in-memory cache, or 0 when nothing has been loaded yet.
        /// </summary>
        public int CachedCompletedCount
        {
            // Reads the cache without the semaphore and never triggers a load, so it stays 0 until
            // some load has run.
            get => _cachedData?.Games?.Count ?? 0;
        }

        /// <summary>
        /// Load the entire completed games data from disk.
        /// </summary>
        public async Task<CompletedGameData> LoadAsync()
        {
            await _semaphore.WaitAsync();
            try
            {
                // Once cached, later calls return the same instance. Deduplication and the
                // backfill push therefore run only on the load that actually reads the file.
                if (_cachedData != null)
                    return _cachedData;

                var path = GetFilePath();
                var data = await _secureFileService.ReadSecure<CompletedGameData>(path);
                // A missing or unreadable file yields an empty data set rather than null, so
                // callers can always enumerate Games.
                _cachedData = data ?? new CompletedGameData();

                // Collapse pre-dedup double rows using the shared key. Runs before the backfill push so the
                // backfilled set is already clean.
                if (DeduplicateInPlace(_cachedData))
                    await SaveAsync(_cachedData);

                // One-time backfill: push all existing games to server on first load
                if (!_serverBackfilled)
                {
                    // Set before the push so a second load in the same session never re-sends the
                    // whole list, even if the push fails.
                    _serverBackfilled = true;
                    var toPush = _cachedData?.Games?.ToList() ?? new List<CompletedGame>();
                    if (toPush.Count > 0)
                        App.Services.GetService<CompletedGamesClient>()?.PushBatch(toPush);
                }

                return _cachedData;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Save the completed games data to disk.
        /// </summary>
        private async Task SaveAsync(CompletedGameData data)
        {
            // SaveAsync takes no lock itself; every caller must already hold _semaphore.
            data.LastModifiedAt = DateTime.UtcNow;
            var path = GetFilePath();
            await _secureFileService.WriteSecure(path, data);
            // Replaces the cache with the saved instance, so cache and file agree after each
            // write.
            _cachedData = data;
        }

        /// <summary>
        /// Add a new completed game entry (award Economy points by default). With saveNow false the
        /// entry goes into the cache at once and the file write is left to a quiet background save,
        /// so a sweep adding many games doesn't wait on the disk for each.
        /// </summary>
        public async Task<bool> AddAsync(CompletedGame game, bool awardEconomy = true, bool saveNow = true, bool reconcile = false)
        {
            // reconcile runs the cross-PC reconcile first, so a copy recorded on another PC is seen as a duplicate.
            if (reconcile) await ReconcileFromServerAsync();
            await _semaphore.WaitAsync();
            try
            {
                var data = await LoadInternalAsync();
                // Use the shared dedupe key so a duplicate is rejected.
                var newKey = GetDedupeKey(game);
                // Key comparison is case-insensitive, so "src:ABC" and "src:abc" count as the same
                // game.
                if (data.Games.Any(g => string.Equals(GetDedupeKey(g), newKey, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }

                // DateRecorded is overwritten here, so any value the caller set is ignored.
                game.DateRecorded = DateTime.UtcNow;
                game.ComputeYearsLate();
                data.Games.Add(game);
                if (saveNow) await SaveAsync(data);
            }
            finally
            {
                _semaphore.Release();
            }
            if (!saveNow) _ = PersistQuietlyAsync();

            // Points are awarded outside the lock, and only after a successful insert, so a
            // rejected duplicate never awards.
            if (awardEconomy)
            {
                EconomyHooks.GameMarkedComplete(game.GameTitle);
                if (game.HundredPercent) EconomyHooks.GameHundredPercented(game.GameTitle);
            }


            var serverClient = App.Services.GetService<CompletedGamesClient>();
            serverClient?.PushOne(game);

            GameAdded?.Invoke(this, game);
            DataChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Check if a completed entry already exists by sourceGameId (synchronous, uses cache).
        /// </summary>
        public bool IsAlreadyCompleted(string sourceGameId)
        {
            // The sync variant returns false when nothing is loaded yet. That means "not known to
            // be completed", not "confirmed absent".
            if (string.IsNullOrEmpty(sourceGameId) || _cachedData == null) return false;
            return _cachedData.Games.Any(g =>
                !string.IsNullOrEmpty(g.SourceGameId) &&
                g.SourceGameId.Equals(sourceGameId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Check if a completed entry already exists by sourceGameId (async, loads from disk if needed).
        /// </summary>
        public async Task<bool> IsAlreadyCompletedAsync(string sourceGameId)
        {
            if (string.IsNullOrEmpty(sourceGameId)) return false;
            var data = await LoadAsync();
            return data.Games.Any(g =>
                !string.IsNullOrEmpty(g.SourceGameId) &&
                g.SourceGameId.Equals(sourceGameId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Find the completed game with the given sourceGameId (synchronous, cached).</summary>
        public CompletedGame? FindBySourceGameId(string sourceGameId)
        {
            if (string.IsNullOrEmpty(sourceGameId) || _cachedData == null) return null;
            return _cachedData.Games.FirstOrDefault(g =>
                !string.IsNullOrEmpty(g.SourceGameId) &&
                g.SourceGameId.Equals(sourceGameId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Find the completed game with the given sourceGameId (async).</summary>
        public async Task<CompletedGame?> FindBySourceGameIdAsync(string sourceGameId)
        {
            if (string.IsNullOrEmpty(sourceGameId)) return null;
            var data = await LoadAsync();
            return data.Games.FirstOrDefault(g =>
                !string.IsNullOrEmpty(g.SourceGameId) &&
                g.SourceGameId.Equals(sourceGameId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Check if a completed entry already exists for this game (by dedupe key).
        /// Used by caller paths for guards before AddAsync.
        /// </summary>
        public async Task<bool> IsAlreadyCompletedAsync(CompletedGame candidate)
        {
            if (candidate == null) return false;
            var data = await LoadAsync();
            var key = GetDedupeKey(candidate);
            // Uses the same key as AddAsync, so a true result here means AddAsync would reject the
            // candidate.
            return data.Games.Any(g => string.Equals(GetDedupeKey(g), key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Update an existing completed game entry.
        /// </summary>
        public async Task UpdateAsync(CompletedGame game)
        {
            await _semaphore.WaitAsync();
            try
            {
                var data = await LoadInternalAsync();
                var idx = data.Games.FindIndex(g => g.Id == game.Id);
                // An unknown Id is a no-op on disk, but the push and the events below still fire.
                if (idx >= 0)
                {
                    game.ComputeYearsLate();
                    data.Games[idx] = game;
                    await SaveAsync(data);

                }
            }
            finally
            {
                _semaphore.Release();
            }


            var serverClient = App.Services.GetService<CompletedGamesClient>();
            serverClient?.PushOne(game);

            GameUpdated?.Invoke(this, game);
            DataChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Remove a completed game entry by ID.
        /// </summary>
        public async Task RemoveAsync(string gameId)
        {
            CompletedGame? removed = null;
            await _semaphore.WaitAsync();
            try
            {
                var data = await LoadInternalAsync();
                var game = data.Games.FirstOrDefault(g => g.Id == gameId);
                if (game != null)
                {
                    data.Games.Remove(game);
                    // Free the award key so a later re-add of this entry awards again.
                    data.AwardedCompletionIds.Remove(GetDedupeKey(game));
                    await SaveAsync(data);

                    removed = game;
                }
            }
            finally
            {
                _semaphore.Release();
            }

            if (removed != null)
            {
                var delClient = App.Services.GetService<CompletedGamesClient>();
                delClient?.DeleteOne(removed);
                GameRemoved?.Invoke(this, removed);
                DataChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Remove the completed entry that matches a sourceGameId, if any.
        /// Returns true when an entry was found and removed. Otherwise false. Looks the entry up under the
        /// semaphore and reuses RemoveAsync for the target so the server delete and the
        /// DataChanged listeners run normally.
        /// </summary>
        public async Task<bool> RemoveBySourceGameIdAsync(string sourceGameId)
        {
            if (string.IsNullOrEmpty(sourceGameId)) return false;
            // The lock is released before RemoveAsync, which takes it again. Another writer may
            // run in between; RemoveAsync then simply finds no entry.
            await _semaphore.WaitAsync();
            string? id;
            try
            {
                var data = await LoadInternalAsync();
                id = data.Games.FirstOrDefault(g =>
                    !string.IsNullOrEmpty(g.SourceGameId) &&
                    g.SourceGameId.Equals(sourceGameId, StringComparison.OrdinalIgnoreCase))?.Id;
            }
            finally
            {
                _semaphore.Release();
            }

            if (string.IsNullOrEmpty(id)) return false;
            await RemoveAsync(id!);
            return true;
        }

        /// <summary>
        /// Sets the source id on an existing completed entry that has none and whose title matches the
        /// game's name, then pushes the entry to the server. Returns true when an entry was updated.
        /// </summary>
        public async Task<bool> BackfillSourceGameIdAsync(GameData game, string newSourceId)
        {
            if (game == null || string.IsNullOrWhiteSpace(newSourceId)) return false;
            var title = (game.Name ?? string.Empty).Trim();
            if (title.Length == 0) return false;

            var changed = false;
            CompletedGame? updated = null;
            await _semaphore.WaitAsync();
            try
            {
                var data = await LoadInternalAsync();
                // Only rows without any source id qualify, and the first title match wins. Two
                // same-titled games on different systems can both match, but only one is updated.
                var match = data.Games.FirstOrDefault(g =>
                    g != null &&
                    string.IsNullOrWhiteSpace(g.SourceGameId) &&
                    string.Equals((g.GameTitle ?? string.Empty).Trim(), title, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    // Setting a source id changes this row's dedupe key from "title:..." to
                    // "src:...".
                    match.SourceGameId = newSourceId;
                    updated = match;
                    await SaveAsync(data);
                    changed = true;
                }
            }
            finally
            {
                _semaphore.Release();
            }

            if (changed && updated != null)
            {
                var client = App.Services.GetService<CompletedGamesClient>();
                client?.PushOne(updated);
                DataChanged?.Invoke(this, EventArgs.Empty);
            }

            return changed;
        }

        /// <summary>Get all completed games.</summary>
        public async Task<IReadOnlyList<CompletedGame>> GetAllAsync()
        {
            var data = await LoadAsync();
            // The read-only view wraps the live cached list. Later adds and removes show through
            // it, and its items are the cached objects themselves.
            return data.Games.AsReadOnly();
        }

        /// <summary>
        /// Persist the cached completed-game data without firing <see cref="DataChanged"/> or pushing to
        /// the server.
        /// </summary>
        public async Task PersistQuietlyAsync()
        {
            await _semaphore.WaitAsync();
            try
            {
                if (_cachedData != null)
                    await SaveAsync(_cachedData);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// One-shot cross-PC reconcile: pulls the server leaderboard rows and merges any completed games
        /// this PC doesn't have, so the same game completed on another PC shows here without a restore.
        /// Dedupe-preserving. Local eligible games missing on the server are pushed.
        /// Guarded by a session flag; fires DataChanged only if something was added.
        /// </summary>
        public async Task ReconcileFromServerAsync()
        {
            if (_serverReconciled) return;
            try
            {
                var client = App.Services.GetService<CompletedGamesClient>();
                if (client == null) return;
                var serverGames = await client.FetchAllAsync();
                if (serverGames == null) return;
                // A null result or an exception leaves the flag false, so a later call in this
                // session tries again.
                _serverReconciled = true; // mark after a successful fetch so a transient failure retries next time

                // Keys of all rows the server already has, used to find local rows it lacks.
                var serverKeys = new HashSet<string>(
                    serverGames.Where(g => g != null).Select(GetDedupeKey),
                    StringComparer.OrdinalIgnoreCase);

                // Locally-present, leaderboard-eligible games whose dedupe key isn't on the server -> PushBatch so
                // the server adopts the local rows. Collected inside the lock; pushed after the save.
                bool changed = false;
                var localOnly = new List<CompletedGame>();

                await _semaphore.WaitAsync();
                try
                {
                    var data = await LoadInternalAsync();
                    var existingKeys = new HashSet<string>(
                        data.Games.Select(GetDedupeKey),
                        StringComparer.OrdinalIgnoreCase);

                    foreach (var sg in serverGames)
                    {
                        if (sg == null || string.IsNullOrWhiteSpace(sg.GameTitle)) continue;
                        // HashSet.Add returns false for known keys, which also drops server
                        // duplicates of a row added earlier in this loop.
                        if (!existingKeys.Add(GetDedupeKey(sg))) continue;    // already have it locally -> skip
                        // Server rows are inserted as-is except DateRecorded, which drives dedupe
                        // tie-breaks only between rows with equal CompletedDate.
                        sg.DateRecorded = DateTime.UtcNow;                    // local reference ordering only
                        data.Games.Add(sg);
                        changed = true;
                    }
                    // localOnly is computed after the merge, but merged rows came from the server,
                    // so their keys are already in serverKeys and are never pushed back.
                    if (changed) await SaveAsync(data);

                    // Any leaderboard-eligible local game the server doesn't have.
                    // Searched and crowd-verified entries are excluded.
                    localOnly = data.Games
                        .Where(g => g != null && IsLeaderboardEligible(g) && !serverKeys.Contains(GetDedupeKey(g)))
                        .ToList();
                }
                finally { _semaphore.Release(); }

                if (localOnly.Count > 0)
                    client.PushBatch(localOnly); // fire-and-forget; fills the server gap

                // Notify listeners only when something was added so games completed on another PC appear here.
                if (changed) DataChanged?.Invoke(this, EventArgs.Empty);
            }
            catch { /* non-critical: merged rows will sync up on a later run */ }
        }

        // True when a completion counts toward this PC's server leaderboard contributions. Searched
        // (SearchAdded) and crowd-verified (CrowdVerified) completions are local participation only.
        public static bool IsLeaderboardEligible(CompletedGame g)
        {
            // Any other source, including values added to the enum later, counts as eligible.
            if (g.Source == CompletionSource.SearchAdded) return false;
            if (g.Source == CompletionSource.CrowdVerified) return false;
            return true;
        }

        // ---- Completion / point award ledger ----------------------------------------------------
        // One-time point awards are tracked by completion key in AwardedCompletionIds.

        // Determines whether a completion has already been awarded points.
        public async Task<bool> HasBeenAwardedAsync(string completionKey)
        {
            var data = await LoadAsync();
            return data.AwardedCompletionIds.Contains(completionKey);
        }

        // Marks a completion as awarded: LoadInternalAsync then SaveAsync.
        public async Task MarkAwardedAsync(string completionKey)
        {
            await _semaphore.WaitAsync();
            try
            {
                var data = await LoadInternalAsync();
                // Adding an existing key is harmless only if AwardedCompletionIds is a set. The
                // file is still rewritten either way.
                data.AwardedCompletionIds.Add(completionKey);
                await SaveAsync(data);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Dedupe-key precedence: sourceGameId when present, otherwise upper-cased
        /// title + "|sys:" + system. The "src:" / "title:" prefixes keep the two key namespaces from
        /// colliding.
        /// </summary>
        public string GetDedupeKey(CompletedGame game)
        {
            // Example: SourceGameId "123" gives "src:123". No id, title "Doom", system "pc" gives
            // "title:DOOM|sys:PC". A null title or system contributes an empty string.
            if (!string.IsNullOrEmpty(game.SourceGameId))
                return "src:" + game.SourceGameId;
            return "title:" + game.GameTitle?.ToUpperInvariant() + "|sys:" + game.System?.ToUpperInvariant();
        }

        // Group by dedupe key; keep earliest by CompletedDate then DateRecorded; backfill from losers only.
        private bool DeduplicateInPlace(CompletedGameData? data)
        {
            if (data?.Games == null || data.Games.Count < 2) return false;

            // Null rows are filtered here and are therefore dropped from the saved list whenever
            // any duplicate exists.
            var groups = data.Games.Where(g => g != null).GroupBy(GetDedupeKey, StringComparer.OrdinalIgnoreCase).ToList();
            // With no duplicates the method returns before rebuilding the list, so null rows and
            // order stay untouched.
            if (groups.All(grp => grp.Count() == 1)) return false; // no doubles; nothing to touch

            // The rebuilt list follows group order (first occurrence of each key), so a collapsed
            // row moves to where its key first appeared.
            var collapsed = new List<CompletedGame>(data.Games.Count);
            foreach (var group in groups)
            {
                var members = group.ToList();
                if (members.Count == 1) { collapsed.Add(members[0]); continue; }

                // Winner = earliest by CompletedDate, then DateRecorded.
                var keeper = members.OrderBy(g => g.CompletedDate).ThenBy(g => g.DateRecorded).First();

                // Backfill missing metadata fields from losers into the keeper.
                foreach (var loser in members)
                {
                    if (ReferenceEquals(loser, keeper)) continue;
                    // Backfill is fill-only: a keeper's non-blank field is never overwritten, and
                    // among losers the earliest in file order fills first.
                    if (string.IsNullOrWhiteSpace(keeper.Developer) && !string.IsNullOrWhiteSpace(loser.Developer)) keeper.Developer = loser.Developer;
                    if (string.IsNullOrWhiteSpace(keeper.Publisher) && !string.IsNullOrWhiteSpace(loser.Publisher)) keeper.Publisher = loser.Publisher;
                    if (string.IsNullOrWhiteSpace(keeper.Genre) && !string.IsNullOrWhiteSpace(loser.Genre)) keeper.Genre = loser.Genre;
                    if (string.IsNullOrWhiteSpace(keeper.CoverImagePath) && !string.IsNullOrWhiteSpace(loser.CoverImagePath)) keeper.CoverImagePath = loser.CoverImagePath;
                    if (!keeper.HasKnownReleaseDate && loser.HasKnownReleaseDate) keeper.ReleaseDate = loser.ReleaseDate;
                    // Keep 100% if any copy has it.
                    if (loser.HundredPercent) keeper.HundredPercent = true;
                    // Keep the larger recorded value.
                    if (loser.Value > keeper.Value) keeper.Value = loser.Value;
                }

                // Recomputed because ReleaseDate may have been filled in from a loser.
                keeper.ComputeYearsLate();
                collapsed.Add(keeper);
            }

            data.Games = collapsed;
            return true;
        }

        /// <summary>
        /// Invalidate the in-memory cache so the next load reads from disk.
        /// </summary>
        public void InvalidateCache() => _cachedData = null;

        private async Task<CompletedGameData> LoadInternalAsync()
        {
            // Caller must hold _semaphore. This repeats LoadAsync's read but skips dedupe and the
            // backfill push.
            if (_cachedData != null) return _cachedData;
            var path = GetFilePath();
            var data = await _secureFileService.ReadSecure<CompletedGameData>(path);
            _cachedData = data ?? new CompletedGameData();
            return _cachedData;
        }
    }
}
