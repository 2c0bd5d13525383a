using System.Diagnostics;
using System.IO;
using EvmeRen.Models;

namespace EvmeRen.Helpers;

/// <summary>
/// Opens a game's install folder in Explorer, selecting the executable inside it when known.
/// </summary>
public static class GameFolderOpener
{
    /// <summary>
    /// Opens the folder for a scanned game. The stored Path is sometimes an executable rather
    /// than the folder, so the value is tried first, then the known executables.
    /// </summary>
    public static bool Reveal(GameData? game)
    {
        if (game == null) return false;

        // Try the stored path, then the primary executable, then every known executable.
        // Anything we can't resolve falls through to the next candidate.
        var candidates = new List<string?>();
        candidates.Add(game.Path);
        candidates.Add(game.PrimaryExecutablePath);
        if (game.ExecutablePaths != null) candidates.AddRange(game.ExecutablePaths);

        foreach (var candidate in candidates)
        {
            if (Reveal(candidate)) return true;
        }
        return false;
    }

    /// <summary>
    /// Opens a folder or selects a file in Explorer. Returns false rather than throwing,
    /// so a stray path can never crash the Details page or surface a dialog.
    /// </summary>
    public static bool Reveal(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        try
        {
            if (Directory.Exists(path))
            {
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                return true;
            }

            if (File.Exists(path))
            {
                // /select highlights the file rather than opening it, which is what we want
                // if this absolute executable path is still known and valid.
                Process.Start("explorer.exe", $"/select,\"{path}\"");
                return true;
            }

            // Stale execution metadata is expected: the user may have moved/renamed the game since
            // the last scan. Open the nearest existing parent instead of surfacing a dead drive letter.
            var parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
            {
                Process.Start(new ProcessStartInfo { FileName = parent, UseShellExecute = true });
                return true;
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("GameFolderOpener.Reveal (suppressed): " + ex.Message);
        }

        return false;
    }
}
