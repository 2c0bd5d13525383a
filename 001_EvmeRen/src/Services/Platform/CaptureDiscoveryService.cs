/*
 * Finds the folders where screen-capture, game-recording and emulator tools store their output,
 * keeps them in a cache saved to disk, and hands the cached list to callers. InitializeAsync loads
 * the cache file, drops RetroArch root folders from it, then starts a background scan.
 * VerifyAndRefreshAsync lets only one scan run at a time. A scan removes cached folders that no
 * longer exist, gathers candidates from known user folders, registry entries, tool config files
 * and fixed-drive probes, merges the new ones, saves the cache and raises ScanCompleted. Every
 * read or change of the cache list goes through one static lock.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Platform;

/// <summary>
/// Holds one in-memory cache per instance, but all instances share the static lock. Two services in
/// one process therefore serialize against each other even though each works on its own list.
/// </summary>
public class CaptureDiscoveryService
{
    /// <summary>
    /// Guards _cache, its Paths list and _scanTask. Monitor locks are reentrant, so SaveCache can
    /// take this lock again while InitializeAsync already holds it.
    /// </summary>
    private static readonly object _lock = new();
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".tiff", ".tga", ".gif", ".webp" };
    private static readonly string[] VideoExtensions = { ".mp4", ".avi", ".mkv", ".wmv", ".mov", ".webm", ".flv", ".m4v" };

    // -- Public API ----------------------------------------------------------

    public event EventHandler? ScanCompleted;

    /// <summary>
    /// Recomputed on each access; it sits under the same data folder that the constructor creates,
    /// so writes do not fail for a missing directory.
    /// </summary>
    private string _cacheFilePath =>
        Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), "CP6TH.sysdat");

    /// <summary>
    /// The scan currently running or last finished; VerifyAndRefreshAsync uses it to hand back an
    /// unfinished scan instead of starting another.
    /// </summary>
    private Task? _scanTask;
    /// <summary>
    /// Starts empty and is replaced wholesale by LoadCache when a readable cache file exists;
    /// discovery merges add to its Paths list.
    /// </summary>
    private CaptureDiscoveryCache _cache = new();

    /// <summary>
    /// Creates the data folder up front so that SaveCache's File.WriteAllText has a directory to
    /// write into.
    /// </summary>
    public CaptureDiscoveryService()
    {
        var appDataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        if (!Directory.Exists(appDataDir)) Directory.CreateDirectory(appDataDir);
    }

    /// <summary>
    /// Get all discovered/cached capture paths.
    /// Filters out RetroArch root paths — only shows subdirectories (screenshots, recordings, etc.)
    /// </summary>
    public List<DiscoveredCapturePath> GetDiscoveredPaths()
    {
        lock (_lock)
        {
            // Filters at read time as well, because scans can merge RetroArch roots into the cache
            // after InitializeAsync has cleaned it, for example a Program Files RetroArch folder
            // from the drive scan. The returned list is a new copy, so callers can enumerate it
            // outside the lock.
            return _cache.Paths.Where(p => !IsRetroArchRootPath(p.Path)).ToList();
        }
    }

    private static bool IsRetroArchRootPath(string path)
    {
        // Slashes are normalized and the text lowercased so that "D:/RetroArch" and "d:\retroarch"
        // are tested the same way.
        var normalized = path.Replace('/', '\\').ToLowerInvariant();
        // Match paths inside or ending with a retroarch folder, but not screenshots/recordings subdirs
        bool isRetroArchRoot = normalized.Contains("\\retroarch\\") || normalized.Contains("\\retroarch-win64\\")
            || normalized.EndsWith("\\retroarch") || normalized.EndsWith("\\retroarch-win64");
        // Paths with no retroarch folder segment at all are kept unchanged.
        if (!isRetroArchRoot) return false;
        // Check if this exact path is the root (not a subdirectory)
        var trimmed = normalized.TrimEnd('\\');
        // Example: "D:\RetroArch\screenshots\" trims to "d:\retroarch\screenshots" and is kept,
        // while "D:\RetroArch" and "D:\RetroArch\thumbnails" return true and are hidden.
        if (trimmed.EndsWith("\\screenshots") || trimmed.EndsWith("\\recordings")) return false;
        return true;
    }

    /// <summary>
    /// Initialize: load cache from disk, then kick off background verify-and-refresh scan.
    /// </summary>
    public Task InitializeAsync()
    {
        // Runs synchronously on the caller's thread, so cached paths are available through
        // GetDiscoveredPaths before the background scan finishes.
        LoadCache();

        // Filter out RetroArch root paths from cache (keep only subdirectories)
        lock (_lock)
        {
            // Cleans the stored cache itself, not just the view, and rewrites the file only when
            // something was actually removed.
            int removed = _cache.Paths.RemoveAll(p => IsRetroArchRootPath(p.Path));
            if (removed > 0) SaveCache();
        }

        // The returned task finishes when the first scan does; callers may also ignore it and
        // listen for ScanCompleted.
        return VerifyAndRefreshAsync();
    }

    /// <summary>
    /// Verify cached paths still exist, run extended discovery, and merge new results.
    /// </summary>
    public Task VerifyAndRefreshAsync()
    {
        lock (_lock)
        {
            // Single-flight check done under the lock, so concurrent callers all receive the same
            // running task instead of starting overlapping scans.
            if (_scanTask != null && !_scanTask.IsCompleted)
                return _scanTask;

            // RunScanAsync runs synchronously only until its first await, which just queues work
            // on the thread pool, so holding the lock here does not block on the scan itself.
            _scanTask = RunScanAsync();
            return _scanTask;
        }
    }

    private async Task RunScanAsync()
    {
        // Errors are swallowed and logged, so the returned task completes normally even after a
        // failure; ScanCompleted is raised only when the background work ran to the end.
        try
        {
            // Run on background thread to not block UI
            await Task.Run(() =>
            {
                // Step 1: Verify cached paths still exist
                lock (_lock)
                {
                    // Pruning comes before discovery, so a cached folder that was deleted is
                    // dropped even if no discovery phase would find it again.
                    _cache.Paths.RemoveAll(p => !Directory.Exists(p.Path));
                }

                // Step 2: Run full discovery
                var discovered = DiscoverAllPaths();

                // Step 3: Merge new paths
                lock (_lock)
                {
                    // The set starts from what survived pruning and grows as paths are added,
                    // which also removes duplicates within the discovered list, such as the same
                    // folder found by both "Screenshots" and "screenshots" probes. Comparison
                    // ignores case, matching Windows paths.
                    var existingPaths = new HashSet<string>(_cache.Paths.Select(p => p.Path), StringComparer.OrdinalIgnoreCase);
                    foreach (var path in discovered)
                    {
                        // Existence is checked again because the discovery phases run without the
                        // lock and some of them, such as the root Videos and Pictures entries, add
                        // folders with no check of their own.
                        if (!existingPaths.Contains(path.Path) && Directory.Exists(path.Path))
                        {
                            _cache.Paths.Add(path);
                            existingPaths.Add(path.Path);
                        }
                    }
                    // Set even when nothing new was found; it records when the scan ran, not when
                    // the cache changed.
                    _cache.LastFullScan = DateTime.Now;
                }

                // Called outside the merge lock; SaveCache takes the lock itself, so the snapshot
                // it writes is consistent.
                SaveCache();
            });

            // Raised after the await, on the context captured when VerifyAndRefreshAsync called
            // RunScanAsync, so a UI caller gets the event on its own thread.
            ScanCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            WriteDebug($"RunScanAsync error: {ex.Message}");
        }
    }

    // -- Discovery Methods ---------------------------------------------------

    private List<DiscoveredCapturePath> DiscoverAllPaths()
    {
        // The phases append to one shared list in order and may add the same folder more than
        // once; duplicates are removed later during the merge in RunScanAsync.
        var paths = new List<DiscoveredCapturePath>();

        // Phase 1: Known user folders
        DiscoverKnownUserFolders(paths);

        // Phase 1b: Registry-based discovery
        DiscoverFromRegistry(paths);

        // Phase 2: Config-file parsing
        DiscoverFromConfigFiles(paths);

        // Phase 3: Drive scan for known capture tool folders
        DiscoverFromDriveScans(paths);

        return paths;
    }

    /// <summary>
    /// Phase 1: Check well-known user folders for capture tool subfolders.
    /// </summary>
    private void DiscoverKnownUserFolders(List<DiscoveredCapturePath> paths)
    {
        // GetFolderPath reads the current user's shell folders, so known locations are resolved
        // per user instead of with fixed drive paths.
        var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        // NVIDIA
        TryAdd(paths, Path.Combine(videos, "Ansel"), "NVIDIA Ansel", "known");
        TryAdd(paths, Path.Combine(pictures, "Ansel"), "NVIDIA Ansel", "known");
        TryAdd(paths, Path.Combine(videos, "NVIDIA ShadowPlay"), "GeForce ShadowPlay", "known");
        TryAdd(paths, Path.Combine(videos, "NVIDIA"), "GeForce Experience", "known");
        TryAdd(paths, Path.Combine(videos, "Desktop"), "GeForce Desktop Capture", "known");
        TryAdd(paths, Path.Combine(pictures, "NVIDIA"), "GeForce Screenshots", "known");
        TryAdd(paths, Path.Combine(videos, "NVIDIA App"), "NVIDIA App", "known");

        // AMD
        TryAdd(paths, Path.Combine(videos, "Radeon ReLive"), "AMD ReLive", "known");
        TryAdd(paths, Path.Combine(videos, "AMD"), "AMD Adrenalin", "known");
        TryAdd(paths, Path.Combine(pictures, "AMD"), "AMD Adrenalin Screenshots", "known");
        TryAdd(paths, Path.Combine(videos, "Radeon Software"), "AMD Radeon Software", "known");

        // Windows Built-in
        TryAdd(paths, Path.Combine(videos, "Captures"), "Windows Game Bar", "known");
        TryAdd(paths, Path.Combine(videos, "Game DVR"), "Windows Game DVR", "known");
        TryAdd(paths, Path.Combine(pictures, "Screenshots"), "Windows Screenshots", "known");

        // Third-Party Recorders
        TryAdd(paths, Path.Combine(videos, "Medal"), "Medal.tv", "known");
        TryAdd(paths, Path.Combine(videos, "Overwolf"), "Overwolf", "known");
        TryAdd(paths, Path.Combine(videos, "Overwolf", "Outplayed"), "Outplayed", "known");
        TryAdd(paths, Path.Combine(videos, "OBS"), "OBS Studio", "known");
        TryAdd(paths, Path.Combine(videos, "OBS Studio"), "OBS Studio", "known");
        TryAdd(paths, Path.Combine(documents, "ShareX"), "ShareX", "known");
        TryAdd(paths, Path.Combine(documents, "ShareX", "Screenshots"), "ShareX", "known");
        TryAdd(paths, Path.Combine(documents, "Bandicam"), "Bandicam", "known");
        TryAdd(paths, Path.Combine(videos, "XSplit"), "XSplit", "known");
        TryAdd(paths, Path.Combine(videos, "FBX Game Recorder"), "FBX Game Recorder", "known");
        TryAdd(paths, Path.Combine(videos, "FBX Game Recorder", "Recordings"), "FBX Game Recorder", "known");
        TryAdd(paths, Path.Combine(videos, "Action!"), "Mirillis Action!", "known");
        TryAdd(paths, Path.Combine(videos, "Gecata"), "Gecata by Movavi", "known");
        TryAdd(paths, Path.Combine(videos, "EGC_Library"), "Elgato Game Capture", "known");
        TryAdd(paths, Path.Combine(videos, "AVerMedia"), "AVerMedia RECentral", "known");
        TryAdd(paths, Path.Combine(videos, "Streamlabs"), "Streamlabs", "known");
        TryAdd(paths, Path.Combine(videos, "Twitch"), "Twitch Studio", "known");
        TryAdd(paths, Path.Combine(videos, "SteelSeries"), "SteelSeries Moments", "known");
        TryAdd(paths, Path.Combine(videos, "Insights Capture"), "Insights.gg", "known");
        TryAdd(paths, Path.Combine(videos, "Lowkey"), "Lowkey.gg", "known");
        TryAdd(paths, Path.Combine(videos, "Discord"), "Discord Clips", "known");
        TryAdd(paths, Path.Combine(videos, "Razer"), "Razer Cortex", "known");
        TryAdd(paths, Path.Combine(videos, "Razer Cortex"), "Razer Cortex", "known");
        TryAdd(paths, Path.Combine(videos, "Movavi Screen Recorder"), "Movavi Screen Recorder", "known");
        TryAdd(paths, Path.Combine(documents, "FlashBack Movies"), "FlashBack Express", "known");
        TryAdd(paths, Path.Combine(documents, "BB FlashBack Movies"), "FlashBack Express", "known");
        TryAdd(paths, Path.Combine(documents, "Snagit"), "Snagit", "known");
        TryAdd(paths, Path.Combine(documents, "Camtasia"), "Camtasia", "known");
        TryAdd(paths, Path.Combine(videos, "D3DGear"), "D3DGear", "known");
        // A fixed absolute path, not one under a user folder; TryAdd still adds it only if it
        // exists.
        TryAdd(paths, @"C:\Screenshots", "MSI Afterburner", "known");
        TryAdd(paths, Path.Combine(pictures, "Logitech"), "Logitech G Hub", "known");

        // Retro Gaming
        TryAdd(paths, Path.Combine(appData, "RetroArch", "screenshots"), "RetroArch", "known");
        TryAdd(paths, Path.Combine(appData, "RetroArch", "recordings"), "RetroArch", "known");
        TryAdd(paths, Path.Combine(appData, "Dolphin Emulator", "ScreenShots"), "Dolphin Emulator", "known");
        TryAdd(paths, Path.Combine(documents, "Dolphin Emulator", "ScreenShots"), "Dolphin Emulator", "known");
        TryAdd(paths, Path.Combine(documents, "PCSX2", "snaps"), "PCSX2", "known");
        TryAdd(paths, Path.Combine(appData, "Cemu", "screenshots"), "Cemu", "known");
        TryAdd(paths, Path.Combine(pictures, "Ryujinx"), "Ryujinx", "known");
        TryAdd(paths, Path.Combine(documents, "PPSSPP", "PSP", "SCREENSHOT"), "PPSSPP", "known");
        TryAdd(paths, Path.Combine(documents, "DuckStation", "screenshots"), "DuckStation", "known");
        TryAdd(paths, Path.Combine(appData, "mGBA", "screenshots"), "mGBA", "known");

        // Root folders (for deeper user-created subfolders with shallow scan)
        if (Directory.Exists(videos)) paths.Add(new DiscoveredCapturePath { Path = videos, Source = "Videos Folder", Method = "known", ShallowScan = true });
        if (Directory.Exists(pictures)) paths.Add(new DiscoveredCapturePath { Path = pictures, Source = "Pictures Folder", Method = "known", ShallowScan = true });
    }

    /// <summary>
    /// Phase 1b: Check Windows Registry for known capture tool paths.
    /// </summary>
    private void DiscoverFromRegistry(List<DiscoveredCapturePath> paths)
    {
        // Mirillis Action!
        TryRegistryPath(paths, @"HKEY_CURRENT_USER\SOFTWARE\Mirillis\Action", "VideoOutputRootFolder", "Mirillis Action!");
        TryRegistryPath(paths, @"HKEY_CURRENT_USER\SOFTWARE\Mirillis\Action", "ScreenshotsOutputRootFolder", "Mirillis Action! Screenshots");

        // Bandicam
        TryRegistryPath(paths, @"HKEY_CURRENT_USER\SOFTWARE\Bandicam Company\Bandicam", "dir_target", "Bandicam");

        // Fraps - find by uninstall key
        var fraps = GetUninstallLocation("Fraps");
        if (!string.IsNullOrEmpty(fraps))
        {
            TryAdd(paths, Path.Combine(fraps, "Screenshots"), "Fraps", "registry");
            TryAdd(paths, Path.Combine(fraps, "Movies"), "Fraps", "registry");
        }

        // D3DGear
        var d3dgear = GetUninstallLocation("D3DGear");
        if (!string.IsNullOrEmpty(d3dgear))
        {
            TryAdd(paths, d3dgear, "D3DGear", "registry");
        }

        // XSplit
        var xsplit = GetUninstallLocation("XSplit Broadcaster");
        if (!string.IsNullOrEmpty(xsplit))
        {
            TryAdd(paths, Path.Combine(xsplit, "Recordings"), "XSplit", "registry");
        }

        // OBS Studio - find install path from uninstall key
        var obs = GetUninstallLocation("OBS Studio");
        if (!string.IsNullOrEmpty(obs))
        {
            TryAdd(paths, obs, "OBS Studio", "registry");
        }

        // ShareX
        var shareX = GetUninstallLocation("ShareX");
        if (!string.IsNullOrEmpty(shareX))
        {
            TryAdd(paths, shareX, "ShareX", "registry");
        }

        // Elgato Game Capture
        var elgato = GetUninstallLocation("Elgato Game Capture") ?? GetUninstallLocation("Game Capture HD");
        if (!string.IsNullOrEmpty(elgato))
        {
            TryAdd(paths, Path.Combine(elgato, "EGC_Library"), "Elgato Game Capture", "registry");
        }

        // MSI Afterburner
        var afterburner = GetUninstallLocation("MSI Afterburner");
        if (!string.IsNullOrEmpty(afterburner))
        {
            TryAdd(paths, afterburner, "MSI Afterburner", "registry");
        }

        // RetroArch
        var retroarch = GetUninstallLocation("RetroArch");
        if (!string.IsNullOrEmpty(retroarch))
        {
            TryAdd(paths, Path.Combine(retroarch, "screenshots"), "RetroArch", "registry");
            TryAdd(paths, Path.Combine(retroarch, "recordings"), "RetroArch", "registry");
        }
    }

    /// <summary>
    /// Phase 2: Parse config files of known tools to find configured save paths.
    /// </summary>
    private void DiscoverFromConfigFiles(List<DiscoveredCapturePath> paths)
    {
        // Every block below has its own try, so a missing, locked or malformed config file for one
        // tool does not stop the others from being read.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // OBS Studio: %APPDATA%\obs-studio\basic\profiles\<Name>\basic.ini
        var obsProfilesDir = Path.Combine(appData, "obs-studio", "basic", "profiles");
        // One try covers the whole profile loop, so a read failure in one profile ends the loop
        // for the remaining profiles.
        if (Directory.Exists(obsProfilesDir))
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(obsProfilesDir))
                {
                    var iniPath = Path.Combine(dir, "basic.ini");
                    if (File.Exists(iniPath))
                    {
                        var content = File.ReadAllText(iniPath);
                        // Takes the first FilePath= line in the file; lines such as RecFilePath=
                        // do not match because the key must start the line.
                        var filePath = ParseIniValue(content, "FilePath");
                        if (!string.IsNullOrEmpty(filePath))
                        {
                            TryAdd(paths, filePath, "OBS Studio", "config");
                        }
                    }
                }
            }
            catch { }
        }

        // Medal.tv: %APPDATA%\Medal\store\settings.json
        var medalSettings = Path.Combine(appData, "Medal", "store", "settings.json");
        if (File.Exists(medalSettings))
        {
            try
            {
                var json = File.ReadAllText(medalSettings);
                // Parse errors, a non-object root and a clipPath that is not a JSON string all
                // throw and fall into the empty catch, adding nothing.
                var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("clipPath", out var clipPath))
                {
                    var p = clipPath.GetString();
                    if (!string.IsNullOrEmpty(p)) TryAdd(paths, p, "Medal.tv", "config");
                }
            }
            catch { }
        }

        // ShareX: %USERPROFILE%\Documents\ShareX\ApplicationConfig.json
        var shareXConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ShareX", "ApplicationConfig.json");
        if (File.Exists(shareXConfig))
        {
            try
            {
                var json = File.ReadAllText(shareXConfig);
                var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("CustomScreenshotsPath", out var scrPath))
                {
                    var p = scrPath.GetString();
                    if (!string.IsNullOrEmpty(p)) TryAdd(paths, p, "ShareX", "config");
                }
            }
            catch { }
        }

        // RetroArch: %APPDATA%\RetroArch\retroarch.cfg
        var raCfg = Path.Combine(appData, "RetroArch", "retroarch.cfg");
        if (File.Exists(raCfg))
        {
            try
            {
                var content = File.ReadAllText(raCfg);
                var ssDir = ParseCfgValue(content, "screenshot_directory");
                // RetroArch writes the literal "default" when no custom folder is set, so that
                // value is skipped instead of being resolved as a relative folder name.
                if (!string.IsNullOrEmpty(ssDir) && ssDir != "default") TryAdd(paths, ssDir, "RetroArch", "config");
                var recDir = ParseCfgValue(content, "recording_output_directory");
                if (!string.IsNullOrEmpty(recDir) && recDir != "default") TryAdd(paths, recDir, "RetroArch", "config");
            }
            catch { }
        }

        // Streamlabs: %APPDATA%\slobs-client\basic.ini
        var slBasic = Path.Combine(appData, "slobs-client", "basic.ini");
        if (File.Exists(slBasic))
        {
            try
            {
                var content = File.ReadAllText(slBasic);
                var filePath = ParseIniValue(content, "FilePath");
                if (!string.IsNullOrEmpty(filePath)) TryAdd(paths, filePath, "Streamlabs", "config");
            }
            catch { }
        }

        // Overwolf Outplayed
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var outplayedSettings = Path.Combine(localAppData, "Overwolf", "Extensions", "cghphpbjeabkkomiphingnegihoigeggcfphdofo", "settings.json");

        // Scan Overwolf extensions folder for recording tools
        var overwolfExts = Path.Combine(localAppData, "Overwolf", "Extensions");
        // Checks every installed extension, not one fixed ID, so the video folder is found
        // whatever the extension's folder name is.
        if (Directory.Exists(overwolfExts))
        {
            try
            {
                foreach (var extDir in Directory.GetDirectories(overwolfExts))
                {
                    var settingsFile = Path.Combine(extDir, "settings.json");
                    if (File.Exists(settingsFile))
                    {
                        // This read is outside the inner try, so a read failure falls to the outer
                        // catch and ends the loop over the remaining extensions.
                        var content = File.ReadAllText(settingsFile);
                        // A cheap text test skips parsing files that cannot contain the wanted
                        // setting; only a top-level "video_folder" string is then used.
                        if (content.Contains("Outplayed", StringComparison.OrdinalIgnoreCase) || content.Contains("video_folder", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                var doc = JsonDocument.Parse(content);
                                if (doc.RootElement.TryGetProperty("video_folder", out var vidFolder))
                                {
                                    var p = vidFolder.GetString();
                                    if (!string.IsNullOrEmpty(p)) TryAdd(paths, p, "Outplayed", "config");
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Phase 3: Drive-level scanning for tool folders on all fixed drives.
    /// </summary>
    private void DiscoverFromDriveScans(List<DiscoveredCapturePath> paths)
    {
        // Folder names probed directly under each drive root and under its Program Files folders.
        var driveFolders = new[] { "Fraps", "OBS", "OBS Studio", "RetroArch", "RetroArch-Win64", "XSplit", "ShareX", "Bandicam", "D3DGear", "Dxtory", "Elgato Game Capture HD", "MSI Afterburner" };
        // Both casings of "screenshots" are listed; on Windows both usually resolve to the same
        // folder, and the duplicate is dropped at merge time.
        var captureFolders = new[] { "Screenshots", "screenshots", "Movies", "Recordings", "Output", "Captures" };

        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Removable, network and optical drives and drives not ready, such as an empty
                // card reader, are skipped to avoid slow or failing access.
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed) continue;
                var root = drive.RootDirectory.FullName;

                foreach (var folder in driveFolders)
                {
                    var toolPath = Path.Combine(root, folder);
                    if (!Directory.Exists(toolPath)) continue;

                    // Maps the probed folder name to the display source, for example "OBS" to "OBS
                    // Studio".
                    var source = GetSourceFromFolderName(folder);

                    // For RetroArch folders, only scan screenshots & recordings subdirs
                    if (folder is "RetroArch" or "RetroArch-Win64")
                    {
                        var ssDir = Path.Combine(toolPath, "screenshots");
                        var recDir = Path.Combine(toolPath, "recordings");
                        if (Directory.Exists(ssDir)) TryAdd(paths, ssDir, "RetroArch", "scan");
                        if (Directory.Exists(recDir)) TryAdd(paths, recDir, "RetroArch", "scan");
                    }
                    else
                    {
                        // Add the tool folder itself
                        TryAdd(paths, toolPath, source, "scan");

                        // Also probe common subfolders
                        foreach (var sub in captureFolders)
                        {
                            var subPath = Path.Combine(toolPath, sub);
                            if (Directory.Exists(subPath)) TryAdd(paths, subPath, source, "scan");
                        }
                    }
                }

                // Scan Program Files for these tools
                var progDirs = new[] { Path.Combine(root, "Program Files"), Path.Combine(root, "Program Files (x86)") };
                // This pass has no RetroArch special case, so a RetroArch install root here is
                // cached but hidden later by IsRetroArchRootPath.
                foreach (var progDir in progDirs)
                {
                    if (!Directory.Exists(progDir)) continue;
                    foreach (var folder in driveFolders)
                    {
                        var toolPath = Path.Combine(progDir, folder);
                        if (Directory.Exists(toolPath))
                        {
                            var source = GetSourceFromFolderName(folder);
                            TryAdd(paths, toolPath, source, "scan");
                            foreach (var sub in captureFolders)
                            {
                                var subPath = Path.Combine(toolPath, sub);
                                if (Directory.Exists(subPath)) TryAdd(paths, subPath, source, "scan");
                            }
                        }
                    }
                }

                // On non-system drives, also do shallow scans of Videos/Pictures
                if (!root.Equals(@"C:\", StringComparison.OrdinalIgnoreCase))
                {
                    // Runs for every drive except the one whose root is exactly "C:\"; the Source
                    // label includes the drive letter, for example "Videos (D:)".
                    var driveVideos = Path.Combine(root, "Videos");
                    var drivePictures = Path.Combine(root, "Pictures");
                    if (Directory.Exists(driveVideos)) paths.Add(new DiscoveredCapturePath { Path = driveVideos, Source = $"Videos ({drive.Name.TrimEnd('\\')})", Method = "scan", ShallowScan = true });
                    if (Directory.Exists(drivePictures)) paths.Add(new DiscoveredCapturePath { Path = drivePictures, Source = $"Pictures ({drive.Name.TrimEnd('\\')})", Method = "scan", ShallowScan = true });
                }
            }
        }
        catch (Exception ex)
        {
            // One try covers all drives, so an exception on one drive ends the scan of the drives
            // after it.
            WriteDebug($"Drive scan error: {ex.Message}");
        }
    }

    // -- Helpers -------------------------------------------------------------

    private static void TryAdd(List<DiscoveredCapturePath> paths, string path, string source, string method)
    {
        // Blank values, common when a config key is present but empty, are rejected before
        // GetFullPath, which would throw on them.
        if (string.IsNullOrWhiteSpace(path)) return;
        // Normalizes the path into a full absolute form so the merge can compare entries as plain
        // strings; relative values resolve against the process's current directory.
        path = Path.GetFullPath(path);
        if (Directory.Exists(path))
        {
            // Existence is checked here, at discovery time; RunScanAsync checks again before
            // adding to the cache.
            paths.Add(new DiscoveredCapturePath { Path = path, Source = source, Method = method, DiscoveredAt = DateTime.Now });
        }
    }

    /// <summary>
    /// Find a program's install location from the Windows uninstall registry.
    /// </summary>
    private static string? GetUninstallLocation(string appName)
    {
        // Native and 32-bit (WOW6432Node) uninstall lists, since a tool may be installed with
        // either bitness.
        var roots = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        // Check HKLM
        foreach (var root in roots)
        {
            try
            {
                // Machine-wide installs are searched first; the first match in HKLM wins over any
                // per-user install.
                using var key = Registry.LocalMachine.OpenSubKey(root);
                if (key == null) continue;
                foreach (var subName in key.GetSubKeyNames())
                {
                    // Per-subkey try so one unreadable uninstall entry does not stop the search
                    // through the rest.
                    try
                    {
                        using var sub = key.OpenSubKey(subName);
                        if (sub == null) continue;
                        var displayName = sub.GetValue("DisplayName") as string;
                        // Substring match ignoring case: "OBS Studio" matches any DisplayName
                        // containing it, and the first such entry with a usable InstallLocation is
                        // returned.
                        if (displayName != null && displayName.Contains(appName, StringComparison.OrdinalIgnoreCase))
                        {
                            var loc = sub.GetValue("InstallLocation") as string;
                            // Entries whose InstallLocation is empty or no longer exists are
                            // passed over and the search continues.
                            if (!string.IsNullOrWhiteSpace(loc) && Directory.Exists(loc))
                                return loc;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Check HKCU
        foreach (var root in roots)
        {
            try
            {
                // Per-user installs are checked only after nothing usable was found under HKLM.
                using var key = Registry.CurrentUser.OpenSubKey(root);
                if (key == null) continue;
                foreach (var subName in key.GetSubKeyNames())
                {
                    try
                    {
                        using var sub = key.OpenSubKey(subName);
                        if (sub == null) continue;
                        var displayName = sub.GetValue("DisplayName") as string;
                        if (displayName != null && displayName.Contains(appName, StringComparison.OrdinalIgnoreCase))
                        {
                            var loc = sub.GetValue("InstallLocation") as string;
                            if (!string.IsNullOrWhiteSpace(loc) && Directory.Exists(loc))
                                return loc;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Null tells callers, through their IsNullOrEmpty checks, to skip that tool.
        return null;
    }

    /// <summary>
    /// Read a specific registry value and add it as a path if valid.
    /// </summary>
    private static void TryRegistryPath(List<DiscoveredCapturePath> paths, string regKey, string valueName, string source)
    {
        try
        {
            RegistryKey? baseKey = null;
            var subPath = regKey;
            // Only full HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE names are understood; any other
            // prefix, including short forms like HKCU, leaves baseKey null and the method returns
            // without adding anything.
            if (regKey.StartsWith(@"HKEY_CURRENT_USER\"))
            {
                baseKey = Registry.CurrentUser;
                subPath = regKey.Substring(@"HKEY_CURRENT_USER\".Length);
            }
            else if (regKey.StartsWith(@"HKEY_LOCAL_MACHINE\"))
            {
                baseKey = Registry.LocalMachine;
                subPath = regKey.Substring(@"HKEY_LOCAL_MACHINE\".Length);
            }
            if (baseKey == null) return;

            using var key = baseKey.OpenSubKey(subPath);
            if (key == null) return;
            // Values that are not strings become null through the as-cast and are ignored. Unlike
            // TryAdd, the stored text is added as written, without GetFullPath.
            var val = key.GetValue(valueName) as string;
            if (!string.IsNullOrWhiteSpace(val) && Directory.Exists(val))
            {
                paths.Add(new DiscoveredCapturePath { Path = val, Source = source, Method = "registry", DiscoveredAt = DateTime.Now });
            }
        }
        catch { }
    }

    /// <summary>
    /// Scans lines in order and returns the first match; splitting on '\n' and then trimming also
    /// removes the '\r' of Windows line endings.
    /// </summary>
    private static string? ParseIniValue(string content, string key)
    {
        foreach (var line in content.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                // Example: the line FilePath="D:\Clips" yields D:\Clips. Unlike ParseCfgValue, an
                // empty value returns an empty string, not null.
                return trimmed.Substring(key.Length + 1).Trim().Trim('"');
            }
        }
        return null;
    }

    private static string? ParseCfgValue(string content, string key)
    {
        foreach (var line in content.Split('\n'))
        {
            var trimmed = line.Trim();
            // Accepts "key = value" and "key=value", but not a longer key that only begins with
            // this one, such as screenshot_directory_x.
            if (trimmed.StartsWith(key + " ", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                // A matching line with no '=' is skipped and the search goes on to later lines.
                var eqIdx = trimmed.IndexOf('=');
                if (eqIdx >= 0)
                {
                    var val = trimmed.Substring(eqIdx + 1).Trim().Trim('"');
                    // Example: screenshot_directory = "D:\RA\shots" yields D:\RA\shots; a value of
                    // "" yields null.
                    return string.IsNullOrWhiteSpace(val) ? null : val;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Turns probed drive folder names into display sources; unknown names are passed through
    /// unchanged.
    /// </summary>
    private static string GetSourceFromFolderName(string folderName) => folderName switch
    {
        "Fraps" => "Fraps",
        "OBS" or "OBS Studio" => "OBS Studio",
        "RetroArch" or "RetroArch-Win64" => "RetroArch",
        "XSplit" => "XSplit",
        "ShareX" => "ShareX",
        "Bandicam" => "Bandicam",
        "D3DGear" => "D3DGear",
        "Dxtory" => "Dxtory",
        "Elgato Game Capture HD" => "Elgato Game Capture",
        "MSI Afterburner" => "MSI Afterburner",
        _ => folderName
    };

    // -- Cache Persistence ---------------------------------------------------

    private void LoadCache()
    {
        try
        {
            if (File.Exists(_cacheFilePath))
            {
                // The file text goes through EncryptionService.DecryptString before JSON
                // deserialization, matching the EncryptString step in SaveCache; any failure
                // leaves the current cache in place.
                var json = EncryptionService.DecryptString(File.ReadAllText(_cacheFilePath));
                var cache = JsonSerializer.Deserialize<CaptureDiscoveryCache>(json);
                // A file holding the JSON literal null deserializes to null and is ignored,
                // keeping the existing cache object.
                if (cache != null)
                {
                    lock (_lock) { _cache = cache; }
                }
            }
        }
        catch (Exception ex)
        {
            WriteDebug($"LoadCache error: {ex.Message}");
        }
    }

    private void SaveCache()
    {
        try
        {
            // Serializing and writing under the lock stops a concurrent merge from changing the
            // list mid-serialization and keeps two saves from writing the file at once.
            lock (_lock)
            {
                var json = JsonSerializer.Serialize(_cache, EvmeRen.Helpers.JsonOptionsProvider.Indented);
                File.WriteAllText(_cacheFilePath, EncryptionService.EncryptString(json));
            }
        }
        catch (Exception ex)
        {
            WriteDebug($"SaveCache error: {ex.Message}");
        }
    }

    private static void WriteDebug(string message)
    {
    }
}
