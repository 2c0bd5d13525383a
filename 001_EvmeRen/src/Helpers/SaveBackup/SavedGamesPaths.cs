using System;
using System.IO;
using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Helpers.SaveBackup;

/// <summary>
/// Where save backups live: Documents\EvmeRen\Saved Games\&lt;game name&gt;\&lt;yyyy-MM-dd_HH-mm-ss&gt;.
/// The per-game folder is derived from the game's name, so several rows with one name share it
/// and a rename must move it (<see cref="TryRenameGameFolder"/>).
/// </summary>
public static class SavedGamesPaths
{
    public static string GetSavedGamesRoot()
    {
        string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(docs)) docs = AppContext.BaseDirectory;
        string root = Path.Combine(docs, "EvmeRen", "Saved Games");
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>The game's folder name: its name with characters a file name can't hold removed; empty for a blank name.</summary>
    public static string GetGameFolderName(GameData game)
    {
        string name = (game?.Name ?? string.Empty).Trim();
        if (name.Length == 0) return string.Empty;
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
        var chars = name.Where(c => !invalid.Contains(c) && !char.IsControl(c)).ToArray();
        // Windows drops trailing dots and spaces from folder names, so they are trimmed here too.
        return new string(chars).Trim().TrimEnd('.', ' ');
    }

    public static string GetGameFolder(GameData game)
    {
        string name = GetGameFolderName(game);
        return Path.Combine(GetSavedGamesRoot(), name.Length > 0 ? name : "Unnamed game");
    }

    /// <summary>
    /// Moves a game's backups from one folder name to another. When the new folder already exists,
    /// snapshots are moved in one by one and names already there are left in place. False when
    /// nothing was moved.
    /// </summary>
    public static bool TryRenameGameFolder(string oldFolderName, string newFolderName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(oldFolderName) || string.IsNullOrWhiteSpace(newFolderName)) return false;
            if (string.Equals(oldFolderName, newFolderName, StringComparison.Ordinal)) return false;
            string root = GetSavedGamesRoot();
            string from = Path.Combine(root, oldFolderName);
            string to = Path.Combine(root, newFolderName);
            if (!Directory.Exists(from)) return false;
            if (!Directory.Exists(to))
            {
                // A case-only rename on a case-insensitive disk goes through a temporary name.
                if (string.Equals(oldFolderName, newFolderName, StringComparison.OrdinalIgnoreCase))
                {
                    string temp = to + "_" + Guid.NewGuid().ToString("N");
                    Directory.Move(from, temp);
                    Directory.Move(temp, to);
                }
                else Directory.Move(from, to);
                return true;
            }
            bool moved = false;
            foreach (string snap in Directory.GetDirectories(from))
            {
                string target = Path.Combine(to, Path.GetFileName(snap));
                if (Directory.Exists(target)) continue;
                Directory.Move(snap, target);
                moved = true;
            }
            if (!Directory.EnumerateFileSystemEntries(from).Any()) Directory.Delete(from);
            return moved;
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("SavedGamesPaths.TryRenameGameFolder (suppressed): " + ex.Message);
            return false;
        }
    }
}
