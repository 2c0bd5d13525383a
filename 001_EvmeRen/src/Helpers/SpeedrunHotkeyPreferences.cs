/*
 * Keeps one binding (modifier mask plus virtual-key code) per speedrun hotkey action in a
 * dictionary guarded by _gate. The dictionary is filled on first access: defaults first, then
 * entries from the secure local file. After that first load, a one-time sync step runs. If the
 * local file exists, the local bindings are published when never pushed before. Otherwise the
 * server copy is pulled in the background, applied, written to the file and announced through
 * Changed. Readers always get copies, and Set writes the file, pushes to the sync store and raises
 * Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers.Sync;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers;

public static class SpeedrunHotkeyPreferences
{
    public const int VkNumpad1 = 0x61;
    public const int VkNumpad2 = 0x62;
    public const int VkNumpad3 = 0x63;
    public const int VkNumpad8 = 0x68;
    public const int VkNumpad9 = 0x69;

    /// <summary>
    /// Guards _bindings; snapshots are copied under it so serialization, file writes and event
    /// handlers run outside the lock.
    /// </summary>
    private static readonly object _gate = new();
    private static readonly Dictionary<SpeedrunHotkeyAction, SpeedrunHotkeyBinding> _bindings =
        new();
    private static bool _loaded;
    private const string DocKey = "hotkey.speedrun";
    private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), "SP5HK.sysdat");
    /// <summary>
    /// Set before any work, so the sync step in MaybePull runs at most once per process.
    /// </summary>
    private static bool _pullAttempted;

    private static void MaybePull()
    {
        if (_pullAttempted) return;
        _pullAttempted = true;
        if (File.Exists(FilePath))
        {
            // A local file means this machine already has its own bindings, so they are offered as
            // the sync document (serialized only when the callback runs) instead of being replaced
            // by the server copy.
            SyncedStoreBridge.PushIfNeverPushed(DocKey, () =>
            {
                List<SpeedrunHotkeyBinding> s;
                lock (_gate) s = _bindings.Values.Select(b => new SpeedrunHotkeyBinding { Action = b.Action, Modifiers = b.Modifiers, Vk = b.Vk }).ToList();
                return JsonSerializer.Serialize(s);
            });
            return;
        }
        // The task is discarded; PullAndApplyAsync swallows its own exceptions.
        _ = PullAndApplyAsync();
    }

    private static async Task PullAndApplyAsync()
    {
        try
        {
            var json = await SyncedStoreBridge.PullAsync(DocKey);
            // File existence is checked again after the await: if a Set wrote the file in the
            // meantime, the local choice wins over the pulled one.
            if (string.IsNullOrWhiteSpace(json) || File.Exists(FilePath)) return;
            var list = JsonSerializer.Deserialize<List<SpeedrunHotkeyBinding>>(json);
            if (list == null || list.Count == 0) return;
            List<SpeedrunHotkeyBinding> snapshot;
            lock (_gate)
            {
                // Pulled entries overlay per action; actions absent from the list keep their
                // current binding.
                foreach (var b in list)
                    if (b != null) _bindings[b.Action] = b;
                snapshot = _bindings.Values.Select(b => new SpeedrunHotkeyBinding { Action = b.Action, Modifiers = b.Modifiers, Vk = b.Vk }).ToList();
            }
            try
            {
                var secure = App.Services.GetService<SecureFileService>();
                if (secure != null) secure.WriteSecure(FilePath, snapshot);
            }
            catch { }
            // Raised outside the lock so handlers can call Get or GetAll without deadlocking on
            // _gate.
            Changed?.Invoke();
        }
        catch { }
    }

    public static event Action? Changed;

    private static Dictionary<SpeedrunHotkeyAction, SpeedrunHotkeyBinding> Defaults() =>
        new()
        {
            [SpeedrunHotkeyAction.Split] = new SpeedrunHotkeyBinding
            {
                Action = SpeedrunHotkeyAction.Split,
                Modifiers = 0,
                Vk = VkNumpad1
            },
            [SpeedrunHotkeyAction.PauseResume] = new SpeedrunHotkeyBinding
            {
                Action = SpeedrunHotkeyAction.PauseResume,
                Modifiers = 0,
                Vk = VkNumpad2
            },
            [SpeedrunHotkeyAction.Reset] = new SpeedrunHotkeyBinding
            {
                Action = SpeedrunHotkeyAction.Reset,
                Modifiers = 0,
                Vk = VkNumpad3
            },
            [SpeedrunHotkeyAction.UndoSplit] = new SpeedrunHotkeyBinding
            {
                Action = SpeedrunHotkeyAction.UndoSplit,
                Modifiers = 0,
                Vk = VkNumpad8
            },
            [SpeedrunHotkeyAction.SkipSplit] = new SpeedrunHotkeyBinding
            {
                Action = SpeedrunHotkeyAction.SkipSplit,
                Modifiers = 0,
                Vk = VkNumpad9
            }
        };

    /// <summary>
    /// Double-checked load. Defaults go in first so that every default action still has a binding
    /// when the file lacks it or fails to read. MaybePull runs after the lock is released.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_loaded) return;
        lock (_gate)
        {
            if (_loaded) return;
            foreach (var kv in Defaults())
                _bindings[kv.Key] = kv.Value;
            try
            {
                var secure = App.Services.GetService<SecureFileService>();
                if (secure != null)
                {
                    // Blocks the calling thread on the asynchronous read.
                    var loaded = secure.ReadSecure<List<SpeedrunHotkeyBinding>>(FilePath).GetAwaiter().GetResult();
                    if (loaded != null)
                    {
                        foreach (var b in loaded)
                        {
                            if (b != null) _bindings[b.Action] = b;
                        }
                    }
                }
            }
            catch { }
            _loaded = true;
        }
        MaybePull();
    }

    /// <summary>
    /// Unknown actions yield Vk 0, which Describe shows as "—" and IsComboTakenByOtherAction treats
    /// as unbound.
    /// </summary>
    public static SpeedrunHotkeyBinding Get(SpeedrunHotkeyAction action)
    {
        EnsureLoaded();
        lock (_gate)
        {
            if (_bindings.TryGetValue(action, out var b))
                return new SpeedrunHotkeyBinding { Action = b.Action, Modifiers = b.Modifiers, Vk = b.Vk };
            return new SpeedrunHotkeyBinding { Action = action, Modifiers = 0, Vk = 0 };
        }
    }

    public static IReadOnlyList<SpeedrunHotkeyBinding> GetAll()
    {
        EnsureLoaded();
        lock (_gate)
        {
            // Sorted by the action's numeric enum value.
            return _bindings.Values
                .Select(b => new SpeedrunHotkeyBinding { Action = b.Action, Modifiers = b.Modifiers, Vk = b.Vk })
                .OrderBy(b => (int)b.Action)
                .ToList();
        }
    }

    public static bool IsComboTakenByOtherAction(SpeedrunHotkeyAction excludeAction, int modifiers, int vk)
    {
        // Vk 0 means unbound, so it never conflicts. Example: with the defaults, (excludeAction
        // PauseResume, modifiers 0, vk 0x61) returns true because Split holds plain Numpad1.
        if (vk == 0) return false;
        EnsureLoaded();
        lock (_gate)
        {
            foreach (var b in _bindings.Values)
            {
                if (b.Action == excludeAction) continue;
                if (b.Vk == vk && b.Modifiers == modifiers) return true;
            }
        }

        return false;
    }

    public static void Set(SpeedrunHotkeyAction action, int modifiers, int vk)
    {
        EnsureLoaded();
        List<SpeedrunHotkeyBinding> snapshot;
        lock (_gate)
        {
            _bindings[action] = new SpeedrunHotkeyBinding { Action = action, Modifiers = modifiers, Vk = vk };
            snapshot = _bindings.Values
                .Select(b => new SpeedrunHotkeyBinding { Action = b.Action, Modifiers = b.Modifiers, Vk = b.Vk })
                .ToList();
        }

        // Persist runs before Changed, so handlers reading the bindings see the new value after it
        // has been saved.
        Persist(snapshot);
        Changed?.Invoke();
    }

    private static void Persist(List<SpeedrunHotkeyBinding> snapshot)
    {
        try
        {
            var secure = App.Services.GetService<SecureFileService>();
            if (secure != null) secure.WriteSecure(FilePath, snapshot);
        }
        catch { }
        // The push runs even when the secure service is missing or the file write threw.
        SyncedStoreBridge.Push(DocKey, JsonSerializer.Serialize(snapshot));
    }
}
