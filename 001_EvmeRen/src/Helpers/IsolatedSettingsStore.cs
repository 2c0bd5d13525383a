/*
 * Keeps a small settings dictionary in its own encrypted file in the data folder, loaded lazily
 * and cached. On the first load with no file present, it copies the listed keys from the shared
 * settings and writes them out only if at least one was found. ReadFromDisk maps JSON values to
 * .NET values, and Persist serializes the whole dictionary, encrypts it and writes it atomically.
 * One lock guards the cache. InvalidateCache and ResetToDefaults clear the cache so that the next
 * access loads again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers;

public sealed class IsolatedSettingsStore
{
    private readonly string _fileName;
    /// <summary>
    /// Keys copied from the shared settings, and only when this store's file does not exist yet.
    /// </summary>
    private readonly string[] _migrateKeys;
    /// <summary>
    /// Null means not loaded. It also stays null while an existing file fails to read, which is how
    /// Set and SetMany know not to write. Keys compare ordinally, so they are case-sensitive.
    /// </summary>
    private Dictionary<string, object?>? _cache;
    /// <summary>
    /// Monitor locks are reentrant, so Set and SetMany can call Load while already holding this
    /// lock.
    /// </summary>
    private readonly object _lock = new();

    public IsolatedSettingsStore(string fileName, params string[] migrateKeys)
    {
        _fileName = fileName;
        // An explicit null passed for the params array becomes an empty array.
        _migrateKeys = migrateKeys ?? Array.Empty<string>();
    }

    /// <summary>
    /// Recomputed on every use, so it follows whatever SettingsService.GetDataFolderPath returns at
    /// that moment.
    /// </summary>
    private string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), _fileName);

    private Dictionary<string, object?> Load()
    {
        lock (_lock)
        {
            if (_cache != null) return _cache;

            if (File.Exists(FilePath))
            {
                // A file that exists but cannot be read or parsed gives an empty, uncached view rather
                // than falling back to migration; the next call reads the file again.
                var loaded = ReadFromDisk(FilePath);
                if (loaded == null) return new Dictionary<string, object?>(StringComparer.Ordinal);
                _cache = loaded;
                return _cache;
            }

            var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
            try
            {
                // A failure here is swallowed and leaves the dictionary empty. For example, with
                // migrate keys A and B and old settings holding only A, the file gets just A.
                var old = SettingsService.LoadSettings();
                foreach (var key in _migrateKeys)
                {
                    if (old.TryGetValue(key, out var v)) dict[key] = v;
                }
            }
            catch { }

            _cache = dict;
            // An empty result is cached but no file is created, so the next process start tries
            // migration again.
            if (dict.Count > 0) Persist(dict);

            return _cache;
        }
    }

    /// <summary>
    /// Returns null on empty content or any exception, including a JSON root that is not an object,
    /// because EnumerateObject throws on one.
    /// </summary>
    private static Dictionary<string, object?>? ReadFromDisk(string path)
    {
        try
        {
            var raw = SecureFileService.ReadDecryptedWithBackup(path);
            if (string.IsNullOrEmpty(raw)) return null;
            var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
            using var doc = JsonDocument.Parse(raw);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                switch (prop.Value.ValueKind)
                {
                    case JsonValueKind.String: dict[prop.Name] = prop.Value.GetString() ?? ""; break;
                    case JsonValueKind.True: dict[prop.Name] = true; break;
                    case JsonValueKind.False: dict[prop.Name] = false; break;
                    // Every number becomes a double. A stored 3 reads back as 3.0, so Get<int>
                    // finds no match and returns its default.
                    case JsonValueKind.Number: dict[prop.Name] = prop.Value.GetDouble(); break;
                    case JsonValueKind.Array:
                        var lst = new List<string>();
                        // Each array item is read as a string; a non-string item is kept as its raw
                        // JSON text.
                        foreach (var item in prop.Value.EnumerateArray()) lst.Add(item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : item.GetRawText());
                        dict[prop.Name] = lst;
                        break;
                    case JsonValueKind.Null: dict[prop.Name] = null; break;
                    // Nested objects are kept as their raw JSON text string.
                    default: dict[prop.Name] = prop.Value.GetRawText(); break;
                }
            }
            return dict;
        }
        catch { return null; }
    }

    /// <summary>
    /// Failures are logged as a breadcrumb and not thrown, and the in-memory cache keeps the new
    /// values either way.
    /// </summary>
    private void Persist(Dictionary<string, object?> dict)
    {
        try
        {
            var json = JsonSerializer.Serialize(dict, JsonOptionsProvider.Indented);
            var encrypted = EncryptionService.EncryptString(json);
            SecureFileService.AtomicWriteAllText(FilePath, encrypted);
        }
        catch (Exception ex)
        {
            try { CrashLogger.Breadcrumb($"IsolatedSettingsStore({_fileName}) save FAILED: {ex}"); } catch { }
        }
    }

    /// <summary>
    /// Returns the value when it already has type T, and turns any non-null value into its ToString
    /// text when T is string; a stored true read as string gives "True". Missing keys, null values
    /// and other mismatches return defaultValue.
    /// </summary>
    public T Get<T>(string key, T defaultValue = default!)
    {
        var dict = Load();
        lock (_lock)
        {
            if (dict.TryGetValue(key, out var raw))
            {
                if (raw is T typed) return typed;
                if (typeof(T) == typeof(string) && raw != null) return (T)(object)raw.ToString()!;
                if (typeof(T) == typeof(bool) && raw is bool b) return (T)(object)b;
                if (typeof(T) == typeof(double) && raw is double d) return (T)(object)d;
                if (typeof(T) == typeof(List<string>) && raw is List<string> ls) return (T)(object)ls;
            }
            return defaultValue;
        }
    }

    public void Set(string key, object? value)
    {
        lock (_lock)
        {
            var dict = Load();
            dict[key] = value;
            // Nothing is written while an existing file could not be read.
            if (_cache != null) Persist(dict);
        }
    }

    public void SetMany(IEnumerable<KeyValuePair<string, object?>> values)
    {
        // Entries with an empty key are skipped, and nothing is written when no entry was applied
        // or an existing file could not be read.
        if (values is null) return;
        lock (_lock)
        {
            var dict = Load();
            var touched = false;
            foreach (var kv in values)
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                dict[kv.Key] = kv.Value;
                touched = true;
            }
            if (touched && _cache != null) Persist(dict);
        }
    }

    public void InvalidateCache()
    {
        lock (_lock) { _cache = null; }
    }

    /// <summary>
    /// Removes the file and its .bak and .tmp siblings, clearing attributes such as read-only first
    /// so that Delete can succeed. Errors are ignored per file. The next Load finds no file and
    /// runs migration again, so the migrated keys come back.
    /// </summary>
    public void ResetToDefaults()
    {
        lock (_lock)
        {
            foreach (var suffix in new[] { FilePath, FilePath + ".bak", FilePath + ".tmp" })
            {
                try
                {
                    if (File.Exists(suffix))
                    {
                        File.SetAttributes(suffix, FileAttributes.Normal);
                        File.Delete(suffix);
                    }
                }
                catch { }
            }
            _cache = null;
        }
    }
}
