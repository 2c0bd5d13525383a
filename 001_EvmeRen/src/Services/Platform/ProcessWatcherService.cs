/*
 * Watches running processes on a timer and maps each one to a game from the library, raising
 * start, stop, rebind-suggestion and unmatched-game events. RebuildIndex turns the provider's game
 * list into lookup tables under _lock: exact exe path, exe directory, package family name and
 * unique primary file name. Each poll copies those tables, lists processes, and matches each one
 * by package family, then exact path, then directory; if none matches, it can offer a filename
 * rebind. Tracked pids whose process vanished or whose game is no longer watched are reported as
 * stopped. Pids a coordinator reported as reaped are announced again once they show a visible
 * top-level window. Without a games provider the indexes stay empty, so only the unmatched-window
 * scan can raise anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models;
using EvmeRen.Models.Platform;

namespace EvmeRen.Services.Platform
{


    /// <summary>
    /// Holds the indexes, tracked pids and per-path bookkeeping shared between RebuildIndex, the
    /// timer thread and the public entry points; all shared collections except the unmatched-scan
    /// ones are touched under _lock.
    /// </summary>
    public class ProcessWatcherService
    {

        /// <summary>
        /// Case-insensitive substrings of an image path that mark a launcher's own process;
        /// IsLauncherOwnedPath makes such processes skip path matching and the unmatched scan
        /// entirely.
        /// </summary>
        private static readonly string[] LauncherOwnedPathFragments =
        {
            @"\epic games\launcher\",
            @"\gog galaxy\python\",
            @"\gog galaxy\desktop\",
            @"\steam\bin\",
            @"\steam\package\"
        };





        /// <summary>
        /// Folder suffixes that mark a directory as holding many games. IsSharedMultiGameRoot tests
        /// them with EndsWith on a normalized dir, so "D:\Stuff\Games" counts as shared while
        /// "D:\Games\Foo" does not. Such a dir is never a game's own install dir or a
        /// directory-index key, since one game would otherwise claim every sibling.
        /// </summary>
        private static readonly string[] SharedGameRootSuffixes =
        {
            @"\steamapps\common",
            @"\steamapps",
            @"\epic games",
            @"\gog galaxy\games",
            @"\gog games",
            @"\valdemex\valdemex game launcher\games",
            @"\valdemex game launcher\games",
            @"\ea games",
            @"\origin games",
            @"\xboxgames",
            @"\windowsapps",
            @"\riot games",
            @"\battle.net",
            @"\games",
            @"\program files",
            @"\program files (x86)"
        };




        /// <summary>
        /// Normalized special folders resolved once when the type loads; IsSharedMultiGameRoot
        /// compares them by exact equality, so their subfolders are not affected.
        /// </summary>
        private static readonly string[] BroadSystemDirs = BuildBroadSystemDirs();






        /// <summary>
        /// Stub names that many games can share; RebuildIndex drops them from a game's path index
        /// whenever the exe is not inside that game's install dir.
        /// </summary>
        private static readonly HashSet<string> GenericLaunchStubFileNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "GameLaunchHelper.exe"
        };







        /// <summary>
        /// File names too common to identify a game by name alone; they never enter the filename
        /// index and never lead to a rebind suggestion. The stub name appears here too, so it is
        /// excluded on both counts.
        /// </summary>
        private static readonly HashSet<string> GenericExeFileNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "GameLaunchHelper.exe",

            "bootstrapper.exe","bootstrap.exe","launcher.exe","launch.exe","loader.exe",
            "game.exe","start.exe","startup.exe","play.exe",

            "main.exe","run.exe","boot.exe","client.exe","application.exe","app.exe",

            "engine.exe","player.exe","winmain.exe"
        };

        /// <summary>
        /// The idle rate applies while nothing is tracked; SetInterval switches to the active rate
        /// at the end of any poll that leaves at least one tracked pid.
        /// </summary>
        private const double IdleIntervalMs = 5000;
        private const double ActiveIntervalMs = 1000;


        /// <summary>
        /// Every 8th poll rebuilds from the provider, which is roughly every 40 s when idle and
        /// every 8 s when active.
        /// </summary>
        private const int RebuildEveryPolls = 8;

        private readonly System.Timers.Timer _timer;
        private Func<IEnumerable<GameData>>? _gamesProvider;
        private readonly object _lock = new();
        /// <summary>
        /// Volatile because it is written by Start/Stop and read on thread-pool threads from the
        /// timer and PollNow.
        /// </summary>
        private volatile bool _running;
        private int _pollGuard; // 0 idle, 1 poll in flight (Interlocked)
        /// <summary>
        /// Only PollCore touches this counter, and _pollGuard keeps PollCore single-threaded.
        /// </summary>
        private int _pollsSinceRebuild;

        private readonly Dictionary<string, string> _pathIndex = new(StringComparer.OrdinalIgnoreCase);  // norm exe path -> gameId
        private readonly Dictionary<string, string> _fileNameIndex = new(StringComparer.OrdinalIgnoreCase);  // filename (OrdinalIgnoreCase) -> gameId, for rebind suggestions
        private readonly Dictionary<string, string> _gamePrimaryPath = new(StringComparer.OrdinalIgnoreCase);    // gameId -> current primary exe path (rebind reporting)
        private readonly Dictionary<string, string> _dirIndex = new(StringComparer.OrdinalIgnoreCase);            // norm exe dir -> gameId (moved/retagged exe)
        /// <summary>
        /// A pid is present from the poll that raised ProcessStarted for it until the poll that
        /// raises ProcessStopped; it keeps the game it was first matched to.
        /// </summary>
        private readonly Dictionary<int, RunningProc> _trackedPids = new();
        /// <summary>
        /// Never cleared, so each game gets at most one rebind suggestion for the lifetime of the
        /// service.
        /// </summary>
        private readonly HashSet<string> _rebindSuggestedOnce = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids watched at the last rebuild; tracked pids whose game is missing from this set are
        /// dropped as orphans in PollCore.
        /// </summary>
        private readonly HashSet<string> _watchedGameIds = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts consecutive rebuilds in which a game's folder was missing while its drive was
        /// readable. Unlike the other indexes it survives rebuilds, and only entries for games that
        /// left the library are pruned.
        /// </summary>
        private readonly Dictionary<string, int> _folderMissStreak = new(StringComparer.OrdinalIgnoreCase);



        /// <summary>
        /// Subset of tracked pids reported by NotifyCoordinatorReaped; they stay tracked and are
        /// announced as started again once they own a visible top-level window.
        /// </summary>
        private readonly HashSet<int> _reapedPids = new();



        /// <summary>
        /// Primary file names claimed by two or more games; PollCore checks this set before the
        /// filename index, so such names never produce a rebind.
        /// </summary>
        private readonly HashSet<string> _ambiguousFileNames = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Package family name to game id; like the other indexes, the first game in RebuildIndex's
        /// sort order keeps a key.
        /// </summary>
        private readonly Dictionary<string, string> _pfnIndex = new(StringComparer.OrdinalIgnoreCase);



        /// <summary>
        /// Dedicated install dirs paired with their game ids, used by IsInsideAnotherGamesFolder to
        /// keep one game from claiming exes inside another game's folder.
        /// </summary>
        private readonly List<(string Dir, string GameId)> _ownDirs = new();
        /// <summary>
        /// First time each unknown normalized exe path was seen owning a visible window; an entry
        /// is pruned once it is 300 s old and absent from a scan.
        /// </summary>
        private readonly Dictionary<string, DateTime> _candidateFirstSeen = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Exe paths already reported as unmatched; never cleared, so each path is raised at most
        /// once.
        /// </summary>
        private readonly HashSet<string> _unmatchedRaisedOnce = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at MinValue so the first unmatched scan runs without waiting.
        /// </summary>
        private DateTime _lastUnaddedScanUtc = DateTime.MinValue;

        private const int UnaddedGameMinRuntimeSeconds = 40;
        private const int UnaddedGameMaxRaisesPerPoll = 2;
        private const int UnaddedGameScanEverySeconds = 5;

        public event Action<ProcessWatchInfo>? ProcessStarted;
        public event Action<ProcessWatchInfo>? ProcessStopped;
        public event Action<FilenameRebindCandidate>? RebindSuggested;
        public event EventHandler<Models.Playtime.UnmatchedGameCandidate>? UnmatchedForegroundGame;

        /// <summary>
        /// AutoReset makes the timer fire repeatedly; Elapsed runs on the thread pool, so ticks may
        /// overlap, and Poll's guard turns any overlap into an early return.
        /// </summary>
        public ProcessWatcherService()
        {
            _timer = new System.Timers.Timer(IdleIntervalMs) { AutoReset = true };
            _timer.Elapsed += (_, _) => Poll();
        }

        /// <summary>
        /// The provider is called again on every rebuild, including the periodic ones, so it has to
        /// return the current library each time.
        /// </summary>
        public void SetGamesProvider(Func<IEnumerable<GameData>> gamesProvider)
        {
            _gamesProvider = gamesProvider;
            RebuildIndex();
        }

        /// <summary>
        /// Repeated calls do nothing. The index is rebuilt before the timer starts so the first
        /// tick sees fresh data, and the poll rate resets to idle.
        /// </summary>
        public void Start()
        {
            if (_running) return;
            _running = true;
            RebuildIndex();
            try { _timer.Interval = IdleIntervalMs; _timer.Start(); } catch { }
        }

        /// <summary>
        /// The flag is cleared first so a tick that is already queued returns at Poll's check;
        /// tracked pids and other state are kept.
        /// </summary>
        public void Stop()
        {
            _running = false;
            try { _timer.Stop(); } catch { }
        }




        /// <summary>
        /// Rebuilds at once and queues a poll so the accepted path is matched without waiting for
        /// the next tick.
        /// </summary>
        public void RebindAccepted()
        {
            RebuildIndex();
            PollNow();
        }

        /// <summary>
        /// Runs Poll on the thread pool; if a timer poll is already in flight, the guard makes this
        /// one return.
        /// </summary>
        public void PollNow()
        {
            if (!_running) return;
            _ = Task.Run(Poll);
        }







        /// <summary>
        /// Only pids that are currently tracked are recorded. They stay tracked, and PollCore
        /// either re-announces them when a window appears or drops them when the process ends.
        /// </summary>
        public void NotifyCoordinatorReaped(IEnumerable<int>? pids)
        {
            if (pids == null) return;
            lock (_lock)
            {
                foreach (int p in pids)
                    if (_trackedPids.ContainsKey(p)) _reapedPids.Add(p);
            }
        }

        /// <summary>
        /// Reads the games outside the lock and resolves install dirs in a first pass, then clears
        /// and refills every index under the lock in a second pass. If the provider throws, the
        /// previous indexes are kept unchanged.
        /// </summary>
        public void RebuildIndex()
        {
            if (_gamesProvider == null) return;
            List<GameData> games;
            try
            {
                games = _gamesProvider().ToList();
            }
            catch
            {
                return;
            }







            // Every index keeps its first writer, so this order decides collisions: installed
            // games first, then more launches, more playtime, then name and platform as a stable
            // tie-break. For example, an installed game with 10 launches claims a shared exe path
            // ahead of an uninstalled one with 50.
            games = games
                .OrderByDescending(g => g != null && string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(g => g?.LaunchCount ?? 0)
                .ThenByDescending(g => g?.PlaytimeMinutes ?? 0)
                .ThenBy(g => g?.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g?.Platform ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();










            // First pass: one install dir per internal id, taken from the first occurrence, or an
            // empty string when it is unknown or a shared root. Only dedicated dirs go into
            // ownDirsLocal.
            var idToDir = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ownDirsLocal = new List<(string Dir, string GameId)>();
            foreach (var g in games)
            {
                if (g == null || !g.WatchEnabled) continue;
                string id = Economy.InternalIdHelper.ComputeInternalId(g);
                if (string.IsNullOrEmpty(id) || idToDir.ContainsKey(id)) continue;
                string dir = Normalize(ResolveOwnInstallDir(g));
                // For example, a Path of "C:\Games\Foo.exe" resolves to "C:\Games", which ends
                // with "\games", so that game gets no own dir and no directory-index entries.
                if (dir.Length == 0 || IsSharedMultiGameRoot(dir))
                    idToDir[id] = string.Empty;
                else
                {
                    idToDir[id] = dir;
                    ownDirsLocal.Add((dir, id));
                }
            }

            lock (_lock)
            {
                _pathIndex.Clear();
                _fileNameIndex.Clear();
                _watchedGameIds.Clear();
                _gamePrimaryPath.Clear();
                _dirIndex.Clear();
                _ambiguousFileNames.Clear();
                _pfnIndex.Clear();
                _ownDirs.Clear();
                _ownDirs.AddRange(ownDirsLocal);

                // Collects which ids claim each primary file name so names claimed more than once
                // can be marked ambiguous after the loop.
                var fileGames = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                // Ids present in this rebuild; used at the end to prune miss streaks of games that
                // left the library.
                var seenGameIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var g in games)
                {
                    if (g == null || !g.WatchEnabled) continue;
                    string gameId = Economy.InternalIdHelper.ComputeInternalId(g);
                    if (string.IsNullOrEmpty(gameId)) continue;
                    seenGameIds.Add(gameId);






                    // A grouped library entry maps every package family of its group to this game
                    // and is watched without any exe indexing.
                    if (XboxRelatedPackages.IsMinecraftLibraryEntry(g))
                    {
                        foreach (string pfn in XboxRelatedPackages.MinecraftGroupPfns)
                            if (!string.IsNullOrEmpty(pfn) && !_pfnIndex.ContainsKey(pfn))
                                _pfnIndex[pfn] = gameId;
                        _watchedGameIds.Add(gameId);
                        continue;
                    }
                    // A package-based entry is recognized by its flag or platform string; it is
                    // watched even when its package family name is empty or a system component.
                    bool xboxPfnEntry =
                        g.IsXboxGame ||
                        string.Equals(g.Platform, "Xbox", StringComparison.OrdinalIgnoreCase) ||
                        (g.Platform ?? string.Empty).IndexOf("microsoft", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (xboxPfnEntry)
                    {
                        string pfn = (g.PackageFamilyName ?? string.Empty).Trim();
                        if (pfn.Length > 0 && !XboxRelatedPackages.IsSystemComponentPackageFamily(pfn))
                            foreach (string member in XboxRelatedPackages.GetGroup(pfn))
                                if (!string.IsNullOrEmpty(member) &&
                                    !XboxRelatedPackages.IsSystemComponentPackageFamily(member) &&
                                    !_pfnIndex.ContainsKey(member))
                                    _pfnIndex[member] = gameId;
                        _watchedGameIds.Add(gameId);
                        continue;
                    }
                    // Games with no exe paths stay watched, so their tracked pids survive, but
                    // nothing can be matched to them by path.
                    if (g.ExecutablePaths == null || g.ExecutablePaths.Count == 0)
                    {
                        _watchedGameIds.Add(gameId);
                        continue;
                    }
                    // Recorded before the install-dir checks, so rebind reporting has the old
                    // primary path even for games skipped below.
                    _gamePrimaryPath[gameId] = g.PrimaryExecutablePath ?? string.Empty;




                    // dirKnownLocal means the folder exists now. driveOnline means a folder is set
                    // and missing while its drive is ready, which suggests the folder really moved
                    // rather than that its drive is offline.
                    string installDir = idToDir.TryGetValue(gameId, out var dir) ? dir : string.Empty;
                    bool dirKnownLocal = installDir.Length > 0 && SafeDirExists(installDir);
                    bool statusInstalled = string.Equals(g.Status, "INSTALLED", System.StringComparison.OrdinalIgnoreCase);
                    bool hasDir = installDir.Length > 0;
                    bool driveOnline = hasDir && !dirKnownLocal && DriveIsReadable(installDir);

                    // Example: the first rebuild with the folder missing on a ready drive gives
                    // streak 1, so the game stays watched but nothing is indexed. At streak 2 the
                    // game is skipped before being watched, and its tracked pids are dropped as
                    // orphans.
                    int streak = 0;
                    if (driveOnline)
                    {
                        _folderMissStreak.TryGetValue(gameId, out streak);
                        streak++;
                        _folderMissStreak[gameId] = streak;
                    }
                    else
                    {
                        _folderMissStreak.Remove(gameId);
                    }

                    bool remediedMoved    = streak >= 2;
                    bool manualInstalled  = !hasDir && statusInstalled;

                    if (remediedMoved) continue;


                    // No folder and a status other than installed leaves the game unwatched.
                    if (!hasDir && !manualInstalled) continue;


                    _watchedGameIds.Add(gameId);


                    // The folder is set but missing, for example on an offline drive or after a
                    // first miss; the game stays watched so running pids are not dropped, but no
                    // paths are indexed.
                    if (hasDir && !dirKnownLocal) continue;
                    bool strongDirEvidence = hasDir && dirKnownLocal;


                    // When no primary is set and exactly one exe path exists, that path serves as
                    // the primary for the filename index.
                    string primary = g.PrimaryExecutablePath ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(primary) && g.ExecutablePaths.Count == 1)
                        primary = g.ExecutablePaths[0] ?? string.Empty;
                    string primaryFile;
                    try { primaryFile = System.IO.Path.GetFileName(primary) ?? string.Empty; }
                    catch { primaryFile = string.Empty; }

                    foreach (var rawPath in g.ExecutablePaths)
                    {
                        if (string.IsNullOrWhiteSpace(rawPath)) continue;
                        if (ProcessIgnoreList.ShouldIgnore(rawPath)) continue;
                        // With a local folder, exe paths outside it are ignored, so stale entries
                        // elsewhere can't claim processes.
                        if (dirKnownLocal && !IsUnder(rawPath, installDir))
                            continue;


                        // Skips paths that fall deeper inside another game's dedicated folder than
                        // inside this game's own.
                        if (IsInsideAnotherGamesFolder(rawPath, gameId, ownDirsLocal))
                            continue;



                        // When installDir is empty, IsUnder returns false, so a stub is always
                        // skipped for games without a folder.
                        if (IsGenericLaunchStub(rawPath) && !IsUnder(rawPath, installDir))
                            continue;

                        string norm = Normalize(rawPath);
                        // The first game in sort order keeps a path; later games sharing it are
                        // not indexed for it.
                        if (!_pathIndex.ContainsKey(norm)) _pathIndex[norm] = gameId;

                        string fileName = System.IO.Path.GetFileName(rawPath);




                        // Only the primary exe feeds the filename index, and only for games with a
                        // local folder and a non-generic name.
                        if (dirKnownLocal && !string.IsNullOrEmpty(fileName) &&
                            string.Equals(fileName, primaryFile, StringComparison.OrdinalIgnoreCase) &&
                            !IsGenericExeFileName(fileName))
                        {
                            if (!fileGames.TryGetValue(fileName, out var hs))
                            {
                                hs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                fileGames[fileName] = hs;
                            }
                            hs.Add(gameId);





                            // The first id is kept here; if another game adds the same name, the
                            // ambiguity check after the loop blocks it.
                            if (!_fileNameIndex.ContainsKey(fileName)) _fileNameIndex[fileName] = gameId;
                        }

                        // Directory keys need a confirmed local folder; for example,
                        // "E:\Lib\Foo\bin\foo.exe" indexes "E:\Lib\Foo\bin" unless that dir is a
                        // shared root or already claimed.
                        if (strongDirEvidence)
                        {
                            try
                            {
                                string dirPath = System.IO.Path.GetDirectoryName(rawPath) ?? string.Empty;
                                if (!string.IsNullOrEmpty(dirPath))
                                {
                                    string dirNorm = Normalize(dirPath);





                                    if (!IsSharedMultiGameRoot(dirNorm) && !_dirIndex.ContainsKey(dirNorm))
                                        _dirIndex[dirNorm] = gameId;
                                }
                            }
                            catch { }
                        }
                    }
                }
                // Ambiguous names stay in _fileNameIndex; PollCore consults the ambiguous set
                // first.
                foreach (var kv in fileGames)
                    if (kv.Value.Count >= 2) _ambiguousFileNames.Add(kv.Key);




                // Drops streaks for ids that were not in this rebuild, so a re-added game starts
                // again at zero.
                if (_folderMissStreak.Count > 0)
                {
                    var stale = _folderMissStreak.Keys
                        .Where(k => !seenGameIds.Contains(k))
                        .ToList();
                    foreach (var k in stale) _folderMissStreak.Remove(k);
                }
            }
        }

        private void Poll()
        {
            if (!_running) return;
            // Exchange sets the guard and returns its old value; a 1 means another poll is
            // running, so this one returns without touching state.
            if (Interlocked.Exchange(ref _pollGuard, 1) == 1) return;
            try
            {
                PollCore();
            }
            catch
            {

            }
            finally
            {
                // Reset in finally, so a throwing poll does not block all later polls.
                Interlocked.Exchange(ref _pollGuard, 0);
            }
        }

        /// <summary>
        /// Copies the indexes, matches live processes, computes starts, stops and re-announcements
        /// under the lock, then raises the events outside it and finally runs the unmatched scan.
        /// </summary>
        private void PollCore()
        {

            if (++_pollsSinceRebuild >= RebuildEveryPolls)
            {
                _pollsSinceRebuild = 0;
                RebuildIndex();
            }
            List<(string Dir, string GameId)> ownDirs;
            Dictionary<string, string> pathIndex;
            Dictionary<string, string> fileIndex;
            Dictionary<string, string> gamePrimary;
            Dictionary<string, string> dirIndex;
            HashSet<string> ambiguous;
            Dictionary<string, string> pfnIdx;
            // Copies are taken so process queries and matching run without holding the lock while
            // RebuildIndex may be swapping the indexes.
            lock (_lock)
            {
                ownDirs = new List<(string, string)>(_ownDirs);
                pathIndex = new Dictionary<string, string>(_pathIndex, StringComparer.OrdinalIgnoreCase);
                fileIndex = new Dictionary<string, string>(_fileNameIndex, StringComparer.OrdinalIgnoreCase);
                gamePrimary = new Dictionary<string, string>(_gamePrimaryPath, StringComparer.OrdinalIgnoreCase);
                dirIndex = new Dictionary<string, string>(_dirIndex, StringComparer.OrdinalIgnoreCase);
                ambiguous = new HashSet<string>(_ambiguousFileNames, StringComparer.OrdinalIgnoreCase);
                pfnIdx = new Dictionary<string, string>(_pfnIndex, StringComparer.OrdinalIgnoreCase);
            }

            var alivePids = new HashSet<int>();
            var started = new List<ProcessWatchInfo>();
            var candidates = new List<FilenameRebindCandidate>();
            bool listingValid = false;

            // With nothing to match against, no listing is taken; listingValid then stays false
            // and stop detection is skipped for this poll.
            if (pathIndex.Count > 0 || dirIndex.Count > 0 || pfnIdx.Count > 0)
            {
                Process[] procs;
                try
                {
                    procs = Process.GetProcesses();
                }
                catch
                {

                    procs = Array.Empty<Process>();
                }
                // An empty or failed listing counts as invalid, so it can't make every tracked pid
                // look dead.
                listingValid = procs.Length > 0;

                foreach (var proc in procs)
                {
                    try
                    {
                        int pid;
                        // The process may exit between listing and this read; such entries are
                        // skipped.
                        try { pid = proc.Id; } catch { continue; }
                        // Recorded before any filtering, so a tracked pid stays alive even if its
                        // image path can't be read this time.
                        alivePids.Add(pid);

                        string image = SafeImagePath(proc);
                        string pname = SafeProcessName(proc);

                        string? matchedGameId = null;


                        if (pfnIdx.Count > 0)
                        {
                            string pfn = ProcessPackageFamily.Get(pid);

                            // System component families are blanked so they can neither match
                            // directly nor block the implied-family fallback.
                            if (!string.IsNullOrEmpty(pfn) && XboxRelatedPackages.IsSystemComponentPackageFamily(pfn))
                                pfn = string.Empty;


                            // Launcher-only families are never matched directly, but the process
                            // can still match through the family implied by its name and image.
                            bool launcherOnly = !string.IsNullOrEmpty(pfn) &&
                                                XboxRelatedPackages.IsLauncherOnlyPackageFamily(pfn);
                            if (!launcherOnly && !string.IsNullOrEmpty(pfn) && pfnIdx.TryGetValue(pfn, out var byPfn))
                                matchedGameId = byPfn;




                            if (matchedGameId == null &&
                                XboxRelatedPackages.TryIdentifyGameplayProcess(pname, image, out var implied) &&
                                pfnIdx.TryGetValue(implied, out var byImpliedPfn))
                                matchedGameId = byImpliedPfn;
                        }

                        if (matchedGameId == null)
                        {



                            // Path matching needs a readable image path that is neither on the
                            // ignore list nor owned by a launcher.
                            if (string.IsNullOrEmpty(image) || ProcessIgnoreList.ShouldIgnore(image)) continue;
                            if (IsLauncherOwnedPath(image)) continue;
                            string norm = Normalize(image);
                            if (pathIndex.TryGetValue(norm, out var byPath))
                                matchedGameId = byPath;
                            else
                            {



                                // Directory fallback: an exe sitting in a folder that holds a
                                // known exe of a game, such as a renamed or retagged exe, maps to
                                // that game.
                                string imageDir = Normalize(System.IO.Path.GetDirectoryName(image) ?? string.Empty);
                                if (!string.IsNullOrEmpty(imageDir) && dirIndex.TryGetValue(imageDir, out var byDir))
                                    matchedGameId = byDir;
                            }
                        }

                        if (matchedGameId != null)
                        {
                            // Only pids not yet tracked produce a start; an already tracked pid
                            // keeps its original game.
                            lock (_lock)
                            {
                                if (!_trackedPids.ContainsKey(pid))
                                {
                                    _trackedPids[pid] = new RunningProc { Pid = pid, GameId = matchedGameId, ExePath = image };
                                    started.Add(new ProcessWatchInfo { GameId = matchedGameId, Pid = pid, ExePath = image });
                                }
                            }
                            continue;
                        }




                        // Rebind path: the process matched nothing, but its file name uniquely
                        // equals one game's primary file name.
                        string fileName = System.IO.Path.GetFileName(image);
                        if (string.IsNullOrEmpty(fileName)) continue;
                        if (IsGenericExeFileName(fileName)) continue;
                        if (ambiguous.Contains(fileName)) continue;
                        if (!fileIndex.TryGetValue(fileName, out var fileGameId)) continue;
                        // _rebindSuggestedOnce is read and written here without the lock; only
                        // PollCore uses it, and the guard keeps PollCore single.
                        if (_rebindSuggestedOnce.Contains(fileGameId)) continue;


                        // A process running inside another game's dedicated folder is not offered
                        // to this game.
                        if (IsInsideAnotherGamesFolder(image, fileGameId, ownDirs)) continue;

                        _rebindSuggestedOnce.Add(fileGameId);

                        string oldPrimary = gamePrimary.TryGetValue(fileGameId, out var op) ? op : string.Empty;
                        candidates.Add(new FilenameRebindCandidate
                        {
                            GameId = fileGameId,
                            NewExePath = image,
                            OldPrimaryPath = oldPrimary
                        });
                    }
                    finally
                    {
                        // Every listed Process is disposed, including ones skipped by continue.
                        try { proc.Dispose(); } catch { }
                    }
                }
            }



            var stopped = new List<ProcessWatchInfo>();
            lock (_lock)
            {

                // Any tracked pid missing from a valid listing has exited; it is reported once and
                // also leaves the reaped set.
                if (listingValid)
                {
                    var toRemove = _trackedPids.Keys.Where(k => !alivePids.Contains(k)).ToList();
                    foreach (var pid in toRemove)
                    {
                        var entry = _trackedPids[pid];
                        _trackedPids.Remove(pid);
                        _reapedPids.Remove(pid);
                        stopped.Add(new ProcessWatchInfo { GameId = entry.GameId, Pid = entry.Pid, ExePath = entry.ExePath });
                    }
                }


                // Drops pids whose game is no longer watched. When the watched set is empty this
                // step is skipped, so an empty or unreadable library does not purge tracking.
                if (_watchedGameIds.Count > 0)
                {
                    var orphaned = _trackedPids
                        .Where(kv => !_watchedGameIds.Contains(kv.Value.GameId))
                        .Select(kv => kv.Key)
                        .ToList();
                    foreach (var pid in orphaned)
                    {
                        var entry = _trackedPids[pid];
                        _trackedPids.Remove(pid);
                        _reapedPids.Remove(pid);
                        stopped.Add(new ProcessWatchInfo { GameId = entry.GameId, Pid = entry.Pid, ExePath = entry.ExePath });
                    }
                }

                // Runs under the lock after removals, so the interval reflects the final tracked
                // count of this poll.
                SetInterval(_trackedPids.Count > 0 ? ActiveIntervalMs : IdleIntervalMs);
            }




            // Reaped pids are checked against visible windows; the window query runs outside the
            // lock, then the results are applied under it.
            var resurrected = new List<ProcessWatchInfo>();
            List<int>? reapedSnapshot;
            lock (_lock)
            {
                reapedSnapshot = _reapedPids.Count > 0 ? new List<int>(_reapedPids) : null;
            }
            if (reapedSnapshot != null)
            {
                HashSet<int> fgPids;
                try { fgPids = Helpers.Win32.ForegroundWindowMonitor.GetPidsWithVisibleTopLevelWindow(); }
                catch { fgPids = new HashSet<int>(); }

                lock (_lock)
                {
                    foreach (int pid in reapedSnapshot)
                    {
                        // A pid already removed as exited or orphaned is simply dropped from the
                        // reaped set.
                        if (!_trackedPids.TryGetValue(pid, out var entry))
                        {

                            _reapedPids.Remove(pid);
                            continue;
                        }
                        // A visible window brings the game back: the pid leaves the reaped set and
                        // ProcessStarted is raised again. Pids without a window stay reaped and
                        // are rechecked next poll.
                        if (fgPids.Contains(pid))
                        {
                            _reapedPids.Remove(pid);
                            resurrected.Add(new ProcessWatchInfo { GameId = entry.GameId, Pid = entry.Pid, ExePath = entry.ExePath });
                        }
                    }
                }
            }

            // Events fire after all state updates and outside the lock, in the order starts,
            // re-announcements, stops, rebinds. A handler exception ends the poll, which Poll
            // swallows, so later events and the scan are skipped for that poll.
            foreach (var info in started) ProcessStarted?.Invoke(info);
            foreach (var info in resurrected) ProcessStarted?.Invoke(info);
            foreach (var info in stopped) ProcessStopped?.Invoke(info);
            foreach (var c in candidates) RebindSuggested?.Invoke(c);


            try { ScanForUnaddedRunningGames(); } catch { }
        }
        /// <summary>
        /// Looks for untracked processes with a visible top-level window outside ignored, launcher
        /// and Windows paths. Once a path has been seen for 40 s it is raised once, with at most
        /// two raises per scan.
        /// </summary>
        private void ScanForUnaddedRunningGames()
        {
            // With no subscribers nothing is recorded, so first-seen times start only after
            // something subscribes.
            if (UnmatchedForegroundGame == null) return;

            var now = DateTime.UtcNow;
            // PollCore runs every 1 to 5 s, and this gate limits the scan to about once per 5 s.
            if ((now - _lastUnaddedScanUtc).TotalSeconds < UnaddedGameScanEverySeconds) return;
            _lastUnaddedScanUtc = now;

            Process[] procs;
            try { procs = Process.GetProcesses(); } catch { return; }

            HashSet<int> fgPids;
            // fgPids holds the tracked pids here; those processes already belong to a game and are
            // skipped.
            lock (_lock) { fgPids = new HashSet<int>(_trackedPids.Keys); }

            HashSet<int> visiblePids;
            try { visiblePids = Helpers.Win32.ForegroundWindowMonitor.GetPidsWithVisibleTopLevelWindow(); }
            catch { visiblePids = new HashSet<int>(); }

            var seenThisPoll = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int raised = 0;

            foreach (var proc in procs)
            {
                try
                {
                    int pid;
                    try { pid = proc.Id; } catch { continue; }

                    if (fgPids.Contains(pid)) continue;
                    if (!visiblePids.Contains(pid)) continue;

                    string image = SafeImagePath(proc);
                    if (string.IsNullOrEmpty(image)) continue;
                    if (ProcessIgnoreList.ShouldIgnore(image)) continue;
                    if (IsLauncherOwnedPath(image)) continue;
                    if (IsSystemPath(image)) continue;

                    string norm = Normalize(image);
                    // Several processes with the same exe count once per scan.
                    if (!seenThisPoll.Add(norm)) continue;
                    if (_unmatchedRaisedOnce.Contains(norm)) continue;

                    // A first sighting only records the time. For example, if a path is first seen
                    // at t=0 and scans follow every 5 s, it is raised on the scan at t=40.
                    if (!_candidateFirstSeen.TryGetValue(norm, out var firstSeen))
                    {
                        _candidateFirstSeen[norm] = now;
                        continue;
                    }

                    if ((now - firstSeen).TotalSeconds < UnaddedGameMinRuntimeSeconds) continue;
                    // Past the cap, later candidates keep their first-seen time and are raised on
                    // a later scan.
                    if (raised >= UnaddedGameMaxRaisesPerPoll) continue;

                    string pname = SafeProcessName(proc);
                    string windowTitle = string.Empty;
                    try { windowTitle = proc.MainWindowTitle ?? string.Empty; } catch { windowTitle = string.Empty; }

                    _unmatchedRaisedOnce.Add(norm);
                    raised++;

                    var candidate = new Models.Playtime.UnmatchedGameCandidate
                    {
                        ExePath = image,
                        ProcessName = pname,
                        WindowTitle = windowTitle,
                        FirstSeenUtc = firstSeen
                    };
                    // Handler exceptions are swallowed so the remaining processes are still
                    // examined and disposed.
                    try { UnmatchedForegroundGame?.Invoke(this, candidate); } catch { }
                }
                finally
                {
                    try { proc.Dispose(); } catch { }
                }
            }

            // Removes candidates not seen in this scan whose first sighting is over 300 s old;
            // candidates still seen are kept however old.
            if (_candidateFirstSeen.Count > 0)
            {
                var stale = _candidateFirstSeen.Keys
                    .Where(k => !seenThisPoll.Contains(k) && (now - _candidateFirstSeen[k]).TotalSeconds > 300)
                    .ToList();
                foreach (var k in stale) _candidateFirstSeen.Remove(k);
            }
        }

        /// <summary>
        /// An empty image counts as a system path; otherwise this is a case-insensitive prefix test
        /// against the Windows folder.
        /// </summary>
        private static bool IsSystemPath(string image)
        {
            if (string.IsNullOrEmpty(image)) return true;
            try
            {
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                if (!string.IsNullOrEmpty(winDir) && image.StartsWith(winDir, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Writes only on a real change of more than 0.5 ms, because setting Interval on a running
        /// System.Timers.Timer restarts its countdown.
        /// </summary>
        private void SetInterval(double ms)
        {
            try { if (Math.Abs(_timer.Interval - ms) > 0.5) _timer.Interval = ms; } catch { }
        }
        private static bool IsLauncherOwnedPath(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath)) return false;
            foreach (var fragment in LauncherOwnedPathFragments)
            {
                if (imagePath.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Accepts a path or a bare name; if the name can't be extracted, the whole input is
        /// compared.
        /// </summary>
        private static bool IsGenericLaunchStub(string pathOrName)
        {
            if (string.IsNullOrEmpty(pathOrName)) return false;
            string name;
            try { name = System.IO.Path.GetFileName(pathOrName); }
            catch { name = pathOrName; }
            return !string.IsNullOrEmpty(name) && GenericLaunchStubFileNames.Contains(name);
        }
        private static bool IsGenericExeFileName(string pathOrName)
        {
            if (string.IsNullOrEmpty(pathOrName)) return false;
            string name;
            try { name = System.IO.Path.GetFileName(pathOrName); }
            catch { name = pathOrName; }
            return !string.IsNullOrEmpty(name) && GenericExeFileNames.Contains(name);
        }







        /// <summary>
        /// Normalize trims trailing separators, so a drive root arrives as "D:" and is caught by
        /// the length test. Suffixes match any depth, while special folders must match exactly.
        /// </summary>
        internal static bool IsSharedMultiGameRoot(string normDir)
        {
            if (string.IsNullOrWhiteSpace(normDir)) return false;
            if (normDir.Length <= 3) return true;
            foreach (var suffix in SharedGameRootSuffixes)
                if (normDir.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var sys in BroadSystemDirs)
                if (sys.Length > 0 && normDir.Equals(sys, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// Folders that fail to resolve or come back empty are left out; the rest are normalized
        /// the same way as the dirs they are compared with.
        /// </summary>
        private static string[] BuildBroadSystemDirs()
        {
            var list = new List<string>();
            foreach (var folder in new[]
            {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.Windows,
                Environment.SpecialFolder.System,
                Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.MyDocuments
            })
            {
                try
                {
                    string p = Normalize(Environment.GetFolderPath(folder));
                    if (!string.IsNullOrEmpty(p)) list.Add(p);
                }
                catch { }
            }
            return list.ToArray();
        }
        /// <summary>
        /// Finds the longest own dir of gameId that contains the path, then returns true if another
        /// game's longer dir also contains it. For example, with A at "D:\Lib\A" and B at
        /// "D:\Lib\A\Mods\B", "D:\Lib\A\Mods\B\b.exe" belongs to B, so this returns true for A and
        /// false for B.
        /// </summary>
        private static bool IsInsideAnotherGamesFolder(string path, string gameId,
            List<(string Dir, string GameId)> ownDirs)
        {
            if (ownDirs == null || ownDirs.Count == 0 || string.IsNullOrWhiteSpace(path)) return false;
            string norm = Normalize(path);
            if (norm.Length == 0) return false;






            int bestOwn = -1;
            foreach (var entry in ownDirs)
            {
                if (!string.Equals(entry.GameId, gameId, StringComparison.OrdinalIgnoreCase)) continue;
                // Appending the separator keeps "D:\Lib\A" from matching "D:\Lib\AB\x.exe".
                if (norm.StartsWith(entry.Dir + "\\", StringComparison.OrdinalIgnoreCase) &&
                    entry.Dir.Length > bestOwn)
                    bestOwn = entry.Dir.Length;
            }
            foreach (var other in ownDirs)
            {
                if (string.Equals(other.GameId, gameId, StringComparison.OrdinalIgnoreCase)) continue;
                if (other.Dir.Length > bestOwn &&
                    norm.StartsWith(other.Dir + "\\", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        private static bool SafeDirExists(string dir)
        {
            try { return !string.IsNullOrWhiteSpace(dir) && System.IO.Directory.Exists(dir); }
            catch { return false; }
        }






        /// <summary>
        /// UNC roots and unreadable drives return false, so network paths never start a miss
        /// streak.
        /// </summary>
        private static bool DriveIsReadable(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return false;
                var root = System.IO.Path.GetPathRoot(path);
                if (string.IsNullOrWhiteSpace(root)) return false;

                if (root.StartsWith(@"\\", StringComparison.Ordinal)) return false;

                var info = new System.IO.DriveInfo(root);
                return info.IsReady;
            }
            catch { return false; }
        }














        /// <summary>
        /// Returns game.Path when it is an existing folder, and otherwise its parent. So
        /// "E:\Games\Foo\foo.exe" gives "E:\Games\Foo", while a missing folder "E:\Lib\Foo" gives
        /// "E:\Lib".
        /// </summary>
        private static string ResolveOwnInstallDir(GameData game)
        {
            try
            {
                if (game == null || string.IsNullOrWhiteSpace(game.Path)) return string.Empty;
                if (System.IO.Directory.Exists(game.Path)) return game.Path;


                string dir = System.IO.Path.GetDirectoryName(game.Path);
                return dir ?? string.Empty;
            }
            catch { return string.Empty; }
        }
        /// <summary>
        /// True when the path equals the dir or lies below it with a separator boundary; both sides
        /// are normalized first.
        /// </summary>
        private static bool IsUnder(string path, string dir)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(dir)) return false;
            string normDir = Normalize(dir);
            if (normDir.Length == 0) return false;
            string normPath = Normalize(path);
            return normPath.Equals(normDir, StringComparison.OrdinalIgnoreCase)
                || normPath.StartsWith(normDir + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The image path is read by pid through the Win32 helper; any failure yields an empty
        /// string, which later checks treat as unmatched.
        /// </summary>
        private static string SafeImagePath(Process proc)
        {

            try
            {
                int pid = proc.Id;
                return Helpers.Win32.ProcessImagePath.Get(pid);
            }
            catch { return string.Empty; }
        }

        private static string SafeProcessName(Process proc)
        {

            try { return proc.ProcessName ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// GetFullPath then trims trailing separators, so "C:\Games\" and "c:\games" compare equal
        /// under OrdinalIgnoreCase. Relative paths resolve against the current directory; if
        /// GetFullPath throws, only the trim applies, and null becomes empty.
        /// </summary>
        private static string Normalize(string path)
        {
            try
            {
                return System.IO.Path.GetFullPath(path).TrimEnd('\\', '/');
            }
            catch
            {
                return path?.TrimEnd('\\', '/') ?? string.Empty;
            }
        }

        /// <summary>
        /// Holds what a tracked pid needs for its stop or re-announcement event after the Process
        /// object is disposed.
        /// </summary>
        private class RunningProc
        {
            public int Pid { get; set; }
            public string GameId { get; set; } = string.Empty;
            public string ExePath { get; set; } = string.Empty;
        }
    }
}
