/*
 * Starts emulator processes for retro games, keeps track of them and fills in missing game
 * metadata. The launch service checks paths, BIOS files and the core file, applies config tweaks,
 * builds the command and starts the process. It records the process and start time in two
 * lock-guarded maps keyed by game id, raises Launched, and leaves a background watcher that
 * removes the entries and raises Exited when the process ends. Reconciliation adopts emulator
 * processes already running by finding ROM paths in their command lines. The enricher fills
 * developer, publisher, date, genre and description fields from several sources, using static
 * claim sets so each game id is tried once per process run unless forced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro
{
    public class RetroLaunchService : IRetroLaunchService
    {
        /// <summary>
        /// Maps a game id to the process started or adopted for it. The entry is removed by that
        /// process's exit watcher, not by RequestStop. Every read and write of the two maps happens
        /// under _procLock, because launch, reconcile and the exit watchers run on different
        /// threads.
        /// </summary>
        private readonly Dictionary<string, Process> _runningProcesses = new();
        /// <summary>
        /// Written and removed together with each _runningProcesses entry. Durations are computed
        /// from a captured local value instead of being read from here.
        /// </summary>
        private readonly Dictionary<string, DateTime> _startTimes = new();
        private readonly object _procLock = new();
        private readonly IRomLibraryService _libraryService;

        public event EventHandler<RetroLaunchEventArgs>? Launched;
        public event EventHandler<RetroExitEventArgs>? Exited;

        /// <summary>
        /// Reset to null at the start of each LaunchAsync and set before every false return, so it
        /// holds a message only after a failed launch.
        /// </summary>
        public string? LastLaunchError { get; private set; }

        public RetroLaunchService(IRomLibraryService libraryService)
        {
            _libraryService = libraryService;
        }

        /// <summary>
        /// Returns true once the process has started, not when the game ends. Checks run in order:
        /// emulator executable, ROM file, not already running, BIOS (warning only), core file with
        /// a download attempt, config tweaks, command build. Each failing check returns false
        /// before any process is started.
        /// </summary>
        public async Task<bool> LaunchAsync(
            RetroGame game,
            EmulatorConfig emulator,
            string? coreOverride = null,
            string? argsOverride = null,
            bool forceOverlayMode = false)
        {
            LastLaunchError = null;

            // Overlay mode applies when the caller forces it or when both overlay preferences are
            // on. It drives the borderless and fullscreen tweaks and the appended override config
            // below.
            bool overlayWanted = forceOverlayMode
                || (OverlayPreferences.Enabled && OverlayPreferences.ShowForRetro);

            if (string.IsNullOrEmpty(emulator.ExecutablePath) || !File.Exists(emulator.ExecutablePath))
            {
                LastLaunchError = string.IsNullOrEmpty(emulator.ExecutablePath)
                    ? "No emulator is set for this console. Right-click the console and choose \"Change Emulator…\"."
                    : "The emulator executable couldn't be found:\n" + emulator.ExecutablePath + "\n\nIt may have moved. Set it again from \"Change Emulator…\".";
                LogDebug("Emulator executable not found: " + emulator.ExecutablePath);
                return false;
            }

            if (string.IsNullOrEmpty(game.RomPath) || !File.Exists(game.RomPath))
            {
                LastLaunchError = "The ROM file couldn't be found:\n" + game.RomPath + "\n\nIt may have been moved, renamed, or deleted.";
                LogDebug("ROM file not found: " + game.RomPath);
                return false;
            }

            // Only one live process is allowed per game id. A stored process that has already
            // exited does not block a relaunch, because IsRunning checks HasExited.
            if (IsRunning(game.Id))
            {
                LastLaunchError = game.Title + " is already running.";
                LogDebug("Game " + game.Title + " is already running.");
                return false;
            }

            // Missing BIOS files never stop the launch; the warning only goes to LogDebug.
            string? biosWarning = await CheckBiosBeforeLaunchAsync(game, emulator);
            if (biosWarning != null)
                LogDebug("BIOS warning for " + game.Title + ": " + biosWarning);

            if (emulator.Type == EmulatorType.RetroArch)
            {
                // The explicit coreOverride argument wins over GetCoreForLaunch's fallbacks. A
                // null or empty result skips the whole core-file check, and the launch continues.
                string? coreName = coreOverride ?? GetCoreForLaunch(game, emulator);
                if (!string.IsNullOrEmpty(coreName))
                {
                    // With no cores directory configured, a "cores" folder next to the emulator
                    // executable is used. For example, C:\Emu\retroarch.exe gives C:\Emu\cores.
                    string coresDir = emulator.RetroArchCoresDir
                        ?? Path.Combine(Path.GetDirectoryName(emulator.ExecutablePath) ?? "", "cores");
                    string coreDllPath = Path.Combine(coresDir,
                        CoreBuildbotUrls.CoreDllName(coreName));
                    if (!File.Exists(coreDllPath))
                    {
                        LogDebug("Core " + coreName + " not found, attempting auto-download...");
                        // The installer is resolved from the app service container. If it is not
                        // registered, no download is tried and the existence check below decides
                        // the outcome.
                        var installer = App.Services?.GetService(typeof(IRetroArchInstaller)) as IRetroArchInstaller;
                        if (installer != null)
                        {
                            bool downloaded = await installer.EnsureCoreAsync(coreName, coresDir, null, CancellationToken.None);
                            if (!downloaded)
                                LogDebug("Core auto-download failed for " + coreName);
                            else
                                LogDebug("Core " + coreName + " auto-downloaded successfully");
                        }
                        // The file is checked again instead of trusting the download result, so
                        // the launch goes ahead whenever the core file is present by now.
                        if (!File.Exists(coreDllPath))
                        {
                            LastLaunchError = $"The RetroArch core needed for this console ({CoreBuildbotUrls.CoreDllName(coreName)}) isn't installed and couldn't be downloaded automatically.\n\nInstall it inside RetroArch (Online Updater → Core Downloader), drop it into:\n{coresDir}\nor pick a standalone emulator from \"Change Emulator…\".";
                            return false;
                        }
                    }
                }
            }

            if (emulator.Type == EmulatorType.RetroArch)
            {
                // Each config tweak is best effort: a failure is passed to LogDebug and the launch
                // continues.
                try
                {
                    (App.Services?.GetService(typeof(IRetroArchConfigService)) as IRetroArchConfigService)
                        ?.EnsureKeyboardSafety(emulator);
                }
                catch (Exception ex)
                {
                    LogDebug("EnsureKeyboardSafety failed: " + ex.Message);
                }

                // The joypad driver comes from library settings. An empty or missing value leaves
                // that setting untouched.
                string? joypadDriver = _libraryService.Settings?.JoypadDriver;
                if (!string.IsNullOrEmpty(joypadDriver))
                {
                    // The resolved service is cast to the concrete RetroArchConfigService class.
                    // If the registered implementation is another type, the null-conditional call
                    // simply does nothing.
                    try
                    {
                        (App.Services?.GetService(typeof(IRetroArchConfigService)) as Retro.RetroArchConfigService)
                            ?.SetJoypadDriver(emulator, joypadDriver);
                    }
                    catch (Exception ex)
                    {
                        LogDebug("SetJoypadDriver failed: " + ex.Message);
                    }
                }
                if (overlayWanted)
                {
                    try
                    {
                        (App.Services?.GetService(typeof(IRetroArchConfigService)) as Retro.RetroArchConfigService)
                            ?.EnsureBorderlessFullscreen(emulator);
                    }
                    catch (Exception ex) { LogDebug("EnsureBorderlessFullscreen failed: " + ex.Message); }
                    // ExecutablePath cannot be empty here, because the first check returned early
                    // on an empty or missing path.
                    try { Helpers.Win32.FullscreenOptimizations.Disable(emulator.ExecutablePath!); }
                    catch (Exception ex) { LogDebug("FullscreenOptimizations.Disable failed: " + ex.Message); }
                }
            }

            // Both overrides are passed through so the builder can apply them to the arguments. A
            // null result means no usable command could be built.
            var launchCmd = LaunchCommandBuilder.Build(game, emulator, coreOverride, argsOverride);
            if (launchCmd == null)
            {
                LastLaunchError = "Couldn't build the launch command for this game. Check the emulator path and arguments in \"Change Emulator…\".";
                LogDebug("Failed to build launch command for " + game.Title);
                return false;
            }

            // The override config is added only for EmulatorType.RetroArch in overlay mode; other
            // emulator types get no appended config.
            bool isWindowed = emulator.Type == EmulatorType.RetroArch && overlayWanted;
            if (isWindowed)
            {
                try
                {
                    string overridePath = (App.Services?.GetService(typeof(IRetroArchConfigService)) as Retro.RetroArchConfigService)
                        ?.WriteOverlayOverrideConfig(emulator) ?? string.Empty;
                    // Prepends the override so it is layered onto the normal config. For example,
                    // arguments -L core "rom.sfc" become --appendconfig "x.cfg" -L core "rom.sfc".
                    // An empty path leaves the arguments unchanged.
                    if (!string.IsNullOrEmpty(overridePath))
                        launchCmd.Arguments = "--appendconfig \"" + overridePath + "\" " + launchCmd.Arguments;
                }
                catch (Exception ex) { LogDebug("overlay appendconfig failed: " + ex.Message); }
            }

            try
            {
                // The working directory falls back to the executable's folder, then to empty. With
                // UseShellExecute false, the executable is started directly rather than through
                // the shell.
                var startInfo = new ProcessStartInfo
                {
                    FileName = launchCmd.ExecutablePath,
                    Arguments = launchCmd.Arguments,
                    WorkingDirectory = launchCmd.WorkingDirectory ?? Path.GetDirectoryName(launchCmd.ExecutablePath) ?? "",
                    UseShellExecute = false
                };

                // The pre-launch script is started but not awaited, so it runs alongside the
                // emulator start rather than before it finishes.
                RunUserScript(game.PreLaunchScript);

                var process = Process.Start(startInfo);
                if (process == null)
                {
                    LastLaunchError = "Windows couldn't start the emulator process for " + game.Title + ".";
                    LogDebug("Failed to start process for " + game.Title);
                    return false;
                }

                // The UTC start time is captured once and shared by the Launched event and the
                // exit watcher, so the reported duration matches the announced start.
                var startTime = DateTime.UtcNow;
                // The process is registered before Launched fires, so handlers that call IsRunning
                // see the game as running.
                lock (_procLock)
                {
                    _runningProcesses[game.Id] = process;
                    _startTimes[game.Id] = startTime;
                }

                // Hook injection happens only when the caller forces overlay mode, not when
                // overlay is enabled through preferences alone.
                if (forceOverlayMode && emulator.Type == EmulatorType.RetroArch)
                {
                    try { Helpers.Win32.OverlayHookInstaller.InjectAfterLaunch(process.Id); }
                    catch (Exception ex) { LogDebug("overlay hook inject failed: " + ex.Message); }
                }

                Launched?.Invoke(this, new RetroLaunchEventArgs
                {
                    GameId = game.Id,
                    GameTitle = game.Title,
                    PlatformId = game.PlatformId,
                    StartTime = startTime,
                    Pid = process.Id,
                    ExecutablePath = launchCmd.ExecutablePath ?? string.Empty
                });

                // Fire-and-forget watcher: the method returns true without waiting for it. When
                // the process ends, the watcher drops the map entries, runs the post-launch script
                // and raises Exited on a thread-pool thread. Duration is in minutes; for example,
                // a start at 9:00 and an exit at 9:45 give 45.0.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await process.WaitForExitAsync();
                        var endTime = DateTime.UtcNow;
                        var duration = (endTime - startTime).TotalMinutes;

                        // Entries are removed before the post-launch script and Exited, so
                        // handlers and the script run while the game already reads as not running.
                        lock (_procLock)
                        {
                            _runningProcesses.Remove(game.Id);
                            _startTimes.Remove(game.Id);
                        }

                        RunUserScript(game.PostLaunchScript);

                        Exited?.Invoke(this, new RetroExitEventArgs
                        {
                            GameId = game.Id,
                            GameTitle = game.Title,
                            DurationMinutes = duration
                        });

                        LogDebug($"Game {game.Title} exited after {duration:F1} minutes");
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the wait, the script or the Exited handlers end up here.
                        // They are recorded as breadcrumbs and never rethrown on the background
                        // thread.
                        CrashLogger.Breadcrumb("RetroLaunchService exit handler (suppressed): " + ex.Message);
                    }
                });

                return true;
            }
            catch (Exception ex)
            {
                // Catches failures from Process.Start, such as an executable that cannot be run.
                // The exception text is included in the message for the user.
                LastLaunchError = "The emulator failed to start:\n" + ex.Message;
                LogDebug("Error launching " + game.Title + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when an entry exists and its process has not exited. A process that
        /// has exited but whose watcher has not yet removed it reads as not running.
        /// </summary>
        public bool IsRunning(string gameId)
        {
            lock (_procLock)
            {
                return _runningProcesses.TryGetValue(gameId, out var proc) && !proc.HasExited;
            }
        }

        /// <summary>
        /// Adopts emulator processes that are already running by matching known ROM paths against
        /// process command lines. Every failure is suppressed to a breadcrumb.
        /// </summary>
        public async Task ReconcileRunningRomsAsync()
        {
            try
            {
                // Polls once a second, up to 15 times, until the library reports games. If the
                // list is still empty after about 15 seconds, the method returns without doing
                // anything.
                for (int i = 0; i < 15 && (_libraryService.Games == null || _libraryService.Games.Count == 0); i++)
                    await Task.Delay(1000);

                var games = _libraryService.Games;
                if (games == null || games.Count == 0) return;

                // One snapshot of running processes is taken and reused for every game.
                var running = ReadRunningProcessCommandLines();
                if (running.Count == 0) return;

                foreach (var game in games)
                {
                    if (game == null || string.IsNullOrEmpty(game.Id)) continue;
                    // Games already tracked by this service are skipped, so processes it launched
                    // itself are not adopted a second time.
                    if (IsRunning(game.Id)) continue;

                    // Candidate paths are the main ROM, the M3U playlist and any additional ROM
                    // paths; 4 is only the initial list capacity.
                    var romPaths = new List<string>(4);
                    if (!string.IsNullOrEmpty(game.RomPath)) romPaths.Add(game.RomPath);
                    if (!string.IsNullOrEmpty(game.M3uPath)) romPaths.Add(game.M3uPath!);
                    if (game.AdditionalRomPaths != null)
                    {
                        foreach (var p in game.AdditionalRomPaths)
                            if (!string.IsNullOrEmpty(p)) romPaths.Add(p);
                    }
                    if (romPaths.Count == 0) continue;

                    foreach (var proc in running)
                    {
                        if (string.IsNullOrEmpty(proc.CommandLine)) continue;
                        bool match = false;
                        foreach (var rp in romPaths)
                        {
                            // Case-insensitive substring match, so quoting and surrounding
                            // arguments do not matter. For example, retroarch.exe -L core
                            // "D:\Roms\a.sfc" contains D:\Roms\a.sfc.
                            if (proc.CommandLine.IndexOf(rp, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                match = true;
                                break;
                            }
                        }
                        if (!match) continue;

                        // At most one process is adopted per game: the loop breaks after the first
                        // match.
                        AdoptRunningProcess(game, proc.Pid, proc.ExePath);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("RetroLaunch reconcile (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Registers an existing process as if it had been launched here. If the pid no longer
        /// resolves or the process has exited, nothing happens; a throwing check counts as gone.
        /// Otherwise the method records the process, raises Launched and starts an exit watcher.
        /// </summary>
        private void AdoptRunningProcess(RetroGame game, int pid, string exePath)
        {
            Process process;
            try { process = Process.GetProcessById(pid); }
            catch { return; }
            try
            {
                if (process.HasExited) return;
            }
            catch { return; }

            string exe = exePath;
            // WMI may report no executable path. MainModule is tried next, and any access error
            // leaves the path empty.
            if (string.IsNullOrEmpty(exe))
            {
                try { exe = process.MainModule?.FileName ?? string.Empty; }
                catch { exe = string.Empty; }
            }

            // The start time is the moment of adoption, not the real process start, so the
            // reported duration covers only the time observed here.
            var startTime = DateTime.UtcNow;
            lock (_procLock)
            {
                _runningProcesses[game.Id] = process;
                _startTimes[game.Id] = startTime;
            }

            Launched?.Invoke(this, new RetroLaunchEventArgs
            {
                GameId = game.Id,
                GameTitle = game.Title,
                PlatformId = game.PlatformId,
                StartTime = startTime,
                Pid = pid,
                ExecutablePath = exe
            });

            // Same exit handling as LaunchAsync, except that no post-launch script is run for
            // adopted processes.
            _ = Task.Run(async () =>
            {
                try
                {
                    await process.WaitForExitAsync();
                    var duration = (DateTime.UtcNow - startTime).TotalMinutes;
                    lock (_procLock)
                    {
                        _runningProcesses.Remove(game.Id);
                        _startTimes.Remove(game.Id);
                    }
                    Exited?.Invoke(this, new RetroExitEventArgs
                    {
                        GameId = game.Id,
                        GameTitle = game.Title,
                        DurationMinutes = duration
                    });
                    LogDebug($"Adopted game {game.Title} exited after {duration:F1} minutes");
                }
                catch (Exception ex)
                {
                    CrashLogger.Breadcrumb("RetroLaunch adopt exit handler (suppressed): " + ex.Message);
                }
            });

            LogDebug($"Adopted already-running ROM {game.Title} (pid {pid}, exe {exe})");
        }

        /// <summary>
        /// Snapshot of one WMI process row. Nulls become empty strings, so callers only need
        /// IsNullOrEmpty checks.
        /// </summary>
        private readonly struct RunningProcInfo
        {
            public int Pid { get; }
            public string ExePath { get; }
            public string CommandLine { get; }
            public RunningProcInfo(int pid, string? exePath, string? commandLine)
            {
                Pid = pid;
                ExePath = exePath ?? string.Empty;
                CommandLine = commandLine ?? string.Empty;
            }
        }

        /// <summary>
        /// Queries Win32_Process through WMI for processes that have a command line. Rows with an
        /// unreadable or non-positive pid, or an empty command line, are skipped. Any failure of
        /// the query itself yields whatever was collected so far, often an empty list.
        /// </summary>
        private static List<RunningProcInfo> ReadRunningProcessCommandLines()
        {
            var list = new List<RunningProcInfo>();
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process WHERE CommandLine IS NOT NULL");
                using var results = searcher.Get();
                foreach (ManagementBaseObject mo in results)
                {
                    try
                    {
                        int pid = 0;
                        try { pid = Convert.ToInt32(mo["ProcessId"]); }
                        catch { pid = 0; }
                        if (pid <= 0) continue;
                        string cmd = mo["CommandLine"]?.ToString() ?? string.Empty;
                        if (string.IsNullOrEmpty(cmd)) continue;
                        string exe = mo["ExecutablePath"]?.ToString() ?? string.Empty;
                        list.Add(new RunningProcInfo(pid, exe, cmd));
                    }
                    catch { }
                    finally
                    {
                        // Runs for skipped rows too, since finally executes on continue, so each
                        // result object is disposed as it is read.
                        try { mo.Dispose(); } catch { }
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Reads the process under the lock but kills it outside the lock, so exit watchers are not
        /// blocked. Unknown ids or exited processes do nothing. The whole process tree is killed,
        /// which also ends child processes. The map entry is removed later by the exit watcher.
        /// </summary>
        public void RequestStop(string gameId)
        {
            Process? process;
            lock (_procLock)
            {
                _runningProcesses.TryGetValue(gameId, out process);
            }
            if (process != null && !process.HasExited)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception ex)
                {
                    LogDebug("Error stopping game " + gameId + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Fallback order is the game's own core override, then the emulator's per-platform map,
        /// then the catalog platform's default unless it equals the literal "[STD]". Null means no
        /// core applies, and catalog lookup errors are ignored.
        /// </summary>
        private static string? GetCoreForLaunch(RetroGame game, EmulatorConfig emulator)
        {
            if (!string.IsNullOrEmpty(game.CoreOverride))
                return game.CoreOverride;

            if (emulator.DefaultCoresByPlatform.TryGetValue(game.PlatformId, out var coreFromMap) && !string.IsNullOrEmpty(coreFromMap))
                return coreFromMap;

            try
            {
                var catalog = App.Services?.GetService(typeof(RetroPlatformCatalog)) as RetroPlatformCatalog;
                var platform = catalog?.GetById(game.PlatformId);
                if (platform != null && !string.IsNullOrEmpty(platform.DefaultCore) && platform.DefaultCore != "[STD]")
                    return platform.DefaultCore;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns a warning listing missing BIOS file names, or null. Null also covers no catalog,
        /// an unknown platform, no BIOS needed, no system folder, or any error. Files are looked up
        /// in the configured system directory, else in "system" next to the executable. For
        /// example, if A and B are required and only A is present, the result is "&lt;Name&gt;
        /// requires BIOS files that are missing: B".
        /// </summary>
        private async Task<string?> CheckBiosBeforeLaunchAsync(RetroGame game, EmulatorConfig emulator)
        {
            try
            {
                var catalog = App.Services?.GetService(typeof(RetroPlatformCatalog)) as RetroPlatformCatalog;
                if (catalog == null) return null;

                var platform = catalog.GetById(game.PlatformId);
                if (platform == null || !platform.RequiresBios || platform.BiosFiles == null || platform.BiosFiles.Count == 0)
                    return null;

                string? systemDir = emulator.RetroArchSystemDir;
                if (string.IsNullOrEmpty(systemDir) && !string.IsNullOrEmpty(emulator.ExecutablePath))
                    systemDir = Path.Combine(Path.GetDirectoryName(emulator.ExecutablePath) ?? "", "system");

                if (string.IsNullOrEmpty(systemDir)) return null;

                var missingFiles = new List<string>();
                foreach (var biosFile in platform.BiosFiles)
                {
                    string filePath = Path.Combine(systemDir, biosFile.Name);
                    if (!File.Exists(filePath))
                        missingFiles.Add(biosFile.Name);
                }

                if (missingFiles.Count > 0)
                    return platform.Name + " requires BIOS files that are missing: " + string.Join(", ", missingFiles);

                return null;
            }
            catch (Exception ex)
            {
                LogDebug("BIOS check error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Starts a user script through the shell, so a non-executable file opens with its
        /// associated program. It is not awaited. Empty, whitespace-only or missing paths are
        /// ignored, and start failures become breadcrumbs.
        /// </summary>
        private static void RunUserScript(string? scriptPath)
        {
            if (string.IsNullOrWhiteSpace(scriptPath)) return;
            try
            {
                if (!File.Exists(scriptPath)) return;
                Process.Start(new ProcessStartInfo
                {
                    FileName = scriptPath,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(scriptPath) ?? string.Empty
                });
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("RetroLaunch user script (suppressed): " + ex.Message);
            }
        }

        private static void LogDebug(string message)
        {
        }
    }

    /// <summary>
    /// Fills missing metadata on RetroGame objects in place from several sources, then saves them
    /// to the library and raises GameEnriched for each game that changed.
    /// </summary>
    public class RetroMetadataEnricher
    {
        private readonly IRomLibraryService _library;
        private readonly RetroPlatformCatalog _catalog;
        private readonly IRetroMetadataService _libretroSource;
        private readonly TheGamesDbSource _theGamesDbSource;
        /// <summary>
        /// Optional. When it is null or reports itself unavailable, the other sources are used on
        /// their own.
        /// </summary>
        private readonly ScreenScraperSource? _screenScraperSource;

        /// <summary>
        /// Static, so a game id claimed by one enricher instance counts as attempted for every
        /// instance for the rest of the process. Separate sets let core fields and the description
        /// be attempted independently.
        /// </summary>
        private static readonly HashSet<string> _coreAttempted = new(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _descAttempted = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object _attemptLock = new();

        /// <summary>
        /// Stays 0 until the first BackfillLibraryAsync call swaps it to 1. It is never reset, so
        /// backfill runs at most once per instance.
        /// </summary>
        private int _backfillStarted;

        public event EventHandler<RetroGame>? GameEnriched;

        public RetroMetadataEnricher(
            IRomLibraryService library,
            RetroPlatformCatalog catalog,
            IRetroMetadataService libretroSource,
            TheGamesDbSource theGamesDbSource,
            ScreenScraperSource? screenScraperSource = null)
        {
            _library = library;
            _catalog = catalog;
            _libretroSource = libretroSource;
            _theGamesDbSource = theGamesDbSource;
            _screenScraperSource = screenScraperSource;
        }

        /// <summary>
        /// Core metadata counts as present when any one of developer, publisher, release date or at
        /// least one genre is set. For example, a game with only a publisher needs no core fill.
        /// </summary>
        public static bool HasCoreMetadata(RetroGame game) =>
            game != null && (!string.IsNullOrWhiteSpace(game.Developer)
                   || !string.IsNullOrWhiteSpace(game.Publisher)
                   || !string.IsNullOrWhiteSpace(game.ReleaseDate)
                   || (game.Genres?.Count ?? 0) > 0);

        /// <summary>
        /// Also true when core fields exist but the description is blank, so such games still get a
        /// description attempt.
        /// </summary>
        public static bool NeedsEnrichment(RetroGame game) =>
            game != null && (!HasCoreMetadata(game) || string.IsNullOrWhiteSpace(game.Description));

        /// <summary>
        /// Returns true only if some source changed the game. The core fill runs when no core field
        /// is set and the id is unclaimed; the description fill runs when requested, blank and
        /// unclaimed. force bypasses the claim check but still records the claim. ct reaches only
        /// the description fetch, and any exception yields false.
        /// </summary>
        public async Task<bool> EnrichOneAsync(RetroGame game, bool includeDescription = true, CancellationToken ct = default, bool force = false, bool persist = true)
        {
            try
            {
                if (game == null || string.IsNullOrEmpty(game.Id)) return false;
                if (!NeedsEnrichment(game)) return false;

                var platform = _catalog.GetById(game.PlatformId);
                if (platform == null) return false;

                bool changed = false;

                // Claim is evaluated only when core data is missing, because of the short-circuit,
                // so games that already have core data do not use up a core claim.
                if (!HasCoreMetadata(game) && Claim(_coreAttempted, game.Id, force))
                    changed |= await FillCoreAsync(game, platform).ConfigureAwait(false);

                if (includeDescription && string.IsNullOrWhiteSpace(game.Description) && Claim(_descAttempted, game.Id, force))
                {
                    if (_screenScraperSource != null && _screenScraperSource.IsAvailable)
                    {
                        try
                        {
                            if (await _screenScraperSource.EnrichAsync(game, platform).ConfigureAwait(false))
                                changed = true;
                        }
                        catch { }
                    }

                    // The Wikipedia description helper is queried only if the first source left
                    // the description blank. Developer and release date filled by the core step
                    // above are already on the game when they are passed in.
                    if (string.IsNullOrWhiteSpace(game.Description))
                    {
                        try
                        {
                            string? desc = await EvmeRen.Helpers.Retro.WikipediaDescriptions
                                .FetchAsync(game.Title, game.Developer, game.ReleaseDate, ct)
                                .ConfigureAwait(false);
                            if (!string.IsNullOrWhiteSpace(desc))
                            {
                                game.Description = desc;
                                changed = true;
                            }
                        }
                        catch { }
                    }
                }

                if (!changed) return false;

                // With persist false the caller is expected to save the game itself. A save
                // failure is ignored, and GameEnriched is still raised.
                if (persist)
                {
                    try { await _library.AddOrUpdateGameAsync(game).ConfigureAwait(false); } catch { }
                }
                RaiseEnriched(game);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Enriches the library game whose ROM image is at <paramref name="romPath"/>.</summary>
        public Task<bool> EnrichImageAsync(string romPath)
        {
            // Matches only the main ROM path, case-insensitively, and the first match wins. With
            // no match the result is false without any lookup.
            var game = _library.Games.FirstOrDefault(g => string.Equals(g.RomPath, romPath, StringComparison.OrdinalIgnoreCase));
            return game == null ? Task.FromResult(false) : EnrichOneAsync(game);
        }

        /// <summary>
        /// Fills core fields, never descriptions, for every game lacking them. Games are processed
        /// grouped by platform id, saved in batches of 25, and GameEnriched is raised per changed
        /// game. A second call on the same instance returns at once.
        /// </summary>
        public async Task BackfillLibraryAsync(CancellationToken ct = default)
        {
            if (Interlocked.Exchange(ref _backfillStarted, 1) != 0) return;
            try
            {
                // A snapshot list, so games added to the library after this point are not
                // processed by this run.
                var pending = _library.Games
                    .Where(g => g != null && !string.IsNullOrEmpty(g.Id) && !HasCoreMetadata(g))
                    .ToList();
                if (pending.Count == 0) return;

                var batch = new List<RetroGame>();
                foreach (var game in pending.OrderBy(g => g.PlatformId, StringComparer.OrdinalIgnoreCase))
                {
                    if (ct.IsCancellationRequested) break;
                    var platform = _catalog.GetById(game.PlatformId);
                    if (platform == null) continue;
                    // Skips ids already claimed by EnrichOneAsync or by another instance; force is
                    // never used here.
                    if (!Claim(_coreAttempted, game.Id, false)) continue;

                    bool changed = false;
                    try { changed = await FillCoreAsync(game, platform).ConfigureAwait(false); }
                    catch { }

                    if (changed)
                    {
                        batch.Add(game);
                        RaiseEnriched(game);
                    }
                    // FlushAsync saves and then empties the batch. For example, once 25 games have
                    // changed, they are written in one call and the list starts over.
                    if (batch.Count >= 25) await FlushAsync(batch).ConfigureAwait(false);
                    // A 10 ms pause between games. Cancellation during the delay throws and ends
                    // the loop, and the remaining batch is still flushed below.
                    try { await Task.Delay(10, ct).ConfigureAwait(false); } catch { break; }
                }
                await FlushAsync(batch).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Tries _screenScraperSource when available, then _libretroSource, then _theGamesDbSource
        /// only if developer and genres are both still empty after the earlier two. Each source
        /// failure is swallowed, and true means at least one source reported a change.
        /// </summary>
        private async Task<bool> FillCoreAsync(RetroGame game, RetroPlatform platform)
        {
            bool changed = false;
            if (_screenScraperSource != null && _screenScraperSource.IsAvailable)
            {
                try { if (await _screenScraperSource.EnrichAsync(game, platform).ConfigureAwait(false)) changed = true; }
                catch { }
            }
            if (_libretroSource != null)
            {
                try { if (await _libretroSource.EnrichAsync(game, platform).ConfigureAwait(false)) changed = true; }
                catch { }
            }
            if (_theGamesDbSource != null && string.IsNullOrWhiteSpace(game.Developer) && (game.Genres?.Count ?? 0) == 0)
            {
                try { if (await _theGamesDbSource.EnrichAsync(game, platform).ConfigureAwait(false)) changed = true; }
                catch { }
            }
            return changed;
        }

        private async Task FlushAsync(List<RetroGame> batch)
        {
            // An empty batch skips the save. A failed save still clears the batch, so those games
            // are not retried in this backfill, and their claims stay recorded.
            if (batch.Count == 0) return;
            try { await _library.AddOrUpdateRangeAsync(batch).ConfigureAwait(false); }
            catch { }
            batch.Clear();
        }

        /// <summary>
        /// Adds the id and returns true if it was new or force is set. For example, the first call
        /// for "g1" returns true, a second returns false, and a second with force returns true.
        /// </summary>
        private static bool Claim(HashSet<string> set, string id, bool force)
        {
            lock (_attemptLock)
            {
                bool added = set.Add(id);
                return force || added;
            }
        }

        /// <summary>
        /// Handler exceptions are swallowed so that a failing subscriber cannot abort the
        /// enrichment or the backfill loop.
        /// </summary>
        private void RaiseEnriched(RetroGame game)
        {
            try { GameEnriched?.Invoke(this, game); } catch { }
        }
    }
}
