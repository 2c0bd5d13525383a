using System.Diagnostics;
using System.IO;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Executables;

/// <summary>
/// Single place that proves "this launch was the real game" so it can teach its exe back to
/// the game. Confirmation requires the launched process image to live under the game's known
/// install dir, so an unrelated opened .exe or an installer can't confirm the game.
/// </summary>
public static class LaunchCaptureHelper
{
    /// <summary>
    /// Raised only when a capture actually changed the game's primary exe, its exe list or its
    /// confirmed flag, so a repeat launch of the same exe stays silent.
    /// </summary>
    public static event Action<GameData>? ExeLearned;

    /// <summary>
    /// Main call: read the process's image path and learn the exe. No-op when the image can't
    /// be read.
    /// </summary>
    public static void CaptureFromProcess(GameData game, Process? proc)
    {
        if (game == null || proc == null) return;
        CaptureFromImagePath(game, ReadProcessImagePath(proc));
    }

    /// <summary>
    /// Reads the image path of the given process. Returns null when it is not readable.
    /// </summary>
    public static string? ReadProcessImagePath(Process? proc)
    {
        if (proc == null) return null;
        int pid;
        // Reading Id throws once the process object is not associated with a running process, so
        // that case counts as unreadable.
        try { pid = proc.Id; } catch (Exception) { return null; }
        string? image = ProcessImagePath.Get(pid);
        return string.IsNullOrWhiteSpace(image) ? null : image;
    }

    /// <summary>
    /// Learn directly from an image path we already have (no Process needed).
    /// </summary>
    public static void CaptureFromImagePath(GameData game, string? imagePath)
    {
        if (game == null) return;
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath)) return;

        string installDir = ResolveInstallDir(game);
        // A game with no resolvable install folder can never be confirmed, so an exe launched from
        // elsewhere cannot teach itself to the game.
        if (string.IsNullOrWhiteSpace(installDir) || !IsUnder(imagePath, installDir)) return;

        bool changed = false;
        if (!string.Equals(game.PrimaryExecutablePath, imagePath, StringComparison.OrdinalIgnoreCase))
        {
            game.PrimaryExecutablePath = imagePath;
            changed = true;
        }
        // The list is created lazily; the path is added only once, comparing case-insensitively as
        // Windows paths do.
        game.ExecutablePaths ??= new List<string>();
        if (!game.ExecutablePaths.Any(p => string.Equals(p, imagePath, StringComparison.OrdinalIgnoreCase)))
        {
            game.ExecutablePaths.Add(imagePath);
            changed = true;
        }
        if (!game.ExeConfirmed)
        {
            game.ExeConfirmed = true;
            changed = true;
        }

        if (changed) ExeLearned?.Invoke(game);
    }

    private static string ResolveInstallDir(GameData game)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(game.Path)) return string.Empty;
            // An existing folder is used as is; otherwise the value is treated as a file path and
            // its parent folder becomes the root.
            if (Directory.Exists(game.Path)) return game.Path;
            // game.Path is usually already the installed FOLDER; fall back to its parent only when
            // the value is actually a file path.
            string? parent = Path.GetDirectoryName(game.Path);
            return parent ?? string.Empty;
        }
        catch (Exception) { return string.Empty; }
    }

    private static bool IsUnder(string imagePath, string installDir)
    {
        // Trailing separators are stripped so "C:\Games\X\" and "C:\Games\X" both match; a path
        // that is only separators leaves nothing and is rejected.
        string root = installDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.IsNullOrEmpty(root)) return false;
        // A separator is required after the root so "C:\Games\X2\a.exe" is not taken as under
        // "C:\Games\X".
        return imagePath.Equals(root, StringComparison.OrdinalIgnoreCase)
            || imagePath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || imagePath.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
