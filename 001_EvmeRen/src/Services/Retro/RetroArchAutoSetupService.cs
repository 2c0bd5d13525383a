/*
 * Finds a RetroArch executable on the machine, registers it in the ROM library as the default
 * RetroArch emulator, and downloads libretro cores for catalog platforms. EnsureConfiguredAsync is
 * the entry point. It reuses a registered emulator whose executable still exists; otherwise it
 * tries a fixed list of likely paths, then optionally runs a depth-limited recursive scan of fixed
 * drives, and finally builds and saves an EmulatorConfig. The core download methods read the
 * registered emulator back from the library to find its cores folder, then hand each core name to
 * the optional installer. A semaphore serializes configuration, and two flags limit the drive scan
 * and the full core download to one run per instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro
{
    public class RetroArchAutoSetupService
    {
        private readonly IRomLibraryService _library;
        private readonly RetroPlatformCatalog _catalog;
        /// <summary>
        /// Optional. When null, both core download methods return without doing anything, while
        /// configuration still works.
        /// </summary>
        private readonly IRetroArchInstaller? _installer;
        /// <summary>
        /// Set once the first drive scan finishes, whether or not it found anything, so later
        /// EnsureConfiguredAsync calls skip the slow scan and rely only on the known-location list.
        /// </summary>
        private bool _driveScanned;
        /// <summary>
        /// Set before the first download loop in EnsureAllCoresAsync, so any later call returns at
        /// once, even if the first one is still running or was cancelled.
        /// </summary>
        private bool _coreDownloadStarted;
        /// <summary>
        /// Counted from a drive root at depth 0. A folder at depth 7, such as C:\a\b\c\d\e\f\g, is
        /// still checked for retroarch.exe, but its subfolders are not opened.
        /// </summary>
        private const int MaxScanDepth = 7;

        /// <summary>
        /// Folder names the drive scan never descends into, compared case-insensitively, so
        /// "Windows" and "WINDOWS" are both skipped; names starting with a dot are skipped
        /// separately in ScanDir.
        /// </summary>
        private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
        {
            "windows", "$recycle.bin", "system volume information", "programdata",
            "node_modules", ".git", "temp", "tmp", "$windows.~bt", "$windows.~ws",
            "msocache", "perflogs", "recovery", "config.msi", "windows.old", "appdata"
        };

        /// <summary>
        /// Holds one permit, so only one EnsureConfiguredAsync runs at a time and two callers
        /// cannot both scan and register an emulator.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        public RetroArchAutoSetupService(IRomLibraryService library, RetroPlatformCatalog catalog,
            IRetroArchInstaller? installer = null)
        {
            _library = library;
            _catalog = catalog;
            _installer = installer;
        }

        /// <summary>
        /// Path to a RetroArch.exe bundled inside EvmeRen's own install directory
        /// (Retro\Emulators\RetroArch\retroarch.exe). Checked before any other location and
        /// given a portable config when it is the one configured.
        /// </summary>
        public static string BundledRetroArchExe() => Path.Combine(
            AppContext.BaseDirectory, "Retro", "Emulators", "RetroArch", "retroarch.exe");

        /// <summary>
        /// Only reads the library: true if any RetroArch entry's executable exists on disk right
        /// now, without searching or writing anything.
        /// </summary>
        public bool IsConfigured() => _library.Emulators.Any(e =>
            e.Type == EmulatorType.RetroArch && SafeExists(e.ExecutablePath));

        public async Task<bool> EnsureConfiguredAsync(bool scanDrives = true, CancellationToken ct = default)
        {
            // The wait happens before the try block, so cancellation while waiting throws out of
            // this method, and Release is not called for a permit that was never taken.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // An entry whose executable was moved or deleted is ignored here, so setup falls
                // through to searching again.
                var existing = _library.Emulators.FirstOrDefault(e =>
                    e.Type == EmulatorType.RetroArch && SafeExists(e.ExecutablePath));
                if (existing != null)
                {
                    // Even when already configured, platforms added to the catalog since then get
                    // their default core mapped.
                    await EnsureAllCoresMappedAsync(existing).ConfigureAwait(false);
                    return true;
                }

                var path = FindInKnownLocations();
                // The recursive scan runs only when the quick list found nothing, the caller
                // allows it, and no earlier call has scanned.
                if (path == null && scanDrives && !_driveScanned)
                {
                    // The scan is synchronous file system work, so it runs on the thread pool to
                    // keep the caller's thread free.
                    path = await Task.Run(() => ScanDrivesForRetroArch(ct), ct).ConfigureAwait(false);
                    _driveScanned = true;
                }
                if (path == null) return false;

                await ConfigureAsync(path).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged and turned into a boolean, which then reports whether a
                // usable RetroArch entry exists anyway.
                CrashLogger.Breadcrumb("RetroArchAutoSetup.EnsureConfigured (suppressed): " + ex.Message);
                return IsConfigured();
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Downloads the default core for every platform in the catalog into the configured
        /// RetroArch's cores directory. Runs at most once per service instance; failures for
        /// a single core are logged and skipped.
        /// </summary>
        public async Task EnsureAllCoresAsync(CancellationToken ct = default)
        {
            if (_coreDownloadStarted) return;
            if (_installer == null) return;
            var emu = _library.Emulators.FirstOrDefault(e =>
                e.Type == EmulatorType.RetroArch && SafeExists(e.ExecutablePath));
            if (emu == null) return;

            _coreDownloadStarted = true;
            // An emulator with no stored cores folder falls back to a cores folder beside the
            // executable, e.g. D:\RetroArch\retroarch.exe gives D:\RetroArch\cores.
            var coresDir = emu.RetroArchCoresDir
                           ?? Path.Combine(Path.GetDirectoryName(emu.ExecutablePath) ?? "", "cores");

            foreach (var p in _catalog.Platforms)
            {
                // Cancellation stops the loop between cores rather than throwing; the core already
                // in progress receives the token itself.
                if (ct.IsCancellationRequested) break;
                // Platforms whose default core is empty or the literal "[STD]" need no download.
                if (string.IsNullOrEmpty(p.DefaultCore) || p.DefaultCore == "[STD]") continue;
                try
                {
                    await _installer.EnsureCoreAsync(p.DefaultCore, coresDir, null, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    CrashLogger.Breadcrumb($"RetroArchAutoSetup core '{p.DefaultCore}' (suppressed): {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Downloads ONLY the libretro core(s) used by the given platforms, so an import that
        /// found a few platforms pulls just their cores instead of every core in the catalog.
        /// Nothing is fetched when every platform uses the built-in engine.
        /// </summary>
        public async Task EnsureCoresForPlatformsAsync(IEnumerable<string> platformIds,
            CancellationToken ct = default)
        {
            if (platformIds == null || _installer == null) return;
            // Case-insensitive set, so several platforms sharing one core trigger a single
            // download even if their core names differ in casing.
            var cores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pid in platformIds)
            {
                if (string.IsNullOrWhiteSpace(pid)) continue;
                // Unknown platform ids give null here and are dropped.
                var core = _catalog.GetById(pid)?.DefaultCore;
                if (!string.IsNullOrEmpty(core) && core != "[STD]") cores.Add(core);
            }
            if (cores.Count == 0) return;

            try
            {
                // Passes false so this path never starts the drive scan; if RetroArch is neither
                // registered nor in a known location, no cores are fetched.
                if (!await EnsureConfiguredAsync(false, ct).ConfigureAwait(false)) return;
            }
            catch (Exception ex)
            {
                // Also catches the cancellation that EnsureConfiguredAsync can throw while waiting
                // for its semaphore.
                CrashLogger.Breadcrumb($"RetroArchAutoSetup.EnsureCoresForPlatforms configure (suppressed): {ex.Message}");
                return;
            }

            // Read back from the library because EnsureConfiguredAsync returns only a boolean, not
            // the entry it found or created.
            var emu = _library.Emulators.FirstOrDefault(e =>
                e.Type == EmulatorType.RetroArch && SafeExists(e.ExecutablePath));
            if (emu == null) return;

            var coresDir = emu.RetroArchCoresDir
                           ?? Path.Combine(Path.GetDirectoryName(emu.ExecutablePath) ?? "", "cores");
            foreach (var core in cores)
            {
                if (ct.IsCancellationRequested) break;
                try
                {
                    await _installer.EnsureCoreAsync(core, coresDir, null, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    CrashLogger.Breadcrumb($"RetroArchAutoSetup core '{core}' (suppressed): {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Builds candidates in priority order and returns the first existing file. The bundled
        /// copy beats per-user installs, which beat Program Files, Steam, scoop and finally
        /// drive-root folders.
        /// </summary>
        private static string? FindInKnownLocations()
        {
            var candidates = new List<string>();
            void Add(string? p) { if (!string.IsNullOrWhiteSpace(p)) candidates.Add(p!); }

            // 0) Bundled RetroArch shipped alongside EvmeRen.exe. Wins over every user-installed
            //    copy.
            Add(BundledRetroArchExe());

            var local = SafeShell(Environment.SpecialFolder.LocalApplicationData);
            var appData = SafeShell(Environment.SpecialFolder.ApplicationData);
            var programFiles = SafeShell(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = SafeShell(Environment.SpecialFolder.ProgramFilesX86);
            var userProfile = SafeShell(Environment.SpecialFolder.UserProfile);

            // Common install locations: %LOCALAPPDATA%\Programs, AppData, Program Files,
            // Steam and scoop.
            if (local != null)
            {
                Add(Path.Combine(local, "Programs", "RetroArch", "retroarch.exe"));
                Add(Path.Combine(local, "Programs", "RetroArch-Win64", "retroarch.exe"));
                Add(Path.Combine(local, "RetroArch", "retroarch.exe"));
            }
            if (appData != null)   Add(Path.Combine(appData, "RetroArch", "retroarch.exe"));
            if (programFiles != null)
            {
                Add(Path.Combine(programFiles, "RetroArch", "retroarch.exe"));
                Add(Path.Combine(programFiles, "RetroArch-Win64", "retroarch.exe"));
            }
            if (programFilesX86 != null)
            {
                Add(Path.Combine(programFilesX86, "RetroArch", "retroarch.exe"));
                Add(Path.Combine(programFilesX86, "RetroArch-Win64", "retroarch.exe"));
                Add(Path.Combine(programFilesX86, "Steam", "steamapps", "common", "RetroArch", "retroarch.exe"));
            }
            if (userProfile != null)
                Add(Path.Combine(userProfile, "scoop", "apps", "retroarch", "current", "retroarch.exe"));

            // RetroArch often sits in folders like D:\RetroArch or D:\Emulators\RetroArch —
            // check those under the root of every fixed drive. Network/removable drives skipped.
            try
            {
                // Drives that are not ready, such as an empty card reader, are filtered out before
                // their root is read.
                var drives = DriveInfo.GetDrives().Where(dr => dr.IsReady && dr.DriveType == DriveType.Fixed);
                foreach (var drive in drives)
                {
                    var root = drive.RootDirectory.FullName;
                    Add(Path.Combine(root, "RetroArch", "retroarch.exe"));
                    Add(Path.Combine(root, "RetroArch-Win64", "retroarch.exe"));
                    Add(Path.Combine(root, "Emulators", "RetroArch", "retroarch.exe"));
                    Add(Path.Combine(root, "Emulation", "RetroArch", "retroarch.exe"));
                    Add(Path.Combine(root, "Games", "RetroArch", "retroarch.exe"));
                }
            }
            catch { /* DriveInfo can throw on weird drives — shouldn't block other candidates */ }

            // SafeExists turns access errors into false, so an unreadable candidate just moves on
            // to the next one.
            return candidates.FirstOrDefault(SafeExists);
        }

        /// <summary>
        /// Drives are searched in the order GetDrives returns them, and the first hit on any drive
        /// ends the search.
        /// </summary>
        private string? ScanDrivesForRetroArch(CancellationToken ct)
        {
            DriveInfo[] drives;
            try { drives = DriveInfo.GetDrives(); }
            catch { return null; }

            foreach (var drive in drives)
            {
                if (ct.IsCancellationRequested) return null;
                bool ready; DriveType t;
                // Reading drive properties can throw for some drives; such a drive is skipped
                // rather than aborting the scan.
                try { ready = drive.IsReady; t = drive.DriveType; } catch { continue; }
                if (!ready || t != DriveType.Fixed) continue;
                var found = ScanDir(drive.RootDirectory.FullName, 0, ct);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search: the current folder is checked before its children, and the first
        /// retroarch.exe found in directory enumeration order is returned.
        /// </summary>
        private string? ScanDir(string dir, int depth, CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return null;
            try
            {
                var candidate = Path.Combine(dir, "retroarch.exe");
                if (File.Exists(candidate)) return candidate;
            }
            catch { }
            // Checked after the file test, so the deepest allowed level is still looked at.
            if (depth >= MaxScanDepth) return null;

            string[] subdirs;
            // Folders that refuse listing end this branch with null instead of stopping the whole
            // scan.
            try { subdirs = Directory.GetDirectories(dir); }
            catch { return null; }

            foreach (var sub in subdirs)
            {
                if (ct.IsCancellationRequested) return null;
                string name;
                try
                {
                    name = Path.GetFileName(sub);
                    if (!string.IsNullOrEmpty(name) && (SkipDirs.Contains(name) || name.StartsWith('.')))
                        continue;
                    // Avoid junctions/symlinks causing loops.
                    var info = new DirectoryInfo(sub);
                    // Skipping reparse points also means a RetroArch reachable only through a
                    // junction or symlink is not found.
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                }
                catch { continue; }

                var found = ScanDir(sub, depth + 1, ct);
                if (found != null) return found;
            }
            return null;
        }

        private async Task ConfigureAsync(string exePath)
        {
            // GetDirectoryName returns null for a root path; the empty fallback then makes the
            // subfolder paths relative.
            var dir = Path.GetDirectoryName(exePath) ?? "";
            // All four folders are derived from the executable's folder, e.g.
            // E:\Emu\RetroArch\retroarch.exe gives E:\Emu\RetroArch\saves for saves.
            var emu = new EmulatorConfig
            {
                Name = "RetroArch",
                Type = EmulatorType.RetroArch,
                ExecutablePath = exePath,
                IsDefault = true,
                RetroArchCoresDir = Path.Combine(dir, "cores"),
                RetroArchSystemDir = Path.Combine(dir, "system"),
                RetroArchSavesDir = Path.Combine(dir, "saves"),
                RetroArchStatesDir = Path.Combine(dir, "states"),
            };

            // Core mappings are filled in before the save, so the emulator is stored complete in
            // one call.
            PopulateAllCores(emu);
            await _library.AddOrUpdateEmulatorAsync(emu).ConfigureAwait(false);

            // For the bundled RetroArch, write a PORTABLE retroarch.cfg next to retroarch.exe
            // (":\..." paths) so it runs self-contained with its own directories.
            try
            {
                var bundled = BundledRetroArchExe();
                // Both paths are normalized and compared case-insensitively, so a differently
                // cased or relative form of the bundled path still counts as bundled.
                var matches = string.Equals(
                    Path.GetFullPath(exePath), Path.GetFullPath(bundled),
                    StringComparison.OrdinalIgnoreCase);
                if (matches)
                {
                    // Only written when the config service is available from DI.
                    var svc = App.Services?.GetService<IRetroArchConfigService>();
                    svc?.WritePortableConfig(emu);
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("RetroArchAutoSetup cfg (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Marks an already-configured emulator as default and fills any platform missing a
        /// default core, re-saving the emulator only if something changed.
        /// </summary>
        private async Task EnsureAllCoresMappedAsync(EmulatorConfig emu)
        {
            bool changed = false;
            // The found emulator is made the default, which counts as a change needing a save.
            if (!emu.IsDefault) { emu.IsDefault = true; changed = true; }

            foreach (var p in _catalog.Platforms)
            {
                if (string.IsNullOrEmpty(p.DefaultCore) || p.DefaultCore == "[STD]") continue;
                // Existing entries are never overwritten, so a core the user picked for a platform
                // survives; only unmapped platforms get the catalog default.
                if (!emu.DefaultCoresByPlatform.ContainsKey(p.Id))
                {
                    emu.DefaultCoresByPlatform[p.Id] = p.DefaultCore;
                    changed = true;
                }
            }
            // Saving only on change avoids a library write on every call when nothing is new.
            if (changed) await _library.AddOrUpdateEmulatorAsync(emu).ConfigureAwait(false);
        }

        /// <summary>
        /// Same fill-in rule as EnsureAllCoresMappedAsync, but without tracking changes, because
        /// the caller saves the new emulator right after.
        /// </summary>
        private void PopulateAllCores(EmulatorConfig emu)
        {
            foreach (var p in _catalog.Platforms)
            {
                if (string.IsNullOrEmpty(p.DefaultCore) || p.DefaultCore == "[STD]") continue;
                if (!emu.DefaultCoresByPlatform.ContainsKey(p.Id))
                    emu.DefaultCoresByPlatform[p.Id] = p.DefaultCore;
            }
        }

        private static bool SafeExists(string path)
        {
            // Null, empty or whitespace paths count as missing.
            if (string.IsNullOrWhiteSpace(path)) return false;
            try { return File.Exists(path); }
            catch { return false; }
        }

        private static string? SafeShell(Environment.SpecialFolder f)
        {
            // Any exception from the lookup becomes null, which makes the caller skip every
            // candidate under that folder.
            try { return Environment.GetFolderPath(f); }
            catch { return null; }
        }
    }
}
