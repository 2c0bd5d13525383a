using System.IO;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

/// <summary>
/// Keeps <see cref="RomLibraryService"/> aligned with what's actually on disk inside watched folders.
///
/// A single <see cref="FileSystemWatcher"/> tells us a file appeared or vanished but can't tell us
/// *why* — a manual rename, a manual re-add, or genuinely removed files all look identical at the FS
/// layer. This service resolves that ambiguity by hashing: for any ROM-shaped file that vanishes, it
/// looks for a new ROM-shaped file in the same folder with a matching CRC32/MD5. Match → rename
/// (preserves all artwork, metadata, and auto-import history). No match → removed if the game had a
/// hash on file, otherwise marked missing. New file with no hash match → adopted into the library
/// automatically.
///
/// Raises three events on the UI thread so shell code can surface toasts / open a batch review window.
/// </summary>
public class RomWatchReconciliationService : IRomWatchReconciliationService
{
    /// <summary>
    /// Quiet period after the last file event before a folder is reconciled; each new event
    /// restarts it.
    /// </summary>
    private const int DebounceMs = 1500;

    private readonly IAutoImportWatcher _autoWatcher;
    private readonly WatchedFolderStore _store;
    private IRomLibraryService _library;
    private readonly IRomImportService _import;
    private readonly RetroPlatformCatalog _catalog;
    private readonly IPlatformDetector _detector;

    private Dispatcher? _dispatcher;
    private bool _subscribed;

    public event EventHandler<RomReconcileResult>? RenamesDetected;
    public event EventHandler<RomReconcileResult>? AddsDetected;
    public event EventHandler<RomReconcileResult>? MissingDetected;

    // Active watched folders, path → platform. Case-insensitive because Windows paths are.
    private readonly Dictionary<string, RetroPlatform> _watchedFolders = new(StringComparer.OrdinalIgnoreCase);
    // Debounce timers per folder — rescan flurries while a user copies a batch.
    private readonly Dictionary<string, Timer> _debounceTimers = new(StringComparer.OrdinalIgnoreCase);
    // Serialise reconciles per folder so two timers can't fire concurrently and double-hash.
    private readonly Dictionary<string, SemaphoreSlim> _gates = new(StringComparer.OrdinalIgnoreCase);
    // "Something changed while we were reconciling" — an events that lands under a folder that's
    // already mid-pass sets dirty, so the active pass re-runs once when it finishes.
    private readonly Dictionary<string, bool> _dirty = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    public RomWatchReconciliationService(
        IAutoImportWatcher autoWatcher,
        WatchedFolderStore store,
        IRomLibraryService library,
        IRomImportService import,
        RetroPlatformCatalog catalog,
        IPlatformDetector detector)
    {
        _autoWatcher = autoWatcher;
        _store = store;
        _library = library;
        _import = import;
        _catalog = catalog;
        _detector = detector;
    }

    /// <summary>Points the reconciler at the library instance the caller has loaded.</summary>
    public void AttachLibrary(IRomLibraryService library) => _library = library;

    public void Start()
    {
        CaptureDispatcher();
        EnsureSubscribed();

        List<WatchedFolderRecord> records;
        try { records = _store.Load(); }
        catch { records = new(); }

        foreach (var rec in records)
        {
            if (string.IsNullOrWhiteSpace(rec.FolderPath)) continue;
            var platform = _catalog.GetById(rec.PlatformId);
            if (platform == null) continue;
            if (!Directory.Exists(rec.FolderPath)) continue;

            // Folder is registered before the watcher starts so an event raised by Watch can
            // already be routed to it.
            lock (_sync) _watchedFolders[rec.FolderPath] = platform;

            try { _autoWatcher.Watch(platform, rec.FolderPath); } catch { /* non-fatal */ }

            // Kick a reconcile once at startup in case the app was closed while the folder changed.
            ScheduleReconcile(rec.FolderPath);
        }
    }

    public void AddWatch(RetroPlatform platform, string folder)
    {
        if (platform == null || string.IsNullOrWhiteSpace(folder)) return;
        CaptureDispatcher();
        EnsureSubscribed();

        try
        {
            _store.Add(new WatchedFolderRecord
            {
                FolderPath = folder,
                PlatformId = platform.Id,
                AddedUtc = DateTime.UtcNow
            });
        }
        catch { /* persistence is best-effort; watcher still works for this session */ }

        lock (_sync) _watchedFolders[folder] = platform;
        try { _autoWatcher.Watch(platform, folder); } catch { }

        ScheduleReconcile(folder);
    }

    public void RemoveWatch(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return;
        try { _store.Remove(folder); } catch { }
        lock (_sync) _watchedFolders.Remove(folder);
        try { _autoWatcher.Unwatch(folder); } catch { }
    }

    private void CaptureDispatcher()
    {
        // Captured once; later calls keep the first dispatcher even if called from another thread.
        _dispatcher ??= Application.Current?.Dispatcher;
    }

    private void EnsureSubscribed()
    {
        // Removing before adding keeps a handler from being attached twice should the flag ever be
        // reset.
        if (_subscribed) return;
        _autoWatcher.RomDetected -= OnRomDetected;
        _autoWatcher.RomDetected += OnRomDetected;
        _autoWatcher.RomFileRemoved -= OnRomFileRemoved;
        _autoWatcher.RomFileRemoved += OnRomFileRemoved;
        _subscribed = true;
    }

    private void OnRomDetected(object? sender, string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        // Find every watched folder this file lives under and debounce a reconcile for each. A single
        // folder can't conflict with itself because the inner gate serialises passes.
        List<string> folders;
        // Keys are copied under the lock so scheduling, which takes the same lock, runs on a
        // stable list.
        lock (_sync) folders = _watchedFolders.Keys.ToList();
        foreach (var folder in folders)
            if (IsUnder(filePath, folder))
                ScheduleReconcile(folder);
    }

    private void OnRomFileRemoved(object? sender, string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        List<string> folders;
        lock (_sync) folders = _watchedFolders.Keys.ToList();
        foreach (var folder in folders)
            if (IsUnder(filePath, folder))
                ScheduleReconcile(folder);
    }

    private void ScheduleReconcile(string folder)
    {
        lock (_sync)
        {
            if (_debounceTimers.TryGetValue(folder, out var existing))
            {
                // Reset the timer. Multiple events inside a copy burst collapse into one pass.
                try { existing.Change(DebounceMs, Timeout.Infinite); } catch { }
                return;
            }

            // One timer per folder is created and kept; later events only push its due time back.
            // The reconcile task is not awaited, so its errors are handled inside
            // ReconcileFolderAsync.
            var t = new Timer(_ =>
            {
                try { _ = ReconcileFolderAsync(folder); } catch { }
            }, null, DebounceMs, Timeout.Infinite);
            _debounceTimers[folder] = t;
        }
    }

    private async Task ReconcileFolderAsync(string folder)
    {
        SemaphoreSlim gate;
        lock (_sync)
        {
            if (!_gates.TryGetValue(folder, out gate!))
            {
                gate = new SemaphoreSlim(1, 1);
                _gates[folder] = gate;
            }
        }

        // Zero timeout: a second pass never waits in line; it leaves the dirty flag for the
        // running pass instead.
        if (!await gate.WaitAsync(0).ConfigureAwait(false))
        {
            // Another pass is already mid-flight — flag it dirty so the pass loops once more instead
            // of dropping the signal and leaving the folder out of sync.
            lock (_sync) _dirty[folder] = true;
            return;
        }

        try
        {
            // Loop while dirty. Bounded by how often events arrive.
            while (true)
            {
                // Cleared before the pass, so an event that arrives during it sets the flag again
                // and forces one more loop.
                lock (_sync) _dirty[folder] = false;

                // A failing pass is logged and the loop continues, so one bad pass neither leaves
                // the gate held nor stops a pending rerun.
                try { await DoReconcileAsync(folder).ConfigureAwait(false); }
                catch (Exception ex) { CrashLogger.Breadcrumb("RomWatchReconcile pass failed: " + ex.Message); }

                bool again;
                lock (_sync) again = _dirty.TryGetValue(folder, out var d) && d;
                if (!again) break;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private static bool IsUnder(string path, string folder)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // The trailing separator stops "C:\Roms2\x" from counting as under "C:\Roms". A path
            // equal to the folder itself is not under it.
            var top = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(top, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Extension-only fast path — matches the AutoImportWatcher's counting rule.</summary>
    private static bool MatchesExtension(string path, RetroPlatform platform)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (string.IsNullOrEmpty(ext)) return false;
        // Platform extensions may be listed with or without the leading dot; both forms match.
        bool rom = platform.Extensions.Any(e => string.Equals(e.StartsWith('.') ? e : "." + e, ext, StringComparison.OrdinalIgnoreCase));
        bool arc = ArchiveExts.Contains(ext);
        bool exArc = platform.ArchiveExtensions?.Any(e => string.Equals(e.StartsWith('.') ? e : "." + e, ext, StringComparison.OrdinalIgnoreCase)) == true;
        return rom || arc || exArc;
    }

    private static readonly string[] ArchiveExts = { ".zip", ".7z", ".rar" };

    /// <summary>
    /// Empty or null hashes never match, so two unhashed entries are not mistaken for each other.
    /// </summary>
    private static bool HashEquals(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Hash a file's CRC + MD5 once per reconcile pass (cheap stream reads).</summary>
    private async Task<(string Crc, string Md5)> HashDiskAsync(
        string path, Dictionary<string, (string Crc, string Md5)> cache, bool needMd5)
    {
        // A missing cache entry gives an empty tuple, so both hashes are computed on first use.
        cache.TryGetValue(path, out var cached);
        string crc = cached.Crc, md5 = cached.Md5;
        try
        {
            // If hashing throws, an empty value is cached and returned, and HashEquals then treats
            // it as no match.
            if (string.IsNullOrEmpty(crc)) crc = await HashUtil.ComputeCrc32Async(path).ConfigureAwait(false);
            if (needMd5 && string.IsNullOrEmpty(md5)) md5 = await HashUtil.ComputeMd5Async(path).ConfigureAwait(false);
        }
        catch { /* unreadable — match/comparison falls back to other signals */ }
        cache[path] = (crc, md5);
        return (crc, md5);
    }

    private void Raise(EventHandler<RomReconcileResult>? handler, RomReconcileKind kind, List<RomReconcileItem> items)
    {
        if (handler == null || items.Count == 0) return;
        var result = new RomReconcileResult(kind, items);
        var dispatcher = _dispatcher;
        // Handlers are marshalled to the UI thread when a dispatcher was captured; without one
        // they run on the reconcile thread.
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(() => handler(this, result));
        else
            handler(this, result);
    }

    /// <summary>
    /// One reconcile pass for a watched folder. Three-way classification:
    ///   (a) games that still exist on disk → nothing to do (or mark found if previously Missing)
    ///   (b) games whose file is gone but whose CRC/MD5 matches a new file in the folder → rename in place
    ///   (c) remaining new orphan files → auto-import into the resolved platform
    /// </summary>
    private async Task DoReconcileAsync(string folder)
    {
        RetroPlatform? platform;
        lock (_sync) _watchedFolders.TryGetValue(folder, out platform);
        if (platform == null || !Directory.Exists(folder)) return;

        // Enumerate all ROM-shaped files in the folder recursively — we want to detect a renamed ROM even
        // if the user moved it into a subfolder. Discs (CUE/ISO/CHD…) match by content via the detector,
        // not by extension alone.
        List<string> diskFiles;
        try
        {
            // Enumerate whole tree but drop CD track sidecars (see RetroDiscHeuristics).
            var allFiles = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList();
            var cdTrackSkip = RetroDiscHeuristics.FindCdTrackPaths(allFiles);
            // A file counts if it has a known extension or if the detector accepts it, so disc
            // images without a listed extension are still found.
            diskFiles = allFiles.Where(p => (MatchesExtension(p, platform) || _detector.Detect(p, folder).Count > 0) && !cdTrackSkip.Contains(p)).ToList();
        }
        catch { diskFiles = new List<string>(); }
        var diskSet = new HashSet<string>(diskFiles, StringComparer.OrdinalIgnoreCase);

        var folderGames = _library.Games
            .Where(g => !string.IsNullOrEmpty(g.RomPath) && IsUnder(g.RomPath, folder))
            .ToList();

        var libPaths = new HashSet<string>(folderGames.Select(g => g.RomPath), StringComparer.OrdinalIgnoreCase);
        var unmatched = diskFiles.Where(p => !libPaths.Contains(p)).ToList();

        var hashCache = new Dictionary<string, (string Crc, string Md5)>(StringComparer.OrdinalIgnoreCase);
        var renamed = new List<RomReconcileItem>();
        var added = new List<RomReconcileItem>();
        var missing = new List<RomReconcileItem>();

        // ── Phase 1: classify each game ──
        foreach (var game in folderGames)
        {
            // The disk set is checked first; File.Exists also keeps games whose files the filter
            // above dropped.
            bool fileExists = diskSet.Contains(game.RomPath) || File.Exists(game.RomPath);
            if (fileExists)
            {
                if (game.IsMissing) await _library.MarkFoundAsync(game.Id).ConfigureAwait(false);
                continue;
            }

            // File's gone — hunt for a CRC/MD5 match among orphans. Compute only MD5 if CRC isn't on
            // file (DAT-imported rows always have at least CRC32, so the common path is CRC-only).
            bool needMd5 = string.IsNullOrEmpty(game.Crc32) && !string.IsNullOrEmpty(game.Md5);
            string? matchPath = null;

            foreach (var disk in unmatched)
            {
                var (crc, md5) = await HashDiskAsync(disk, hashCache, needMd5).ConfigureAwait(false);
                if (HashEquals(game.Crc32, crc) || HashEquals(game.Md5, md5))
                {
                    matchPath = disk;
                    break;
                }
            }

            if (matchPath != null)
            {
                var oldPath = game.RomPath;
                var oldName = string.IsNullOrEmpty(game.RawFileName) ? Path.GetFileName(oldPath) : game.RawFileName;
                await _library.UpdateRomPathAsync(game.Id, matchPath).ConfigureAwait(false);
                // A matched file is taken off the orphan list so no second game can claim it and
                // Phase 2 does not import it.
                unmatched.Remove(matchPath);
                renamed.Add(new RomReconcileItem { Game = game, PreviousPath = oldPath, PreviousName = oldName });
            }
            else
            {
                // No match. Two cases:
                //  (a) the game had CRC/MD5 but content is gone → it was a real removal → hard-delete
                //  (b) the game had no hashes (manual-add path) so no comparison was possible →
                //      mark Missing so the user can relocate or remove it manually.
                bool hadComparableHash = !string.IsNullOrEmpty(game.Crc32) || !string.IsNullOrEmpty(game.Md5);
                // A game with a stored hash is deleted outright; one without a hash is only
                // flagged, because it could not be compared.
                if (hadComparableHash)
                    await _library.RemoveGameAsync(game.Id).ConfigureAwait(false);
                else
                    await _library.MarkMissingAsync(game.Id).ConfigureAwait(false);
                // Both deleted and flagged games are reported together as Missing.
                missing.Add(new RomReconcileItem { Game = game });
            }
        }

        // ── Phase 2: surviving orphans — could be moved files (already matched above) or genuinely new ──
        // Re-read the library snapshot after Phase 1 mutations so iteration sees the updated paths.
        var allGames = _library.Games.ToList();
        foreach (var disk in unmatched.ToList())
        {
            // MD5 is always computed here, since any library entry may hold only MD5.
            var (crc, md5) = await HashDiskAsync(disk, hashCache, true).ConfigureAwait(false);
            // Dedup against other already-known games first — a file that's a hash-match of a *different*
            // library entry elsewhere shouldn't also be adopted (cross-install match wins).
            bool dup = allGames.Any(g =>
                (HashEquals(g.Crc32, crc) || HashEquals(g.Md5, md5)));
            if (dup) continue;

            // Resolve platform by content detection first (CD-i, Saturn CUE BIN, etc.); fall back to the
            // watched folder's platform so a missing header doesn't drop a genuinely new ROM on the floor.
            var detectedPlatformId = platform.Id;
            try
            {
                var candidates = _detector.Detect(disk, folder);
                // Detection is repeated here to pick the most confident platform; the earlier call
                // only filtered files.
                var best = candidates.OrderByDescending(c => c.Confidence).FirstOrDefault();
                if (best != null && !string.IsNullOrEmpty(best.PlatformId)) detectedPlatformId = best.PlatformId;
            }
            catch { /* header probe can throw on odd formats — keep the folder hint */ }

            try
            {
                // Import in place, scraping media and metadata.
                await _import.ImportSingleAsync(disk, detectedPlatformId,
                    new ImportOptions
                    {
                        FileHandling = EvmeRen.Models.Retro.FileHandling.InPlace,
                        ScrapeMedia = true,
                        ScrapeMetadata = true
                    },
                    null, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("RomWatchReconcile import failed for '" + disk + "': " + ex.Message);
                continue;
            }

            // The new game is looked up by path after import; if none is found, the file was
            // imported but is not listed as added.
            var newGame = _library.Games.FirstOrDefault(g => string.Equals(g.RomPath, disk, StringComparison.OrdinalIgnoreCase));
            if (newGame != null) added.Add(new RomReconcileItem { Game = newGame });
        }

        // Events fire only after the whole pass, and an empty list raises nothing.
        Raise(RenamesDetected, RomReconcileKind.Renamed, renamed);
        Raise(AddsDetected, RomReconcileKind.Added, added);
        Raise(MissingDetected, RomReconcileKind.Missing, missing);
    }
}
