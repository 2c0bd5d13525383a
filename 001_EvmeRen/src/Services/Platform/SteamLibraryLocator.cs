/*
 * Builds the list of Steam library roots and maps install folders to app ids. Candidate roots come
 * from saved settings, then the Steam path in the registry and its libraryfolders.vdf files, then
 * fixed subfolders on every ready fixed drive. A candidate is kept only if it has a "steamapps"
 * folder, and roots are deduplicated by full path without regard to case, in the order found.
 * Every source and every drive is wrapped separately, so one failure only drops its own
 * candidates.
 */
using System.IO;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using Microsoft.Win32;

namespace EvmeRen.Services.Platform;

public static class SteamLibraryLocator
{
    /// <summary>
    /// Each entry is joined to every fixed drive root, so "D:\" gives "D:\SteamLibrary", "D:\Steam"
    /// and so on.
    /// </summary>
    private static readonly string[] PerDriveSubPaths =
    {
        "SteamLibrary",
        "Steam",
        Path.Combine("Games", "Steam"),
        Path.Combine("Program Files (x86)", "Steam"),
        Path.Combine("Program Files", "Steam")
    };

    public static IReadOnlyList<string> GetLibraryRoots()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var roots = new List<string>();

        void Add(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            string full;
            try { full = Path.GetFullPath(path); }
            catch { return; }
            // A path is marked as seen before the steamapps check, so a rejected folder is not
            // checked again when a later source lists it.
            if (!seen.Add(full)) return;
            try
            {
                if (Directory.Exists(Path.Combine(full, "steamapps")))
                    roots.Add(full);
            }
            catch { }
        }

        try
        {
            foreach (var saved in SettingsService.LoadAllSteamLibrariesFromSettings()) Add(saved);
        }
        catch { }

        try
        {
            var steamPath = GetSteamPathFromRegistry();
            if (!string.IsNullOrWhiteSpace(steamPath))
            {
                Add(steamPath);
                foreach (var lib in ParseLibraryFoldersVdf(steamPath)) Add(lib);
            }
        }
        catch { }

        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    var root = drive.RootDirectory.FullName;
                    foreach (var rel in PerDriveSubPaths)
                        Add(Path.Combine(root, rel));
                }
                catch { }
            }
        }
        catch { }

        return roots;
    }

    /// <summary>
    /// Keys are install folder names, compared without regard to case, and values are app id
    /// strings. When two manifests share an install folder, the first one read wins. Unreadable
    /// manifests are skipped, and a missing folder gives an empty map.
    /// </summary>
    public static Dictionary<string, string> GetInstallDirToAppIdMap(string steamappsPath)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var acf in Directory.GetFiles(steamappsPath, "appmanifest_*.acf"))
            {
                try
                {
                    var fields = SteamHelper.ParseAcfManifest(acf);
                    if (fields.TryGetValue("installdir", out var installDir)
                        && fields.TryGetValue("appid", out var appId)
                        && !string.IsNullOrWhiteSpace(installDir)
                        && !string.IsNullOrWhiteSpace(appId)
                        && !map.ContainsKey(installDir))
                    {
                        map[installDir] = appId;
                    }
                }
                catch { }
            }
        }
        catch { }
        return map;
    }

    private static string? GetSteamPathFromRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // The registry value may use forward slashes, and they are turned into backslashes.
            if (key?.GetValue("SteamPath") is string p && !string.IsNullOrWhiteSpace(p))
                return p.Replace('/', '\\');
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reads lines rather than parsing VDF. A line counts when its first quoted token is "path",
    /// and its second quoted token is the value, with doubled backslashes turned into single ones.
    /// Example: "path" "D:\\SteamLibrary" gives D:\SteamLibrary. Both file locations are read, and
    /// duplicates are removed later by Add.
    /// </summary>
    private static IEnumerable<string> ParseLibraryFoldersVdf(string steamPath)
    {
        var pathVdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
        var configVdf = Path.Combine(steamPath, "config", "libraryfolders.vdf");
        var results = new List<string>();

        foreach (var vdfPath in new[] { pathVdf, configVdf })
        {
            try
            {
                if (!File.Exists(vdfPath)) continue;
                foreach (var line in File.ReadAllLines(vdfPath))
                {
                    var trimmed = line.Trim();
                    var q1 = trimmed.IndexOf('"');
                    if (q1 < 0) continue;
                    var q2 = trimmed.IndexOf('"', q1 + 1);
                    if (q2 < 0) continue;
                    var key = trimmed[(q1 + 1)..q2];
                    if (!key.Equals("path", StringComparison.OrdinalIgnoreCase)) continue;

                    var q3 = trimmed.IndexOf('"', q2 + 1);
                    if (q3 < 0) continue;
                    var q4 = trimmed.IndexOf('"', q3 + 1);
                    if (q4 < 0) continue;
                    var value = trimmed[(q3 + 1)..q4].Replace("\\\\", "\\");
                    if (!string.IsNullOrWhiteSpace(value)) results.Add(value);
                }
            }
            catch { }
        }

        return results;
    }
}
