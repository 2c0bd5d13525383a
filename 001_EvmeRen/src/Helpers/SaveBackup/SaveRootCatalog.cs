using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EvmeRen.Models;
using EvmeRen.Services.Platform;

namespace EvmeRen.Helpers.SaveBackup;

/// <summary>
/// The places a PC game keeps its saves, for the save-location resolver: the generic per-user
/// roots with the kind each is recorded under, and the game-specific folders (Steam Cloud
/// userdata, Xbox app package saves, Unity and Unreal layouts, save folders in the install).
/// Every method answers with existing folders only and never throws.
/// </summary>
public static class SaveRootCatalog
{
    public sealed record SaveRoot(string Path, string Kind);

    private static readonly string[] InstallSaveFolderNames =
        { "save", "saves", "savegame", "savegames", "saved", "savedata", "profiles", "userdata" };

    public static IReadOnlyList<SaveRoot> GetGenericRoots()
    {
        var list = new List<SaveRoot>();
        string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(docs))
        {
            Add(Path.Combine(docs, "My Games"), "my_games");
            Add(Path.Combine(docs, "SavedGames"), "saved_games_docs");
            Add(Path.Combine(docs, "Saved Games"), "saved_games_docs");
            Add(docs, "documents");
        }
        if (!string.IsNullOrWhiteSpace(local)) Add(Path.Combine(Path.GetDirectoryName(local) ?? local, "LocalLow"), "locallow");
        Add(local, "appdata_local");
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "appdata_roaming");
        if (!string.IsNullOrWhiteSpace(home)) Add(Path.Combine(home, "Saved Games"), "saved_games");
        Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "programdata");
        string? pub = Environment.GetEnvironmentVariable("PUBLIC");
        if (!string.IsNullOrWhiteSpace(pub)) Add(Path.Combine(pub, "Documents"), "public_documents");
        return list;

        void Add(string? path, string kind)
        {
            try { if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) list.Add(new SaveRoot(path, kind)); }
            catch { }
        }
    }

    /// <summary>userdata\&lt;account&gt;\&lt;appid&gt;\remote under each Steam root, for a Steam game with a numeric app id.</summary>
    public static IReadOnlyList<string> GetSteamUserdataFolders(GameData game)
    {
        var found = new List<string>();
        try
        {
            if (game == null || !string.Equals((game.Platform ?? string.Empty).Trim(), "Steam", StringComparison.OrdinalIgnoreCase)) return found;
            string appId = (game.AppId ?? string.Empty).Trim();
            if (!long.TryParse(appId, out _)) return found;
            foreach (string root in SteamLibraryLocator.GetLibraryRoots())
            {
                string userdata = Path.Combine(root, "userdata");
                if (!Directory.Exists(userdata)) continue;
                foreach (string account in Directory.GetDirectories(userdata))
                {
                    string remote = Path.Combine(account, appId, "remote");
                    if (Directory.Exists(remote)) found.Add(remote);
                }
            }
        }
        catch { }
        return found;
    }

    /// <summary>Packages\&lt;family&gt;\SystemAppData\wgs for an Xbox app game with a package family name.</summary>
    public static IReadOnlyList<string> GetXboxPackageFolders(GameData game)
    {
        var found = new List<string>();
        try
        {
            string family = (game?.PackageFamilyName ?? string.Empty).Trim();
            if (family.Length == 0) return found;
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string wgs = Path.Combine(local, "Packages", family, "SystemAppData", "wgs");
            if (Directory.Exists(wgs)) found.Add(wgs);
        }
        catch { }
        return found;
    }

    /// <summary>LocalLow\&lt;company&gt;\&lt;product&gt; folders whose product (or company) name matches the game.</summary>
    public static IReadOnlyList<string> GetUnityCandidates(GameData game)
    {
        var found = new List<string>();
        try
        {
            var tokens = NameTokens(game);
            if (tokens.Count == 0) return found;
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string localLow = Path.Combine(Path.GetDirectoryName(local) ?? local, "LocalLow");
            if (!Directory.Exists(localLow)) return found;
            foreach (string company in Directory.GetDirectories(localLow))
            {
                foreach (string product in SafeDirs(company))
                {
                    if (Matches(Path.GetFileName(product), tokens)) found.Add(product);
                }
            }
        }
        catch { }
        return found;
    }

    /// <summary>LocalAppData\&lt;project&gt;\Saved (and its SaveGames) for an Unreal project named like the game or its exe.</summary>
    public static IReadOnlyList<string> GetUnrealCandidates(GameData game)
    {
        var found = new List<string>();
        try
        {
            var tokens = NameTokens(game);
            if (tokens.Count == 0) return found;
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (string project in SafeDirs(local))
            {
                if (!Matches(Path.GetFileName(project), tokens)) continue;
                string saveGames = Path.Combine(project, "Saved", "SaveGames");
                string saved = Path.Combine(project, "Saved");
                if (Directory.Exists(saveGames)) found.Add(saveGames);
                else if (Directory.Exists(saved)) found.Add(saved);
            }
        }
        catch { }
        return found;
    }

    /// <summary>The install folder itself plus save-named folders one or two levels inside it.</summary>
    public static IReadOnlyList<string> GetInstallFolderSaveCandidates(GameData game)
    {
        var found = new List<string>();
        try
        {
            string install = (game?.Path ?? string.Empty).Trim();
            if (install.Length == 0 || !Directory.Exists(install)) return found;
            found.Add(install);
            foreach (string dir in SafeDirs(install))
            {
                if (IsSaveFolderName(dir)) found.Add(dir);
                foreach (string inner in SafeDirs(dir))
                    if (IsSaveFolderName(inner)) found.Add(inner);
            }
        }
        catch { }
        return found;
    }

    private static bool IsSaveFolderName(string dir)
        => InstallSaveFolderNames.Contains(Path.GetFileName(dir).Replace(" ", string.Empty), StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<string> SafeDirs(string dir)
    {
        try { return Directory.Exists(dir) ? Directory.GetDirectories(dir) : Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }

    private static List<string> NameTokens(GameData game)
    {
        var tokens = new List<string>();
        void Add(string? s)
        {
            string t = Normalize(s);
            if (t.Length >= 3 && !tokens.Contains(t)) tokens.Add(t);
        }
        Add(game?.Name);
        try { if (!string.IsNullOrWhiteSpace(game?.PrimaryExecutablePath)) Add(Path.GetFileNameWithoutExtension(game.PrimaryExecutablePath)); }
        catch { }
        return tokens;
    }

    private static bool Matches(string folderName, List<string> tokens)
    {
        string n = Normalize(folderName);
        return n.Length >= 3 && tokens.Any(t => n == t || n.Contains(t) || t.Contains(n));
    }

    private static string Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        foreach (char c in s.ToLowerInvariant())
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }
}
