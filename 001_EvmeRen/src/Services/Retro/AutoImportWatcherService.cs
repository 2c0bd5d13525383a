using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Models.Retro;
using EvmeRen.ViewModels.Retro;

namespace EvmeRen.Services.Retro;

/// <summary>
/// Watches ROM folders and raises events when ROM files (or archives) appear in or are removed from them.
/// </summary>
public class AutoImportWatcherService : IAutoImportWatcher
{
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RetroPlatform> _watchedPlatforms = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _recentlyDetected = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _detectedLock = new();

    public event EventHandler<string>? RomDetected;
    public event EventHandler<string>? RomFileRemoved;

    public void Watch(RetroPlatform platform, string folder)
    {
        // The watcher key is the folder path, compared without case; a second Watch on the same
        // folder keeps the first platform.
        if (_watchers.ContainsKey(folder)) return;
        if (!Directory.Exists(folder)) return;

        var watcher = new FileSystemWatcher(folder)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime,
            EnableRaisingEvents = true
        };

        watcher.Created += (s, e) => OnFileCreated(e.FullPath, platform);
        // A rename counts as both the new name being created and the old name being removed, so a
        // renamed ROM is re-imported under its new path.
        watcher.Renamed += (s, e) => OnFileCreated(e.FullPath, platform);
        watcher.Renamed += (s, e) => OnFileRemoved(e.OldFullPath);
        watcher.Deleted += (s, e) => OnFileRemoved(e.FullPath);

        _watchers[folder] = watcher;
        _watchedPlatforms[folder] = platform;

        LogDebug($"Watching folder '{folder}' for {platform.Name} ROMs");
    }

    public void Unwatch(string folder)
    {
        if (_watchers.TryGetValue(folder, out var watcher))
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
            _watchers.Remove(folder);
            _watchedPlatforms.Remove(folder);
            LogDebug($"Stopped watching folder '{folder}'");
        }
    }

    private void OnFileCreated(string filePath, RetroPlatform platform)
    {
        lock (_detectedLock)
        {
            // This first check under the lock returns early before any extension work for a path
            // that is already pending.
            if (_recentlyDetected.Contains(filePath)) return;
        }

        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (string.IsNullOrEmpty(ext)) return;

        // Platform extensions may be listed with or without the leading dot; both forms match.
        var matchesPlatformExt = platform.Extensions.Any(e =>
            string.Equals(e.StartsWith('.') ? e : "." + e, ext, StringComparison.OrdinalIgnoreCase));
        // Archives pass for every platform, whatever its extension list holds.
        var isArchive = ext is ".zip" or ".7z" or ".rar";

        if (!matchesPlatformExt && !isArchive) return;

        lock (_detectedLock)
        {
            // Add is checked again under the lock because two events for one path can both pass
            // the first check; only the one that adds the path schedules a detection.
            if (!_recentlyDetected.Add(filePath)) return;
        }

        _ = Task.Run(async () =>
        {
            await Task.Delay(1000); // Debounce: wait for file to stabilize

            // Handlers run on a background thread; keep their exceptions from escaping the task.
            try
            {
                // A file deleted during the one-second wait is dropped without an event.
                if (File.Exists(filePath))
                {
                    RomDetected?.Invoke(this, filePath);
                    LogDebug($"Auto-detected ROM: {Path.GetFileName(filePath)} ({platform.Name})");
                }
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb(
                    $"AutoImportWatcher RomDetected (suppressed): {ex.Message}");
            }
            finally
            {
                // The path stays in the set for five seconds after the event, so events for the
                // same file within that time are ignored.
                await Task.Delay(5000); // Cooldown before re-detecting same file
                lock (_detectedLock)
                {
                    _recentlyDetected.Remove(filePath);
                }
            }
        });
    }

    private void OnFileRemoved(string filePath)
    {
        // Renames and deletes both pass paths here, and an empty one is skipped before handlers
        // run.
        if (string.IsNullOrEmpty(filePath)) return;

        try
        {
            RomFileRemoved?.Invoke(this, filePath);
        }
        catch (Exception ex)
        {
            Helpers.CrashLogger.Breadcrumb(
                $"AutoImportWatcher RomFileRemoved (suppressed): {ex.Message}");
        }
    }

    private static void LogDebug(string message) { }
}

/// <summary>
/// Downloads and configures bezels from The Bezel Project via GitHub API.
/// </summary>
public class BezelService : IBezelService
{
    private const string BezelProjectBaseUrl = "https://raw.githubusercontent.com/thebezelproject/BezelProject-";
    private const string BezelListUrl = "https://api.github.com/orgs/thebezelproject/repos";

    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly IRomLibraryService _libraryService;
    private readonly string _bezelBasePath = Path.Combine(Helpers.Retro.RetroPaths.GetLegacySharedBase(), "Bezels");
    private readonly Dictionary<string, string> _systemRepoMap = BuildSystemRepoMap();

    public BezelService(IRomLibraryService libraryService)
    {
        _libraryService = libraryService;
        // The GitHub API rejects requests that carry no User-Agent header.
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("EvmeRen/1.0");
    }

    public async Task<bool> DownloadAsync(RetroPlatform platform, RetroGame? game, BezelMode mode, CancellationToken ct)
    {
        // Map platform to bezel project repo
        if (!_systemRepoMap.TryGetValue(platform.Id, out var repoSuffix))
        {
            LogDebug($"No bezel repo mapping for platform: {platform.Id}");
            return false;
        }

        var destDir = Path.Combine(_bezelBasePath, platform.Id);
        Directory.CreateDirectory(destDir);

        try
        {
            var repoName = $"BezelProject-{repoSuffix}";
            var overlaysUrl = $"https://api.github.com/repos/thebezelproject/{repoName}/contents/retroarch/overlay";

            var response = await _httpClient.GetAsync(overlaysUrl, ct);
            if (!response.IsSuccessStatusCode)
            {
                LogDebug($"Bezel repo not accessible: {repoName} ({response.StatusCode})");
                return false;
            }

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);

            // A non-array body, such as an error object or a single file entry, yields no
            // downloads.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return false;

            var downloaded = false;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                if (!item.TryGetProperty("name", out var nameProp) ||
                    !item.TryGetProperty("download_url", out var urlProp))
                    continue;

                var fileName = nameProp.GetString();
                var downloadUrl = urlProp.GetString();
                if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(downloadUrl)) continue;

                // Only download .cfg and .png bezel files
                if (!fileName.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase) &&
                    !fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    continue;

                // With a game given in a theme mode, only download files matching the game
                if (game != null && mode is BezelMode.ThemeFirst or BezelMode.ThemeOnly)
                {
                    // The ROM file name comes before the title, and matching is a substring test
                    // ignoring case, so a file is kept when the game name appears anywhere in its
                    // name.
                    var gameTitle = Path.GetFileNameWithoutExtension(game.RomPath) ?? game.Title;
                    if (!fileName.Contains(gameTitle, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                var destPath = Path.Combine(destDir, fileName);
                // Route through the shared image downloader.
                try
                {
                    var result = await Platform.CachedImageDownloader.EnsureAsync(
                        downloadUrl, destPath, scope: "bezel", revalidate: false, ct).ConfigureAwait(false);

                    if (result is Platform.CachedImageDownloader.ImageFetchResult.Failed
                        or Platform.CachedImageDownloader.ImageFetchResult.Rejected)
                    {
                        LogDebug($"Bezel failed/rejected: {fileName} for {platform.Id}");
                        continue;
                    }

                    downloaded = true;
                    LogDebug($"Bezel ready: {fileName} for {platform.Id} ({result})");
                }
                catch (Exception ex)
                {
                    LogDebug($"Failed to download bezel {fileName}: {ex.Message}");
                }

                // In theme modes the loop stops after the first file that succeeds; in other modes
                // every matching .cfg and .png is fetched.
                if ((mode is BezelMode.ThemeFirst or BezelMode.ThemeOnly) && downloaded) break;
            }

            return downloaded;
        }
        catch (OperationCanceledException)
        {
            // A cancellation is reported as false like any other failure and is not rethrown to
            // the caller.
            return false;
        }
        catch (Exception ex)
        {
            LogDebug($"Bezel download error for {platform.Id}: {ex.Message}");
            return false;
        }
    }

    public void ConfigureRetroArchOverlay(EmulatorConfig emulator, RetroPlatform platform, RetroGame? game, string bezelPath)
    {
        if (emulator.Type != EmulatorType.RetroArch || string.IsNullOrEmpty(emulator.ExecutablePath)) return;

        var raDir = Path.GetDirectoryName(emulator.ExecutablePath);
        if (string.IsNullOrEmpty(raDir)) return;

        var configDir = Path.Combine(raDir, "config");
        Directory.CreateDirectory(configDir);

        // A per-game file goes in the core's folder and is named after the ROM; without a game, a
        // per-platform file goes in the config root.
        var coreDir = game != null
            ? Path.Combine(configDir, GetCoreFolderName(platform))
            : configDir;
        Directory.CreateDirectory(coreDir);

        var cfgName = game != null
            ? Path.GetFileNameWithoutExtension(game.RomPath) + ".cfg"
            : platform.Id + "_overlay.cfg";
        var cfgPath = Path.Combine(coreDir, cfgName);

        // RetroArch paths are written with forward slashes; the string is written as given and is
        // not escaped.
        var cfgContent = "input_overlay_enable = \"true\"\r\n" +
                          $"input_overlay = \"{bezelPath.Replace("\\", "/")}\"\r\n" +
                          "input_overlay_opacity = \"1.0\"\r\n" +
                          "input_overlay_scale = \"1.0\"";

        // Any existing file at this path is replaced as a whole.
        File.WriteAllText(cfgPath, cfgContent);
        LogDebug($"Configured RetroArch overlay: {cfgPath}");
    }

    public async Task<IReadOnlyList<string>> GetAvailableSystemsAsync(CancellationToken ct)
    {
        // Return the list of platforms that have bezel mappings
        return await Task.FromResult<IReadOnlyList<string>>(_systemRepoMap.Keys.ToList());
    }

    public bool IsBezelInstalled(RetroPlatform platform)
    {
        var dir = Path.Combine(_bezelBasePath, platform.Id);
        // Only .png files count as installed, so a folder holding only .cfg files reports false.
        return Directory.Exists(dir) && Directory.GetFiles(dir, "*.png").Length > 0;
    }

    private static string GetCoreFolderName(RetroPlatform platform)
    {
        // RetroArch config dir is per-core, not per-system; fall back to the platform id without a default core.
        return platform.DefaultCore ?? platform.Id;
    }

    private static Dictionary<string, string> BuildSystemRepoMap()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["nes"] = "NES",
            ["snes"] = "SNES",
            ["n64"] = "N64",
            ["gb"] = "GB",
            ["gbc"] = "GBC",
            ["gba"] = "GBA",
            ["nds"] = "NDS",
            ["genesis"] = "MegaDrive",
            ["megadrive"] = "MegaDrive",
            ["sms"] = "MasterSystem",
            ["gg"] = "GameGear",
            ["saturn"] = "Saturn",
            ["dreamcast"] = "Dreamcast",
            ["segacd"] = "SegaCD",
            ["sega32x"] = "Sega32X",
            ["psx"] = "PSX",
            ["pce"] = "PCEngine",
            ["neogeo"] = "Arcade",
            ["arcade"] = "Arcade",
            ["atari2600"] = "Atari2600",
            ["atari7800"] = "Atari7800",
            ["atarilynx"] = "AtariLynx",
            ["colecovision"] = "ColecoVision",
            ["vectrex"] = "Vectrex",
            ["virtualboy"] = "VirtualBoy"
        };
    }

    private static void LogDebug(string message) { }
}

public class ConsoleArtResolver(RetroPlatformCatalog catalog) : IConsoleArtResolver
{
    // Portrait-shaped placeholder used when neither game box art nor console art is available.
    private const string FallbackPlaceholder = "pack://application:,,,/img/placeholder_portrait.png";
    // Pack-URI prefix for bundled console clear-logos.
    private const string ConsoleArtPrefix = "pack://application:,,,/img/consoles/";

    public string ResolveBox(RetroGame game)
    {
        // 1. User-chosen per-game box art.
        if (!string.IsNullOrEmpty(game.Media?.BoxFront) && File.Exists(game.Media.BoxFront))
            return game.Media.BoxFront;

        // 2. Per-console bundled art.
        var platform = catalog.GetById(game.PlatformId);
        if (platform != null)
        {
            var consoleArt = GetConsoleArtPath(platform.ConsoleArtKey);
            // Any non-empty key gives a pack URI, so the placeholder is only reached when the
            // platform is unknown or has no key.
            if (!string.IsNullOrEmpty(consoleArt))
                return consoleArt;
        }

        // 3. Portrait-shaped placeholder.
        return FallbackPlaceholder;
    }

    public string ResolveClearLogo(RetroPlatform platform)
    {
        var consoleArt = GetConsoleArtPath(platform.ConsoleArtKey);
        if (!string.IsNullOrEmpty(consoleArt))
            return consoleArt;

        return FallbackPlaceholder;
    }

    /// <summary>
    /// Pack URI for the bundled per-console clear-logo PNG, or empty string when no ConsoleArtKey is set.
    /// The URI is absolute, so it resolves regardless of the caller's base URI.
    /// </summary>
    private static string GetConsoleArtPath(string consoleArtKey)
    {
        if (string.IsNullOrEmpty(consoleArtKey)) return string.Empty;
        return $"{ConsoleArtPrefix}{consoleArtKey}.png";
    }
}

/// <summary>
/// Builds the console hover-detail popup's view model: the clean display name, the console logo,
/// and facts from the local ConsoleFactbook so the popup works offline.
/// </summary>
public sealed class ConsoleInfoService(RetroPlatformCatalog catalog, IConsoleArtResolver artResolver)
{
    private readonly RetroPlatformCatalog _catalog = catalog;
    private readonly IConsoleArtResolver _artResolver = artResolver;
    private readonly FreeArtFallbackSource _artSource = new(catalog);

    /// <summary>Resolve the popup view model for the given console.</summary>
    public ConsoleInfoViewModel? Build(string platformId)
    {
        var platform = _catalog.GetById(platformId);
        if (platform == null) return null;

        // A missing fact leaves fact null, so the flagship title and history become empty strings.
        Helpers.Retro.ConsoleFactbook.TryGet(platformId, out var fact);

        var vm = new ConsoleInfoViewModel
        {
            FullName = Helpers.Retro.RetroPlatformDisplayName.Full(platform),
            ConsoleImagePath = _artResolver.ResolveClearLogo(platform),
            Manufacturer = Helpers.Retro.RetroPlatformDisplayName.BrandCase(platform.Manufacturer ?? string.Empty),
            ReleaseYearText = platform.ReleaseYear > 0 ? platform.ReleaseYear.ToString() : string.Empty,
            ReleaseDateText = FormatReleaseDate(platform),
            FlagshipTitle = fact?.FlagshipTitle ?? string.Empty,
            History = fact?.History ?? string.Empty
        };

        // Flagship box art: a bundled pack image is used directly; otherwise the cover is fetched in the
        // background and swapped in once it resolves, while the console logo stays shown meanwhile.
        if (!string.IsNullOrWhiteSpace(vm.FlagshipTitle))
        {
            var packUri = Helpers.Retro.SignatureGameCovers.ResolvePackUri(platform.Id);
            // With no bundled image the fetch is started and not awaited, so Build returns at once
            // and the cover may appear later.
            if (packUri is not null) { vm.FlagshipCoverPath = packUri; }
            else { _ = FetchFlagshipCoverAsync(vm, platform, vm.FlagshipTitle); }
        }

        return vm;
    }

    /// <summary>
    /// The console's market release date, falling back to the release year when a day-precise date isn't known, or empty when
    /// neither is recorded.
    /// </summary>
    private static string FormatReleaseDate(RetroPlatform platform)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        if (Helpers.Retro.ConsoleReleaseDates.TryGet(platform.Id, out var date) && date.Year > 0)
        {
            // Month and day are range-checked first; a day past the month's end, such as February
            // 30, throws in the constructor and drops to month precision.
            if (date.Month is >= 1 and <= 12 && date.Day is >= 1 and <= 31)
            {
                // DateTime validates the day against the month.
                try { return new DateTime(date.Year, date.Month, date.Day)
                             .ToString("MMMM d, yyyy", culture); }
                catch { /* invalid combination - fall through to month or year precision */ }
            }
            // Month-only precision is still useful detail to show.
            if (date.Month is >= 1 and <= 12)
            {
                try { return new DateTime(date.Year, date.Month, 1)
                             .ToString("MMMM yyyy", culture); }
                catch { /* fall through to year precision */ }
            }
            return date.Year.ToString();
        }
        // Used only when no release date is recorded; a recorded date with year 0 or below also
        // ends up here.
        return platform.ReleaseYear > 0 ? platform.ReleaseYear.ToString() : string.Empty;
    }

    private async Task FetchFlagshipCoverAsync(ConsoleInfoViewModel vm, RetroPlatform platform, string title)
    {
        try
        {
            // Synthetic probe (no ROM file) -- the source only reads the game title + platform.
            var probe = new RetroGame { Id = "console_flagship_" + platform.Id, Title = title, PlatformId = platform.Id };
            var media = await _artSource.FetchMediaAsync(probe, platform).ConfigureAwait(false);
            var box = media?.BoxFront;
            // Update the bound property on the UI thread.
            if (!string.IsNullOrEmpty(box) && File.Exists(box))
            {
                var dispatcher = Application.Current?.Dispatcher;
                // Without a dispatcher, as when no WPF application is running, the property is set
                // on the calling thread.
                if (dispatcher != null) dispatcher.BeginInvoke(new Action(() => vm.FlagshipCoverPath = box));
                else vm.FlagshipCoverPath = box;
            }
        }
        catch { /* never break the popup -- the console logo stays */ }
    }
}

/// <summary>
/// Detects connected gamepads via XInput, with a WMI PnP fallback.
/// </summary>
public class ControllerStatusService : IControllerStatusService
{
    [DllImport("xinput1_4.dll")]
    private static extern int XInputGetState(int dwUserIndex, out XInputState pState);

    private struct XInputGamepad
    {
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX;
        public short sThumbLY;
        public short sThumbRX;
        public short sThumbRY;
    }

    private struct XInputState
    {
        public uint dwPacketNumber;
        public XInputGamepad Gamepad;
    }

    /// <summary>
    /// Queries the Win32 XInput API for connected controllers, falling back to WMI PnPEntity
    /// if XInput finds none. The WMI query is bounded by a 3-second wall-clock timeout.
    /// </summary>
    public IReadOnlyList<string> DetectPads()
    {
        var pads = new List<string>();
        DetectXInputPads(pads);
        // The fallback runs only when XInput finds nothing, so the two lists are never merged.
        if (pads.Count == 0)
            DetectWmiPadsWithTimeout(pads);
        return pads;
    }

    private static void DetectXInputPads(List<string> pads)
    {
        try
        {
            // XInput supports user indexes 0 to 3; a return of 0 means a controller is connected
            // at that index.
            for (int i = 0; i < 4; i++)
            {
                // The state itself is discarded; only whether the call returns 0 is used.
                int result = XInputGetState(i, out XInputState _);
                if (result == 0)
                {
                    pads.Add($"XInput Controller {i + 1} (Player {i + 1})");
                }
            }
        }
        catch
        {
            // xinput1_4.dll not present — supress, WMI fallback still runs
        }
    }

    /// <summary>
    /// Wall-clock-bounded entry into <see cref="DetectWmiPadsInner"/>. A provider hang
    /// returns an empty result after at most 3 seconds.
    /// </summary>
    private static void DetectWmiPadsWithTimeout(List<string> pads)
    {
        try
        {
            var task = Task.Run(() => DetectWmiPadsInner());
            // On timeout the query task keeps running in the background and its result is dropped.
            if (task.Wait(TimeSpan.FromSeconds(3)))
            {
                foreach (var dev in task.Result)
                    pads.Add(dev);
            }
        }
        catch
        {
            // Swallow every exception (WMI faults, threading errors) — the card just shows 0 pads.
        }
    }

    private static List<string> DetectWmiPadsInner()
    {
        var pads = new List<string>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Caption, DeviceID FROM Win32_PnPEntity WHERE PNPClass = 'HIDClass'");
            foreach (var device in searcher.Get())
            {
                var caption = device["Caption"]?.ToString() ?? "";
                var deviceId = device["DeviceID"]?.ToString() ?? "";
                if (IsGamepadDevice(caption, deviceId))
                {
                    // Only captions are stored, and they are kept unique, so two identical devices
                    // show as one entry.
                    if (!string.IsNullOrEmpty(caption) && !pads.Contains(caption))
                        pads.Add(caption);
                }
            }
        }
        catch
        {
            // PnP not available — e.g. remote session — supress
        }
        return pads;
    }

    private static bool IsGamepadDevice(string caption, string deviceId)
    {
        // Caption and device id are matched together in lower case; vendor ids are matched as
        // substrings of the device id.
        var lower = (caption + " " + deviceId).ToLowerInvariant();
        return lower.Contains("gamepad")
            || lower.Contains("controller")
            || lower.Contains("joystick")
            || lower.Contains("xbox")
            || lower.Contains("dualshock")
            || lower.Contains("dualsense")
            || lower.Contains("switch pro")
            || lower.Contains("8bitdo")
            || lower.Contains("vid_054c")  // Sony
            || lower.Contains("vid_045e")  // Microsoft
            || lower.Contains("vid_057e")  // Nintendo
            || lower.Contains("vid_2dc8");
    }
}
