using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EvmeRen.Services.Platform.Executables;

/// <summary>
/// Shared rules for finding a game's executable inside its install folder: which .exe files are
/// tools rather than the game (installers, crash reporters, redistributables, launchers), how the
/// remaining ones are ranked against the game's name, and when the pick is sure enough to use
/// without asking.
/// </summary>
public static class ExecutableScanHeuristics
{
    private const int MaxDepth = 4;
    private const int MaxCandidates = 200;

    private static readonly string[] ExcludedNameTokens =
    {
        "unins", "uninstall", "setup", "install", "redist", "vcredist", "vc_redist", "dxsetup", "dotnet",
        "crash", "crashpad", "reporter", "errorreport", "bugreport", "updater", "update", "patcher",
        "easyanticheat", "battleye", "be_service", "anticheat", "cefprocess", "cefsharp", "webhelper",
        "unitycrashhandler", "ue4prereq", "prereq", "helper", "config", "settings", "benchmark",
        "dedicated", "server", "touchup", "activation", "notification", "overlay", "vrmonitor",
    };

    private static readonly string[] ExcludedFolderTokens =
    {
        "redist", "_commonredist", "directx", "dotnet", "prereq", "installer", "support", "easyanticheat",
        "battleye", "__installer", "crashreport", "tools", "engine\\binaries\\thirdparty",
    };

    /// <summary>True when the exe looks like a tool or prerequisite, by its file name or a folder on its path.</summary>
    public static bool IsExcluded(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return true;
        string file = Path.GetFileNameWithoutExtension(exePath).ToLowerInvariant();
        if (ExcludedNameTokens.Any(t => file.Contains(t))) return true;
        string dir = (Path.GetDirectoryName(exePath) ?? string.Empty).ToLowerInvariant();
        var parts = dir.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return parts.Any(p => ExcludedFolderTokens.Any(t => !t.Contains('\\') && p.Contains(t)))
            || dir.Replace('/', '\\').Contains("engine\\binaries\\thirdparty");
    }

    /// <summary>The non-excluded .exe files under a folder, shallow ones first, at most four levels deep.</summary>
    public static List<string> EnumerateCandidates(string folder)
    {
        var found = new List<string>();
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return found;
        var queue = new Queue<(string Dir, int Depth)>();
        queue.Enqueue((folder, 0));
        while (queue.Count > 0 && found.Count < MaxCandidates)
        {
            var (dir, depth) = queue.Dequeue();
            string[] files;
            try { files = Directory.GetFiles(dir, "*.exe"); }
            catch { continue; }
            foreach (string f in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (!IsExcluded(f)) found.Add(f);
                if (found.Count >= MaxCandidates) break;
            }
            if (depth >= MaxDepth) continue;
            string[] subs;
            try { subs = Directory.GetDirectories(dir); }
            catch { continue; }
            foreach (string s in subs.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)) queue.Enqueue((s, depth + 1));
        }
        return found;
    }

    /// <summary>
    /// The candidate that best matches the game: a name match wins, then a shipping/64-bit build
    /// in a binaries folder, then the shallowest and largest file. Null for no candidates.
    /// </summary>
    public static string? PickBest(IReadOnlyList<string> candidates, string gameName)
    {
        if (candidates == null || candidates.Count == 0) return null;
        return candidates.OrderByDescending(c => Score(c, gameName)).ThenBy(c => Depth(c)).ThenByDescending(SafeLength).FirstOrDefault();
    }

    /// <summary>
    /// Sure enough to use without asking: one candidate only, or the pick's file name matches the
    /// game's name.
    /// </summary>
    public static bool IsConfident(IReadOnlyList<string> candidates, string primaryPath, string gameName)
    {
        if (candidates == null || candidates.Count == 0 || string.IsNullOrWhiteSpace(primaryPath)) return false;
        if (candidates.Count == 1) return true;
        return NameMatches(Path.GetFileNameWithoutExtension(primaryPath), gameName);
    }

    private static int Score(string path, string gameName)
    {
        int score = 0;
        string file = Path.GetFileNameWithoutExtension(path);
        if (NameMatches(file, gameName)) score += 100;
        string lower = path.ToLowerInvariant();
        if (lower.Contains("shipping")) score += 20;
        if (lower.Contains("win64") || lower.Contains("x64") || lower.EndsWith("64.exe")) score += 10;
        if (lower.Contains("launcher")) score -= 30;
        if (lower.Contains("debug") || lower.Contains("test")) score -= 20;
        return score;
    }

    private static bool NameMatches(string fileName, string gameName)
    {
        string a = Compact(fileName), b = Compact(gameName);
        if (a.Length < 3 || b.Length < 3) return false;
        if (a == b || b.StartsWith(a) || a.StartsWith(b)) return true;
        // Initials: "Grand Theft Auto V" and "gtav".
        string initials = new string((gameName ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToLowerInvariant(w[0])).Where(char.IsLetterOrDigit).ToArray());
        return initials.Length >= 2 && a.StartsWith(initials);
    }

    private static string Compact(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        foreach (char c in s) if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    private static int Depth(string path) => path.Count(c => c == '\\' || c == '/');

    private static long SafeLength(string path)
    {
        try { return new FileInfo(path).Length; } catch { return 0; }
    }
}
