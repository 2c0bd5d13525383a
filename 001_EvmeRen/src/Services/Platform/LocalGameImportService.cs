/*
 * Finds game folders on local drives and turns them into library entries for the "EvmeRen"
 * platform. The scan entry points gather root folders, plus, when asked, the install folders
 * Windows has on record, and pass them to ScanRootsAndProjectAsync. That method asks the drive
 * scanner to classify each root, drops candidates that lack an executable, look like tools or
 * vendor software, or are already in the library, and keeps the rest. Before dropping a library
 * duplicate it may repair the existing row in place as installed. Kept candidates are then
 * prepared in parallel with cover art and metadata, so that ImportAsEvmeRenAsync can add them
 * through a caller-supplied callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform.Executables;

namespace EvmeRen.Services.Platform
{
    public sealed class LocalGameImportService
    {
        /// <summary>
        /// Resolved from the service container on every access. It is null when there is no
        /// container or the scanner is not registered, and ScanRootsAndProjectAsync then returns an
        /// empty list without scanning or reporting progress.
        /// </summary>
        private static InstalledGamesDriveScanner Scanner
            => App.Services?.GetService<InstalledGamesDriveScanner>();

        /// <summary>
        /// Counts library rows that ConvergeRestoredRowToLocalInstall marked as installed during
        /// scans. It accumulates across every scan run on the same instance, and nothing in this
        /// class resets it.
        /// </summary>
        public int RepairedRowCount { get; private set; }

        /// <summary>
        /// Sentinel entry appended to the root list, and compared ordinally, so that the
        /// registered-folder batch gets its own progress step and is classified through
        /// ClassifyFoldersAsync instead of being walked as a root.
        /// </summary>
        private const string RegisteredFoldersBatchKey = "\u0001registered-install-folders";

        /// <summary>
        /// Scans caller-chosen roots. Registered install folders are added only when
        /// includeRegisteredFolders is true. Blank roots are dropped here, and a null roots
        /// sequence returns an empty list before anything is logged.
        /// </summary>
        public async Task<IReadOnlyList<LocalScanCandidate>> ScanRootsAsync(
            IEnumerable<string> roots,
            IReadOnlyCollection<GameData> existingLibrary,
            IProgress<LocalScanProgress> progress = null,
            bool includeRegisteredFolders = false)
        {
            if (roots == null) return Array.Empty<LocalScanCandidate>();

            var list = new List<string>();
            foreach (var r in roots)
                if (!string.IsNullOrWhiteSpace(r)) list.Add(r);

            List<string> registered;
            if (includeRegisteredFolders)
            {
                // A failure reading the registered folders is not fatal: the scan goes on with the
                // explicit roots alone.
                try { registered = InstalledGamesDriveScanner.GetRegisteredInstallFolders(); }
                catch { registered = new List<string>(); }
            }
            else
            {
                registered = new List<string>();
            }

            LocalDetectLog($"SCAN START (explicit roots) — {list.Count} root(s) + {registered.Count} folder(s) " +
                           $"Windows has on record, library={existingLibrary?.Count ?? 0} games");

            var result = await ScanRootsAndProjectAsync(
                list, existingLibrary, alreadyListed: null, progress: progress,
                registeredFolders: registered).ConfigureAwait(false);

            LocalDetectLog($"SCAN END — {result.Count} game(s) will be offered");
            return result;
        }

        /// <summary>
        /// Builds the default root list in a fixed order: saved scan directories first, then
        /// allowlisted game folders. Entries are compared case-insensitively and the first spelling
        /// seen is kept, so "D:\Games" and "d:\games" give one root. An exception from either
        /// source leaves the roots already gathered and skips only that source.
        /// </summary>
        public static List<string> GetDefaultScanRoots()
        {
            var roots = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> add = p =>
            {
                if (!string.IsNullOrWhiteSpace(p) && seen.Add(p))
                    roots.Add(p);
            };

            try
            {
                var searchDirs = GameScanningService.LoadDirectoriesToScanForGames();
                foreach (var d in searchDirs) add(d);
            }
            catch { }

            try
            {
                foreach (var d in InstalledGamesDriveScanner.GetAllowlistedGameFolders())
                    add(d);
            }
            catch { }

            return roots;
        }

        /// <summary>
        /// Scans the default roots and always includes the registered install folders, unlike
        /// ScanRootsAsync, where including them is optional.
        /// </summary>
        public async Task<IReadOnlyList<LocalScanCandidate>> ScanDetectedDirectoriesAsync(
            IReadOnlyCollection<GameData> existingLibrary,
            IProgress<LocalScanProgress> progress = null)
        {
            var roots = GetDefaultScanRoots();
            List<string> registered;
            try { registered = InstalledGamesDriveScanner.GetRegisteredInstallFolders(); }
            catch { registered = new List<string>(); }
            LocalDetectLog($"SCAN START — {roots.Count} root(s) + {registered.Count} folder(s) Windows has on record, " +
                           $"library={existingLibrary?.Count ?? 0} games");
            var result = await ScanRootsAndProjectAsync(
                roots, existingLibrary,
                alreadyListed: null,
                progress: progress,
                registeredFolders: registered).ConfigureAwait(false);
            LocalDetectLog($"SCAN END — {result.Count} game(s) will be offered");
            return result;
        }

        /// <summary>
        /// Matched against the candidate folder's own name, trimmed and case-insensitive, as a
        /// whole-name comparison: "Steam" is dropped but "Steam Puzzle" is not.
        /// </summary>
        private static readonly HashSet<string> LauncherPlumbingFolderNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "steamapps", "bin", "bin64", "plugins", "launcher", "engine", "dependencies", "redist", "redists",
            "_commonredist", "commonredist", "directxredist", "directx", "Epic Online Services",
            "Epic Games Launcher", "depotcache", "userdata", "config", "logs", "package", "drivers",
            "locales", "platforms", "imageformats", "swiftshader", "styles", "licences", "licenses", "python",
            "web", "icons", "installers", "prerequisites",
            "Epic Games", "GOG Galaxy", "Steam", "Battle.net", "Blizzard App", "Valdemex", "Valdemex Game Launcher",
            "EA", "EA App", "Electronic Arts", "Origin", "Riot Games", "Riot Client", "Amazon Games", "Rockstar Games",
            "Playnite",
            "EvmeRen"
        };

        /// <summary>
        /// Lowercase substrings tested against a display name or an install path. Because the test
        /// is a substring match, any title containing one of them, for example "adobe", is treated
        /// as a non-game as well.
        /// </summary>
        private static readonly string[] NonGameApplicationMarkers =
        {
            "jetbrains", "datagrip", "webstorm", "intellij", "pycharm", "phpstorm", "clion", "rubymine",
            "goland", "resharper", "toolbox app",
            "mozilla firefox", "firefox", "thunderbird",
            "parsec",
            "microsoft office", "office 365", "onedrive", "microsoft edge", "visual studio",
            "riot vanguard", "vanguard anti-cheat", "easyanticheat", "battleye", "punkbuster",
            "nvidia", "amd software", "radeon software", "geforce", "visual c++", "redistributable",
            "directx", ".net runtime", ".net sdk",
            "display driver", "usb adapter driver", "audio driver", "chipset",
            "notepad++", "7-zip", "winrar", "git for windows", "python launcher", "displayfusion", "obs studio",
            "discord update", "teamviewer", "anydesk", "adobe", "acrobat", "creative cloud", "minitool",
            "shadowmaker",
            "partition wizard",
            "samsung magician", "sound blaster", "armoury crate", "aura creator", "hardwareupdater",
            "iobit", "poweriso", "wiztree", "wiz tree", "windows terminal", "vs code",
            "microsoft visual studio", "inno setup", "innoextract", "playnite", "vivaldi", "winstep", "balabolka",
            "doctor dump", "overlay runtime", "opera browser", "opera gx", "opera auto", "opera stable", "brave browser", "brave vpn"
        };

        /// <summary>
        /// Names that identify an engine, runtime or generic executable rather than a title. They
        /// are compared as whole names, case-insensitive. A display name equal to one of them is
        /// first replaced by the folder name where possible, and otherwise dropped.
        /// </summary>
        private static readonly HashSet<string> EngineAndToolNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "Godot Engine", "Unreal Engine", "Unreal Engine Launcher", "Unreal Game", "UE4Game", "UE5Game",
            "Unity Player", "Unity Technologies", "DefaultCompany",
            "GameMaker", "GameMaker Studio", "Game Maker Studio", "RPG Maker", "RGSS Player", "RGSS2 Player", "RGSS3 Player",
            "Renpy", "Ren'Py", "Macromedia Director", "Adobe Director", "Shockwave Player", "Adobe AIR", "Adobe Flash Player",
            "Java Platform SE binary", "Java(TM) Platform SE binary", "OpenJDK", "javaw",
            "Python", "Python Launcher", "Node js", "Node.js", "nodejs", "Electron", "FFmpeg", "clang",
            "chardetect", "XNA Framework", "Microsoft Visual C++", "DirectX",
            "Game", "The Game", "Application", "Main", "WinMain", "Launcher", "Setup", "Installer", "Updater",
            "Uninstall", "Uninstaller"
        };

        /// <summary>
        /// Lowercase substrings tested against the candidate's lowercased publisher hint.
        /// </summary>
        private static readonly string[] NonGameVendorMarkers =
        {
            "adobe", "mozilla", "jetbrains", "opera software", "vivaldi technologies", "brave software",
            "realtek", "nvidia", "advanced micro devices", "intel corporation", "asustek", "asus computer",
            "gigabyte technology", "micro-star", "razer inc", "logitech", "steelseries", "samsung", "western digital",
            "seagate", "kingston technology", "minitool", "iobit", "piriform", "glarysoft", "creative technology",
            "creative labs", "teamviewer", "anydesk", "parsec cloud", "rarlab", "igor pavlov", "vmware",
            "oracle corporation", "docker", "python software foundation", "openjs foundation", "llvm",
            "gitlab", "github", "videolan", "obs project", "audacity team", "malwarebytes", "avast software",
            "avg technologies", "bitdefender", "kaspersky", "gen digital", "mcafee", "wondershare", "movavi",
            "techsmith", "autodesk", "blender foundation", "binary fortress", "dropbox", "spotify ab",
            "slack technologies", "zoom video", "the document foundation", "google llc", "discord inc", "winstep",
            "poweriso computing", "don ho", "svp team", "hewlett-packard", "hp inc", "dell inc", "lenovo"
        };

        /// <summary>
        /// Each marker is wrapped in backslashes so that it matches only whole path segments:
        /// "\amd\" matches "c:\amd\driver\" but not "c:\games\amdroid\".
        /// </summary>
        private static readonly string[] NonGameInstallPathMarkers =
        {
            @"\windows\system32\", @"\windows\syswow64\", @"\windows\winsxs\", @"\common files\",
            @"\programdata\package cache\", @"\appdata\local\temp\",
            @"\nvidia corporation\", @"\amd\",
            @"\intel\",
            @"\realtek\",
            @"\adobe\"

        };

        private static bool IsLauncherPlumbingFolder(string folderName)
        {
            // Blank names are never treated as plumbing, so they pass through to the later checks.
            if (string.IsNullOrWhiteSpace(folderName)) return false;
            return LauncherPlumbingFolderNames.Contains(folderName.Trim());
        }

        private static bool IsKnownNonGameApplication(string displayName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(displayName)) return false;
                // Lowercasing with the invariant culture matches the all-lowercase marker list.
                // For example, "Mozilla Firefox ESR" becomes "mozilla firefox esr", which contains
                // "firefox".
                var n = displayName.Trim().ToLowerInvariant();
                foreach (var marker in NonGameApplicationMarkers)
                    if (n.Contains(marker, StringComparison.Ordinal)) return true;
                return false;
            }
            catch { return false; }
        }

        private static bool LooksLikeEngineOrToolName(string name)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(name) && EngineAndToolNames.Contains(name.Trim());
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns a human-readable reason used only in the log, or null when nothing marks the
        /// candidate as a non-game. Checks run in this order: known application by display name,
        /// then by folder path, then by publisher, then by install location. The first hit decides
        /// the reason.
        /// </summary>
        private static string ClassifyAsNonGame(GamesFolderCandidate c, string display)
        {
            try
            {
                if (c == null) return null;

                if (IsKnownNonGameApplication(display)) return "a known application, by name";
                if (IsKnownNonGameApplication(c.FolderPath)) return "a known application, by install path";

                var publisher = (c.PublisherHint ?? "").Trim().ToLowerInvariant();
                if (publisher.Length > 0)
                    foreach (var marker in NonGameVendorMarkers)
                        if (publisher.Contains(marker, StringComparison.Ordinal))
                            return $"published by '{c.PublisherHint}'";

                // Forward slashes are turned into backslashes and a trailing backslash is added,
                // so that a path ending at a marked folder still matches. For example, "D:/AMD"
                // becomes "d:\amd\", which contains "\amd\".
                var folder = (c.FolderPath ?? "").Replace('/', '\\').ToLowerInvariant();
                if (folder.Length > 0)
                {
                    if (!folder.EndsWith("\\", StringComparison.Ordinal)) folder += "\\";
                    foreach (var marker in NonGameInstallPathMarkers)
                        if (folder.Contains(marker, StringComparison.Ordinal))
                            return "installed in a system or hardware-vendor folder";
                }

                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Appends one timestamped line, in local time, to the detection log. Logging failures are
        /// swallowed so that the scan can never fail because of its log.
        /// </summary>
        private static void LocalDetectLog(string line)
        {
            try
            {
                DebugLog.WriteToDebugFiles("local-game-detect.txt",
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Scans one folder the user picked. The folder is first added to the saved scan
        /// directories, and a failure there is ignored. alreadyListed lets candidates that are
        /// already on screen be skipped by name or path. Registered folders are not included.
        /// </summary>
        public async Task<IReadOnlyList<LocalScanCandidate>> ScanFolderAsync(
            string folderPath,
            IReadOnlyCollection<GameData> existingLibrary,
            IEnumerable<LocalScanCandidate> alreadyListed = null,
            IProgress<LocalScanProgress> progress = null)
        {
            if (string.IsNullOrWhiteSpace(folderPath)) return Array.Empty<LocalScanCandidate>();

            try { SettingsService.AddDirectoryToSettings(folderPath); } catch { }

            return await ScanRootsAndProjectAsync(
                new[] { folderPath }, existingLibrary, alreadyListed, progress).ConfigureAwait(false);
        }

        /// <summary>
        /// Core pipeline shared by every scan entry point. Library rows are indexed once. Each root
        /// is classified in turn. Every candidate then passes a fixed sequence of filters, and the
        /// kept ones are prepared before returning. The name, path and loose-name sets also grow as
        /// candidates are kept, so that a game found under two roots is offered only once.
        /// </summary>
        private async Task<IReadOnlyList<LocalScanCandidate>> ScanRootsAndProjectAsync(
            IEnumerable<string> roots,
            IReadOnlyCollection<GameData> existingLibrary,
            IEnumerable<LocalScanCandidate> alreadyListed,
            IProgress<LocalScanProgress> progress = null,
            IEnumerable<string> registeredFolders = null)
        {
            var results = new List<LocalScanCandidate>();
            var scanner = Scanner;
            if (scanner == null) return results;

            // Library lookups: normalized names, loose keys and app ids decide whether a candidate
            // is a duplicate. The three row dictionaries map each key to the first row that
            // produced it, and ConvergeRestoredRowToLocalInstall repairs that row.
            var libNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var libPaths = new List<string>();
            var libAppIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var libLooseNames = new HashSet<string>(StringComparer.Ordinal);
            var libRowByName = new Dictionary<string, GameData>(StringComparer.OrdinalIgnoreCase);
            var libRowByLoose = new Dictionary<string, GameData>(StringComparer.Ordinal);
            var libRowByPath = new Dictionary<string, GameData>(StringComparer.OrdinalIgnoreCase);
            if (existingLibrary != null)
            {
                foreach (var g in existingLibrary)
                {
                    if (g == null) continue;
                    var nm = GOGGameAdder.NormalizeGameName(g.Name ?? "");
                    if (!string.IsNullOrWhiteSpace(nm)) libNames.Add(nm);
                    if (!string.IsNullOrWhiteSpace(nm) && !libRowByName.ContainsKey(nm)) libRowByName[nm] = g;
                    var looseKey = GameMatchKey.Loose(g.Name);
                    if (looseKey.Length > 0 && !libRowByLoose.ContainsKey(looseKey)) libRowByLoose[looseKey] = g;
                    if (!string.IsNullOrWhiteSpace(g.AppId)) libAppIds.Add(g.AppId.Trim());
                    var loose = GameMatchKey.Loose(g.Name);
                    if (loose.Length > 0) libLooseNames.Add(loose);
                    if (!string.IsNullOrWhiteSpace(g.Path))
                    {
                        var pk = NormPath(g.Path);
                        libPaths.Add(pk);
                        if (!string.IsNullOrWhiteSpace(pk) && !libRowByPath.ContainsKey(pk)) libRowByPath[pk] = g;
                    }
                    if (!string.IsNullOrWhiteSpace(g.PrimaryExecutablePath))
                    {
                        // A row's executable folder also counts as its path, so a row whose Path
                        // is missing or stale can still be matched by where its executable lives.
                        var ek = NormPath(Path.GetDirectoryName(g.PrimaryExecutablePath) ?? "");
                        libPaths.Add(ek);
                        if (!string.IsNullOrWhiteSpace(ek) && !libRowByPath.ContainsKey(ek)) libRowByPath[ek] = g;
                    }
                }
            }

            // Names and paths of candidates that count as listed: first those passed in through
            // alreadyListed, then each candidate kept by this scan.
            var listedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var listedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (alreadyListed != null)
            {
                foreach (var c in alreadyListed)
                {
                    if (c == null) continue;
                    var nm = GOGGameAdder.NormalizeGameName(c.Name ?? "");
                    if (!string.IsNullOrWhiteSpace(nm)) listedNames.Add(nm);
                    if (!string.IsNullOrWhiteSpace(c.FolderPath)) listedPaths.Add(NormPath(c.FolderPath));
                }
            }

            var rootList = new List<string>();
            foreach (var r in roots) if (!string.IsNullOrWhiteSpace(r)) rootList.Add(r);
            var registeredList = new List<string>();
            if (registeredFolders != null)
                foreach (var f in registeredFolders) if (!string.IsNullOrWhiteSpace(f)) registeredList.Add(f);
            // The registered-folder batch is always the last step, so DirectoryCount covers it and
            // its progress shows the localized label instead of the sentinel.
            if (registeredList.Count > 0) rootList.Add(RegisteredFoldersBatchKey);

            for (var rootIndex = 0; rootIndex < rootList.Count; rootIndex++)
            {
                var root = rootList[rootIndex];
                var isRegisteredBatchForDisplay = string.Equals(root, RegisteredFoldersBatchKey, StringComparison.Ordinal);
                var rootLabel = isRegisteredBatchForDisplay
                    ? LocalizationManager.Tr("Installed programs on this PC")
                    : root;
                progress?.Report(new LocalScanProgress
                {
                    CurrentDirectory = rootLabel,
                    GamesFound = results.Count,
                    DirectoryIndex = rootIndex + 1,
                    DirectoryCount = rootList.Count
                });
                // A separate copy of the loop index for the walk callback. The callback adds
                // results.Count to the walker's own count, so the reported total keeps growing
                // across roots, for example 3 kept so far plus 2 found in this walk reports 5.
                var rootIndexCaptured = rootIndex;
                var walkProgress = new Action<string, int>((folder, foundSoFar) =>
                {
                    progress?.Report(new LocalScanProgress
                    {
                        CurrentDirectory = string.IsNullOrWhiteSpace(folder) ? rootLabel : folder,
                        GamesFound = results.Count + foundSoFar,
                        DirectoryIndex = rootIndexCaptured + 1,
                        DirectoryCount = rootList.Count
                    });
                });

                var isRegisteredBatch = string.Equals(root, RegisteredFoldersBatchKey, StringComparison.Ordinal);
                List<GamesFolderCandidate> candidates;
                // A failing root is logged and skipped, so one unreadable drive does not stop the
                // other roots from being scanned.
                try
                {
                    candidates = isRegisteredBatch
                        ? await scanner.ClassifyFoldersAsync(registeredList, walkProgress).ConfigureAwait(false)
                        : await scanner.ClassifyRootsAsync(new[] { root }, walkProgress).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LocalDetectLog($"root FAILED, skipping it | root='{root}' | {ex.GetType().Name}: {ex.Message}");
                    continue;
                }
                LocalDetectLog(isRegisteredBatch
                    ? $"classified {candidates.Count} of {registeredList.Count} folder(s) Windows has on record"
                    : $"classified {candidates.Count} folder(s) under '{root}'");

                foreach (var c in candidates)
                {
                    if (c == null) continue;

                    if (string.IsNullOrWhiteSpace(c.BestExePath))
                    {
                        LocalDetectLog($"  DROP no-launchable-exe | folder='{c.FolderPath}' | name='{c.Name}' " +
                                       $"| display='{c.DisplayName}' | marker={c.Marker}");
                        continue;
                    }

                    // The filters run from cheapest to most specific: no launchable executable,
                    // plumbing folder name, Epic app name already in the library, name choice,
                    // unidentifiable or engine name, unconfirmed registered entry, non-game
                    // classification, and finally the three library and listed duplicate checks.
                    if (IsLauncherPlumbingFolder(c.Name))
                    {
                        LocalDetectLog($"  DROP launcher-plumbing-folder | folder='{c.FolderPath}' | name='{c.Name}' " +
                                       $"| display='{c.DisplayName}'");
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(c.EpicAppName) && libAppIds.Contains(c.EpicAppName.Trim()))
                    {
                        LocalDetectLog($"  DROP already-owned-on-EPIC | folder='{c.FolderPath}' | name='{c.Name}' " +
                                       $"| epicAppName='{c.EpicAppName}'");
                        continue;
                    }

                    // A folder name with a space, such as "Hollow Realm", reads like a title and
                    // beats the scanner's DisplayName. A name without one, such as "hr_x64",
                    // defers to DisplayName. A storefront-matched title always wins.
                    var folderNameReadsLikeATitle = !string.IsNullOrWhiteSpace(c.Name)
                        && c.Name.Trim().Contains(' ')
                        && !InstalledGamesDriveScanner.LooksLikeOpaqueFolderId(c.Name);

                    string display = !string.IsNullOrWhiteSpace(c.MatchedTitle)
                        ? c.MatchedTitle
                        : folderNameReadsLikeATitle
                            ? FirstNonEmpty(c.Name, c.DisplayName)
                            : FirstNonEmpty(c.DisplayName, c.Name);

                    // When the chosen name is an engine or generic name such as "Unity Player",
                    // the folder name replaces it, but only if the folder name is itself neither
                    // opaque nor an engine name. Otherwise the candidate is dropped by the check
                    // below.
                    if (LooksLikeEngineOrToolName(display) && !string.IsNullOrWhiteSpace(c.Name))
                    {
                        var fromFolder = c.Name.Trim();
                        if (!InstalledGamesDriveScanner.LooksLikeOpaqueFolderId(fromFolder) && !LooksLikeEngineOrToolName(fromFolder))
                        {
                            LocalDetectLog($"  RENAMED off an engine/tool name | folder='{c.FolderPath}' " +
                                           $"| was='{display}' | now='{fromFolder}'");
                            display = fromFolder;
                        }
                    }

                    if (InstalledGamesDriveScanner.LooksLikeOpaqueFolderId(display))
                    {
                        LocalDetectLog($"  DROP unidentifiable-name | folder='{c.FolderPath}' | display='{display}'");
                        continue;
                    }

                    if (LooksLikeEngineOrToolName(display))
                    {
                        LocalDetectLog($"  DROP engine-or-tool-name | folder='{c.FolderPath}' | display='{display}'");
                        continue;
                    }

                    // Registered install folders are broad, so they are kept only when the
                    // storefront check confirmed a game. Candidates found under watched roots may
                    // go on unconfirmed.
                    if (isRegisteredBatch && !c.IsConfirmedGame)
                    {
                        LocalDetectLog($"  DROP not-a-confirmed-game (from the installed-programs list, not a watched " +
                                       $"folder) | folder='{c.FolderPath}' | display='{display}'");
                        continue;
                    }
                    var nonGameReason = ClassifyAsNonGame(c, display);
                    if (nonGameReason != null)
                    {
                        LocalDetectLog($"  DROP not-a-game ({nonGameReason}) | folder='{c.FolderPath}' " +
                                       $"| display='{display}' | publisher='{c.PublisherHint}' | exe='{c.BestExePath}'");
                        continue;
                    }

                    if (!c.IsConfirmedGame)
                    {
                        LocalDetectLog($"  (no storefront match — offering it anyway) folder='{c.FolderPath}' " +
                                       $"| display='{display}'");
                    }

                    // Duplicate checks run in order: exact normalized name, then folder path, then
                    // loose name. Each match against a library row may first mark that row
                    // installed.
                    var normName = GOGGameAdder.NormalizeGameName(display);
                    var folderNorm = NormPath(c.FolderPath);
                    if (!string.IsNullOrWhiteSpace(normName) &&
                        (libNames.Contains(normName) || listedNames.Contains(normName)))
                    {
                        LocalDetectLog($"  DROP already-in-library-by-NAME | folder='{c.FolderPath}' " +
                                   $"| display='{display}' | normalized='{normName}'");
                        // The row lookup uses the library only, so a name that matched just an
                        // already-listed candidate is dropped without repairing anything.
                        if (libRowByName.TryGetValue(normName, out var ownedRow)
                            && ConvergeRestoredRowToLocalInstall(ownedRow, c))
                            RepairedRowCount++;
                        continue;
                    }
                    // PathMatchesAny also accepts parent or child folders, but the row lookup
                    // needs the exact normalized path. A candidate nested inside a library folder
                    // is therefore dropped without any row being repaired.
                    if (PathMatchesAny(folderNorm, libPaths) || listedPaths.Contains(folderNorm))
                    {
                        LocalDetectLog($"  DROP already-in-library-by-PATH | folder='{c.FolderPath}' | display='{display}'");
                        if (libRowByPath.TryGetValue(folderNorm, out var ownedByPath)
                            && ConvergeRestoredRowToLocalInstall(ownedByPath, c))
                            RepairedRowCount++;
                        continue;
                    }

                    var looseName = GameMatchKey.Loose(display);
                    if (looseName.Length > 0 && libLooseNames.Contains(looseName))
                    {
                        LocalDetectLog($"  DROP already-in-library-by-LOOSE-NAME | folder='{c.FolderPath}' " +
                                       $"| display='{display}' | key='{looseName}'");
                        if (libRowByLoose.TryGetValue(looseName, out var ownedLooseRow)
                            && ConvergeRestoredRowToLocalInstall(ownedLooseRow, c))
                            RepairedRowCount++;
                        continue;
                    }

                    LocalDetectLog($"  KEEP | folder='{c.FolderPath}' | display='{display}' | exe='{c.BestExePath}'");
                    if (!string.IsNullOrWhiteSpace(normName)) listedNames.Add(normName);
                    if (looseName.Length > 0) libLooseNames.Add(looseName);
                    if (!string.IsNullOrWhiteSpace(folderNorm)) listedPaths.Add(folderNorm);
                    // The storefront marker survives only as the suspected platform and app id.
                    // The import itself always uses the EvmeRen platform.
                    results.Add(new LocalScanCandidate
                    {
                        Name = display,
                        FolderPath = c.FolderPath,
                        BestExePath = c.BestExePath,
                        SuspectedPlatform = MarkerToPlatform(c.Marker),
                        SuspectedAppId = MarkerToAppId(c)
                    });
                    if (!string.IsNullOrWhiteSpace(normName)) listedNames.Add(normName);
                    if (!string.IsNullOrWhiteSpace(folderNorm)) listedPaths.Add(folderNorm);
                    if (looseName.Length > 0) libLooseNames.Add(looseName);

                    progress?.Report(new LocalScanProgress
                    {
                        CurrentDirectory = rootLabel,
                        GamesFound = results.Count,
                        DirectoryIndex = rootIndex + 1,
                        DirectoryCount = rootList.Count
                    });
                }
            }

            // A switch into the preparing phase. PreparedCount begins at 0 and PrepareTotal is the
            // number of kept candidates.
            progress?.Report(new LocalScanProgress
            {
                GamesFound = results.Count,
                IsPreparingDetails = true,
                PreparedCount = 0,
                PrepareTotal = results.Count
            });
            await PrepareCandidatesAsync(results, progress).ConfigureAwait(false);

            return results;
        }

        /// <summary>
        /// Both helpers turn blank paths and I/O exceptions into false, so the repair checks below
        /// cannot throw on a bad stored path.
        /// </summary>
        private static bool SafeDirExists(string p) { try { return !string.IsNullOrWhiteSpace(p) && Directory.Exists(p); } catch { return false; } }
        private static bool SafeFileExists(string p) { try { return !string.IsNullOrWhiteSpace(p) && File.Exists(p); } catch { return false; } }

        /// <summary>
        /// Marks an existing library row as installed and playable when the scan found its files,
        /// and returns true when the row was changed. PSN rows, rows already INSTALLED and
        /// candidates whose folder no longer exists are left alone. The row object is changed in
        /// place.
        /// </summary>
        private static bool ConvergeRestoredRowToLocalInstall(GameData row, GamesFolderCandidate candidate)
        {
            try
            {
                if (row == null || candidate == null) return false;
                if (string.IsNullOrWhiteSpace(candidate.FolderPath)) return false;

                if (string.Equals(row.Platform, "PSN", StringComparison.OrdinalIgnoreCase)) return false;

                var rowInstalled = string.Equals(row.Status?.Trim(), "INSTALLED", StringComparison.OrdinalIgnoreCase);
                if (rowInstalled) return false;

                if (!Directory.Exists(candidate.FolderPath)) return false;

                var prevPath = row.Path ?? string.Empty;
                var prevExe = row.PrimaryExecutablePath ?? string.Empty;
                var idBefore = InternalIdHelper.ComputeInternalId(row);

                // The stored path is replaced only when it is blank, "N/A" or not an existing
                // directory. A valid stored path is kept even if it differs from the found folder.
                var prevPathOk = !string.IsNullOrWhiteSpace(row.Path)
                                 && !string.Equals(row.Path.Trim(), "N/A", StringComparison.OrdinalIgnoreCase)
                                 && SafeDirExists(row.Path);
                if (!prevPathOk) row.Path = candidate.FolderPath;

                // The executable is replaced only when the stored one is missing and the
                // candidate's executable exists on disk.
                var prevExeOk = !string.IsNullOrWhiteSpace(row.PrimaryExecutablePath)
                                && SafeFileExists(row.PrimaryExecutablePath);
                if (!prevExeOk && !string.IsNullOrWhiteSpace(candidate.BestExePath)
                    && File.Exists(candidate.BestExePath))
                {
                    row.PrimaryExecutablePath = candidate.BestExePath;
                }

                // The internal id is computed from the row, so filling in path or exe can change
                // it. When the id changes, path and exe are put back, and only the status and
                // action change. The method still returns true in that case.
                var idAfter = InternalIdHelper.ComputeInternalId(row);
                if (!string.Equals(idBefore, idAfter, StringComparison.Ordinal))
                {
                    row.Path = prevPath;
                    row.PrimaryExecutablePath = prevExe;
                    LocalDetectLog($"  CONVERGE kept identity | name='{row.Name}' — install flag set, path/exe left as they were");
                }

                row.Status = "INSTALLED";
                row.Action = "PLAY";
                LocalDetectLog($"  CONVERGED to local install | name='{row.Name}' | platform='{row.Platform}' " +
                               $"| path='{row.Path}' | exe='{row.PrimaryExecutablePath}'");
                return true;
            }
            catch (Exception ex)
            {
                LocalDetectLog($"  CONVERGE FAILED (suppressed) | name='{row?.Name}' | {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Builds and enriches a game for each candidate, with at most six running at once because
        /// of the semaphore. All tasks are queued at once and each one waits on the gate.
        /// Candidates with a blank name are skipped and not counted, so PreparedCount can end below
        /// PrepareTotal.
        /// </summary>
        private static async Task PrepareCandidatesAsync(
            IReadOnlyList<LocalScanCandidate> candidates,
            IProgress<LocalScanProgress> progress = null)
        {
            if (candidates == null || candidates.Count == 0) return;
            var total = candidates.Count;
            var done = 0;
            var gate = new SemaphoreSlim(6);
            try
            {
                var tasks = new List<Task>();
                foreach (var c in candidates)
                {
                    if (c == null || string.IsNullOrWhiteSpace(c.Name)) continue;
                    var cand = c;
                    // Each task catches its own errors and leaves PreparedGame null on failure.
                    // ImportAsEvmeRenAsync later builds such a candidate again.
                    tasks.Add(Task.Run(async () =>
                    {
                        await gate.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            var game = BuildLocalEvmeRenGame(cand);
                            await EnrichLocalGameArtAndMetadataAsync(game, cand).ConfigureAwait(false);
                            cand.PreparedGame = game;
                            if (!string.IsNullOrWhiteSpace(game.CoverImagePath))
                                cand.CoverImagePath = game.CoverImagePath;
                        }
                        catch { }
                        finally
                        {
                            // Release and progress reporting sit in finally, so a failed candidate
                            // still frees its slot and advances the count. Interlocked keeps that
                            // count right while tasks finish on different threads.
                            gate.Release();
                            var n = Interlocked.Increment(ref done);
                            progress?.Report(new LocalScanProgress
                            {
                                GamesFound = total,
                                IsPreparingDetails = true,
                                PreparedCount = n,
                                PrepareTotal = total,
                                LatestCoverImagePath = cand.CoverImagePath ?? ""
                            });
                        }
                    }));
                }
                try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
            }
            finally
            {
                // Disposed only after WhenAll has waited on every task, so no task can still be
                // touching the gate.
                gate.Dispose();
            }
        }

        /// <summary>
        /// Raised once for each game that the addGame callback accepted. A handler's exception is
        /// swallowed and does not stop the import.
        /// </summary>
        public static event Action<GameData> GameImported;

        /// <summary>
        /// Imports one candidate at a time, in order. A prepared game is used when there is one,
        /// and otherwise a game is built and enriched here. A candidate is added to the returned
        /// list only when addGame returns true. An exception from one candidate skips just that
        /// candidate.
        /// </summary>
        public async Task<IReadOnlyList<GameData>> ImportAsEvmeRenAsync(
            IEnumerable<LocalScanCandidate> chosen,
            Func<GameData, Task<bool>> addGame)
        {
            var added = new List<GameData>();
            if (chosen == null || addGame == null) return added;
            foreach (var c in chosen)
            {
                if (c == null) continue;
                try
                {
                    var game = c.PreparedGame;
                    if (game == null)
                    {
                        game = BuildLocalEvmeRenGame(c);
                        await EnrichLocalGameArtAndMetadataAsync(game, c).ConfigureAwait(false);
                    }
                    if (await addGame(game).ConfigureAwait(false))
                    {
                        added.Add(game);
                        try { GameImported?.Invoke(game); } catch { }
                    }
                }
                catch { }
            }
            return added;
        }

        /// <summary>
        /// Pairs the rebuilt candidate with whether the storefront check confirmed the name.
        /// Candidate is never null, even when identification fails.
        /// </summary>
        public sealed class IdentifyResult
        {
            public LocalScanCandidate Candidate { get; set; } = new LocalScanCandidate();
            public bool Confirmed { get; set; }
        }

        /// <summary>
        /// Rebuilds one candidate from a name the user typed or edited. A blank name returns an
        /// unconfirmed result with an empty candidate. When the storefront confirms the name, the
        /// matched title replaces it. A confirmation failure leaves the typed name and Confirmed
        /// false.
        /// </summary>
        public async Task<IdentifyResult> IdentifyAsync(
            string name, string folderPath, string bestExePath,
            string suspectedPlatform = null, string suspectedAppId = null)
        {
            var result = new IdentifyResult();
            var finalName = (name ?? "").Trim();
            if (finalName.Length == 0) return result;

            try
            {
                try
                {
                    var confirmer = new GameTitleConfirmationService();
                    var (confirmed, matched) = await confirmer.ConfirmAsync(new[] { finalName }).ConfigureAwait(false);
                    result.Confirmed = confirmed;
                    if (confirmed && !string.IsNullOrWhiteSpace(matched)) finalName = matched.Trim();
                }
                catch { }

                var candidate = new LocalScanCandidate
                {
                    Name = finalName,
                    FolderPath = folderPath ?? "",
                    BestExePath = bestExePath ?? "",
                    SuspectedPlatform = suspectedPlatform ?? "",
                    SuspectedAppId = suspectedAppId ?? ""
                };
                var game = BuildLocalEvmeRenGame(candidate);
                await EnrichLocalGameArtAndMetadataAsync(game, candidate).ConfigureAwait(false);
                candidate.PreparedGame = game;
                if (!string.IsNullOrWhiteSpace(game.CoverImagePath))
                    candidate.CoverImagePath = game.CoverImagePath;
                result.Candidate = candidate;
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Picks the likely main executable in a folder on a worker thread. Any failure gives ""
        /// instead of an exception. The folder's own name is passed to PickBest, with trailing
        /// separators trimmed first, so "C:\Games\Foo\" gives "Foo".
        /// </summary>
        public static async Task<string> ResolveBestExeAsync(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath)) return "";
            try
            {
                return await Task.Run(() =>
                {
                    try
                    {
                        var exes = ExecutableScanHeuristics.EnumerateCandidates(folderPath);
                        if (exes == null || exes.Count == 0) return "";
                        var folderName = Path.GetFileName(
                            folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                        return ExecutableScanHeuristics.PickBest(exes, folderName) ?? "";
                    }
                    catch { return ""; }
                }).ConfigureAwait(false);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Every import becomes a "EvmeRen" platform row marked installed and playable, whatever
        /// storefront marker the folder had. That marker survives only in LocalSuspectedPlatform
        /// and LocalSuspectedAppId.
        /// </summary>
        private static GameData BuildLocalEvmeRenGame(LocalScanCandidate c)
        {
            // The "/" in the DateInstalled format is the current culture's date separator, so the
            // stored text follows the machine's culture.
            var game = new GameData
            {
                Name = FirstNonEmpty(c.Name),
                Platform = "EvmeRen",
                Status = "INSTALLED",
                Path = c.FolderPath,
                Action = "PLAY",
                WatchEnabled = true,
                DateInstalled = DateTime.Now.ToString("MM/dd/yyyy"),
                AddedTimestampUtc = DateTime.UtcNow,
                AddedByInstalledScanner = true,
                AddedAsLocalUnsigned = true,
                LocalSuspectedPlatform = c.SuspectedPlatform ?? "",
                LocalSuspectedAppId = c.SuspectedAppId ?? ""
            };
            // The executable fields are set only when a best executable was found. ExeConfirmed is
            // then true without asking the user.
            if (!string.IsNullOrWhiteSpace(c.BestExePath))
            {
                game.PrimaryExecutablePath = c.BestExePath;
                game.ExecutablePaths = new List<string> { c.BestExePath };
                game.ExeConfirmed = true;
            }
            return game;
        }

        /// <summary>
        /// Finds cover art in this order: the candidate's cover, then a portrait already stored for
        /// the name, then a fetch followed by a second lookup. A row thumbnail is made from
        /// whatever cover is found. The IGDB metadata fetch runs even when no cover was found.
        /// Every step swallows its own failure.
        /// </summary>
        private static async Task EnrichLocalGameArtAndMetadataAsync(GameData game, LocalScanCandidate c)
        {
            if (game == null || string.IsNullOrWhiteSpace(game.Name)) return;
            try
            {
                var cover = !string.IsNullOrWhiteSpace(c?.CoverImagePath)
                    ? c.CoverImagePath
                    : GameImageFetcher.GetExistingPortraitPath(game.Name);
                if (string.IsNullOrEmpty(cover))
                {
                    // A Steam app id is passed only when the suspected platform is Steam and the
                    // id parses as a positive integer. For example, "730" becomes 730, while "" or
                    // "0" gives null and the fetch works from the name alone.
                    int? steamAppId = c != null
                        && string.Equals(c.SuspectedPlatform, "Steam", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(c.SuspectedAppId, out var sid) && sid > 0
                        ? sid : (int?)null;
                    try { await GameImageFetcher.FetchAsync(game.Name, steamAppId, skipHeroFetch: true).ConfigureAwait(false); }
                    catch { }
                    cover = GameImageFetcher.GetExistingPortraitPath(game.Name);
                }
                if (!string.IsNullOrEmpty(cover))
                {
                    game.CoverImagePath = cover;
                    try
                    {
                        var thumb = ImageStorageService.GenerateAndSaveRowThumbnail(cover, game.Name!);
                        if (!string.IsNullOrWhiteSpace(thumb)) game.RowThumbnailPath = thumb;
                    }
                    catch { }
                }

                try { await new GameImageManager().FetchIgdbMetadataAsync(game).ConfigureAwait(false); }
                catch { }
            }
            catch { }
        }

        private static string MarkerToPlatform(GamesFolderMarker m) => m switch
        {
            GamesFolderMarker.Gog => "GOG",
            GamesFolderMarker.Epic => "Epic",
            GamesFolderMarker.Steam => "Steam",
            _ => "",
        };

        /// <summary>
        /// Only GOG and Steam markers carry an id. A GOG id of 0 or less and every other marker,
        /// Epic included, give "".
        /// </summary>
        private static string MarkerToAppId(GamesFolderCandidate c)
        {
            if (c.Marker == GamesFolderMarker.Gog && c.GogGameId > 0) return c.GogGameId.ToString(CultureInfo.InvariantCulture);
            if (c.Marker == GamesFolderMarker.Steam && !string.IsNullOrWhiteSpace(c.SteamAppId)) return c.SteamAppId;
            return "";
        }

        /// <summary>
        /// Gives a lowercase full path without a trailing separator, for example "C:\Games\Foo\"
        /// becomes "c:\games\foo". When GetFullPath throws, the raw text is only trimmed and
        /// lowercased, so such keys may not line up with normalized ones.
        /// </summary>
        private static string NormPath(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return "";
            try { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant(); }
            catch { return p.Trim().TrimEnd('\\', '/').ToLowerInvariant(); }
        }

        /// <summary>
        /// Matches when the two paths are equal or one is an ancestor of the other. The separator
        /// is added before the prefix test so that "c:\games\foo" matches "c:\games\foo\bin" but
        /// not "c:\games\foobar".
        /// </summary>
        private static bool PathMatchesAny(string folderNorm, List<string> libPaths)
        {
            if (string.IsNullOrWhiteSpace(folderNorm)) return false;
            foreach (var lp in libPaths)
            {
                if (string.IsNullOrWhiteSpace(lp)) continue;
                if (folderNorm == lp) return true;
                if (folderNorm.StartsWith(lp + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)) return true;
                if (lp.StartsWith(folderNorm + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first value that is not blank, trimmed, or "" when every value is blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] vals)
        {
            foreach (var v in vals) if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            return "";
        }
    }
}
