/*
 * Builds launcher slot records (direction, executable path, display name, launch URI and
 * thumbnail) either from an executable path or from a library game. ResolveFromExeAsync first
 * tries to tie the executable to a library game, by exact executable path or by the file lying
 * under the game's install folder; a match supplies the game's ID, platform, AppId and cover.
 * Every thumbnail comes from EnsureThumbnailAsync, which tries in turn an existing cover file, the
 * best-scored image near the executable or in the install folder, an icon extracted from the
 * executable, and a fallback logo. The fallback logo is copied once into the data folder and its
 * path is cached in a static field. Most file-system failures are caught and turned into null or
 * empty results so the next source is tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Data;

[SupportedOSPlatform("windows")]
public static class GSLauncherThumbnailResolver
{
    /// <summary>
    /// Compared against the lowercased result of Path.GetExtension, so entries must stay lowercase
    /// and keep the leading dot.
    /// </summary>
    private static readonly string[] ImageExts = { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".ico" };

    /// <summary>
    /// Shared by all calls; it is rechecked with File.Exists before reuse, so a deleted logo file
    /// is recreated rather than returned.
    /// </summary>
    private static string? _fallbackLogoPath;

    /// <summary>
    /// A null library or a blank exePath skips matching and yields an "exe" slot. A null exePath
    /// gives an empty ExePath and the display name "Game", because PrettyName gets no file name.
    /// </summary>
    public static async Task<GSLauncherSlot> ResolveFromExeAsync(
        string exePath,
        LauncherSlotDirection direction,
        IEnumerable<GameData>? library)
    {
        var slot = new GSLauncherSlot
        {
            Direction = direction,
            ExePath = exePath ?? string.Empty
        };

        var match = library != null && !string.IsNullOrWhiteSpace(exePath)
            ? FindLibraryGameForExe(exePath, library)
            : null;

        if (match != null)
        {
            slot.SourceKind = "library";
            slot.GameId = match.ID ?? string.Empty;
            slot.Platform = match.Platform ?? string.Empty;
            slot.AppId = match.AppId ?? string.Empty;
            slot.LaunchUri = BuildLaunchUri(match);
            // A library entry with a blank name still gets a readable name, taken from the
            // executable file name.
            slot.DisplayName = string.IsNullOrWhiteSpace(match.Name) ? PrettyName(exePath) : match.Name;
            slot.ThumbnailPath = await EnsureThumbnailAsync(
                preferredCover: PickCover(match),
                exePath: exePath,
                installFolder: match.Path,
                displayName: slot.DisplayName);
        }
        else
        {
            // Without a match the slot has no game ID and no launch URI, and its thumbnail can
            // only come from images near the executable, its icon or the fallback logo.
            slot.SourceKind = "exe";
            slot.GameId = string.Empty;
            slot.DisplayName = PrettyName(exePath);
            slot.ThumbnailPath = await EnsureThumbnailAsync(
                preferredCover: null,
                exePath: exePath,
                installFolder: null,
                displayName: slot.DisplayName);
        }

        return slot;
    }

    /// <summary>
    /// A null game is accepted: every text field ends up empty and the thumbnail goes down the
    /// fallback chain. ExePath is the first executable that exists on disk, so it can differ from
    /// PrimaryExecutablePath.
    /// </summary>
    public static async Task<GSLauncherSlot> ResolveFromGameAsync(
        GameData game,
        LauncherSlotDirection direction)
    {
        var slot = new GSLauncherSlot
        {
            Direction = direction,
            SourceKind = "library",
            GameId = game?.ID ?? string.Empty,
            DisplayName = game?.Name ?? string.Empty,
            Platform = game?.Platform ?? string.Empty,
            AppId = game?.AppId ?? string.Empty,
            ExePath = ResolveGameExe(game),
            LaunchUri = BuildLaunchUri(game)
        };

        slot.ThumbnailPath = await EnsureThumbnailAsync(
            preferredCover: game != null ? PickCover(game) : null,
            exePath: slot.ExePath,
            installFolder: game?.Path,
            displayName: slot.DisplayName);

        return slot;
    }

    /// <summary>
    /// Looks up the slot's game by case-insensitive ID to reuse its cover and install folder; with
    /// no ID or no match only the executable-based sources and the fallback remain. A null slot
    /// returns an empty string, not null.
    /// </summary>
    public static async Task<string?> EnsureSlotThumbnailAsync(
        GSLauncherSlot slot,
        IEnumerable<GameData>? library)
    {
        if (slot == null) return string.Empty;
        GameData? match = null;
        if (!string.IsNullOrWhiteSpace(slot.GameId) && library != null)
            match = library.FirstOrDefault(g => g != null &&
                string.Equals(g.ID, slot.GameId, StringComparison.OrdinalIgnoreCase));
        var cover = match != null ? PickCover(match) : null;
        var installFolder = match?.Path;
        // The name is passed on to the icon extractor, so a blank display name is replaced with
        // "game".
        var name = string.IsNullOrWhiteSpace(slot.DisplayName) ? "game" : slot.DisplayName;
        return await EnsureThumbnailAsync(cover, slot.ExePath, installFolder, name);
    }

    private static string BuildLaunchUri(GameData? g)
    {
        if (g == null) return string.Empty;
        if (g.IsSteamGame && !string.IsNullOrWhiteSpace(g.AppId))
            return "steam://rungameid/" + g.AppId;
        return string.Empty;
    }

    private static async Task<string?> EnsureThumbnailAsync(
        string? preferredCover,
        string? exePath,
        string? installFolder,
        string displayName)
    {
        // Sources are tried in a fixed order and the first hit wins, so a valid library cover
        // always beats files found on disk.
        if (CoverFileExists(preferredCover))
            return preferredCover;
        // The install folder is scanned only when the executable's own folder yields no image.
        var folderImg = FindImageInFolder(GetFolder(exePath)) ?? FindImageInFolder(installFolder);
        if (!string.IsNullOrWhiteSpace(folderImg))
            return folderImg;
        if (!string.IsNullOrWhiteSpace(exePath))
        {
            try
            {
                // Extraction errors are swallowed so that the fallback logo can still be returned.
                var ico = await ExeIconExtractor.ExtractAndSaveAsync(exePath!, displayName);
                if (!string.IsNullOrWhiteSpace(ico))
                    return ico;
            }
            catch
            {
            }
        }

        // Can be an empty string when the fallback logo cannot be produced, so callers may receive
        // "" rather than a path.
        return EnsureFallbackLogo();
    }

    /// <summary>
    /// Breadth-first scan from the folder (depth 0) down to depth 3, stopping after 6000 files have
    /// been examined. Directories that cannot be listed are skipped rather than ending the scan. A
    /// missing folder or an unexpected error returns null.
    /// </summary>
    private static string? FindImageInFolder(string? folder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
            var candidates = new List<string>();
            var queue = new Queue<(string dir, int depth)>();
            queue.Enqueue((folder, 0));
            var scanned = 0;
            while (queue.Count > 0 && scanned < 6000)
            {
                var (dir, depth) = queue.Dequeue();
                string[] files;
                try
                {
                    files = Directory.GetFiles(dir);
                }
                catch
                {
                    continue;
                }

                foreach (var f in files)
                {
                    // The counter is checked for each file, so the scan stops partway through a
                    // directory once the cap is passed; the while condition then ends the scan.
                    if (++scanned > 6000) break;
                    var ext = Path.GetExtension(f).ToLowerInvariant();
                    if (Array.IndexOf(ImageExts, ext) >= 0)
                        candidates.Add(f);
                }

                if (depth < 3)
                {
                    string[] subs;
                    try
                    {
                        subs = Directory.GetDirectories(dir);
                    }
                    catch
                    {
                        subs = Array.Empty<string>();
                    }

                    foreach (var s in subs)
                        queue.Enqueue((s, depth + 1));
                }
            }

            if (candidates.Count == 0) return null;
            // The highest score wins and ties go to the larger file. For example, "cover.jpg"
            // (100) beats "logo.png" (75), and of two images scoring 100 the bigger one is chosen.
            return candidates
                .OrderByDescending(ScoreImageName)
                .ThenByDescending(SafeLen)
                .First();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matching is by substring on the lowercased name, and the first matching rule sets the base
    /// score. For example, "game_icon.ico" scores 35 - 15 = 20, while "boxart.png" scores 100.
    /// </summary>
    private static int ScoreImageName(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var s = 50;
        if (name.Contains("cover") || name.Contains("box") || name.Contains("capsule")
            || name.Contains("header") || name.Contains("grid") || name.Contains("poster")
            || name.Contains("library") || name.Contains("art"))
            s = 100;
        else if (name.Contains("logo")) s = 75;
        else if (name.Contains("icon")) s = 35;
        if (ext == ".ico") s -= 15;
        return s;
    }

    /// <summary>
    /// A file whose size cannot be read counts as 0 bytes, so it loses ties.
    /// </summary>
    private static long SafeLen(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch
        {
            return 0;
        }
    }

    private static string? GetFolder(string? exePath)
    {
        try
        {
            return string.IsNullOrWhiteSpace(exePath) ? null : Path.GetDirectoryName(exePath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A relative cover path is resolved against the application base directory, not the current
    /// directory.
    /// </summary>
    private static bool CoverFileExists(string? cover)
    {
        if (string.IsNullOrWhiteSpace(cover)) return false;
        try
        {
            var abs = Path.IsPathRooted(cover) ? cover : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cover);
            return File.Exists(abs);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the cached path when that file still exists. Otherwise it copies the embedded WPF
    /// application resource into img/png under the data folder, but only if that file is not
    /// already there. It returns an empty string when the resource is missing or I/O fails.
    /// </summary>
    private static string EnsureFallbackLogo()
    {
        try
        {
            if (!string.IsNullOrEmpty(_fallbackLogoPath) && File.Exists(_fallbackLogoPath))
                return _fallbackLogoPath;
            var dir = Path.Combine(SettingsService.GetDataFolderPath(), "img", "png");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "GSLFALLBACK.png");
            if (!File.Exists(path))
            {
                var uri = new Uri("pack://application:,,,/img/ssbuttonlogo_blended.png");
                var res = System.Windows.Application.GetResourceStream(uri);
                if (res?.Stream != null)
                {
                    using var stream = res.Stream;
                    using var fs = File.Create(path);
                    stream.CopyTo(fs);
                }
            }

            if (File.Exists(path))
            {
                _fallbackLogoPath = path;
                return path;
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// The first game in enumeration order that passes any check wins. The checks for each game are
    /// its primary executable, then its listed executables, then whether the executable lies under
    /// its install folder. So an earlier game whose folder contains the file beats a later game
    /// with an exact path match.
    /// </summary>
    private static GameData? FindLibraryGameForExe(string exePath, IEnumerable<GameData> library)
    {
        string full;
        try
        {
            full = Path.GetFullPath(exePath);
        }
        catch
        {
            full = exePath;
        }

        foreach (var g in library)
        {
            if (g == null) continue;
            if (PathEquals(g.PrimaryExecutablePath, full)) return g;
            if (g.ExecutablePaths != null)
            {
                foreach (var ep in g.ExecutablePaths)
                    if (PathEquals(ep, full))
                        return g;
            }

            if (!string.IsNullOrWhiteSpace(g.Path))
            {
                try
                {
                    // Trailing separators are trimmed before a backslash is appended, so
                    // "C:\Games\Foo" does not claim "C:\Games\FooBar\run.exe".
                    var root = Path.GetFullPath(g.Path).TrimEnd('\\', '/');
                    if (full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                        return g;
                }
                catch
                {
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Both paths are normalized with GetFullPath and compared without regard to case. If either
    /// side is blank the result is false, and if normalization throws the raw strings are compared
    /// instead.
    /// </summary>
    private static bool PathEquals(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The priority is custom cover, then cover image, then row thumbnail. The empty string
    /// returned when none is set is treated as missing by CoverFileExists.
    /// </summary>
    private static string PickCover(GameData g)
    {
        if (!string.IsNullOrWhiteSpace(g.CustomCoverImagePath))
            return g.CustomCoverImagePath;
        if (!string.IsNullOrWhiteSpace(g.CoverImagePath))
            return g.CoverImagePath;
        if (!string.IsNullOrWhiteSpace(g.RowThumbnailPath))
            return g.RowThumbnailPath;
        return string.Empty;
    }

    /// <summary>
    /// Returns the first candidate that exists on disk. As a last resort it takes the first "*.exe"
    /// in the top level of the install folder, in the order Directory.GetFiles returns them.
    /// </summary>
    private static string ResolveGameExe(GameData? g)
    {
        if (g == null) return string.Empty;
        if (!string.IsNullOrWhiteSpace(g.PrimaryExecutablePath) && File.Exists(g.PrimaryExecutablePath))
            return g.PrimaryExecutablePath;
        if (g.ExecutablePaths != null)
        {
            foreach (var ep in g.ExecutablePaths)
                if (!string.IsNullOrWhiteSpace(ep) && File.Exists(ep))
                    return ep;
        }

        if (!string.IsNullOrWhiteSpace(g.Path) && Directory.Exists(g.Path))
        {
            try
            {
                var any = Directory.GetFiles(g.Path, "*.exe");
                if (any.Length > 0) return any[0];
            }
            catch
            {
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// For example, "my_game-v1.2.exe" becomes "my_game-v1.2" and then "my game v1 2". A name that
    /// is empty after cleanup becomes "Game".
    /// </summary>
    private static string PrettyName(string exePath)
    {
        try
        {
            var n = Path.GetFileNameWithoutExtension(exePath);
            if (string.IsNullOrWhiteSpace(n)) return "Game";
            n = n.Replace('_', ' ').Replace('-', ' ').Replace('.', ' ').Trim();
            return string.IsNullOrWhiteSpace(n) ? "Game" : n;
        }
        catch
        {
            return "Game";
        }
    }
}
