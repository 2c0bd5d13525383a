using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models.Platform;
using Microsoft.Win32;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Launcher-library discovery: scans the well-known games-root folders on every fixed
    /// drive plus the Steam libraries, classifies each direct subfolder (GOG / Epic install
    /// markers, forced Steam marker, or plain content) and picks its best executable and
    /// display name.
    /// </summary>
    public class InstalledGamesDriveScanner
    {
        // Real, well-known games-root folder names to look for at the drive root.
        private static readonly string[] _gameFolderAllowlist = new[]
        {
            // Generic.
            "Games",
            // GOG.
            "GOG Games", "GOGGames", "GOG",
            "My Games",
            "Installed Games", "PC Games", "pcgames", "PCGames", "Game Folders", "Game Installs",
            "Game Installations", "Game Library", "GameLibrary",
            "Steam Games",
            // Epic Games.
            "Epic", "Epic Games", "Epic Games Installs", "Epic Game Installs",
            "Epic Games Installations", "Epic Game Installations",
            // Other user-picked variations.
            "gaming", "new games", "old games"
        };

        // Recursive walk of a title folder; inaccessible entries and reparse points are skipped.
        private static readonly EnumerationOptions WalkOptions = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        // ---- Epic installation map ------------------------------------------------------
        /// <summary>Normalized install folder path -> (AppName, Title). Rebuilt by <see cref="RefreshEpicInstallMap"/>.</summary>
        private static readonly object _epicMapLock = new object();
        private static Dictionary<string, (string AppName, string Title)> _epicByFolder = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Redist/prereq folder-name tokens. Executables below such a folder inside a title
        /// folder are not considered when choosing <see cref="GamesFolderCandidate.BestExePath"/>.
        /// </summary>
        private static readonly string[] RedistFolderTokens = new[]
        {
            "redist", "directx", "dotnet", "prereq"
        };

        // ---- Public result API ----------------------------------------------------------
        /// <summary>Candidates found by the last <see cref="ScanAsync"/>.</summary>
        public IReadOnlyList<GamesFolderCandidate> Candidates => _candidates;

        /// <summary>Number of candidates found by the last scan.</summary>
        public int CandidateCount => _candidates.Count;

        /// <summary>Folder names looked for at the root of every fixed drive.</summary>
        public static IReadOnlyList<string> GameFolderAllowlist => _gameFolderAllowlist;

        private readonly List<GamesFolderCandidate> _candidates = new List<GamesFolderCandidate>();
        private readonly HashSet<string> _seenFolderPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public InstalledGamesDriveScanner() : this(new GameTitleConfirmationService())
        {
        }

        private readonly GameTitleConfirmationService _confirmer;
        private bool _scanned;
        private Task _scanTask;
        private readonly object _scanLock = new object();

        public InstalledGamesDriveScanner(GameTitleConfirmationService confirmer)
        {
            _confirmer = confirmer ?? throw new ArgumentNullException(nameof(confirmer));
        }
        /// <summary>
        /// Runs the scan exactly once, no matter how many times it is awaited; every caller
        /// shares the same task and candidate list.
        /// </summary>
        public Task EnsureScannedAsync()
        {
            // Fast path without the lock: once a task has been stored it is never replaced, so a
            // non-null read can be returned as is.
            if (_scanTask != null)
                return _scanTask;

            lock (_scanLock)
            {
                // Re-checked inside the lock so two first callers racing past the fast path still
                // start only one scan.
                if (_scanTask == null)
                    _scanTask = ScanAsync();
            }
            return _scanTask;
        }

        /// <summary>Start-up warmup: the one shared scan, which fills the per-folder caches.</summary>
        public Task WarmCacheAsync() => EnsureScannedAsync();

        /// <summary>
        /// Forces a full rescan. A dedicated gate serializes rescans among themselves;
        /// errors are swallowed.
        /// </summary>
        public async Task RescanAsync()
        {
            await _rescanGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await ScanAsync(force: true).ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                _rescanGate.Release();
            }
        }

        private readonly SemaphoreSlim _rescanGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Existing directories worth watching for changes: the allowlisted games roots,
        /// the user's configured scan directories, the Riot library roots and every Steam
        /// library's steamapps\common folder. Duplicates and missing directories are skipped.
        ///</summary>
        public static List<string> GetWatchRoots()
        {
            var roots = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void AddRoot(string p)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(p) && SafeDirectoryExists(p) && seen.Add(p))
                        roots.Add(p);
                }
                catch
                {
                }
            }

            try
            {
                foreach (string p in GetAllowlistedGameFolders())
                    AddRoot(p);
            }
            catch
            {
            }

            try
            {
                foreach (string p in GameScanningService.LoadDirectoriesToScanForGames())
                    AddRoot(p);
            }
            catch
            {
            }

            try
            {
                foreach (string p in EvmeRen.Services.Platform.Riot.RiotLocalLibraryReader.GetWatchRoots())
                    AddRoot(p);
            }
            catch
            {
            }

            try
            {
                foreach (string library in SteamLibraryLocator.GetLibraryRoots())
                    AddRoot(Path.Combine(library, "steamapps", "common"));
            }
            catch
            {
            }

            return roots;
        }

        /// <summary>
        /// Scans the allowlisted games roots and the Steam libraries, then confirms the
        /// unmarked candidates. Without <paramref name="force"/> this runs only once; a
        /// forced scan clears the previous candidates first. The per-folder cache is pruned
        /// to the folders visited by this scan.
        /// </summary>
        public async Task ScanAsync(bool force = false)
        {
            // Only forced scans run twice. A second unforced call returns at once even if the
            // first scan is still running, so callers wanting the results should await
            // EnsureScannedAsync instead.
            if (force)
                await EnsureScannedAsync().ConfigureAwait(false);
            if (_scanned && !force) return;
            _scanned = true;

            lock (_cacheLock)
            {
                // The visited set is cleared before the walk so PruneStaleCache keeps only the
                // folders this run touched. Anything left over from an older run would keep stale
                // entries alive.
                _visitedFolders.Clear();
            }

            if (force)
            {
                lock (_scanLock)
                {
                    // The seen-path set is cleared together with the candidates. Otherwise every
                    // folder from the previous scan would be skipped at the duplicate check and
                    // never re-added.
                    _candidates.Clear();
                    _seenFolderPaths.Clear();
                }
            }

            // Refreshed before any folder is classified, because EnsureEpicIdentity reads this map
            // for each Epic candidate as it is added.
            RefreshEpicInstallMap();
            try
            {
                foreach (string gamesDir in GetAllowlistedGameFolders())
                    ScanGameFolderRoot(gamesDir, forcedMarker: null);

                // Steam libraries come after the allowlisted roots. A steamapps\common folder that
                // also sits under an allowlisted root has already been added unmarked by then, and
                // the seen-path check keeps it that way.
                ScanSteamLibraries();

                await ConfirmUnmarkedCandidatesAsync().ConfigureAwait(false);
            }
            catch
            {
                // Best-effort: a locked/sandboxed root must never crash detection.
            }

            // Runs outside the try, so the cache is pruned even when the walk or the confirmation
            // threw partway. In that case folders after the failure point lose their cached
            // entries.
            PruneStaleCache();
        }

        /// <summary>
        /// Runs every unconfirmed candidate that has an executable through the shared
        /// title confirmer. Marker-confirmed candidates are left as they are.
        /// </summary>
        private async Task ConfirmUnmarkedCandidatesAsync()
        {
            // This walks the live candidate list across awaits. A forced rescan that clears or
            // adds to _candidates at the same time would change the collection while it is being
            // enumerated, and the catch in ScanAsync would then end the pass.
            foreach (var c in _candidates)
            {
                if (c.IsConfirmedGame)
                    continue; // marked/store-trusted; honor it.

                // A folder without a chosen executable stays unconfirmed.
                if (string.IsNullOrWhiteSpace(c.BestExePath))
                    continue;

                try
                {
                    // Both the resolved display name and the raw folder name are offered, so a
                    // folder like "GameName_v1.2" can still match through its exe's product name.
                    var titles = new List<string> { c.DisplayName, c.Name };
                    var (confirmed, matched) = await _confirmer
                        .ConfirmAsync(titles)
                        .ConfigureAwait(false);
                    c.IsConfirmedGame = confirmed;
                    c.MatchedTitle = matched;
                }
                catch
                {
                    // A network/timeout failure leaves the candidate unconfirmed.
                }
            }
        }

        // ---- Targeted per-root classification ------------------------------------------
        /// <summary>
        /// Classifies the direct subfolders of the given roots without touching
        /// <see cref="_candidates"/> or <see cref="_seenFolderPaths"/>. Each folder's result is
        /// reused from <c>_localFolderCache</c> while its last-write fingerprint is unchanged,
        /// and after the walk that cache is pruned to the folders enumerated here.
        /// Unconfirmed candidates with an executable go through the title confirmer.
        /// </summary>
        public async Task<List<EvmeRen.Models.Platform.GamesFolderCandidate>> ClassifyRootsAsync(System.Collections.Generic.IEnumerable<string> roots, System.Action<string, int> onProgress = null)
        {
            var found = new List<EvmeRen.Models.Platform.GamesFolderCandidate>();
            // A null input gives an empty list, not an exception. The progress callback is never
            // invoked.
            if (roots == null) return found;

            // Refresh the Epic install map so Epic folders under these roots get their
            // app name / title.
            RefreshEpicInstallMap();

            var seenRoots = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var seenFolders = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var visitedLocal = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string root in roots)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(root) || !SafeDirectoryExists(root)) continue;
                    // Trailing separators are stripped so "D:\Games" and "D:\Games\" count as one
                    // root.
                    string rootKey = root.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                    if (!seenRoots.Add(rootKey)) continue;

                    // A single games-root listing is cheap (no recursion). If the whole root is
                    // unreadable we simply move on to the next root.
                    string[] subDirs;
                    try { subDirs = System.IO.Directory.GetDirectories(root); }
                    catch { continue; }

                    foreach (string folder in subDirs)
                    {
                        try
                        {
                            string name = System.IO.Path.GetFileName(folder.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
                            if (string.IsNullOrWhiteSpace(name)) continue;
                            string key = folder.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                            if (!seenFolders.Add(key)) continue;

                            // The folder is recorded before fingerprinting. Even a folder whose
                            // fingerprint fails (-1) is kept out of the end-of-call prune, but it
                            // has no cache entry to keep.
                            visitedLocal.Add(key);
                            // A folder whose last-write time is unchanged since the previous
                            // classification reuses it.
                            long fp = FolderFingerprint(folder);
                            EvmeRen.Models.Platform.GamesFolderCandidate candidate = null;
                            bool reused = false;
                            // A fingerprint of -1 means the write time could not be read. Such
                            // folders are always reclassified and never cached, because -1 would
                            // otherwise match a later -1 and reuse a stale result.
                            if (fp >= 0L)
                            {
                                lock (_localCacheLock)
                                {
                                    if (_localFolderCache.TryGetValue(key, out var entry) && entry.Fingerprint == fp)
                                    {
                                        candidate = entry.Candidate;
                                        reused = true;
                                    }
                                }
                            }
                            if (!reused)
                            {
                                // No forced marker and no Steam app id here, so a folder can only
                                // be marked from its own GOG or Epic files.
                                candidate = ClassifyFolder(folder, name, null, "");
                                if (fp >= 0L)
                                {
                                    lock (_localCacheLock)
                                    {
                                        // A null result, meaning an empty folder or an opaque id
                                        // with no exe, is cached as well, so unchanged empty
                                        // folders are not walked again.
                                        _localFolderCache[key] = new FolderCacheEntry { Fingerprint = fp, Candidate = candidate };
                                    }
                                }
                            }
                            if (candidate != null)
                            {
                                // Also applied to reused candidates: a cached Epic folder whose
                                // install only appeared in the map since then still gets its
                                // AppName.
                                EnsureEpicIdentity(candidate);
                                found.Add(candidate);
                            }
                            // The callback is wrapped so that a throwing progress handler cannot
                            // abort classification. The count passed is the number of candidates
                            // so far, not the number of folders.
                            try { onProgress?.Invoke(folder, found.Count); } catch { }
                        }
                        catch
                        {
                            // One unreadable/locked folder must never abort the whole root.
                        }
                    }
                }
                catch
                {
                    // A root that throws mid-listing must not skip the remaining roots.
                }
            }

            // Confirm unmarked candidates (best-effort).
            foreach (var c in found)
            {
                // A candidate reused from the cache keeps its earlier confirmation, so a folder
                // already confirmed is not sent to the service again.
                if (c.IsConfirmedGame) continue;
                if (string.IsNullOrWhiteSpace(c.BestExePath)) continue;
                try
                {
                    var titles = new System.Collections.Generic.List<string> { c.DisplayName, c.Name };
                    var (confirmed, matched) = await _confirmer.ConfirmAsync(titles).ConfigureAwait(false);
                    c.IsConfirmedGame = confirmed;
                    c.MatchedTitle = matched;
                }
                catch { }

                // Per-title confirmation progress.
                try { onProgress?.Invoke(c.FolderPath ?? "", found.Count); } catch { }
            }

            // Prune the folder cache to the folders actually enumerated.
            try
            {
                lock (_localCacheLock)
                {
                    // The prune uses only the folders visited in this call. Classifying a smaller
                    // set of roots drops the cache entries of every other root.
                    if (_localFolderCache.Count > 0)
                    {
                        var stale = new System.Collections.Generic.List<string>();
                        foreach (var k in _localFolderCache.Keys)
                            if (!visitedLocal.Contains(k)) stale.Add(k);
                        foreach (var k in stale) _localFolderCache.Remove(k);
                    }
                }
            }
            catch
            {
            }

            return found;
        }
        // ---- Direct-folder classification -----------------------------------------------
        /// <summary>
        /// Classifies an explicit set of folders directly (each folder itself is a title
        /// folder), deduplicated, without touching the main candidate list. Results are
        /// reused from <c>_directFolderCache</c> while a folder's last-write fingerprint is
        /// unchanged, and that cache is pruned to the folders enumerated here. Unconfirmed
        /// candidates with an executable go through the title confirmer.
        /// </summary>
        public async Task<List<EvmeRen.Models.Platform.GamesFolderCandidate>> ClassifyFoldersAsync(System.Collections.Generic.IEnumerable<string> folders, System.Action<string, int> onProgress = null)
        {
            var found = new List<EvmeRen.Models.Platform.GamesFolderCandidate>();
            if (folders == null) return found;

            // Refresh the Epic install map so each Epic folder gets its AppName + Title bound.
            RefreshEpicInstallMap();

            var seenFolders = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var visited = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string folder in folders)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(folder) || !SafeDirectoryExists(folder)) continue;
                    string key = folder.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                    // Keys are compared without trailing separators and case-insensitively, so
                    // "C:\X\" and "c:\x" are classified once.
                    if (!seenFolders.Add(key)) continue; // dedupe repeated folders
                    // Path.GetFileName of a drive root such as "E:" is empty, so a bare drive root
                    // is skipped here.
                    string name = System.IO.Path.GetFileName(key);
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    visited.Add(key);
                    // Reuse the cached candidate when the folder's last-write fingerprint is
                    // unchanged.
                    long fp = FolderFingerprint(folder);
                    EvmeRen.Models.Platform.GamesFolderCandidate candidate = null;
                    bool reused = false;
                    if (fp >= 0L)
                    {
                        lock (_directCacheLock)
                        {
                            if (_directFolderCache.TryGetValue(key, out var entry) && entry.Fingerprint == fp)
                            {
                                candidate = entry.Candidate;
                                reused = true;
                            }
                        }
                    }
                    if (!reused)
                    {
                        // Each listed folder is treated as one title folder. Its subfolders are
                        // walked inside ClassifyFolder rather than being classified one by one.
                        candidate = ClassifyFolder(folder, name, null, "");
                        if (fp >= 0L)
                        {
                            lock (_directCacheLock)
                            {
                                _directFolderCache[key] = new FolderCacheEntry { Fingerprint = fp, Candidate = candidate };
                            }
                        }
                    }
                    if (candidate != null)
                    {
                        EnsureEpicIdentity(candidate);
                        found.Add(candidate);
                    }
                    try { onProgress?.Invoke(folder, found.Count); } catch { }
                }
                catch
                {
                    // One unreadable/locked folder must never abort the whole pass.
                }
            }

            // Confirm unmarked candidates (best-effort): skip already-confirmed ones and
            // ones without an executable.
            foreach (var c in found)
            {
                if (c.IsConfirmedGame) continue;
                if (string.IsNullOrWhiteSpace(c.BestExePath)) continue;
                try
                {
                    var titles = new System.Collections.Generic.List<string> { c.DisplayName, c.Name };
                    var (confirmed, matched) = await _confirmer.ConfirmAsync(titles).ConfigureAwait(false);
                    c.IsConfirmedGame = confirmed;
                    c.MatchedTitle = matched;
                }
                catch { }

                // Per-title confirmation progress.
                try { onProgress?.Invoke(c.FolderPath ?? "", found.Count); } catch { }
            }

            // Prune the direct-classify cache to the folders actually enumerated.
            try
            {
                lock (_directCacheLock)
                {
                    if (_directFolderCache.Count > 0)
                    {
                        var stale = new System.Collections.Generic.List<string>();
                        foreach (var k in _directFolderCache.Keys)
                            if (!visited.Contains(k)) stale.Add(k);
                        // As with ClassifyRootsAsync, a call with fewer folders empties the cache
                        // of the ones left out.
                        foreach (var k in stale) _directFolderCache.Remove(k);
                    }
                }
            }
            catch
            {
            }

            return found;
        }

        // ---- Windows registered install folders -----------------------------------------
        /// <summary>
        /// Returns the unique, non-empty InstallLocation values of every subkey of the
        /// Uninstall keys (HKLM, its WOW6432Node twin and HKCU). Values are trimmed of quotes
        /// and trailing separators; drive roots and operating-system folders are skipped.
        /// </summary>
        public static List<string> GetRegisteredInstallFolders()
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The WOW6432Node key holds 32-bit installs on 64-bit Windows. HKCU holds per-user
                // installs.
                var roots = new (RegistryKey Root, string Path)[]
                {
                    (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                    (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                    (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
                };
                foreach (var (root, basePath) in roots)
                {
                    try
                    {
                        using (var baseKey = root.OpenSubKey(basePath))
                        {
                            if (baseKey == null) continue;
                            foreach (string subName in baseKey.GetSubKeyNames())
                            {
                                try
                                {
                                    using (var sub = baseKey.OpenSubKey(subName))
                                    {
                                        // Only string values are used. Missing or non-string
                                        // InstallLocation values give null and are skipped.
                                        string rawLocation = sub?.GetValue("InstallLocation") as string;
                                        if (rawLocation == null) continue;
                                        // Quotes are trimmed after whitespace, so a value like "
                                        // \"C:\Game\\\" " becomes C:\Game.
                                        string loc = rawLocation.Trim().Trim('"').TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                                        if (string.IsNullOrWhiteSpace(loc)) continue;

                                        // Skip drive ROOTS (e.g. "E:\").
                                        string driveRoot = null;
                                        // For an invalid path GetFullPath throws, driveRoot stays
                                        // null, and the drive-root check is passed over rather
                                        // than dropping the entry.
                                        try { driveRoot = Path.GetPathRoot(Path.GetFullPath(loc)); } catch { }
                                        // The root is compared with its separator removed because
                                        // loc had trailing separators trimmed. "E:\" becomes "E:"
                                        // on both sides.
                                        if (!string.IsNullOrEmpty(driveRoot)
                                            && string.Equals(loc, driveRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                                            continue;
                                        // Operating-system-owned folders are never game installs.
                                        if (IsOperatingSystemFolder(loc))
                                            continue;

                                        if (seen.Add(loc)) result.Add(loc);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// True when <paramref name="path"/> is, or sits inside, the Windows, System,
        /// SystemX86 or CommonApplicationData folder. Also true for an empty or unreadable path.
        /// </summary>
        private static bool IsOperatingSystemFolder(string path)
        {
            try
            {
                // An empty or unresolved path counts as an OS folder, so callers treat it as
                // excluded.
                if (string.IsNullOrWhiteSpace(path)) return true;
                string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var specials = new[]
                {
                    Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86,
                    Environment.SpecialFolder.CommonApplicationData
                };
                foreach (var sf in specials)
                {
                    string root;
                    try { root = Environment.GetFolderPath(sf); } catch { continue; }
                    if (string.IsNullOrWhiteSpace(root)) continue;
                    root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (full.Equals(root, StringComparison.OrdinalIgnoreCase)) return true;
                    // The separator is appended so "C:\Windows" does not also match a sibling like
                    // "C:\WindowsGames".
                    if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
            catch { return true; }
        }

        // ---- Per-folder fingerprint cache (incremental rescans) ------------------------
        /// <summary>Cached per-folder classification, valid while the fingerprint matches.</summary>
        private sealed class FolderCacheEntry
        {
            public long Fingerprint;
            public EvmeRen.Models.Platform.GamesFolderCandidate Candidate;
        }

        /// <summary>Normalized full paths of every folder visited during the current scan; anything cached but not visited is a leftover.</summary>
        private readonly HashSet<string> _visitedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Guards the main per-folder cache and the visited set.</summary>
        private readonly object _cacheLock = new object();

        /// <summary>Per-folder cache for <see cref="ScanAsync"/>.</summary>
        private readonly Dictionary<string, FolderCacheEntry> _folderCache = new Dictionary<string, FolderCacheEntry>(StringComparer.OrdinalIgnoreCase);

        // Per-folder cache for ClassifyRootsAsync.
        private readonly object _localCacheLock = new object();
        private readonly Dictionary<string, FolderCacheEntry> _localFolderCache = new Dictionary<string, FolderCacheEntry>(StringComparer.OrdinalIgnoreCase);

        // Per-folder cache for ClassifyFoldersAsync.
        private readonly object _directCacheLock = new object();
        private readonly Dictionary<string, FolderCacheEntry> _directFolderCache = new Dictionary<string, FolderCacheEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Cheap change signal for a folder: its last-write timestamp. An unchanged write
        /// time means the folder needs no reclassification. -1 when unreadable.
        /// </summary>
        private static long FolderFingerprint(string folder)
        {
            try
            {
                // Ticks of the directory's own write time. This changes when direct children are
                // added, removed or renamed, but not when a file deep inside is edited.
                return Directory.GetLastWriteTimeUtc(folder).Ticks;
            }
            catch
            {
                // -1 is the "unreadable" sentinel. Callers check for fp >= 0 before caching or
                // reusing.
                return -1L;
            }
        }

        /// <summary>
        /// Drops cache entries for folders the last scan did not visit, so the cache stays
        /// bounded to the roots we actually enumerate.
        /// </summary>
        private void PruneStaleCache()
        {
            try
            {
                lock (_cacheLock)
                {
                    // An empty cache has nothing to prune. When the scan visited nothing, every
                    // entry is dropped.
                    if (_folderCache.Count == 0) return;
                    var stale = new List<string>();
                    foreach (var kv in _folderCache)
                        if (!_visitedFolders.Contains(kv.Key)) stale.Add(kv.Key);
                    foreach (var key in stale) _folderCache.Remove(key);
                }
            }
            catch
            {
            }
        }

        // ---- Root collection helpers ---------------------------------------------------
        /// <summary>
        /// Collects the existing allowlisted games-folder paths at the root of every ready
        /// fixed drive. Lists drives + a few known folders, no recursion.
        /// </summary>
        public static List<string> GetAllowlistedGameFolders()
        {
            var gamesDirs = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                foreach (var drive in System.IO.DriveInfo.GetDrives())
                {
                    System.IO.DriveType dt;
                    bool ready;
                    try { dt = drive.DriveType; ready = drive.IsReady; }
                    catch { continue; }
                    // Only ready fixed drives are checked. Removable, network and optical drives
                    // are never probed, and not-ready ones are skipped to avoid long waits.
                    if (dt != System.IO.DriveType.Fixed || !ready) continue;

                    string driveRoot;
                    try { driveRoot = drive.RootDirectory.FullName; }
                    catch { continue; }

                    foreach (string rel in GameFolderAllowlist)
                    {
                        string candidate;
                        // Path.Combine can throw on odd drive roots. That folder is skipped, not
                        // the whole drive.
                        try { candidate = Path.Combine(driveRoot, rel); }
                        catch { continue; }
                        // Every existing allowlist name is added, so a drive can contribute
                        // several roots. For example, D:\Games and D:\GOG Games.
                        if (SafeDirectoryExists(candidate) && seen.Add(candidate))
                            gamesDirs.Add(candidate);
                    }
                }
            }
            catch
            {
                // Drive enumeration failed; nothing more we can do cheaply here.
            }

            return gamesDirs;
        }

        /// <summary>
        /// Classifies every direct subfolder of a games root and adds the resulting
        /// candidates. A <paramref name="forcedMarker"/> overrides marker detection; for
        /// Steam, <paramref name="installDirToAppId"/> supplies the app id. Uses the
        /// per-folder fingerprint cache so unchanged folders are not re-walked.
        /// </summary>
        private void ScanGameFolderRoot(string rootDir, GamesFolderMarker? forcedMarker, IReadOnlyDictionary<string, string> installDirToAppId = null)
        {
            string[] subDirs;
            try
            {
                subDirs = Directory.GetDirectories(rootDir);
            }
            catch
            {
                // Root is unreadable; nothing to scan.
                return;
            }

            foreach (string folder in subDirs)
            {
                try
                {
                    string folderName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    if (string.IsNullOrWhiteSpace(folderName)) continue;

                    string key = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    // Folders already taken by an earlier root are skipped. A folder only joins
                    // this set once it produced a candidate, so an empty folder is looked at again
                    // by later roots.
                    if (_seenFolderPaths.Contains(key)) continue;

                    // Cheap change signal: a fresh install/update moves the folder's
                    // last-write time, so that triggers a reclassification; an unchanged
                    // folder reuses its cached result instead of being re-walked.
                    long fp = FolderFingerprint(folder);
                    GamesFolderCandidate candidate = null;
                    bool reused = false;
                    // Only folders with a readable fingerprint are recorded as visited, so an
                    // unreadable folder's cache entry is dropped by the next prune.
                    if (fp >= 0)
                    {
                        lock (_cacheLock)
                        {
                            // Track every visited folder for the prune pass after the scan.
                            _visitedFolders.Add(key);

                            if (_folderCache.TryGetValue(key, out var entry) && entry.Fingerprint == fp)
                            {
                                candidate = entry.Candidate;
                                reused = true;
                            }
                        }
                    }

                    if (!reused)
                    {
                        string steamAppId = "";
                        // The app id lookup uses the bare folder name, which matches the
                        // installdir naming inside steamapps\common.
                        if (forcedMarker == GamesFolderMarker.Steam && installDirToAppId != null)
                            installDirToAppId.TryGetValue(folderName, out steamAppId);
                        candidate = ClassifyFolder(folder, folderName, forcedMarker, steamAppId ?? "");

                        if (fp >= 0)
                        {
                            lock (_cacheLock)
                            {
                                _folderCache[key] = new FolderCacheEntry { Fingerprint = fp, Candidate = candidate };
                            }
                        }
                    }

                    if (candidate != null)
                    {
                        EnsureEpicIdentity(candidate);
                        _candidates.Add(candidate);
                        // Marked as seen only after a non-null candidate is added, matching the
                        // skip check above.
                        _seenFolderPaths.Add(key);
                    }
                }
                catch
                {
                    // One unreadable/locked folder must never abort the whole drive scan.
                }
            }
        }

        /// <summary>
        /// Scans the steamapps\common folder of every Steam library, marking each folder
        /// as Steam and binding its app id from the library's install-dir map.
        /// </summary>
        private void ScanSteamLibraries()
        {
            System.Collections.Generic.IReadOnlyList<string> roots;
            try
            {
                roots = SteamLibraryLocator.GetLibraryRoots();
            }
            catch
            {
                return;
            }

            foreach (string root in roots)
            {
                try
                {
                    string steamapps = Path.Combine(root, "steamapps");
                    string common = Path.Combine(steamapps, "common");
                    if (!SafeDirectoryExists(common)) continue;

                    // The map comes from this library's own steamapps folder, so each library
                    // binds app ids only for its own installs.
                    var appIdMap = SteamLibraryLocator.GetInstallDirToAppIdMap(steamapps);
                    ScanGameFolderRoot(common, GamesFolderMarker.Steam, appIdMap);
                }
                catch
                {
                    // Bad Steam library path, move on.
                }
            }
        }

        private static GamesFolderCandidate ClassifyFolder(string folder, string name, GamesFolderMarker? forcedMarker, string steamAppId)
        {
            // Only files count. A tree made only of empty folders, even one holding .egstore,
            // yields no candidate.
            bool hasAnyFile = false;        // did we see even a single file?
            bool hasGogMarker = false;
            bool hasEpicMarker = false;
            long gogGameId = 0;
            var exeFullPaths = new List<string>(); // game-candidate .exe full paths

            try
            {
                // ONE recursive walk per folder: marker detection and exe collection happen
                // in the same pass. Reparse points are skipped by the enumeration options.
                foreach (var fi in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", WalkOptions))
                {
                    FileAttributes attrs;
                    try { attrs = fi.Attributes; } catch { continue; }
                    bool isDirectory = (attrs & FileAttributes.Directory) == FileAttributes.Directory;
                    string entryName = fi.Name;

                    if (isDirectory)
                    {
                        // .egstore is only recognised as a directory, at any depth under the title
                        // folder.
                        if (!hasEpicMarker && entryName.Equals(".egstore", StringComparison.OrdinalIgnoreCase))
                            hasEpicMarker = true;
                    }
                    else
                    {
                        hasAnyFile = true;
                        // The first goggame-*.info file found fixes the GOG id. The walk order
                        // decides which one that is when several exist.
                        if (!hasGogMarker && entryName.StartsWith("goggame-", StringComparison.OrdinalIgnoreCase)
                            && entryName.EndsWith(".info", StringComparison.OrdinalIgnoreCase))
                        {
                            hasGogMarker = true;
                            gogGameId = ParseGogIdFromFileName(entryName);
                        }

                        // Exe filtering happens during the walk, so excluded or redist exes never
                        // reach PickBest.
                        if (entryName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                            && !EvmeRen.Services.Platform.Executables.ExecutableScanHeuristics.IsExcluded(fi.FullName)
                            && !IsUnderRedistFolder(fi.FullName, folder)) // skip redist/prereq folders INSIDE this title root
                        {
                            exeFullPaths.Add(fi.FullName);
                        }
                    }
                }
            }
            catch
            {
                // Genuinely unreadable folder.
            }

            // This also covers a folder whose walk threw before any file was seen, because the
            // catch leaves hasAnyFile false.
            if (!hasAnyFile) return null; // totally empty folder; nothing to identify

            // Priority: an explicit (forced) marker wins over everything.
            var candidate = new GamesFolderCandidate
            {
                Name = name,
                FolderPath = folder
            };
            // A forced marker wins even over GOG or Epic files found inside a Steam folder.
            if (forcedMarker.HasValue)
            {
                candidate.Marker = forcedMarker.Value;
                candidate.SteamAppId = steamAppId ?? "";
            }
            else if (hasGogMarker)
            {
                candidate.Marker = GamesFolderMarker.Gog;
                candidate.GogGameId = gogGameId;
            }
            else if (hasEpicMarker)
            {
                candidate.Marker = GamesFolderMarker.Epic;
            }
            else
            {
                candidate.Marker = GamesFolderMarker.None;
            }

            // An empty string, never null, marks "no executable". Confirmation and the opaque-id
            // check test for blank.
            candidate.BestExePath = exeFullPaths.Count > 0
                ? (EvmeRen.Services.Platform.Executables.ExecutableScanHeuristics.PickBest(exeFullPaths, name) ?? "")
                : "";

            // Best display name from the exe's version-info metadata, fallback is the
            // folder name.
            candidate.DisplayName = ResolveDisplayName(
                folder,
                candidate.BestExePath,
                name,
                out var publisher);
            candidate.PublisherHint = publisher;

            // A folder with no exe whose name is a raw hash/GUID is not a game install.
            if (string.IsNullOrWhiteSpace(candidate.BestExePath)
                && LooksLikeOpaqueFolderId(candidate.DisplayName))
            {
                return null;
            }

            // Steam only counts as confirmed with an app id. A Steam folder missing from the
            // manifest map falls through to the title confirmer.
            candidate.IsConfirmedGame = candidate.Marker == GamesFolderMarker.Gog
                || candidate.Marker == GamesFolderMarker.Epic
                || (candidate.Marker == GamesFolderMarker.Steam && !string.IsNullOrWhiteSpace(candidate.SteamAppId));
            return candidate;
        }

        /// <summary>
        /// True when <paramref name="name"/> is nothing but a hash or GUID (no spaces; after
        /// removing hyphens and braces at least 16 characters, all 0-9/A-F/a-f) rather than
        /// a human-readable title.
        /// </summary>
        internal static bool LooksLikeOpaqueFolderId(string name)
        {
            try
            {
                string core = (name ?? string.Empty).Trim();
                // Checked before and after stripping, so a short id padded with hyphens such as
                // "ab-cd-ef" is not treated as opaque.
                if (core.Length < 16) return false;
                // Any space means it's a real (if messy) title, keep it.
                if (core.IndexOf(' ') >= 0) return false;

                string stripped = core.Replace("-", string.Empty)
                                      .Replace("{", string.Empty)
                                      .Replace("}", string.Empty);
                if (stripped.Length < 16) return false;

                foreach (char c in stripped)
                {
                    // ASCII hex only. For example "{0123456789ABCDEF}" strips to 16 hex characters
                    // and returns true, while "Game-2024-Edition" fails on 'G'.
                    bool hex = (c >= '0' && c <= '9')
                            || (c >= 'a' && c <= 'f')
                            || (c >= 'A' && c <= 'F');
                    if (!hex) return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves a display name from the executable's (or folder's) metadata via
        /// <see cref="UtilityHelpers.DetermineBestGameName"/>; otherwise returns the caller's
        /// fallback name. Also surfaces the CompanyName as a publisher hint.
        /// </summary>
        private static string ResolveDisplayName(
            string folder,
            string bestExePath,
            string fallbackName,
            out string publisher)
        {
            publisher = "";

            try
            {
                var meta = ReadExeMetadata(bestExePath, folder);

                if (meta != null && meta.TryGetValue("CompanyName", out var company) && !string.IsNullOrWhiteSpace(company))
                    publisher = company.Trim();

                // Blocks on an async helper. This method runs inside the synchronous scan walk.
                var resolved = EvmeRen.Helpers.UtilityHelpers.DetermineBestGameName(folder, meta).GetAwaiter().GetResult();
                if (!string.IsNullOrWhiteSpace(resolved)) return resolved;
            }
            catch
            {
                // Metadata read failed; fall through to the fallback name.
            }

            return fallbackName;
        }

        /// <summary>
        /// Reads ProductName, FileDescription, OriginalFilename and CompanyName from the
        /// picked executable; when that yields nothing, falls back to
        /// <see cref="UtilityHelpers.ExtractExeMetadata"/> for the folder. Returns null if
        /// nothing could be read.
        /// </summary>
        private static Dictionary<string, string> ReadExeMetadata(string bestExePath, string folder)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(bestExePath) && System.IO.File.Exists(bestExePath))
                {
                    var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(bestExePath);
                    var map = new Dictionary<string, string>();

                    if (!string.IsNullOrEmpty(info.ProductName))
                        map["ProductName"] = info.ProductName;
                    if (!string.IsNullOrEmpty(info.FileDescription))
                        map["FileDescription"] = info.FileDescription;
                    if (!string.IsNullOrEmpty(info.OriginalFilename))
                        map["OriginalFilename"] = info.OriginalFilename;
                    if (!string.IsNullOrEmpty(info.CompanyName))
                        map["CompanyName"] = info.CompanyName;

                    // If the exe reports no name, use the exe's file name as the product name.
                    if (!map.ContainsKey("ProductName") && !map.ContainsKey("FileDescription"))
                    {
                        string exeName = Path.GetFileNameWithoutExtension(bestExePath);
                        if (!string.IsNullOrWhiteSpace(exeName))
                            map["ProductName"] = exeName;
                    }

                    // The map always has ProductName here when the exe name is non-blank, so the
                    // folder fallback is mostly reached when there is no usable exe or the version
                    // read threw.
                    if (map.Count > 0)
                        return map;
                }
            }
            catch
            {
            }

            // No exe metadata at all (or an unreadable one): read it from the folder.
            try
            {
                return EvmeRen.Helpers.UtilityHelpers.ExtractExeMetadata(folder);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Pulls the numeric GOG id out of a "goggame-XXXX.info" file name or full
        /// path, otherwise 0.
        /// </summary>
        private static long ParseGogIdFromFileName(string fileNameOrPath)
        {
            try
            {
                string stem = Path.GetFileNameWithoutExtension(fileNameOrPath); // "goggame-123456789"
                if (stem.StartsWith("goggame-", StringComparison.OrdinalIgnoreCase))
                {
                    string idPart = stem.Substring("goggame-".Length);
                    // A non-numeric or overflowing id such as "goggame-abc" gives 0, so GogGameId
                    // 0 means unknown.
                    if (long.TryParse(idPart, out long id)) return id;
                }
            }
            catch
            {
            }
            return 0;
        }


        private static bool SafeDirectoryExists(string path)
        {
            try
            {
                return Directory.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the normalized path -> (Epic AppName, Title) map from
        /// <see cref="EpicHelper.BuildEpicInstallationMap"/>. Entries without an install
        /// location are skipped. Swaps the snapshot under a lock so a concurrent scan never
        /// reads a half-built map.
        /// </summary>
        private static void RefreshEpicInstallMap()
        {
            var map = new Dictionary<string, (string AppName, string Title)>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var raw = EvmeRen.Helpers.EpicHelper.BuildEpicInstallationMap();
                foreach (var kv in raw)
                {
                    try
                    {
                        string installLocation = kv.Value.Item1 ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(installLocation)) continue;
                        string folderKey = NormalizeFolderKey(installLocation);
                        // An install path that normalizes to empty is dropped rather than stored
                        // under an empty key.
                        if (folderKey.Length == 0) continue;
                        // A later entry for the same normalized folder overwrites an earlier one.
                        map[folderKey] = (kv.Key ?? string.Empty, kv.Value.Item2 ?? string.Empty);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            lock (_epicMapLock)
            {
                // The map is replaced as a whole reference instead of being changed in place, so
                // readers under the lock always see a complete map.
                _epicByFolder = map;
            }
        }

        /// <summary>
        /// For an Epic-marked candidate without an app name, binds the AppName from the Epic
        /// map for its folder and, when no title was matched yet, the map's Title.
        /// </summary>
        private static void EnsureEpicIdentity(GamesFolderCandidate candidate)
        {
            try
            {
                if (candidate == null) return;
                if (candidate.Marker != GamesFolderMarker.Epic) return; // only Epic folders can bind to Epic metadata
                // An AppName that is already set is never overwritten, including one on a reused
                // cached candidate.
                if (!string.IsNullOrWhiteSpace(candidate.EpicAppName)) return;

                string folderKey = NormalizeFolderKey(candidate.FolderPath);
                if (folderKey.Length == 0) return;

                (string AppName, string Title) info;
                lock (_epicMapLock)
                {
                    if (!_epicByFolder.TryGetValue(folderKey, out info)) return;
                }

                if (!string.IsNullOrWhiteSpace(info.AppName))
                    candidate.EpicAppName = info.AppName.Trim();

                // MatchedTitle is only filled when empty, so a title from the confirmer is never
                // replaced by the Epic title.
                if (string.IsNullOrWhiteSpace(candidate.MatchedTitle) && !string.IsNullOrWhiteSpace(info.Title))
                    candidate.MatchedTitle = info.Title.Trim();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Key for matching a folder path against the Epic map: full path (when it can be
        /// resolved), forward slashes turned into backslashes, trailing backslashes stripped.
        /// </summary>
        private static string NormalizeFolderKey(string folder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder)) return string.Empty;
                string p;
                try { p = Path.GetFullPath(folder.Trim()); }
                catch { p = folder.Trim(); }
                // This must produce the same key shape as RefreshEpicInstallMap. Both go through
                // this method, so a change here affects both sides.
                return p.Replace('/', '\\').TrimEnd('\\');
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// True when the exe's folder path between the game-folder root and the exe
        /// contains a redist/prereq token (case-insensitive substring of a path component,
        /// e.g. "_CommonRedist", "DirectX", "DotNet", "Prereq"). Returns false on any error
        /// so a detection failure never blocks a real candidate.
        /// </summary>
        private static bool IsUnderRedistFolder(string exeFullPath, string gameFolderPath)
        {
            try
            {
                string exeDir = Path.GetDirectoryName(exeFullPath) ?? "";
                // Only inspect the portion that is BELOW the game folder root.
                if (exeDir.StartsWith(gameFolderPath, StringComparison.OrdinalIgnoreCase))
                    exeDir = exeDir.Substring(gameFolderPath.Length);

                var parts = exeDir.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                foreach (var part in parts)
                {
                    if (string.IsNullOrEmpty(part)) continue;
                    foreach (var token in RedistFolderTokens)
                    {
                        // Substring match, so any folder name merely containing a token, for
                        // example "MyDirectXDemo", also hides its exes.
                        if (part.Contains(token, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
