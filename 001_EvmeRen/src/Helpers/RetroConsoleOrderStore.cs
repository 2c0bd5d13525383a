using System.IO;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers;

/// <summary>
/// The order of the console rows in the retro sidebar, as the user dragged them: platform ids,
/// first row first. Kept in its own encrypted file; Clear drops it and raises OrderReset so the
/// sidebar goes back to catalog order. All operations are best-effort.
/// </summary>
public static class RetroConsoleOrderStore
{
    private static readonly object _lock = new();

    private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), "RO3CS.sysdat");

    public static event Action? OrderReset;

    public static IReadOnlyList<string> Load()
    {
        lock (_lock) return RetroIdListFile.Read(FilePath);
    }

    public static void Save(IEnumerable<string> platformIds)
    {
        lock (_lock) RetroIdListFile.Write(FilePath, platformIds);
    }

    public static void Clear()
    {
        lock (_lock)
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch { /* best-effort */ }
        }
        OrderReset?.Invoke();
    }
}

/// <summary>
/// The consoles the user hid from the retro sidebar (platform ids), in their own encrypted file.
/// </summary>
public static class RetroHiddenSystemsStore
{
    private static readonly object _lock = new();

    private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), "RH5SY.sysdat");

    public static IReadOnlyList<string> Load()
    {
        lock (_lock) return RetroIdListFile.Read(FilePath);
    }

    public static void Hide(string platformId)
    {
        if (string.IsNullOrWhiteSpace(platformId)) return;
        lock (_lock)
        {
            var ids = RetroIdListFile.Read(FilePath).ToList();
            if (ids.Contains(platformId, StringComparer.OrdinalIgnoreCase)) return;
            ids.Add(platformId);
            RetroIdListFile.Write(FilePath, ids);
        }
    }

    public static void Unhide(string platformId)
    {
        if (string.IsNullOrWhiteSpace(platformId)) return;
        lock (_lock)
        {
            var ids = RetroIdListFile.Read(FilePath).ToList();
            if (ids.RemoveAll(i => string.Equals(i, platformId, StringComparison.OrdinalIgnoreCase)) > 0)
                RetroIdListFile.Write(FilePath, ids);
        }
    }
}

/// <summary>An encrypted JSON list of ids; an absent or unreadable file reads as empty.</summary>
internal static class RetroIdListFile
{
    public static IReadOnlyList<string> Read(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var json = EncryptionService.DecryptString(File.ReadAllText(path));
                if (!string.IsNullOrWhiteSpace(json))
                    return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
            }
        }
        catch
        {
            // Best-effort
        }
        return new List<string>();
    }

    public static void Write(string path, IEnumerable<string> ids)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(ids.Where(i => !string.IsNullOrWhiteSpace(i)).ToList());
            File.WriteAllText(path, EncryptionService.EncryptString(json));
        }
        catch
        {
            // Best-effort: the order or hidden set is lost for this session only
        }
    }
}
