/*
 * Keeps speedrun categories, splits and attempts in three in-memory lists, each loaded once from
 * its own encrypted file in the data folder and written back whole after every applied change. One
 * SemaphoreSlim guards all three lists: the loader, the background hydration task, the mutations
 * and the synchronous query wrapper all take it before touching them. Queries do not load
 * anything, so a caller must have awaited EnsureLoadedAsync first; each mutation awaits it itself,
 * so its change merges into what was on disk. Files absent at load are filled later from the sync
 * server, files present are offered for a one-time push, and each applied mutation writes locally
 * and then starts a push of the whole list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Persistence for speedrun categories, splits, and attempts.
///
/// When an encrypted file fails to decrypt, the <see cref="Tampered"/> event is raised so the UI can warn the user.
/// </summary>
public sealed class SpeedrunDataStore
{
    private readonly EvmeRen.Services.Core.SecureFileService _secure;
    private readonly string _categoriesPath;
    private readonly string _splitsPath;
    private readonly string _attemptsPath;
    /// <summary>
    /// Set once, inside the gate, after all three reads. It is checked first without the lock so
    /// later calls return at once, and again under the lock so two concurrent first calls load only
    /// once.
    /// </summary>
    private bool _loaded;

    /// <summary>Raised when one of the encrypted files fails to decrypt. Argument is the full file path.</summary>
    public event Action<string>? Tampered;

    /// <summary>
    /// Paths are fixed here from the data folder, so this instance keeps using the folder that was
    /// current at construction.
    /// </summary>
    public SpeedrunDataStore(EvmeRen.Services.Core.SecureFileService secure)
    {
        _secure = secure ?? throw new ArgumentNullException(nameof(secure));
        string dataFolderPath = EvmeRen.Services.Core.SettingsService.GetDataFolderPath();
        _categoriesPath = System.IO.Path.Combine(dataFolderPath, "SP2CT.sysdat");
        _splitsPath     = System.IO.Path.Combine(dataFolderPath, "SP3SP.sysdat");
        _attemptsPath   = System.IO.Path.Combine(dataFolderPath, "SP4AT.sysdat");
    }

    /// <summary>
    /// Each list holds every record of its kind across all targets and categories; the queries
    /// filter it on each call.
    /// </summary>
    private readonly List<SpeedrunCategory> _categories = new();
    private readonly List<SpeedrunSplit> _splits = new();
    private readonly List<SpeedrunAttempt> _attempts = new();
    /// <summary>
    /// Count of one gives a single holder at a time, shared by the async WaitAsync callers and the
    /// blocking Wait in Locked.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task EnsureLoadedAsync()
    {
        if (_loaded) { return; }
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_loaded) { return; }

            // ── Read local files first (fast, no network) ────────────────────────────────────────
            bool categoriesExisted = File.Exists(_categoriesPath);
            // Existence is taken before the read, so a file that is present but yields null still
            // counts as existing and takes the push path below rather than hydration.
            List<SpeedrunCategory>? cats = await _secure.ReadSecure<List<SpeedrunCategory>>(_categoriesPath).ConfigureAwait(false);
            // Runs right after each read because it inspects the service's latest tamper state;
            // the path comparison keeps one file's failure from being reported under another
            // file's name.
            CheckTamper(_categoriesPath);
            // A null result leaves the list empty instead of failing the load.
            if (cats != null) { _categories.AddRange(cats); }

            bool splitsExisted = File.Exists(_splitsPath);
            List<SpeedrunSplit>? splits = await _secure.ReadSecure<List<SpeedrunSplit>>(_splitsPath).ConfigureAwait(false);
            CheckTamper(_splitsPath);
            if (splits != null) { _splits.AddRange(splits); }

            bool attemptsExisted = File.Exists(_attemptsPath);
            List<SpeedrunAttempt>? attempts = await _secure.ReadSecure<List<SpeedrunAttempt>>(_attemptsPath).ConfigureAwait(false);
            CheckTamper(_attemptsPath);
            if (attempts != null) { _attempts.AddRange(attempts); }

            _loaded = true;

            // ── If a local file is missing (fresh install / wiped), fire a background hydration ──
            // from the server. Happens AFTER _loaded=true so callers can immediately read local data
            // without startup blocking.
            if (!categoriesExisted || !splitsExisted || !attemptsExisted)
            {
                // The flags are passed through so only missing files are pulled; for example, if
                // only the splits file was missing, only "speedrun.splits" is fetched.
                HydrateFromServerFireAndForget(categoriesExisted, splitsExisted, attemptsExisted);
            }

            // ── First-install push of whatever we have locally (if the file existed before) ──────
            if (categoriesExisted)
            {
                // Copied inside the gate, so whenever the lambda is invoked it returns the list as
                // loaded, unaffected by later changes to _categories.
                List<SpeedrunCategory> categoriesSnapshot = _categories.ToList();
                SpeedrunSyncHelper.PushChunkedIfNeverPushed("speedrun.categories", () => categoriesSnapshot, 200000);
            }
            if (splitsExisted)
            {
                List<SpeedrunSplit> splitsSnapshot = _splits.ToList();
                SpeedrunSyncHelper.PushChunkedIfNeverPushed("speedrun.splits", () => splitsSnapshot, 200000);
            }
            if (attemptsExisted)
            {
                List<SpeedrunAttempt> attemptsSnapshot = _attempts.ToList();
                SpeedrunSyncHelper.PushChunkedIfNeverPushed("speedrun.attempts", () => attemptsSnapshot, 200000);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>Background hydration: pulls missing data from the sync server and caches it locally.</summary>
    private void HydrateFromServerFireAndForget(bool categoriesExisted, bool splitsExisted, bool attemptsExisted)
    {
        // Started inside the gate but not awaited, so EnsureLoadedAsync releases the gate first;
        // the task then takes the gate for each merge on its own.
        _ = Task.Run(async () =>
        {
            try
            {
                if (!categoriesExisted)
                {
                    // The pull runs outside the gate so queries and saves continue during the
                    // network call; the gate is held only to merge and write.
                    List<SpeedrunCategory> pulled = await SpeedrunSyncHelper.PullChunkedAsync<SpeedrunCategory>("speedrun.categories").ConfigureAwait(false);
                    if (pulled.Count > 0)
                    {
                        await _gate.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            foreach (SpeedrunCategory c in pulled)
                            {
                                if (c is null) continue;
                                // Local entries win: a pulled category whose Id is already
                                // present, for instance one saved while the pull ran, is skipped.
                                if (!_categories.Any(x => x.Id == c.Id)) _categories.Add(c);
                            }
                            // The whole merged list is written, not only the pulled items.
                            await _secure.WriteSecure(_categoriesPath, _categories).ConfigureAwait(false);
                        }
                        finally { _gate.Release(); }
                    }
                }
                if (!splitsExisted)
                {
                    List<SpeedrunSplit> pulled = await SpeedrunSyncHelper.PullChunkedAsync<SpeedrunSplit>("speedrun.splits").ConfigureAwait(false);
                    if (pulled.Count > 0)
                    {
                        await _gate.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            foreach (SpeedrunSplit s in pulled)
                            {
                                if (s is null) continue;
                                // Pulled splits are appended as they come, with no Id comparison.
                                _splits.Add(s);
                            }
                            await _secure.WriteSecure(_splitsPath, _splits).ConfigureAwait(false);
                        }
                        finally { _gate.Release(); }
                    }
                }
                if (!attemptsExisted)
                {
                    List<SpeedrunAttempt> pulled = await SpeedrunSyncHelper.PullChunkedAsync<SpeedrunAttempt>("speedrun.attempts").ConfigureAwait(false);
                    if (pulled.Count > 0)
                    {
                        await _gate.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            foreach (SpeedrunAttempt a in pulled)
                            {
                                if (a is null) continue;
                                // Same merge rule as categories: an attempt whose Id is already
                                // stored locally is kept and the pulled one dropped.
                                if (!_attempts.Any(x => x.Id == a.Id)) _attempts.Add(a);
                            }
                            await _secure.WriteSecure(_attemptsPath, _attempts).ConfigureAwait(false);
                        }
                        finally { _gate.Release(); }
                    }
                }
            }
            catch { /* hydration is best-effort — local is still functional */ }
        });
    }

    private void CheckTamper(string path)
    {
        if (_secure.TamperDetected
            && string.Equals(_secure.TamperedFilePath, path, StringComparison.OrdinalIgnoreCase))
        {
            Tampered?.Invoke(path);
        }
    }

    // ── Queries ──────────────────────────────────────────────────────────────────────────────
    // The lists are copied under the gate, so a save or hydration running on another thread
    // cannot change them during the copy.
    private T Locked<T>(Func<T> query)
    {
        // Blocking Wait because the query methods are synchronous; the calling thread waits until
        // any save or merge releases the gate, including the time of its file write.
        _gate.Wait();
        try { return query(); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Each query returns a new list, so callers can keep or enumerate it while the store changes.
    /// </summary>
    public IReadOnlyList<SpeedrunCategory> GetCategories(string targetId) =>
        Locked(() => _categories.Where(c => c.TargetId == targetId).ToList());

    /// <summary>True once any speedrun categories exist locally.</summary>
    public bool HasAnyCategories() => _categories.Count > 0;

    /// <summary>Returns every category across all games.</summary>
    public IReadOnlyList<SpeedrunCategory> GetAllCategories() => Locked(() => _categories.ToList());

    /// <summary>
    /// Sorted by Order; OrderBy is stable, so splits with equal Order keep their stored sequence.
    /// </summary>
    public IReadOnlyList<SpeedrunSplit> GetSplits(string categoryId) =>
        Locked(() => _splits.Where(s => s.CategoryId == categoryId).OrderBy(s => s.Order).ToList());

    public IReadOnlyList<SpeedrunAttempt> GetAttempts(string targetId, string categoryId) =>
        Locked(() => _attempts.Where(a => a.TargetId == targetId && a.CategoryId == categoryId).ToList());

    /// <summary>All attempts for a given target, across every category.</summary>
    public IReadOnlyList<SpeedrunAttempt> GetAttemptsForTarget(string targetId) =>
        Locked(() => _attempts.Where(a => a.TargetId == targetId).ToList());

    public IReadOnlyList<SpeedrunAttempt> GetAllAttempts() => Locked(() => _attempts.ToList());

    // ── Mutations ──
    public async Task SaveCategoryAsync(SpeedrunCategory category)
    {
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Upsert by Id: remove then append, so an edited category moves to the end of the
            // list.
            _categories.RemoveAll(c => c.Id == category.Id);
            _categories.Add(category);
            await _secure.WriteSecure(_categoriesPath, _categories).ConfigureAwait(false);
            // The push receives a copy made under the gate, so later mutations do not change what
            // is sent.
            SpeedrunSyncHelper.PushChunkedFireAndForget("speedrun.categories", _categories.ToList(), 200000);
        }
        finally { _gate.Release(); }
    }

    public async Task SaveSplitsAsync(string categoryId, IEnumerable<SpeedrunSplit> splits)
    {
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Replaces the category's whole split set; an empty sequence clears it, and the
            // supplied splits are appended as given without checking their CategoryId.
            _splits.RemoveAll(s => s.CategoryId == categoryId);
            _splits.AddRange(splits);
            await _secure.WriteSecure(_splitsPath, _splits).ConfigureAwait(false);
            SpeedrunSyncHelper.PushChunkedFireAndForget("speedrun.splits", _splits.ToList(), 200000);
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteCategoryAsync(string categoryId)
    {
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _categories.RemoveAll(c => c.Id == categoryId);
            _splits.RemoveAll(s => s.CategoryId == categoryId);
            // Attempts referencing this category are left untouched.
            await _secure.WriteSecure(_categoriesPath, _categories).ConfigureAwait(false);
            // Both files are written before either push starts.
            await _secure.WriteSecure(_splitsPath, _splits).ConfigureAwait(false);
            SpeedrunSyncHelper.PushChunkedFireAndForget("speedrun.categories", _categories.ToList(), 200000);
            SpeedrunSyncHelper.PushChunkedFireAndForget("speedrun.splits", _splits.ToList(), 200000);
        }
        finally { _gate.Release(); }
    }

    public async Task AppendAttemptAsync(SpeedrunAttempt attempt)
    {
        if (attempt is null) { return; }
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Replace any prior entry with the same id (defensive — callers shouldn't try this).
            int idx = _attempts.FindIndex(a => a.Id == attempt.Id);
            // Replacing at the found index keeps the attempt's position in the list.
            if (idx >= 0) { _attempts[idx] = attempt; } else { _attempts.Add(attempt); }
            await _secure.WriteSecure(_attemptsPath, _attempts).ConfigureAwait(false);
            SpeedrunSyncHelper.PushChunkedFireAndForget("speedrun.attempts", _attempts.ToList(), 200000);
        }
        finally { _gate.Release(); }
    }

    public async Task UpdateAttemptAsync(SpeedrunAttempt attempt)
    {
        if (attempt is null) { return; }
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            int idx = _attempts.FindIndex(a => a.Id == attempt.Id);
            // An unknown Id is appended rather than rejected, so this acts the same as
            // AppendAttemptAsync.
            if (idx >= 0) { _attempts[idx] = attempt; } else { _attempts.Add(attempt); }
            await _secure.WriteSecure(_attemptsPath, _attempts).ConfigureAwait(false);
            SpeedrunSyncHelper.PushChunkedFireAndForget("speedrun.attempts", _attempts.ToList(), 200000);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Permanently removes an attempt. Refuses integrity-flagged attempts.
    /// Returns true on success, false if the id isn't found or the attempt is flagged for integrity.
    /// </summary>
    public async Task<bool> DeleteAttemptAsync(string attemptId)
    {
        // A null or empty id returns false before any load or lock.
        if (string.IsNullOrEmpty(attemptId)) { return false; }
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            int idx = _attempts.FindIndex(a => a.Id == attemptId);
            if (idx < 0) { return false; }
            // A flagged attempt stays in the list and the file is not rewritten.
            if (_attempts[idx].IsIntegrityFlagged) { return false; }
            _attempts.RemoveAt(idx);
            await _secure.WriteSecure(_attemptsPath, _attempts).ConfigureAwait(false);
            SpeedrunSyncHelper.PushChunkedFireAndForget("speedrun.attempts", _attempts.ToList(), 200000);
            return true;
        }
        finally { _gate.Release(); }
    }
}
