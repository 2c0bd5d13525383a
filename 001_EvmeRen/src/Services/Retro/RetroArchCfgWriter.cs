using System.IO;
using System.Text;

namespace EvmeRen.Services.Retro;

/// <summary>
/// Edits a retroarch.cfg in place: each given key's line is rewritten as <c>key = "value"</c>,
/// keys the file lacks are appended, and every other line is kept as it is.
/// </summary>
public static class RetroArchCfgWriter
{
    public static void MergeKeys(string cfgPath, IReadOnlyDictionary<string, string> values)
    {
        if (string.IsNullOrEmpty(cfgPath) || values == null || values.Count == 0) return;

        var lines = File.Exists(cfgPath) ? File.ReadAllLines(cfgPath).ToList() : new List<string>();
        var pending = new Dictionary<string, string>(values, StringComparer.Ordinal);

        for (int i = 0; i < lines.Count; i++)
        {
            var key = KeyOf(lines[i]);
            if (key != null && pending.TryGetValue(key, out var value))
            {
                lines[i] = Format(key, value);
                pending.Remove(key);
            }
        }
        foreach (var kv in values)
            if (pending.ContainsKey(kv.Key)) lines.Add(Format(kv.Key, kv.Value));

        var dir = Path.GetDirectoryName(cfgPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllLines(cfgPath, lines, new UTF8Encoding(false));
    }

    /// <summary>Copies the file to <c>retroarch.cfg.bak</c> beside it, replacing an older copy.</summary>
    public static void BackupIfExists(string cfgPath)
    {
        try
        {
            if (!string.IsNullOrEmpty(cfgPath) && File.Exists(cfgPath))
                File.Copy(cfgPath, cfgPath + ".bak", true);
        }
        catch { /* best-effort */ }
    }

    private static string? KeyOf(string line)
    {
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0 || trimmed[0] == '#') return null;
        int eq = trimmed.IndexOf('=');
        return eq > 0 ? trimmed[..eq].Trim() : null;
    }

    private static string Format(string key, string value) => $"{key} = \"{value}\"";
}
