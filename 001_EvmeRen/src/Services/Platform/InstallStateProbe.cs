/*
 * Decides whether a library game is installed by routing it on its platform to a store-specific
 * lookup. Each lookup maps the game's id or name to an install folder, confirms that folder exists
 * on disk and asks the executable resolver for a primary exe. Store data comes from indexes and
 * detectors that are built on demand and cached in static fields for fifteen seconds under one
 * shared lock, so a burst of probes over a whole library reuses one scan per store.
 * ProbeStillInstalled is the re-check path: it trusts paths saved on the game first and falls back
 * to a full Probe only when none are stored. Both public methods turn exceptions into a
 * not-installed or unknown result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform.Battlenet;
using EvmeRen.Services.Platform.Executables;
using EvmeRen.Services.Platform.Ea;
using EvmeRen.Services.Platform.Itch;
using EvmeRen.Services.Platform.Riot;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// A negative result carries empty strings rather than null, so callers can read the paths
    /// without null checks. BestExePath may still be "" when IsInstalled is true, because
    /// executable resolution is best-effort. PackageFamilyName is filled only by the Xbox probe.
    /// </summary>
    public readonly record struct InstallProbeResult(
        bool IsInstalled,
        string FolderPath,
        string BestExePath,
        string PackageFamilyName = "");

    /// <summary>
    /// Reports, per store platform, whether a game is installed on disk, with its install folder
    /// and a best-guess primary executable.
    /// </summary>
    public sealed class InstallStateProbe
    {
        /// <summary>
        /// Recursive walk used to find GOG marker files. Reparse points are skipped so junctions
        /// and symlinks are not followed into other trees or loops. Unreadable folders are passed
        /// over instead of aborting the walk. Depth is capped at 6 levels below each scan root, so
        /// markers buried deeper are not found.
        /// </summary>
        private static readonly EnumerationOptions GogWalkOptions = new()
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            MaxRecursionDepth = 6
        };

        /// <summary>
        /// One lock guards every cached index and its timestamp. It is held only while reading or
        /// storing a cache, never during a scan, so a slow store scan does not block lookups for
        /// other stores. Two callers arriving after expiry can each rebuild, and the later store
        /// replaces the earlier one.
        /// </summary>
        private static readonly object _passCacheLock = new();
        /// <summary>
        /// Cached indexes and detectors are reused while younger than this age. A probe pass over
        /// many games therefore scans each store once, and installs or removals show up within
        /// fifteen seconds.
        /// </summary>
        private static readonly TimeSpan PassCacheTtl = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Each cache pairs a value with the UTC time it was built. MinValue together with a null
        /// value forces a build on first use.
        /// </summary>
        private static Dictionary<long, string>? _gogMarkerIndex;
        private static DateTime _gogMarkerIndexUtc = DateTime.MinValue;
        private static Dictionary<string, (string FolderPath, string PackageFamilyName)>? _epicInstallMap;
        private static DateTime _epicInstallMapUtc = DateTime.MinValue;
        private static XboxInstallDetector? _xboxDetector;
        private static DateTime _xboxDetectorUtc = DateTime.MinValue;
        private static Dictionary<long, string>? _itchInstallIndex;
        private static DateTime _itchInstallIndexUtc = DateTime.MinValue;
        private static EaInstallDetector? _eaDetector;
        private static DateTime _eaDetectorUtc = DateTime.MinValue;
        private static Dictionary<string, string>? _valdemexInstallIndex;
        private static DateTime _valdemexInstallIndexUtc = DateTime.MinValue;
        private static Dictionary<string, string>? _battlenetInstallIndex;
        private static DateTime _battlenetInstallIndexUtc = DateTime.MinValue;
        private static Dictionary<string, string>? _riotInstallIndex;
        private static DateTime _riotInstallIndexUtc = DateTime.MinValue;

        /// <summary>
        /// Sentinel stored in a game's Path in place of a real folder. ProbeStillInstalled ignores
        /// it so that it is never tested on disk.
        /// </summary>
        internal const string SteamPlaceholderPath = "Game installed via Steam";

        /// <summary>
        /// Steam and Xbox are checked before the platform-string branches, so a game flagged as
        /// both Steam and Xbox is probed as Steam. Platform names are compared case-insensitively
        /// after trimming. Unknown platforms and PSN get the same not-installed result.
        /// </summary>
        public InstallProbeResult Probe(GameData game, IReadOnlyDictionary<int, string>? steamAppIdToFolderMap)
        {
            if (game == null)
                return new InstallProbeResult(false, "", "");

            try
            {
                var platform = (game.Platform ?? "").Trim();
                // Fall back to platform string when the boolean flags weren't set.
                var isSteam = game.IsSteamGame || platform.Equals("Steam", StringComparison.OrdinalIgnoreCase);
                var isXbox = game.IsXboxGame || platform.Equals("Xbox", StringComparison.OrdinalIgnoreCase);

                if (isSteam)
                    return ProbeSteam(game, steamAppIdToFolderMap);

                if (isXbox)
                    return ProbeXbox(game);

                if (platform.Equals("Epic", StringComparison.OrdinalIgnoreCase))
                    return ProbeEpic(game);

                if (platform.Equals("GOG", StringComparison.OrdinalIgnoreCase))
                    return ProbeGog(game);

                if (platform.Equals("itch", StringComparison.OrdinalIgnoreCase))
                    return ProbeItch(game);

                if (platform.Equals("EA", StringComparison.OrdinalIgnoreCase))
                    return ProbeEa(game);

                if (platform.Equals("Valdemex", StringComparison.OrdinalIgnoreCase))
                    return ProbeValdemex(game);

                if (platform.Equals("Battlenet", StringComparison.OrdinalIgnoreCase))
                    return ProbeBattlenet(game);

                if (platform.Equals("Riot", StringComparison.OrdinalIgnoreCase))
                    return ProbeRiot(game);

                if (platform.Equals("PSN", StringComparison.OrdinalIgnoreCase))
                    return new InstallProbeResult(false, "", "");

                return new InstallProbeResult(false, "", "");
            }
            catch
            {
                return new InstallProbeResult(false, "", "");
            }
        }

        private InstallProbeResult ProbeSteam(GameData game, IReadOnlyDictionary<int, string>? steamAppIdToFolderMap)
        {
            try
            {
                // The app id is kept as a string because it is embedded in the manifest file name.
                // It is parsed to an int only for the fallback map lookup.
                var appIdStr = (game.AppId ?? "").Trim();
                if (string.IsNullOrWhiteSpace(appIdStr))
                    return new InstallProbeResult(false, "", "");

                // Each Steam library root is tried in order, and the first library holding a
                // complete manifest and an existing folder wins.
                foreach (var libraryRoot in SteamLibraryLocator.GetLibraryRoots())
                {
                    try
                    {
                        var steamAppsPath = Path.Combine(libraryRoot, "steamapps");
                        // For app id "440" this checks "<root>\steamapps\appmanifest_440.acf".
                        var manifestFile = Path.Combine(steamAppsPath, $"appmanifest_{appIdStr}.acf");
                        if (!File.Exists(manifestFile))
                        {
                            continue;
                        }

                        var manifestData = EvmeRen.Helpers.SteamHelper.ParseAcfManifest(manifestFile);
                        // Only a StateFlags value of exactly 4 is accepted. Any other value, a
                        // missing key or an unparsable value skips this library, even when a
                        // manifest is present.
                        if (!manifestData.TryGetValue("StateFlags", out var stateFlags) ||
                            !int.TryParse(stateFlags, out var flags) || flags != 4)
                        {
                            continue;
                        }

                        var installDir = "";
                        // The manifest's own installdir is preferred. The caller's map is
                        // consulted only when installdir is absent or blank, and only for a
                        // numeric app id.
                        if (manifestData.TryGetValue("installdir", out var d) && !string.IsNullOrWhiteSpace(d))
                            installDir = d;
                        else if (steamAppIdToFolderMap != null &&
                                 int.TryParse(appIdStr, out var appIdInt) &&
                                 steamAppIdToFolderMap.TryGetValue(appIdInt, out var gameFolder) &&
                                 !string.IsNullOrWhiteSpace(gameFolder))
                            installDir = gameFolder;

                        if (string.IsNullOrWhiteSpace(installDir))
                        {
                            continue;
                        }

                        // Game folders live under "common" in the same library as the manifest,
                        // e.g. "<root>\steamapps\common\Team Fortress 2".
                        var folder = Path.Combine(steamAppsPath, "common", installDir);
                        if (!SafeDirExists(folder))
                        {
                            continue;
                        }

                        var bestExe = ResolveBestExe("Steam", folder, appIdStr, game.Name, isSteam: true, isXbox: false);
                        return new InstallProbeResult(true, folder, bestExe);
                    }
                    catch
                    {
                    }
                }

                return new InstallProbeResult(false, "", "");
            }
            catch
            {
                return new InstallProbeResult(false, "", "");
            }
        }

        private InstallProbeResult ProbeGog(GameData game)
        {
            try
            {
                var appIdStr = (game.AppId ?? "").Trim();
                // GOG ids must parse as a positive long, because the marker index is keyed by the
                // number taken from "goggame-<id>.info".
                if (!long.TryParse(appIdStr, out var gogId) || gogId <= 0)
                    return new InstallProbeResult(false, "", "");

                // The index maps each GOG id to the folder holding its marker file. Its folder is
                // still checked on disk here because the index can be up to 15 seconds old.
                var index = GetGogMarkerIndex();
                if (!index.TryGetValue(gogId, out var folder) || !SafeDirExists(folder))
                    return new InstallProbeResult(false, "", "");

                var bestExe = ResolveBestExe("GOG", folder, appIdStr, game.Name, isSteam: false, isXbox: false);
                return new InstallProbeResult(true, folder, bestExe);
            }
            catch
            {
                return new InstallProbeResult(false, "", "");
            }
        }

        private InstallProbeResult ProbeEpic(GameData game)
        {
            try
            {
                var appIdStr = (game.AppId ?? "").Trim();
                if (string.IsNullOrWhiteSpace(appIdStr))
                    return new InstallProbeResult(false, "", "");

                var epicMap = GetEpicInstallMap();
                // Epic keys are matched with the map's own string comparer, which is set by
                // EpicHelper and not here. The package family name in the map entry is not used by
                // this probe.
                if (!epicMap.TryGetValue(appIdStr, out var epicInfo))
                    return new InstallProbeResult(false, "", "");

                var folder = epicInfo.FolderPath ?? "";
                if (!SafeDirExists(folder))
                    return new InstallProbeResult(false, "", "");

                var bestExe = ResolveBestExe("Epic", folder, appIdStr, game.Name, isSteam: false, isXbox: false);
                return new InstallProbeResult(true, folder, bestExe);
            }
            catch
            {
                return new InstallProbeResult(false, "", "");
            }
        }

        private InstallProbeResult ProbeXbox(GameData game)
        {
            try
            {
                var detector = GetXboxDetector();
                // The package family name is tried first, and a name match is used only when it
                // yields nothing.
                var info = detector.FindByPfn(game.PackageFamilyName) ?? detector.FindByName(game.Name);
                if (info == null || string.IsNullOrWhiteSpace(info.InstallPath) || !SafeDirExists(info.InstallPath))
                    return new InstallProbeResult(false, "", "");

                var bestExe = ResolveBestExe("Xbox", info.InstallPath, game.AppId, game.Name, isSteam: false, isXbox: true,
                    pfn: info.PackageFamilyName);
                // Unlike the other stores, the Xbox result carries the detector's package family
                // name. That name is also passed to executable resolution.
                return new InstallProbeResult(true, info.InstallPath, bestExe, info.PackageFamilyName ?? "");
            }
            catch
            {
                return new InstallProbeResult(false, "", "");
            }
        }

        private InstallProbeResult ProbeItch(GameData game)
        {
            try
            {
                var appIdStr = (game.AppId ?? "").Trim();
                if (!long.TryParse(appIdStr, out var itchId) || itchId <= 0)
                    return new InstallProbeResult(false, "", "");

                var index = GetItchInstallIndex();
                if (!index.TryGetValue(itchId, out var folder) || !SafeDirExists(folder))
                    return new InstallProbeResult(false, "", "");

                var bestExe = ResolveBestExe("itch", folder, appIdStr, game.Name, isSteam: false, isXbox: false);
                return new InstallProbeResult(true, folder, bestExe);
            }
            catch
            {
                return new InstallProbeResult(false, "", "");
            }
        }

        private InstallProbeResult ProbeEa(GameData game)
        {
            try
            {
                var detector = GetEaDetector();
                // EA games are located by display name only. The stored AppId is passed on to
                // executable resolution but plays no part in finding the folder.
                var info = detector.FindByName(game.Name);
                if (info == null || string.IsNullOrWhiteSpace(info.InstallPath) || !SafeDirExists(info.InstallPath))
                    return new InstallProbeResult(false, "", "");

                var bestExe = ResolveBestExe("EA", info.InstallPath, game.AppId, game.Name, isSteam: false, isXbox: false);
                return new InstallProbeResult(true, info.InstallPath, bestExe);
            }
            catch
            {
                return new InstallProbeResult(false, "", "");
            }
        }

        private InstallProbeResult ProbeValdemex(GameData game)
        {
            try
            {
                var appIdStr = (game.AppId ?? "").Trim();
                if (string.IsNullOrWhiteSpace(appIdStr))
                    return new InstallProbeResult(false, "", "");

                var index = GetValdemexInstallIndex();
                // The Valdemex index ignores case, so "abc" and "ABC" reach the same folder.
                if (!index.TryGetValue(appIdStr, out var folder) || !SafeDirExists(folder))
                    return new InstallProbeResult(false, "", "");

                var bestExe = ResolveBestExe("Valdemex", folder, appIdStr, game.Name, isSteam: false, isXbox: false);
                return new InstallProbeResult(true, folder, bestExe);
            }
            catch
            {
                return new InstallProbeResult(false, "", "");
            }
        }

        private InstallProbeResult ProbeBattlenet(GameData game)
        {
            try
            {
                // The dedicated Battle.net product id takes precedence, and AppId is used only
                // when it is blank. The chosen code is also what the executable resolver receives.
                var productCode = (game.BattleNetProductId ?? "").Trim();
                if (string.IsNullOrWhiteSpace(productCode))
                    productCode = (game.AppId ?? "").Trim();

                if (string.IsNullOrWhiteSpace(productCode))
                    return new InstallProbeResult(false, "", "");

                var index = GetBattlenetInstallIndex();
                if (!index.TryGetValue(productCode, out var folder) || !SafeDirExists(folder))
                    return new InstallProbeResult(false, "", "");

                var bestExe = ResolveBestExe("Battlenet", folder, productCode, game.Name, isSteam: false, isXbox: false);
                return new InstallProbeResult(true, folder, bestExe);
            }
            catch
            {
                return new InstallProbeResult(false, "", "");
            }
        }

        private InstallProbeResult ProbeRiot(GameData game)
        {
            try
            {
                // Same precedence as Battle.net: RiotProductId first, then AppId. Lookups in the
                // Riot index ignore case.
                var productId = (game.RiotProductId ?? "").Trim();
                if (string.IsNullOrWhiteSpace(productId))
                    productId = (game.AppId ?? "").Trim();

                if (string.IsNullOrWhiteSpace(productId))
                    return new InstallProbeResult(false, "", "");

                var index = GetRiotInstallIndex();
                if (!index.TryGetValue(productId, out var folder) || !SafeDirExists(folder))
                    return new InstallProbeResult(false, "", "");

                var bestExe = ResolveBestExe("Riot", folder, productId, game.Name, isSteam: false, isXbox: false);
                return new InstallProbeResult(true, folder, bestExe);
            }
            catch
            {
                return new InstallProbeResult(false, "", "");
            }
        }

        /// <summary>
        /// Returns a three-way answer so that a game on an unplugged or unreadable drive is
        /// reported as unknown rather than uninstalled. PSN titles, which have no local install to
        /// test, always come back unknown.
        /// </summary>
        public StillInstalledResult ProbeStillInstalled(GameData game, IReadOnlyDictionary<int, string>? steamAppIdToFolderMap)
        {
            if (game == null)
                return StillInstalledResult.UnknownOrDriveOffline;

            try
            {
                if (string.Equals((game.Platform ?? "").Trim(), "PSN", StringComparison.OrdinalIgnoreCase))
                    return StillInstalledResult.UnknownOrDriveOffline;

                // 1) Best-effort exact paths stored at detection time.
                // If a path is explicit but drive ready and missing, we can treat as uninstalled deterministically.
                var explicitPaths = new List<string>();
                // Collects trimmed, non-blank paths other than the Steam sentinel. Duplicates are
                // kept because they only cost a repeated check.
                void AddPath(string? p)
                {
                    if (string.IsNullOrWhiteSpace(p)) return;
                    var t = p.Trim();
                    if (string.Equals(t, SteamPlaceholderPath, StringComparison.OrdinalIgnoreCase)) return;
                    explicitPaths.Add(t);
                }

                AddPath(game.Path);
                AddPath(game.PrimaryExecutablePath);
                if (game.ExecutablePaths != null)
                {
                    foreach (var p in game.ExecutablePaths) AddPath(p);
                }

                // When the game has a real Path, it alone decides the answer, and the executable
                // paths collected above are not consulted. Only a directory counts here, so a Path
                // that points to a file yields Uninstalled.
                var mainPath = (game.Path ?? "").Trim();
                if (mainPath.Length > 0 && !string.Equals(mainPath, SteamPlaceholderPath, StringComparison.OrdinalIgnoreCase))
                {
                    // The drive is checked before the folder so that a missing removable or
                    // network drive gives UnknownOrDriveOffline instead of a false Uninstalled.
                    if (!IsDriveReady(mainPath))
                        return StillInstalledResult.UnknownOrDriveOffline;

                    try
                    {
                        if (Directory.Exists(mainPath))
                            return StillInstalledResult.StillInstalled;
                    }
                    catch
                    {
                        return StillInstalledResult.UnknownOrDriveOffline;
                    }

                    return StillInstalledResult.Uninstalled;
                }

                // Reached only when Path is empty or the sentinel, so the list holds executable
                // paths alone. Either a file or a directory counts as present.
                if (explicitPaths.Count > 0)
                {
                    var anyReady = false;
                    var anyErrors = false;
                    foreach (var p in explicitPaths)
                    {
                        if (!IsDriveReady(p))
                        {
                            anyErrors = true;
                            continue;
                        }

                        try
                        {
                            if (Directory.Exists(p) || File.Exists(p))
                            {
                                anyReady = true;
                                // The first existing path settles the answer, so errors on later
                                // paths cannot turn it into unknown.
                                break;
                            }
                        }
                        catch
                        {
                            anyErrors = true;
                        }
                    }

                    // Precedence is present, then error, then missing. For example, with one exe
                    // on an offline D: and another missing from a ready C:, the result is
                    // UnknownOrDriveOffline, not Uninstalled.
                    if (anyReady)
                        return StillInstalledResult.StillInstalled;
                    if (anyErrors)
                        return StillInstalledResult.UnknownOrDriveOffline;
                    return StillInstalledResult.Uninstalled;
                }

                // 2) If only built-in store semantics (no path), fall back to probe (heavier), but still conservative.
                var platform = (game.Platform ?? "").Trim();
                // Only platforms that Probe actually dispatches on qualify. Any other platform
                // without stored paths stays unknown, because Probe would always report it as not
                // installed.
                var supportsStoreProbe =
                    game.IsSteamGame || game.IsXboxGame ||
                    platform.Equals("Steam", StringComparison.OrdinalIgnoreCase) ||
                    platform.Equals("Epic", StringComparison.OrdinalIgnoreCase) ||
                    platform.Equals("GOG", StringComparison.OrdinalIgnoreCase) ||
                    platform.Equals("Xbox", StringComparison.OrdinalIgnoreCase) ||
                    platform.Equals("itch", StringComparison.OrdinalIgnoreCase) ||
                    platform.Equals("EA", StringComparison.OrdinalIgnoreCase) ||
                    platform.Equals("Valdemex", StringComparison.OrdinalIgnoreCase) ||
                    platform.Equals("Battlenet", StringComparison.OrdinalIgnoreCase) ||
                    platform.Equals("Riot", StringComparison.OrdinalIgnoreCase);
                if (!supportsStoreProbe)
                    return StillInstalledResult.UnknownOrDriveOffline;

                // This rebuilds store indexes when their caches have expired, so it is far slower
                // than the path checks above.
                var probe = Probe(game, steamAppIdToFolderMap);
                return probe.IsInstalled ? StillInstalledResult.StillInstalled : StillInstalledResult.Uninstalled;
            }
            catch
            {
                return StillInstalledResult.UnknownOrDriveOffline;
            }
        }

        /// <summary>
        /// A rooted path such as "D:\Games\X" gives root "D:\", which DriveInfo then queries.
        /// Relative paths have an empty root, and roots DriveInfo cannot take, such as network
        /// shares, end in the catch. Both count as not ready, which makes callers answer unknown.
        /// </summary>
        private static bool IsDriveReady(string? path)
        {
            try
            {
                var root = Path.GetPathRoot(path);
                if (string.IsNullOrWhiteSpace(root))
                    return false;
                var di = new DriveInfo(root);
                return di.IsReady;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The cache is read under the lock, but the filesystem walk runs outside it.
        /// </summary>
        private static Dictionary<long, string> GetGogMarkerIndex()
        {
            lock (_passCacheLock)
            {
                if (_gogMarkerIndex != null &&
                    DateTime.UtcNow - _gogMarkerIndexUtc < PassCacheTtl)
                    return _gogMarkerIndex;
            }

            var index = new Dictionary<long, string>();
            // Roots are walked in the order GetGogScanRoots yields them, and the first marker
            // found for an id keeps its folder. User-configured directories therefore win over the
            // GOG Galaxy defaults.
            foreach (var root in GetGogScanRoots())
            {
                if (!SafeDirExists(root))
                    continue;

                try
                {
                    // A failure partway through a root keeps the markers already indexed and moves
                    // on to the next root.
                    foreach (var marker in Directory.EnumerateFiles(root, "goggame-*.info", GogWalkOptions))
                    {
                        var id = ParseGogId(Path.GetFileName(marker));
                        if (id <= 0)
                            continue;

                        // The folder holding the marker is taken as the install folder, e.g.
                        // "...\Games\Witcher\goggame-1207658924.info" gives "...\Games\Witcher".
                        var folder = Path.GetDirectoryName(marker) ?? "";
                        if (folder.Length == 0)
                        {
                            continue;
                        }

                        // Duplicate ids are possible because the Galaxy default root contains the
                        // Games root, so the same marker can be reached twice.
                        if (!index.ContainsKey(id))
                            index[id] = folder;
                    }
                }
                catch
                {
                }
            }

            // The freshly built index replaces the cache even when it is empty, so a failed scan
            // is not retried until the TTL expires.
            lock (_passCacheLock)
            {
                _gogMarkerIndex = index;
                _gogMarkerIndexUtc = DateTime.UtcNow;
            }

            return index;
        }

        /// <summary>
        /// "goggame-1207658924.info" gives 1207658924. A non-numeric suffix or an unexpected prefix
        /// gives 0. A suffix such as "-5" parses to a negative number, which callers reject with
        /// their id &lt;= 0 check.
        /// </summary>
        private static long ParseGogId(string fileName)
        {
            try
            {
                var baseName = Path.GetFileNameWithoutExtension(fileName);
                if (baseName.StartsWith("goggame-", StringComparison.OrdinalIgnoreCase) &&
                    long.TryParse(baseName.Substring("goggame-".Length), out var id))
                    return id;
            }
            catch
            {
            }

            return 0;
        }

        private static Dictionary<string, (string FolderPath, string PackageFamilyName)> GetEpicInstallMap()
        {
            lock (_passCacheLock)
            {
                if (_epicInstallMap != null &&
                    DateTime.UtcNow - _epicInstallMapUtc < PassCacheTtl)
                    return _epicInstallMap;
            }

            Dictionary<string, (string FolderPath, string PackageFamilyName)> map;
            try
            {
                // A failure to build the Epic map leaves an empty map, which is cached like a real
                // result. Every Epic probe then reports not installed until the TTL passes.
                map = EpicHelper.BuildEpicInstallationMap();
            }
            catch
            {
                map = new Dictionary<string, (string FolderPath, string PackageFamilyName)>();
            }

            lock (_passCacheLock)
            {
                _epicInstallMap = map;
                _epicInstallMapUtc = DateTime.UtcNow;
            }

            return map;
        }

        private static XboxInstallDetector GetXboxDetector()
        {
            lock (_passCacheLock)
            {
                if (_xboxDetector != null &&
                    DateTime.UtcNow - _xboxDetectorUtc < PassCacheTtl)
                    return _xboxDetector;
            }

            // A detector whose Scan throws is still cached and returned, holding whatever Scan
            // gathered before failing, so lookups on it return nothing rather than throwing here.
            var detector = new XboxInstallDetector();
            try
            {
                detector.Scan();
            }
            catch
            {
            }

            lock (_passCacheLock)
            {
                _xboxDetector = detector;
                _xboxDetectorUtc = DateTime.UtcNow;
            }

            return detector;
        }

        private static EaInstallDetector GetEaDetector()
        {
            lock (_passCacheLock)
            {
                if (_eaDetector != null &&
                    DateTime.UtcNow - _eaDetectorUtc < PassCacheTtl)
                    return _eaDetector;
            }

            // Same pattern as the Xbox detector: a fresh detector is scanned outside the lock and
            // cached even when the scan fails.
            var detector = new EaInstallDetector();
            try
            {
                detector.Scan();
            }
            catch
            {
            }

            lock (_passCacheLock)
            {
                _eaDetector = detector;
                _eaDetectorUtc = DateTime.UtcNow;
            }

            return detector;
        }

        private static Dictionary<long, string> GetItchInstallIndex()
        {
            lock (_passCacheLock)
            {
                if (_itchInstallIndex != null &&
                    DateTime.UtcNow - _itchInstallIndexUtc < PassCacheTtl)
                    return _itchInstallIndex;
            }

            // Itch entries need a positive game id and a non-blank folder, and the first entry
            // wins for a repeated id.
            var index = new Dictionary<long, string>();
            try
            {
                foreach (var g in ItchInstalledGamesReader.ReadInstalled())
                {
                    if (g == null || g.GameId <= 0)
                        continue;
                    if (string.IsNullOrWhiteSpace(g.InstallFolder))
                        continue;
                    if (!index.ContainsKey(g.GameId))
                        index[g.GameId] = g.InstallFolder;
                }
            }
            catch
            {
            }

            lock (_passCacheLock)
            {
                _itchInstallIndex = index;
                _itchInstallIndexUtc = DateTime.UtcNow;
            }

            return index;
        }

        private static Dictionary<string, string> GetValdemexInstallIndex()
        {
            lock (_passCacheLock)
            {
                if (_valdemexInstallIndex != null &&
                    DateTime.UtcNow - _valdemexInstallIndexUtc < PassCacheTtl)
                    return _valdemexInstallIndex;
            }

            // Renvito ids are matched case-insensitively. The first entry wins for a duplicated id,
            // and rows without an id or folder are skipped.
            var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var g in ValdemexHelper.GetInstalledGames())
                {
                    if (g == null || string.IsNullOrWhiteSpace(g.RenvitoId) || string.IsNullOrWhiteSpace(g.InstallDir))
                        continue;
                    if (!index.ContainsKey(g.RenvitoId))
                        index[g.RenvitoId] = g.InstallDir;
                }
            }
            catch
            {
            }

            lock (_passCacheLock)
            {
                _valdemexInstallIndex = index;
                _valdemexInstallIndexUtc = DateTime.UtcNow;
            }

            return index;
        }

        private static Dictionary<string, string> GetBattlenetInstallIndex()
        {
            lock (_passCacheLock)
            {
                if (_battlenetInstallIndex != null &&
                    DateTime.UtcNow - _battlenetInstallIndexUtc < PassCacheTtl)
                    return _battlenetInstallIndex;
            }

            // Product codes are compared ignoring case, and the first entry with a given code
            // keeps its install path. Rows missing a code or a path are dropped.
            var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var g in BattlenetLocalLibraryReader.GetGames())
                {
                    if (g == null || string.IsNullOrWhiteSpace(g.ProductCode) || string.IsNullOrWhiteSpace(g.InstallPath))
                        continue;
                    if (!index.ContainsKey(g.ProductCode))
                        index[g.ProductCode] = g.InstallPath;
                }
            }
            catch
            {
            }

            lock (_passCacheLock)
            {
                _battlenetInstallIndex = index;
                _battlenetInstallIndexUtc = DateTime.UtcNow;
            }

            return index;
        }

        private static Dictionary<string, string> GetRiotInstallIndex()
        {
            lock (_passCacheLock)
            {
                if (_riotInstallIndex != null &&
                    DateTime.UtcNow - _riotInstallIndexUtc < PassCacheTtl)
                    return _riotInstallIndex;
            }

            // Same rules as the Battle.net index, keyed by Riot product id ignoring case.
            var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var g in RiotLocalLibraryReader.GetGames())
                {
                    if (g == null || string.IsNullOrWhiteSpace(g.ProductId) || string.IsNullOrWhiteSpace(g.InstallPath))
                        continue;
                    if (!index.ContainsKey(g.ProductId))
                        index[g.ProductId] = g.InstallPath;
                }
            }
            catch
            {
            }

            lock (_passCacheLock)
            {
                _riotInstallIndex = index;
                _riotInstallIndexUtc = DateTime.UtcNow;
            }

            return index;
        }

        /// <summary>
        /// Builds the list of folders searched for GOG markers, in priority order. Each source is
        /// read in its own try, so a failure in settings does not stop the allowlisted folders from
        /// being added.
        /// </summary>
        private static IEnumerable<string> GetGogScanRoots()
        {
            var roots = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Deduplication compares the raw strings ignoring case, so "D:\Games" and "D:\Games\"
            // both stay as separate roots.
            void Add(string? p) { if (!string.IsNullOrWhiteSpace(p) && seen.Add(p)) roots.Add(p); }

            try
            {
                foreach (var p in SettingsService.GetDirectoriesFromSettings())
                    Add(p);
            }
            catch { }

            try
            {
                foreach (var p in InstalledGamesDriveScanner.GetAllowlistedGameFolders())
                    Add(p);
            }
            catch { }

            // GOG well-known roots (only if they exist).
            Add(@"C:\Program Files (x86)\GOG Galaxy\");
            Add(@"C:\Program Files (x86)\GOG Galaxy\Games");
            return roots;
        }

        /// <summary>
        /// Best-effort pick of the primary executable for the given install folder via the platform's
        /// executable resolver. Returns "" when nothing is resolved. Never throws.
        /// </summary>
        private static string ResolveBestExe(string platform, string folder, string appId, string name,
            bool isSteam, bool isXbox, string? pfn = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder))
                    return "";

                // A throwaway GameData is built because the resolver factory and resolver take a
                // game. It carries the probed folder as Path, so the resolver searches the install
                // folder and not whatever the real game record holds.
                var fake = new GameData
                {
                    Name = name ?? "",
                    Path = folder,
                    Platform = platform,
                    AppId = appId ?? "",
                    IsSteamGame = isSteam,
                    IsXboxGame = isXbox,
                    PackageFamilyName = pfn ?? ""
                };

                var resolver = ExecutableResolverFactory.For(fake);
                // Blocks the calling thread until the asynchronous resolution finishes. GetResult
                // rethrows the original exception rather than wrapping it, and the catch below
                // turns it into "".
                var result = resolver.ResolveAsync(fake).GetAwaiter().GetResult();
                return result?.PrimaryPath ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Blank paths are rejected before touching the disk, and any exception from the check is
        /// reported as a missing folder.
        /// </summary>
        private static bool SafeDirExists(string path)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);
            }
            catch
            {
                return false;
            }
        }
    }
}
