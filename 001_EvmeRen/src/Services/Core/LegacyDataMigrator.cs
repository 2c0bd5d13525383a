using System.IO;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Retro;

namespace EvmeRen.Services.Core;

/// <summary>
/// Carries data written before accounts had their own folders into the signed-in account's
/// folder (Data/Users/{code}/) the first time that account is resolved on this PC.
/// </summary>
public static class LegacyDataMigrator
{
    /// <summary>
    /// Copies the files at the root of the global Data folder into the account folder while the
    /// account folder holds no files yet and no other account on this PC has data (the legacy
    /// data belongs to the first account). The root copies stay, so the signed-out store keeps
    /// its data; a file already in the account folder is never overwritten.
    /// </summary>
    public static void MigrateRootIntoUserFolderIfNeeded(long userId)
    {
        string root = SettingsService.GetGlobalDataFolderPath();
        string userDir = UserFolder(userId);
        if (Directory.Exists(userDir) && Directory.EnumerateFiles(userDir).Any()) return;
        string users = Path.Combine(root, "Users");
        if (Directory.Exists(users) && Directory.EnumerateDirectories(users)
                .Any(d => !string.Equals(Path.GetFullPath(d), Path.GetFullPath(userDir), StringComparison.OrdinalIgnoreCase)
                          && Directory.EnumerateFiles(d).Any())) return;
        var files = Directory.GetFiles(root);
        if (files.Length == 0) return;
        Directory.CreateDirectory(userDir);
        int copied = 0;
        foreach (var src in files)
        {
            var dest = Path.Combine(userDir, Path.GetFileName(src));
            if (File.Exists(dest)) continue;
            try { File.Copy(src, dest); copied++; } catch { }
        }
        try { CrashLogger.Breadcrumb($"LegacyDataMigrator: copied {copied} root file(s) into the account folder"); } catch { }
    }

    /// <summary>
    /// Moves the shared Retro folder (library, ROMS, Images, Consoles) under the application
    /// folder into the account's Retro folder while the account has no retro library yet. It is a
    /// move, matching RetroPaths, which rewrites stored ROM and media paths to the account folder.
    /// </summary>
    public static void MigrateLegacyRetroIfNeeded(long userId)
    {
        string legacy = RetroPaths.GetLegacySharedBase();
        if (!Directory.Exists(legacy)) return;
        string target = Path.Combine(UserFolder(userId), "Retro");
        if (File.Exists(Path.Combine(target, "RL5MK.sysdat")) || File.Exists(Path.Combine(target, "library.ssdat"))) return;
        if (!File.Exists(Path.Combine(legacy, "RL5MK.sysdat")) && !File.Exists(Path.Combine(legacy, "library.ssdat"))) return;
        Directory.CreateDirectory(target);
        foreach (var entry in Directory.EnumerateFileSystemEntries(legacy).ToList())
        {
            var dest = Path.Combine(target, Path.GetFileName(entry));
            try
            {
                if (Directory.Exists(entry)) MoveDirectory(entry, dest);
                else if (!File.Exists(dest)) File.Move(entry, dest);
            }
            catch { }
        }
        try { CrashLogger.Breadcrumb("LegacyDataMigrator: moved the shared Retro folder into the account folder"); } catch { }
    }

    private static string UserFolder(long userId)
        => Path.Combine(SettingsService.GetGlobalDataFolderPath(), "Users", SettingsService.GetAccountFolderCode(userId));

    // Whole-folder move when the target is free; otherwise entry by entry, keeping what is there.
    private static void MoveDirectory(string src, string dest)
    {
        if (!Directory.Exists(dest)) { Directory.Move(src, dest); return; }
        foreach (var file in Directory.GetFiles(src))
        {
            var to = Path.Combine(dest, Path.GetFileName(file));
            if (!File.Exists(to)) File.Move(file, to);
        }
        foreach (var dir in Directory.GetDirectories(src))
            MoveDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)));
    }
}
