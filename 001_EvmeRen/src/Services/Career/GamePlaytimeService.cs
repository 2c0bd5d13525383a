/*
 * Keeps per-game playtime totals and a capped history of finished sessions in one data file, read
 * and written through SecureFileService. An in-memory copy is loaded on first use by most mutating
 * methods and written back whole after a change. One single-slot semaphore serialises every read
 * and write of the file, while the Get methods read the cached copy without it and return empty
 * results until something has loaded it. Live deltas, launch counts and completed sessions all
 * land in the same per-game record keyed by game id. ReKeyAsync and RemoveRecordAsync move or drop
 * a game's record and its sessions together, and PlaytimeUpdated fires after a launch or a
 * completed session once the lock is released.
 */
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Career
{
    public class GamePlaytimeService
    {
        private const string DataFileName = "GPT9X.sysdat";
        /// <summary>
        /// Upper bound on stored sessions; the oldest entries are dropped first when an append
        /// exceeds it.
        /// </summary>
        private const int MaxRetainedSessions = 2000;
        /// <summary>
        /// Serialises every file read and write; SemaphoreSlim is not reentrant, so code holding it
        /// must not call another method here that waits on it.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _semaphore = new(1, 1);
        private readonly SecureFileService _secureFileService;
        /// <summary>
        /// Null until first loaded; after that, mutators change this object in place before writing
        /// it whole to disk.
        /// </summary>
        private GamePlaytimeData? _cachedData;

        public event System.EventHandler<GamePlaytimeRecord>? PlaytimeUpdated;

        public GamePlaytimeService(SecureFileService secureFileService)
        {
            _secureFileService = secureFileService ?? throw new System.ArgumentNullException(nameof(secureFileService));
        }

        private static string GetFilePath()
        {
            string dataFolder = SettingsService.GetDataFolderPath();
            return System.IO.Path.Combine(dataFolder, DataFileName);
        }

        /// <summary>
        /// The Get methods below return 0, null or empty lists while this is false.
        /// </summary>
        public bool IsLoaded => _cachedData != null;

        /// <summary>
        /// Reads the file only on the first call; later calls return the same cached object, so
        /// callers share it and see later changes. A null read result becomes an empty store that
        /// is cached but not written until something changes.
        /// </summary>
        public async System.Threading.Tasks.Task<GamePlaytimeData> LoadAsync()
        {
            await _semaphore.WaitAsync();
            try
            {
                if (_cachedData != null) return _cachedData;
                var data = await _secureFileService.ReadSecure<GamePlaytimeData>(GetFilePath());
                _cachedData = data ?? new GamePlaytimeData();
                return _cachedData;
            }
            finally { _semaphore.Release(); }
        }

        /// <summary>
        /// The cache is replaced by the caller's object only after the write succeeds; a failed
        /// write throws to the caller and leaves the previous cache in place.
        /// </summary>
        public async System.Threading.Tasks.Task SaveAsync(GamePlaytimeData data)
        {
            if (data == null) return;
            await _semaphore.WaitAsync();
            try
            {
                data.LastUpdated = System.DateTime.UtcNow;
                await _secureFileService.WriteSecure(GetFilePath(), data);
                _cachedData = data;
            }
            finally { _semaphore.Release(); }
        }

        /// <summary>
        /// Adds running-session seconds to the game's record and writes at once; unlike the launch
        /// and session methods, it raises no PlaytimeUpdated event.
        /// </summary>
        public async System.Threading.Tasks.Task AccrueLiveDeltaAsync(
            string gameId,
            long deltaTotalSeconds,
            long deltaActiveSeconds,
            System.DateTime startedUtc,
            string? exePath,
            string? platform)
        {
            // Zero or negative total deltas are dropped entirely, while a negative active delta is
            // clamped to zero so the total still counts.
            if (string.IsNullOrEmpty(gameId) || deltaTotalSeconds <= 0) return;
            if (deltaActiveSeconds < 0) deltaActiveSeconds = 0;

            await _semaphore.WaitAsync();
            try
            {
                // Same lazy load as LoadAsync, done inline because calling LoadAsync here would
                // wait on the semaphore this method already holds.
                if (_cachedData == null)
                {
                    var loaded = await _secureFileService.ReadSecure<GamePlaytimeData>(GetFilePath());
                    _cachedData = loaded ?? new GamePlaytimeData();
                }

                var data = _cachedData;
                // A missing entry and a stored null both get a fresh record under this id.
                if (!data.Records.TryGetValue(gameId, out var record) || record == null)
                {
                    record = new GamePlaytimeRecord { GameId = gameId };
                    data.Records[gameId] = record;
                }

                record.TotalSeconds += deltaTotalSeconds;
                record.ActiveSeconds += deltaActiveSeconds;
                // First-played is set only while still unset, falling back to now when no start
                // time was given.
                if (record.FirstPlayedUtc == default)
                    record.FirstPlayedUtc = startedUtc == default ? System.DateTime.UtcNow : startedUtc;
                record.LastPlayedUtc = System.DateTime.UtcNow;
                data.LastUpdated = System.DateTime.UtcNow;

                await _secureFileService.WriteSecure(GetFilePath(), data);
                _cachedData = data;
            }
            catch (System.Exception ex)
            {
                // Errors, including a failed write, are logged and swallowed; changes already made
                // to the cached record stay in memory and go out with the next successful write.
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"GamePlaytimeService.AccrueLiveDeltaAsync (suppressed): {ex.Message}");
            }
            finally { _semaphore.Release(); }
        }

        public async System.Threading.Tasks.Task AppendCompletedSessionAsync(
            GamePlaySession session,
            long aggregateTailTotalSeconds,
            long aggregateTailActiveSeconds)
        {
            if (session == null || string.IsNullOrEmpty(session.GameId)) return;
            if (aggregateTailTotalSeconds < 0) aggregateTailTotalSeconds = 0;
            if (aggregateTailActiveSeconds < 0) aggregateTailActiveSeconds = 0;

            // Declared outside the try so the event below can be raised after the semaphore is
            // released.
            GamePlaytimeRecord? record = null;
            await _semaphore.WaitAsync();
            try
            {
                if (_cachedData == null)
                {
                    var loaded = await _secureFileService.ReadSecure<GamePlaytimeData>(GetFilePath());
                    _cachedData = loaded ?? new GamePlaytimeData();
                }

                var data = _cachedData;
                // A session without an id is given a new GUID, which changes the caller's object.
                if (string.IsNullOrEmpty(session.Id)) session.Id = System.Guid.NewGuid().ToString();

                data.Sessions.Add(session);
                // Example: with 2001 stored sessions, RemoveRange(0, 1) drops the single oldest
                // one at the front.
                if (data.Sessions.Count > MaxRetainedSessions)
                    data.Sessions.RemoveRange(0, data.Sessions.Count - MaxRetainedSessions);

                if (data.Records.TryGetValue(session.GameId, out var existing) && existing != null)
                    record = existing;
                else
                {
                    record = new GamePlaytimeRecord { GameId = session.GameId };
                    data.Records[session.GameId] = record;
                }

                // Totals grow only by the tail amounts passed in; session.TotalSeconds is used
                // only for the best-session check.
                record.TotalSeconds += aggregateTailTotalSeconds;
                record.ActiveSeconds += aggregateTailActiveSeconds;
                if (session.TotalSeconds > record.BestSessionSeconds)
                    record.BestSessionSeconds = session.TotalSeconds;
                if (record.FirstPlayedUtc == default)
                    record.FirstPlayedUtc = session.StartedUtc == default ? System.DateTime.UtcNow : session.StartedUtc;
                // Unlike first-played, last-played is overwritten on every completed session, even
                // by an earlier end time.
                record.LastPlayedUtc = session.EndedUtc == default ? System.DateTime.UtcNow : session.EndedUtc;
                data.LastUpdated = System.DateTime.UtcNow;

                await _secureFileService.WriteSecure(GetFilePath(), data);
                _cachedData = data;
            }
            catch (System.Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"GamePlaytimeService.AppendCompletedSessionAsync (suppressed): {ex.Message}");
            }
            finally { _semaphore.Release(); }

            if (record != null)
            {
                // Raised outside the lock so a handler can call back into this service; the
                // handler gets the live cached record, and anything it throws is swallowed.
                try { PlaytimeUpdated?.Invoke(this, record); } catch { }
            }
        }

        public async System.Threading.Tasks.Task RecordLaunchAsync(string gameId, System.DateTime startedUtc)
        {
            if (string.IsNullOrEmpty(gameId)) return;
            GamePlaytimeRecord? record = null;
            await _semaphore.WaitAsync();
            try
            {
                if (_cachedData == null)
                {
                    var loaded = await _secureFileService.ReadSecure<GamePlaytimeData>(GetFilePath());
                    _cachedData = loaded ?? new GamePlaytimeData();
                }

                var data = _cachedData;
                if (!data.Records.TryGetValue(gameId, out var existing) || existing == null)
                {
                    existing = new GamePlaytimeRecord { GameId = gameId };
                    data.Records[gameId] = existing;
                }

                record = existing;
                // Only the launch count changes here; time totals and last-played are left alone.
                record.LaunchCount += 1;
                if (record.FirstPlayedUtc == default)
                    record.FirstPlayedUtc = startedUtc == default ? System.DateTime.UtcNow : startedUtc;
                data.LastUpdated = System.DateTime.UtcNow;

                await _secureFileService.WriteSecure(GetFilePath(), data);
                _cachedData = data;
            }
            catch (System.Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"GamePlaytimeService.RecordLaunchAsync (suppressed): {ex.Message}");
            }
            finally { _semaphore.Release(); }

            if (record != null)
            {
                try { PlaytimeUpdated?.Invoke(this, record); } catch { }
            }
        }

        /// <summary>
        /// Reads without the semaphore and returns 0 before any load.
        /// </summary>
        public long GetTotalTrackedSeconds()
        {
            var data = _cachedData;
            if (data == null) return 0;
            long total = 0;
            foreach (var r in data.Records.Values) total += r.TotalSeconds;
            return total;
        }

        public GamePlaytimeRecord? GetRecord(string gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return null;
            var data = _cachedData;
            if (data == null) return null;
            // Returns the live cached record, not a copy, so a caller's edits alter what the next
            // write saves.
            return data.Records.TryGetValue(gameId, out var rec) ? rec : null;
        }

        public System.Collections.Generic.IReadOnlyList<GamePlaytimeRecord> GetAllRecords()
        {
            var data = _cachedData;
            if (data == null) return System.Array.Empty<GamePlaytimeRecord>();
            // The returned list is separate from the store, but it holds the same record objects.
            return SnapshotCollection(data.Records.Values);
        }

        public System.Collections.Generic.IReadOnlyList<GamePlaySession> GetAllSessions()
        {
            var data = _cachedData;
            if (data == null) return System.Array.Empty<GamePlaySession>();
            return SnapshotCollection(data.Sessions);
        }

        /// <summary>
        /// The Get methods copy without the semaphore while a writer may be changing the
        /// collection, so a copy that throws InvalidOperationException is retried up to four times.
        /// After that, a manual enumeration keeps whatever items it reached before failing, so the
        /// result can be partial.
        /// </summary>
        private static System.Collections.Generic.List<T> SnapshotCollection<T>(System.Collections.Generic.ICollection<T> source)
        {
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    return new System.Collections.Generic.List<T>(source);
                }
                catch (System.InvalidOperationException)
                {
                }
            }
            var fallback = new System.Collections.Generic.List<T>(source.Count + 8);
            try
            {
                foreach (var item in source) fallback.Add(item);
            }
            catch (System.InvalidOperationException)
            {
            }
            return fallback;
        }

        /// <summary>
        /// Copies only the launch count onto the game; playtime totals are not transferred.
        /// </summary>
        public void ApplyToGameData(EvmeRen.Models.GameData game, GamePlaytimeRecord record)
        {
            if (game == null || record == null) return;
            game.LaunchCount = record.LaunchCount;
        }

        /// <summary>
        /// Moves a game's record and sessions from oldId to newId, merging into any record already
        /// stored under newId; null, empty or identical ids do nothing.
        /// </summary>
        public async System.Threading.Tasks.Task ReKeyAsync(string? oldId, string? newId)
        {
            if (string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newId)) return;
            if (string.Equals(oldId, newId, System.StringComparison.Ordinal)) return;

            await _semaphore.WaitAsync();
            try
            {
                if (_cachedData == null)
                {
                    var loaded = await _secureFileService.ReadSecure<GamePlaytimeData>(GetFilePath());
                    _cachedData = loaded ?? new GamePlaytimeData();
                }

                var data = _cachedData;
                bool changed = false;

                if (data.Records.TryGetValue(oldId, out var oldRec) && oldRec != null)
                {
                    // Merge example: old 3600 s and 2 launches into new 1800 s and 1 launch gives
                    // 5400 s and 3 launches, keeping the earliest set first-played, the latest
                    // last-played and the larger best session.
                    if (data.Records.TryGetValue(newId, out var newRec) && newRec != null)
                    {
                        newRec.TotalSeconds += oldRec.TotalSeconds;
                        newRec.ActiveSeconds += oldRec.ActiveSeconds;
                        newRec.LaunchCount += oldRec.LaunchCount;
                        if (oldRec.BestSessionSeconds > newRec.BestSessionSeconds)
                            newRec.BestSessionSeconds = oldRec.BestSessionSeconds;
                        if (oldRec.FirstPlayedUtc != default
                            && (newRec.FirstPlayedUtc == default || oldRec.FirstPlayedUtc < newRec.FirstPlayedUtc))
                            newRec.FirstPlayedUtc = oldRec.FirstPlayedUtc;
                        if (oldRec.LastPlayedUtc > newRec.LastPlayedUtc)
                            newRec.LastPlayedUtc = oldRec.LastPlayedUtc;
                        newRec.GameId = newId;
                    }
                    else
                    {
                        // With no record under newId, the old object itself moves to the new key
                        // with its GameId updated.
                        oldRec.GameId = newId;
                        data.Records[newId] = oldRec;
                    }
                    data.Records.Remove(oldId);
                    changed = true;
                }

                // Sessions are re-keyed even when no record existed under oldId.
                foreach (var s in data.Sessions)
                {
                    if (s != null && string.Equals(s.GameId, oldId, System.StringComparison.Ordinal))
                    {
                        s.GameId = newId;
                        changed = true;
                    }
                }

                // The file is written only when a record or session actually moved.
                if (changed)
                {
                    data.LastUpdated = System.DateTime.UtcNow;
                    await _secureFileService.WriteSecure(GetFilePath(), data);
                    _cachedData = data;
                }
            }
            catch (System.Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"GamePlaytimeService.ReKeyAsync (suppressed): {ex.Message}");
            }
            finally { _semaphore.Release(); }
        }

        public async System.Threading.Tasks.Task RemoveRecordAsync(string? gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return;

            await _semaphore.WaitAsync();
            try
            {
                if (_cachedData == null)
                {
                    var loaded = await _secureFileService.ReadSecure<GamePlaytimeData>(GetFilePath());
                    _cachedData = loaded ?? new GamePlaytimeData();
                }

                var data = _cachedData;
                // Remove reports whether the key existed; removed sessions show up as a drop in
                // the session count.
                bool changed = data.Records.Remove(gameId);
                int before = data.Sessions.Count;
                data.Sessions.RemoveAll(s => s != null && string.Equals(s.GameId, gameId, System.StringComparison.Ordinal));
                if (data.Sessions.Count != before) changed = true;
                if (changed)
                {
                    data.LastUpdated = System.DateTime.UtcNow;
                    await _secureFileService.WriteSecure(GetFilePath(), data);
                    _cachedData = data;
                }
            }
            catch (System.Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"GamePlaytimeService.RemoveRecordAsync (suppressed): {ex.Message}");
            }
            finally { _semaphore.Release(); }
        }

        /// <summary>
        /// Puts the store on disk once a session has ended, so the session the coordinator appended
        /// survives an abrupt exit.
        /// </summary>
        public async System.Threading.Tasks.Task RecordSessionEndedAsync(GamePlaySession session)
        {
            // The session is only checked here, not stored; the flush writes whatever the cache
            // holds.
            if (session == null || string.IsNullOrEmpty(session.GameId)) return;
            await FlushAsync();
        }

        /// <summary>
        /// Does nothing before a load; unlike the other writers, a failed write throws to the
        /// caller.
        /// </summary>
        public async System.Threading.Tasks.Task FlushAsync()
        {
            await _semaphore.WaitAsync();
            try
            {
                if (_cachedData != null)
                {
                    _cachedData.LastUpdated = System.DateTime.UtcNow;
                    await _secureFileService.WriteSecure(GetFilePath(), _cachedData);
                }
            }
            finally { _semaphore.Release(); }
        }
    }
}
