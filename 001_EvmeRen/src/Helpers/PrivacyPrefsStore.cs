/*
 * Stores named boolean preferences in an encrypted JSON dictionary in the data folder. The
 * dictionary is loaded into a static cache the first time any member needs it. All reads and
 * writes share one lock, and SetBool saves the whole dictionary after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers
{
    internal static class PrivacyPrefsStore
    {
        private const string FileName = "PV8RC.sysdat";
        private static Dictionary<string, bool> _cache;
        private static readonly object _lock = new object();

        private static string FilePath =>
            Path.Combine(SettingsService.GetDataFolderPath(), FileName);

        private static Dictionary<string, bool> Load()
        {
            lock (_lock)
            {
                // Once the cache is filled, later calls never read the file again.
                if (_cache != null) return _cache;
                try
                {
                    if (File.Exists(FilePath))
                    {
                        string enc  = File.ReadAllText(FilePath);
                        string json = EncryptionService.DecryptString(enc);
                        if (!string.IsNullOrEmpty(json))
                            _cache = JsonSerializer.Deserialize<Dictionary<string, bool>>(json);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // The file is there but could not be read right now: hand back a temporary
                    // dictionary and leave the cache unset, so the next access reads it again.
                    _cache = null;
                    return new Dictionary<string, bool>(StringComparer.Ordinal);
                }
                catch { _cache = null; }
                // A missing file, or any failure other than the two I/O cases above (bad
                // decryption or bad JSON, for example), ends with an empty cached dictionary. The
                // next SetBool then writes that dictionary back as the whole file.
                if (_cache == null)
                    _cache = new Dictionary<string, bool>(StringComparer.Ordinal);
                return _cache;
            }
        }

        public static bool Has(string key)
        {
            var d = Load();
            // Load has already returned and released the lock, so the lock is taken again to read
            // the dictionary while SetBool may be changing it.
            lock (_lock) { return d.ContainsKey(key); }
        }

        public static bool GetBool(string key, bool def)
        {
            var d = Load();
            lock (_lock) { return d.TryGetValue(key, out bool v) ? v : def; }
        }

        public static void SetBool(string key, bool value)
        {
            lock (_lock)
            {
                // Calling Load inside this lock works because C# locks are re-entrant on the same
                // thread.
                var d = Load();
                d[key] = value;
                // Nothing is written over a file that could not be read.
                if (_cache == null) return;
                try
                {
                    string json = JsonSerializer.Serialize(d);
                    string enc  = EncryptionService.EncryptString(json);
                    var dir = Path.GetDirectoryName(FilePath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // Write failures are swallowed; the new value stays in the cache for the rest
                    // of the session.
                    File.WriteAllText(FilePath, enc);
                }
                catch { }
            }
        }
    }
}
