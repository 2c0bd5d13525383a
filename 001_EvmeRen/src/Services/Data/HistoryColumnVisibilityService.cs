/*
 * Stores a map from keys to visibility flags as encrypted JSON in a file under the data folder.
 * Load returns null when the file is missing, decrypts to nothing, or any step fails, so callers
 * can treat null as "no saved preferences".
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Data;

public static class HistoryColumnVisibilityService
{
    private static string FilePath => Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "HVK7Q.sysdat");

    public static Dictionary<string, bool>? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var encrypted = File.ReadAllText(FilePath);
            var json = EncryptionService.DecryptString(encrypted);
            if (string.IsNullOrEmpty(json)) return null;
            return JsonSerializer.Deserialize<Dictionary<string, bool>>(json);
        }
        catch { return null; }
    }

    public static void Save(Dictionary<string, bool> visibilityByKey)
    {
        try
        {
            // A null map writes nothing, and I/O or encryption errors are swallowed, so the
            // previous file stays in place.
            if (visibilityByKey == null) return;
            var json = JsonSerializer.Serialize(visibilityByKey, JsonOptionsProvider.Indented);
            var encrypted = EncryptionService.EncryptString(json);
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, encrypted);
        }
        catch { }
    }
}
