/*
 * Stores user shortcut overrides by command id in an encrypted file and syncs them through
 * SyncedStoreBridge. A lookup falls back to the CommandRegistry default. The first cache load
 * triggers one sync step: if a local file exists, its content is pushed if it was never pushed;
 * otherwise the remote copy is pulled and applied while there is still no local file. Each change
 * rewrites the file, pushes the JSON and raises Changed outside the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Input;
using EvmeRen.Models.Input;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using EvmeRen.Helpers.Sync;

namespace EvmeRen.Helpers;

public static class KeybindingStore
{
    private static readonly object _lock = new();
    /// <summary>
    /// Keyed case-insensitively, so "Save" and "save" are the same command.
    /// </summary>
    private static Dictionary<string, KeybindingOverride>? _cache;

    private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), "KB4ZP.sysdat");

    private const string DocKey = "keybindings.overrides";
    /// <summary>
    /// Ensures the sync step runs at most once per process.
    /// </summary>
    private static bool _pullAttempted;

    private static void MaybePull()
    {
        if (_pullAttempted) return;
        _pullAttempted = true;
        if (File.Exists(FilePath))
        {
            SyncedStoreBridge.PushIfNeverPushed(DocKey, () =>
            {
                // Serializes under the lock. The callback returns null when nothing is cached.
                lock (_lock) return _cache is null ? null : System.Text.Json.JsonSerializer.Serialize(_cache.Values.ToList());
            });
            return;
        }
        // Runs without being awaited, and its exceptions are swallowed inside.
        _ = PullAndApplyAsync();
    }

    private static async System.Threading.Tasks.Task PullAndApplyAsync()
    {
        try
        {
            var json = await SyncedStoreBridge.PullAsync(DocKey);
            if (string.IsNullOrWhiteSpace(json)) return;
            // Checked again after the await, so a local file written during the pull wins and the
            // remote copy is dropped.
            if (File.Exists(FilePath)) return;
            var list = System.Text.Json.JsonSerializer.Deserialize<List<KeybindingOverride>>(json);
            if (list is null || list.Count == 0) return;
            lock (_lock)
            {
                var dict = Cache();
                foreach (var o in list)
                    if (o is not null && !string.IsNullOrEmpty(o.CommandId))
                        dict[o.CommandId] = o;
                Persist(dict);
            }
            // Raised after the lock is released, so handlers can call back into this store.
            Changed?.Invoke();
        }
        catch { }
    }

    public static event Action? Changed;

    /// <summary>
    /// All callers hold _lock. A decrypt or parse failure leaves an empty dictionary, and that
    /// empty dictionary is cached.
    /// </summary>
    private static Dictionary<string, KeybindingOverride> Cache()
    {
        if (_cache is not null) return _cache;
        var dict = new Dictionary<string, KeybindingOverride>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(FilePath))
            {
                var enc = File.ReadAllText(FilePath);
                var raw = EncryptionService.DecryptString(enc);
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    var list = JsonSerializer.Deserialize<List<KeybindingOverride>>(raw);
                    if (list is not null)
                    {
                        foreach (var o in list)
                            if (o is not null && !string.IsNullOrEmpty(o.CommandId))
                                dict[o.CommandId] = o;
                    }
                }
            }
        }
        catch { }
        _cache = dict;
        // The cache is set first, so the push callback sees it and Cache is not loaded a second
        // time.
        MaybePull();
        return dict;
    }

    private static void Persist(Dictionary<string, KeybindingOverride> dict)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(dict.Values.ToList());
            File.WriteAllText(FilePath, EncryptionService.EncryptString(json));
            // The plain JSON is pushed, not the encrypted file text.
            SyncedStoreBridge.Push(DocKey, json);
        }
        catch { }
    }

    /// <summary>
    /// An override comes first, then the registry default, then None with Key.None when the command
    /// is unknown.
    /// </summary>
    public static (ModifierKeys mods, System.Windows.Input.Key key) GetGesture(string? commandId)
    {
        if (!string.IsNullOrEmpty(commandId))
        {
            lock (_lock)
            {
                var dict = Cache();
                if (dict.TryGetValue(commandId, out var o))
                    return ((ModifierKeys)o.Modifiers, (System.Windows.Input.Key)o.Key);
            }
        }
        // Reached both for null or empty ids and when no override exists.
        var cmd = CommandRegistry.ById(commandId);
        if (cmd != null) return (cmd.DefaultModifiers, cmd.DefaultKey);
        return (ModifierKeys.None, System.Windows.Input.Key.None);
    }

    public static void SetGesture(string commandId, ModifierKeys mods, System.Windows.Input.Key key)
    {
        if (string.IsNullOrEmpty(commandId)) return;
        lock (_lock)
        {
            var dict = Cache();
            dict[commandId] = new KeybindingOverride
            {
                CommandId = commandId,
                Modifiers = (int)mods,
                Key = (int)key,
            };
            Persist(dict);
        }
        // Raised on every set, even when the gesture is unchanged.
        Changed?.Invoke();
    }

    public static void ResetGesture(string commandId)
    {
        if (string.IsNullOrEmpty(commandId)) return;
        bool changed = false;
        lock (_lock)
        {
            var dict = Cache();
            if (dict.Remove(commandId))
            {
                Persist(dict);
                changed = true;
            }
        }
        if (changed) Changed?.Invoke();
    }

    public static void ResetAll()
    {
        bool changed = false;
        lock (_lock)
        {
            var dict = Cache();
            if (dict.Count > 0)
            {
                dict.Clear();
                Persist(dict);
                changed = true;
            }
        }
        if (changed) Changed?.Invoke();
    }

    public static bool HasOverride(string? commandId)
    {
        if (string.IsNullOrEmpty(commandId)) return false;
        lock (_lock) return Cache().ContainsKey(commandId);
    }

    /// <summary>
    /// Returns the id of the first other command whose effective gesture matches, or null. For
    /// example, binding Ctrl+S to A while B still has the default Ctrl+S returns B. The check skips
    /// the command itself using a case-insensitive match.
    /// </summary>
    public static string? IsTaken(string commandId, ModifierKeys mods, System.Windows.Input.Key key)
    {
        foreach (var cmd in CommandRegistry.All)
        {
            if (string.Equals(cmd.Id, commandId, StringComparison.OrdinalIgnoreCase)) continue;
            var g = GetGesture(cmd.Id);
            if (g.mods == mods && g.key == key) return cmd.Id;
        }
        return null;
    }
}
