/*
 * Decides how to uninstall a library game, carries that decision out, and indexes Xbox and MSIX
 * installs so library rows can be matched to folders and sizes. UninstallService.ResolveMethod
 * checks a fixed order of sources and returns an UninstallMethod. ExecuteAsync then launches a
 * process or URI, or deletes a folder, and calls MarkUninstalledAsync, which updates the GameData,
 * fires side effects and runs the caller's save delegate. XboxInstallDetector fills two
 * case-insensitive lookup tables once per instance and works out folder sizes lazily on lookup.
 * Filesystem, registry and process failures mostly turn into skips or "N/A" rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Plain holder whose strings all default to empty, so reading a field of a fresh instance
    /// never yields null.
    /// </summary>
    public class SteamPlayerData
    {
        public string ProfileName { get; set; } = "";
        public string ProfileUrl { get; set; } = "";
        public string CountryCode { get; set; } = "";
        public string CountryFlagUrl { get; set; } = "";
        public string MemberSince { get; set; } = "";
        public string AvatarUrl { get; set; } = "";
        public string PrivacyState { get; set; } = "";
    }
    /// <summary>
    /// The defaults make an unfilled instance read as not available rather than empty.
    /// </summary>
    public class SteamGameData
    {
        public string Price { get; set; } = "N/A";
        public string Website { get; set; } = "N/A";
        public string VacSupported { get; set; } = "NOT SUPPORTED";
    }
    public class SteamNewsData
    {
    }
    /// <summary>
    /// Two-stage uninstaller: ResolveMethod returns an explicit decision, Execute
    /// performs it. A non-store game with no detected uninstaller reports
    /// <see cref="UninstallMethodKind.LocalNoUninstaller"/> so the caller can ask before
    /// destructively removing its folder.
    /// </summary>
    public class UninstallService
    {
        /// <summary>
        /// Event invoked when a game is successfully marked as uninstalled.
        /// </summary>
        public Action<GameData>? OnGameMarkedUninstalled { get; set; }
        // Recognised standalone uninstaller filenames. Deliberately excludes game
        // uninstaller-helper EXEs (e.g. "GameName_Uninstaller.exe", "UWPLauncher_Uninstall.exe").
        private static readonly string[] UninstallerExactNames = new[]
        {
            "unins000.exe", "unins001.exe", "uninstall.exe", "uninstaller.exe",
            "uninst.exe", "uninst000.exe", "remove.exe",
        };
        private static readonly string[] UninstallerStemPrefixes = new[]
        {
            "unins", "uninstall", "uninst",
        };
        public UninstallMethod ResolveMethod(GameData? game)
        {
            if (game == null) return new UninstallMethod { Kind = UninstallMethodKind.AlreadyNotInstalled };
            if (!string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
                return new UninstallMethod { Kind = UninstallMethodKind.AlreadyNotInstalled };
            // Null becomes empty and the value is trimmed, so " riot " still matches the
            // case-insensitive comparisons below and IsStorePlatform.
            string platform = (game.Platform ?? string.Empty).Trim();
            // Either the flag or the platform text is enough, so a game tagged only by its
            // platform string still reaches the package-family step.
            bool isXbox = game.IsXboxGame
                      || platform.Equals("Xbox", StringComparison.OrdinalIgnoreCase);
            // 1. Recorded uninstaller EXE.
            if (!string.IsNullOrWhiteSpace(game.UninstallerPath) && SafeFileExists(game.UninstallerPath))
            {
                return new UninstallMethod
                {
                    Kind = UninstallMethodKind.LocalUninstallerExe,
                    UninstallerExePath = game.UninstallerPath,
                };
            }
            // 2. Xbox / MSIX package family name.
            if (isXbox && !string.IsNullOrWhiteSpace(game.PackageFamilyName))
            {
                return new UninstallMethod
                {
                    Kind = UninstallMethodKind.AppxPackage,
                    PackageFamilyName = game.PackageFamilyName,
                };
            }
            // 2b. Riot — run the Riot Client uninstaller rather than deleting
            // the install folder directly.
            //
            //   "<RiotClientServices.exe path>" --uninstall-product=<id> --uninstall-patchline=<channel>
            if (platform.Equals("Riot", StringComparison.OrdinalIgnoreCase))
            {
                // When no command can be built (no product id, or no client on disk), control
                // falls through to the registry lookup and the later steps instead of stopping
                // here.
                var riotCmd = BuildRiotUninstallCommand(game);
                if (!string.IsNullOrWhiteSpace(riotCmd))
                {
                    return new UninstallMethod
                    {
                        Kind = UninstallMethodKind.RegistryUninstallString,
                        RegistryUninstallCommand = riotCmd,
                    };
                }
            }
            // 2c. Generic ARP (Programs & Features) lookup.
            string arpCmd = ArpUninstallResolver.ResolveUninstallCommand(game);
            // A registry command found here is run later by TryStartCommandLine, which splits it
            // into program and arguments before starting it.
            if (!string.IsNullOrWhiteSpace(arpCmd))
            {
                return new UninstallMethod
                {
                    Kind = UninstallMethodKind.RegistryUninstallString,
                    RegistryUninstallCommand = arpCmd,
                };
            }
            // 3. Store-launcher URI.
            string launcherUri = BuildPlatformUninstallUri(game);
            // BuildPlatformUninstallUri only produces Steam or Valdemex URIs, so games on other
            // platforms continue to the folder scan.
            if (!string.IsNullOrEmpty(launcherUri))
            {
                return new UninstallMethod
                {
                    Kind = UninstallMethodKind.StoreLauncherUri,
                    LauncherUri = launcherUri,
                };
            }
            // 4. Heuristic *Uninstall.exe in the install folder.
            string? heuristic = FindUninstallerExe(game);
            // Reached only when nothing above matched, which matters because this step recursively
            // enumerates the whole install folder.
            if (!string.IsNullOrEmpty(heuristic))
            {
                return new UninstallMethod
                {
                    Kind = UninstallMethodKind.LocalUninstallerExe,
                    UninstallerExePath = heuristic,
                };
            }
            // 5. Storefront install with no uninstaller found: remove the game folder.
            bool isStorePlatform = IsStorePlatform(game, platform);
            // Store games get DeleteGameFolder, which ExecuteAsync performs without asking, unlike
            // the LocalNoUninstaller result below.
            if (isStorePlatform)
            {
                return new UninstallMethod
                {
                    Kind = UninstallMethodKind.DeleteGameFolder,
                    GameFolderPath = game.Path ?? string.Empty,
                };
            }
            // 6. No platform metadata: let the caller ask before touching the folder.
            return new UninstallMethod
            {
                Kind = UninstallMethodKind.LocalNoUninstaller,
                GameFolderPath = game.Path ?? string.Empty,
            };
        }
        /// <summary>
        /// Expects the trimmed platform from ResolveMethod and matches it case-insensitively,
        /// alongside the Steam and Xbox flags. Riot is in the list, so a Riot game whose client
        /// command, registry entry and folder scan all come up empty gets its folder deleted.
        /// </summary>
        private static bool IsStorePlatform(GameData game, string platform)
        {
            return game.IsSteamGame
                || game.IsXboxGame
                || platform.Equals("Steam", StringComparison.OrdinalIgnoreCase)
                || platform.Equals("Epic", StringComparison.OrdinalIgnoreCase)
                || platform.Equals("GOG", StringComparison.OrdinalIgnoreCase)
                || platform.Equals("Xbox", StringComparison.OrdinalIgnoreCase)
                || platform.Equals("EA", StringComparison.OrdinalIgnoreCase)
                || platform.Equals("Valdemex", StringComparison.OrdinalIgnoreCase)
                || platform.Equals("Battlenet", StringComparison.OrdinalIgnoreCase)
                || platform.Equals("Riot", StringComparison.OrdinalIgnoreCase)
                || platform.Equals("itch", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Carries out the resolved method. <paramref name="choice"/> is consulted only for
        /// <see cref="UninstallMethodKind.LocalNoUninstaller"/> — every other kind ignores it.
        /// Returns true if the game was successfully marked uninstalled.
        /// </summary>
        public async Task<bool> ExecuteAsync(GameData? game, UninstallMethod method, UninstallChoice choice, Func<Task> saveAsync)
        {
            if (game == null || method == null) return false;
            // For the EXE, command-line and URI kinds, the game is marked uninstalled as soon as
            // the start is attempted. The code neither waits for the process to finish nor checks
            // its result, because the Try* helpers swallow start failures.
            switch (method.Kind)
            {
                case UninstallMethodKind.LocalUninstallerExe:
                    TryStartProcess(method.UninstallerExePath);
                    await MarkUninstalledAsync(game, saveAsync).ConfigureAwait(false);
                    return true;
                case UninstallMethodKind.RegistryUninstallString:
                    TryStartCommandLine(method.RegistryUninstallCommand);
                    await MarkUninstalledAsync(game, saveAsync).ConfigureAwait(false);
                    return true;
                case UninstallMethodKind.StoreLauncherUri:
                    TryStartUri(method.LauncherUri);
                    await MarkUninstalledAsync(game, saveAsync).ConfigureAwait(false);
                    return true;
                // The game is marked only when package removal reports success. Otherwise the
                // store's uninstall page is opened and Status stays INSTALLED, yet the method
                // still returns true.
                case UninstallMethodKind.AppxPackage:
                    if (await AppxUninstaller.TryRemoveAsync(method.PackageFamilyName).ConfigureAwait(false))
                        await MarkUninstalledAsync(game, saveAsync).ConfigureAwait(false);
                    else
                        AppxUninstaller.OpenStoreUninstallPage(method.PackageFamilyName);
                    return true;
                case UninstallMethodKind.DeleteGameFolder:
                    // The delete is awaited before marking, so the save that MarkUninstalledAsync
                    // runs happens after the delete attempt has finished.
                    await UninstallByDeletingFolderAsync(game).ConfigureAwait(false);
                    await MarkUninstalledAsync(game, saveAsync).ConfigureAwait(false);
                    return true;
                // Cancel returns false and leaves the game untouched. DeleteFiles removes
                // game.Path and then marks the game. Any other choice marks the game uninstalled
                // without touching its files.
                case UninstallMethodKind.LocalNoUninstaller:
                    if (choice == UninstallChoice.Cancel) return false;
                    if (choice == UninstallChoice.DeleteFiles)
                        await DeleteGameFolderAsync(game).ConfigureAwait(false);
                    await MarkUninstalledAsync(game, saveAsync).ConfigureAwait(false);
                    return true;
                // Kinds with no branch here, such as AlreadyNotInstalled, change nothing and
                // return false.
                default:
                    return false;
            }
        }
        /// <summary>
        /// Removes a game's install folder for a DeleteGameFolder resolution. Epic titles use
        /// <see cref="GameData.Path"/> first, then Epic's on-disk manifest when the path is empty or missing.
        /// </summary>
        private async Task UninstallByDeletingFolderAsync(GameData? game)
        {
            if (game == null) return;
            bool isEpic = string.Equals(game.Platform, "Epic", StringComparison.OrdinalIgnoreCase);
            string folder = game.Path ?? string.Empty;
            // Suppose an Epic game has an empty Path, or a Path that no longer exists. The AppId
            // is looked up in Epic's manifest, and a non-blank result replaces the folder. If the
            // lookup throws or returns blank, the folder keeps its old value and the delete below
            // either is skipped or finds nothing to remove.
            if (isEpic && (string.IsNullOrWhiteSpace(folder) || !SafeDirExists(folder)))
            {
                try
                {
                    string? fromManifest = EpicHelper.GetInstallLocationForAppName(game.AppId ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(fromManifest))
                        folder = fromManifest;
                }
                catch { }
            }
            // DeleteFolderSafeAsync adds its own guards against drive roots and very short paths.
            if (!string.IsNullOrWhiteSpace(folder))
                await DeleteFolderSafeAsync(folder).ConfigureAwait(false);

            // Epic install records are removed whether or not a folder was found or deleted.
            if (isEpic)
            {
                try
                {
                    EpicHelper.RemoveInstallRecords(game.AppId ?? string.Empty);
                }
                catch { }
            }
        }
        public async Task MarkUninstalledAsync(GameData? game, Func<Task> saveAsync)
        {
            if (game == null) return;
            // Must be read before Status is overwritten on the next line, or the transition check
            // would always be false.
            bool wasInstalled = string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase);
            game.Status = "NOT INSTALLED";
            // Stamp the date this title stopped being local, only on a real INSTALLED ->
            // uninstalled transition (re-marking an already-uninstalled game keeps the
            // original date).
            if (wasInstalled)
            {
                // Taken from the local clock in month/day/year order.
                game.DeletedOn = DateTime.Now.ToString("MM/dd/yyyy");
                // Each side effect has its own try/catch, so a failing history store does not stop
                // the callback, the activity event or the save.
                try { EvmeRen.Services.Data.GameHistoryEventStore.RecordUninstall(game); } catch { }
                try
                {
                    OnGameMarkedUninstalled?.Invoke(game);
                }
                catch { }
            }
            // These two signals run on every call, including re-marking a game that was already
            // uninstalled.
            try { EvmeRen.Services.Server.ActivityEvents.RecordGameUninstalled(game.ID, game.Name); } catch { }
            try { EvmeRen.Services.Career.AchievementProgressSignals.GameUninstalled(); } catch { }
            // The save runs last so it persists the new Status and DeletedOn. Its exceptions are
            // swallowed, so the caller is not told when persisting fails.
            if (saveAsync != null)
            {
                try { await saveAsync().ConfigureAwait(false); } catch { }
            }
        }
        /// <summary>
        /// Looks for a standard standalone uninstaller in the game folder, skipping the game's
        /// own executables. Game-helper EXEs (e.g. "GameName_Uninstaller.exe",
        /// "MyApp_uninstall.exe") are deliberately not matched.
        /// </summary>
        public string? FindUninstallerExe(GameData? game)
        {
            if (game == null) return null;
            string folder = game.Path ?? string.Empty;
            if (string.IsNullOrWhiteSpace(folder) || !SafeDirExists(folder)) return null;
            // The game's own executables, as normalized full paths, are excluded so that a game
            // launcher whose file name happens to fit the uninstaller patterns is never run as an
            // uninstaller.
            HashSet<string> safeExes = new(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(game.PrimaryExecutablePath))
                safeExes.Add(NormalizePath(game.PrimaryExecutablePath));
            if (game.ExecutablePaths != null)
            {
                foreach (string ex in game.ExecutablePaths)
                    if (!string.IsNullOrWhiteSpace(ex)) safeExes.Add(NormalizePath(ex));
            }
            try
            {
                // Searches every subfolder and returns the first match in enumeration order, which
                // the filesystem decides. Any exception during enumeration, such as access denied,
                // ends the whole search with null even if a match exists further on.
                foreach (string fi in Directory.EnumerateFiles(folder, "*.exe", SearchOption.AllDirectories))
                {
                    if (safeExes.Contains(NormalizePath(fi))) continue;
                    if (IsUninstallerFileName(fi)) return fi;
                }
            }
            catch { }
            return null;
        }
        private static bool IsUninstallerFileName(string fullPath)
        {
            string name;
            try { name = Path.GetFileName(fullPath); } catch { return false; }
            if (string.IsNullOrEmpty(name)) return false;
            // Exact names are checked first. Example: "Uninstall.exe" matches "uninstall.exe"
            // ignoring case.
            foreach (string exact in UninstallerExactNames)
            {
                if (string.Equals(name, exact, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            string stem;
            try { stem = Path.GetFileNameWithoutExtension(name); } catch { return false; }
            if (string.IsNullOrEmpty(stem)) return false;
            // Example: "unins002.exe" is not in the exact list, but its stem "unins002" starts
            // with "unins" and matches. "Game_Uninstaller.exe" has the stem "Game_Uninstaller",
            // which fits no prefix and is rejected.
            foreach (string prefix in UninstallerStemPrefixes)
            {
                // StartsWith, not Contains: filters out game-helper EXEs whose stem
                // happens to mention "uninstall" mid-string (Game_Uninstaller.exe, etc.).
                if (stem.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        public string? BuildPlatformUninstallUri(GameData? game)
        {
            if (game == null) return null;
            if ((game.IsSteamGame || string.Equals(game.Platform, "Steam", StringComparison.OrdinalIgnoreCase))
                && !string.IsNullOrWhiteSpace(game.AppId))
                return "steam://uninstall/" + game.AppId;
            if (string.Equals(game.Platform, "Valdemex", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(game.AppId))
                return "renvito://uninstall/" + game.AppId;
            return null;
        }
        /// <summary>
        /// Builds the Riot Client uninstall command line:
        /// <c>RiotClientServices.exe --uninstall-product=&lt;id&gt; --uninstall-patchline=&lt;channel&gt;</c>.
        /// Returns null when no product id or client path is available.
        /// </summary>
        private static string? BuildRiotUninstallCommand(GameData game)
        {
            try
            {
                // Prefers RiotProductId and falls back to AppId. Example: an empty RiotProductId
                // with AppId " abc " gives productId "abc".
                string productId = (game.RiotProductId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(productId))
                    productId = (game.AppId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(productId))
                    return null;
                // The client must exist on disk, or there is nothing to run the command with and
                // the method returns null.
                string? clientPath = Platform.Riot.RiotLocalLibraryReader.GetRiotClientPath();
                if (string.IsNullOrWhiteSpace(clientPath) || !SafeFileExists(clientPath))
                    return null;
                string patchline = (game.RiotPatchline ?? string.Empty).Trim();
                // Example: with an empty RiotPatchline, the result is "\"<client>\"
                // --uninstall-product=abc --uninstall-patchline=live".
                if (string.IsNullOrWhiteSpace(patchline))
                    patchline = "live";
                // ShellExecute cmd-line: quote client path, then the two URI args.
                return $"\"{clientPath}\" --uninstall-product={productId} --uninstall-patchline={patchline}";
            }
            catch
            {
                // Any exception is turned into null, so ResolveMethod moves on to the registry
                // lookup.
                return null;
            }
        }
        private static void TryStartCommandLine(string? commandLine)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(commandLine)) return;
                string trimmed = commandLine!.Trim();
                // Split off the quoted program path, if any. QuietUninstallString
                // values are virtually always of the form "<path>" <args>; we
                // also tolerate a bare path followed by args.
                string exePath;
                string args;
                if (trimmed.StartsWith("\"", StringComparison.Ordinal))
                {
                    int closing = trimmed.IndexOf('"', 1);
                    // With an opening quote but no closing one, the quotes are stripped from the
                    // whole string and it is run with no arguments.
                    if (closing < 0) { exePath = trimmed.Trim('"'); args = string.Empty; }
                    else           { exePath = trimmed.Substring(1, closing - 1); args = trimmed.Substring(closing + 1).Trim(); }
                }
                else
                {
                    int firstSpace = trimmed.IndexOf(' ');
                    if (firstSpace < 0) { exePath = trimmed; args = string.Empty; }
                    else                { exePath = trimmed.Substring(0, firstSpace); args = trimmed.Substring(firstSpace + 1).Trim(); }
                }
                if (string.IsNullOrWhiteSpace(exePath)) return;
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = args,
                    UseShellExecute = true,
                };
                // Runs the program from its own folder when that folder exists, and otherwise
                // leaves the working directory at its default.
                try
                {
                    string? dir = Path.GetDirectoryName(exePath);
                    if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                        psi.WorkingDirectory = dir;
                }
                catch { }
                // UseShellExecute lets the shell resolve the program. The started process is not
                // waited on.
                Process.Start(psi);
            }
            catch { /* best-effort: caller still sees the game marked uninstalled */ }
        }
        /// <summary>
        /// A null game or null Path becomes an empty string, which DeleteFolderSafeAsync treats as
        /// nothing to do.
        /// </summary>
        public Task DeleteGameFolderAsync(GameData? game) => DeleteFolderSafeAsync(game?.Path ?? string.Empty);
        /// <summary>
        /// Runs on the thread pool and swallows every exception, so the returned Task completes
        /// normally even when the delete fails partway through.
        /// </summary>
        public Task DeleteFolderSafeAsync(string folder)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(folder)) return;
                    if (!SafeDirExists(folder)) return;
                    // Example: "C:\" resolves to "C:" after trailing separators are trimmed. Its
                    // root "C:\" trimmed is also "C:", so the equality check below refuses to
                    // delete it.
                    string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string? root = Path.GetPathRoot(full);
                    if (!string.IsNullOrEmpty(root) &&
                        string.Equals(full, root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                        return;
                    // A second guard for short paths. Example: "C:\a" has length 4 and is left
                    // alone, while "C:\Games" (length 8) can be deleted.
                    if (full.Length < 6) return;
                    Directory.Delete(full, recursive: true);
                }
                catch { }
            });
        }
        /// <summary>
        /// The shell hands the URI to whatever handler is registered for its scheme. Blank input
        /// and start failures are ignored.
        /// </summary>
        private static void TryStartUri(string? uri)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(uri)) return;
                Process.Start(new ProcessStartInfo
                {
                    FileName = uri,
                    UseShellExecute = true,
                });
            }
            catch { /* best-effort: caller still sees the game marked uninstalled */ }
        }
        /// <summary>
        /// A missing or blank path is skipped silently. No arguments are passed, and the working
        /// directory is the EXE's own folder when it can be found.
        /// </summary>
        private static void TryStartProcess(string? exePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(exePath) || !SafeFileExists(exePath)) return;
                string? workingDir = null;
                try { workingDir = Path.GetDirectoryName(exePath); } catch { }
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true,
                };
                if (!string.IsNullOrWhiteSpace(workingDir)) psi.WorkingDirectory = workingDir;
                Process.Start(psi);
            }
            catch { /* best-effort: caller falls through to marking the game uninstalled */ }
        }
        /// <summary>
        /// Turns any exception from the existence check into false, so callers can use it inside
        /// conditions.
        /// </summary>
        private static bool SafeFileExists(string path)
        {
            try { return File.Exists(path); } catch { return false; }
        }
        private static bool SafeDirExists(string path)
        {
            try { return Directory.Exists(path); } catch { return false; }
        }
        /// <summary>
        /// Produces a full path with trailing separators trimmed, so relative or slash-terminated
        /// forms compare equal in FindUninstallerExe. If resolving the path throws, the raw string
        /// (or empty for null) is returned.
        /// </summary>
        private static string NormalizePath(string? path)
        {
            try { return Path.GetFullPath(path!).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch { return path ?? string.Empty; }
        }
    }
    /// <summary>
    /// Indexes installed Xbox and MSIX titles by package family name and by normalized display
    /// name. Scan must run before lookups can find anything. The same XboxInstallInfo object can
    /// sit in both tables.
    /// </summary>
    public class XboxInstallDetector
    {
        /// <summary>
        /// Keyed by package family name, ignoring case. Entries from the registry scan and the
        /// package scan land here, and the first one added for a name wins.
        /// </summary>
        private readonly Dictionary<string, XboxInstallInfo> _installsByPfn = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by NormalizeTitle output in lower case. FindByName builds its keys the same way,
        /// so the two always line up.
        /// </summary>
        private readonly Dictionary<string, XboxInstallInfo> _installsByName = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Serializes lazy size calculation in EnsureSize so two lookups of one entry don't both
        /// walk its folder.
        /// </summary>
        private readonly object _sizeLock = new();
        /// <summary>
        /// Set before scanning, so a second Scan call does nothing, even if the first scan hit
        /// errors.
        /// </summary>
        private bool _scanned;
        /// <summary>
        /// The order sets precedence because every scanner adds with TryAdd or skips existing keys.
        /// Registry entries win over XboxGames folders for a name, and win over installed packages
        /// for a family name.
        /// </summary>
        public void Scan()
        {
            if (_scanned) return;
            _scanned = true;
            ScanGamingServicesRegistry();
            ScanXboxGamesFolders();
            ScanInstalledPackages();
        }
        /// <summary>
        /// Family names compare ignoring case. A hit has its size worked out on first lookup if
        /// that was deferred.
        /// </summary>
        public XboxInstallInfo? FindByPfn(string? pfn)
        {
            if (string.IsNullOrEmpty(pfn)) return null;
            if (_installsByPfn.TryGetValue(pfn, out var info))
            {
                EnsureSize(info);
                return info;
            }
            return null;
        }
        public XboxInstallInfo? FindByName(string? gameName)
        {
            if (string.IsNullOrEmpty(gameName)) return null;
            string normalized = XboxHelper.NormalizeTitle(gameName).ToLowerInvariant();
            if (_installsByName.TryGetValue(normalized, out var info))
            {
                EnsureSize(info);
                return info;
            }
            // Fuzzy: a registry display name like "Fallout: New Vegas - Ultimate Edition"
            // should also resolve when the user added the game as just "Fallout: New
            // Vegas". Match only when exactly one installed display name carries the
            // indexed name as a prefix — protects against an ambiguous shortname
            // (e.g. "Super Mario") that otherwise matches every Super Mario variant.
            XboxInstallInfo? prefixMatch = null;
            int prefixCount = 0;
            // The match works in both directions: an installed key "abcd" matches a lookup "abc",
            // and an installed key "abc" matches a lookup "abcd". Counting stops at two, and any
            // count other than exactly one returns null.
            foreach (var kv in _installsByName)
            {
                string installKey = kv.Key;
                if (installKey.StartsWith(normalized, StringComparison.Ordinal)
                    || normalized.StartsWith(installKey, StringComparison.Ordinal))
                {
                    prefixCount++;
                    prefixMatch = kv.Value;
                    if (prefixCount > 1) break;
                }
            }
            if (prefixCount == 1 && prefixMatch != null)
            {
                EnsureSize(prefixMatch);
                return prefixMatch;
            }
            return null;
        }
        /// <summary>
        /// Counts name entries only, so packages indexed by family name alone (those with no real
        /// display name) are not included.
        /// </summary>
        public int InstalledCount => _installsByName.Count;

        // ----- scanners -------------------------------------------------------

        private void ScanGamingServicesRegistry()
        {
            try
            {
                // Each subkey under this repository key describes one package. Its Root value must
                // name an existing folder, or the entry is skipped.
                using var pkgRepo = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\GamingServices\PackageRepository\Package");
                if (pkgRepo == null) return;
                foreach (string subKeyName in pkgRepo.GetSubKeyNames())
                {
                    try
                    {
                        using var pkg = pkgRepo.OpenSubKey(subKeyName);
                        if (pkg == null) continue;
                        string? root = pkg.GetValue("Root") as string;
                        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;

                        // The family name is the subkey name up to '!'.
                        string pfn = ExtractPfnFromSubKey(subKeyName);
                        string displayName = ExtractGameNameFromPath(root);
                        if (string.IsNullOrWhiteSpace(displayName)) continue;

                        // Size is worked out during Scan for these entries, costing up to about
                        // two seconds of walking per package.
                        string size = CalculateFolderSizeGb(root);

                        string normalized = XboxHelper.NormalizeTitle(displayName).ToLowerInvariant();
                        var info = new XboxInstallInfo
                        {
                            InstallPath = root,
                            DisplayName = displayName,
                            PackageFamilyName = pfn,
                            SizeInGB = size,
                            SizeResolved = true,
                        };
                        // Entries without a family name are still reachable by name.
                        if (!string.IsNullOrEmpty(pfn)) _installsByPfn.TryAdd(pfn, info);
                        _installsByName.TryAdd(normalized, info);
                    }
                    catch { /* best-effort */ }
                }
            }
            catch { /* best-effort */ }
        }

        // Catches XboxGames folders that the GamingServices\PackageRepository registry omits. The install on
        // disk is a folder containing the launchable game, optionally wrapped in a Content\ subdirectory. We surface the *Content*
        // path so downstream save auto-detection searches the real game files instead of the launcher wrapper.
        private void ScanXboxGamesFolders()
        {
            try
            {
                // Only fixed drives that are ready are checked, each for a top-level XboxGames
                // folder.
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    string xboxGamesRoot = System.IO.Path.Combine(drive.RootDirectory.FullName, "XboxGames");
                    if (!Directory.Exists(xboxGamesRoot)) continue;
                    try
                    {
                        foreach (var dir in Directory.GetDirectories(xboxGamesRoot))
                        {
                            string leaf = System.IO.Path.GetFileName(dir);
                            if (string.IsNullOrWhiteSpace(leaf)) continue;
                            string contentDir = System.IO.Path.Combine(dir, "Content");
                            // Example: if "D:\XboxGames\Space Racer\Content" exists, it becomes
                            // the InstallPath. Otherwise "D:\XboxGames\Space Racer" is used.
                            string effectivePath = Directory.Exists(contentDir) ? contentDir : dir;
                            string normalized = XboxHelper.NormalizeTitle(leaf).ToLowerInvariant();
                            // Titles the registry scan already indexed by name are skipped, so
                            // their registry data wins.
                            if (_installsByName.ContainsKey(normalized)) continue;
                            string size = CalculateFolderSizeGb(effectivePath);
                            var info = new XboxInstallInfo
                            {
                                InstallPath = effectivePath,
                                DisplayName = leaf,
                                PackageFamilyName = "",
                                SizeInGB = size,
                                SizeResolved = true,
                            };
                            // No PFN available from a bare directory — name lookup is the only path used to attach these to a library row.
                            _installsByName.TryAdd(normalized, info);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private void ScanInstalledPackages()
        {
            try
            {
                var pm = new Windows.Management.Deployment.PackageManager();
                // With an empty user security id, the query returns packages for the current user.
                foreach (var pkg in pm.FindPackagesForUser(string.Empty))
                {
                    try
                    {
                        if (pkg == (Windows.ApplicationModel.Package)null) continue;
                        // Framework and resource packages are not apps, so they are never indexed.
                        if (pkg.IsFramework || pkg.IsResourcePackage) continue;
                        string pfn = "";
                        try { pfn = pkg.Id?.FamilyName ?? ""; } catch { }
                        if (string.IsNullOrWhiteSpace(pfn)) continue;
                        // A family name already found in the registry keeps its registry entry.
                        if (_installsByPfn.ContainsKey(pfn)) continue;
                        string installedLocation = "";
                        try { installedLocation = pkg.InstalledLocation?.Path ?? ""; } catch { }
                        if (string.IsNullOrWhiteSpace(installedLocation) || !Directory.Exists(installedLocation))
                            continue;

                        // DisplayName may be a "ms-resource:..." indirection — then the entry
                        // is kept as a PFN-only match.
                        string display = "";
                        try { display = pkg.DisplayName ?? ""; } catch { }
                        bool haveRealName = !string.IsNullOrWhiteSpace(display)
                            && !display.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase);

                        // Defer size: it is resolved on lookup by EnsureSize.
                        var info = new XboxInstallInfo
                        {
                            InstallPath = installedLocation,
                            DisplayName = haveRealName ? display : "",
                            PackageFamilyName = pfn,
                            SizeInGB = "N/A",
                            SizeResolved = false,
                        };
                        // Every surviving package is added by family name, even when it has no
                        // usable display name.
                        _installsByPfn.TryAdd(pfn, info);
                        if (haveRealName)
                        {
                            string normalized = XboxHelper.NormalizeTitle(display).ToLowerInvariant();
                            if (!string.IsNullOrWhiteSpace(normalized))
                                _installsByName.TryAdd(normalized, info);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // ----- helpers --------------------------------------------------------

        private void EnsureSize(XboxInstallInfo info)
        {
            // The first check skips the lock for entries whose size is already known. The second
            // check, inside the lock, stops a waiting thread from walking the folder again.
            if (info == null || info.SizeResolved) return;
            lock (_sizeLock)
            {
                if (info.SizeResolved) return;
                try
                {
                    info.SizeInGB = CalculateFolderSizeGb(info.InstallPath);
                }
                catch { }
                // Marked resolved even if the walk failed, so each entry's size is attempted only
                // once.
                info.SizeResolved = true;
            }
        }

        private static string ExtractPfnFromSubKey(string subKeyName)
        {
            // Example: "Studio.SpaceRacer_abc!App" gives "Studio.SpaceRacer_abc". A name with no
            // '!', or with '!' at index 0, is returned unchanged.
            int bangIndex = subKeyName.IndexOf('!');
            return bangIndex > 0 ? subKeyName.Substring(0, bangIndex) : subKeyName;
        }

        // Bounded enumeration: tree depth ≤32, skip subfolders the OS won't let us
        // read and reparse points; the size walk itself also stops after ~2 seconds.
        private static readonly System.IO.EnumerationOptions SizeWalkOptions = new()
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = System.IO.FileAttributes.ReparsePoint,
            MaxRecursionDepth = 32,
        };

        private static string ExtractGameNameFromPath(string path)
        {
            string[] parts = path.Split(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                string part = parts[i];
                if (string.IsNullOrEmpty(part)) continue;
                if (part.Equals("Content", StringComparison.OrdinalIgnoreCase)) continue;
                if (part.Equals("XboxGames", StringComparison.OrdinalIgnoreCase)) continue;
                if (part.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase)) continue;
                if (part.Equals("Program Files", StringComparison.OrdinalIgnoreCase)) continue;
                // A segment containing "__" is treated as a full package folder name, and only the
                // text before its first underscore is kept.
                if (part.Contains('_') && part.Contains("__"))
                {
                    string packageName = part.Split('_')[0];
                    return CleanPackageName(packageName);
                }
                return part;
            }
            // Reached only when every segment was blank or skipped.
            return Path.GetFileName(path);
        }

        /// <summary>
        /// Keeps the text after the last dot, unless the dot is the final character, and then puts
        /// a space before each capital that follows a lowercase letter. Example:
        /// "Studio.SpaceRacer" gives "SpaceRacer", then "Space Racer". "HDRGame" stays unchanged
        /// because no capital in it follows a lowercase letter.
        /// </summary>
        private static string CleanPackageName(string packageName)
        {
            int lastDot = packageName.LastIndexOf('.');
            if (lastDot >= 0 && lastDot < packageName.Length - 1)
            {
                packageName = packageName.Substring(lastDot + 1);
            }
            var sb = new System.Collections.Generic.List<char>();
            for (int i = 0; i < packageName.Length; i++)
            {
                if (i > 0 && char.IsUpper(packageName[i]) && char.IsLower(packageName[i - 1]))
                    sb.Add(' ');
                sb.Add(packageName[i]);
            }
            return new string(sb.ToArray());
        }

        /// <summary>
        /// Sums file lengths using SizeWalkOptions and formats the total in gibibytes. Files that
        /// can't be read are skipped, so the total may undercount.
        /// </summary>
        private static string CalculateFolderSizeGb(string path)
        {
            try
            {
                long totalBytes = 0;
                // Despite its name, this holds the start time. The loop compares the elapsed time
                // since this point against DeadlineSeconds.
                var deadline = DateTime.UtcNow;
                const double DeadlineSeconds = 2.0;
                foreach (var file in Directory.EnumerateFiles(path, "*", SizeWalkOptions))
                {
                    try { totalBytes += new FileInfo(file).Length; } catch { }
                    // Checked after each file, so the walk stops at the first file past two
                    // seconds and reports the partial sum.
                    if ((DateTime.UtcNow - deadline).TotalSeconds > DeadlineSeconds) break;
                }
                double gb = totalBytes / (1024.0 * 1024.0 * 1024.0);
                // Example: 5,368,709,120 bytes gives 5.0, formatted as "5.0". Anything under 0.01
                // GB reports "N/A". Values from 0.01 up to 0.05 round to "0.0".
                return gb < 0.01 ? "N/A" : gb.ToString("F1");
            }
            catch { return "N/A"; }
        }
    }
    /// <summary>
    /// Carries one install's location, names and size text. SizeInGB starts at "N/A" until
    /// EnsureSize or a scanner fills it.
    /// </summary>
    public class XboxInstallInfo
    {
        public string InstallPath { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string PackageFamilyName { get; set; } = "";
        public string SizeInGB { get; set; } = "N/A";
        /// <summary>
        /// False means the size walk was deferred. EnsureSize runs it on the first lookup and then
        /// sets this to true.
        /// </summary>
        public bool SizeResolved { get; set; }
    }
}
