/*
 * Holds one shared taste profile and a set of dismissed title keys in memory, and persists them
 * together as a single encrypted JSON file in the data folder. Every public member takes the same
 * lock and calls Load first, so the file is read at most once per process, before any read or
 * write. Refresh rebuilds through PulseTasteProfileService when the profile is missing, forced or
 * older than its recompute interval. Save writes through a temporary file that then replaces the
 * old one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Pulse;

/// <summary>
/// Encrypted local Pulse taste cache. Owned: WT4PR.sysdat.
/// </summary>
public sealed class PulseTasteProfileStore
{
    public static PulseTasteProfileStore Instance { get; } = new();

    private readonly PulseTasteProfileService _service = new();
    private readonly object _lock = new();

    /// <summary>
    /// Null until loaded or built; _lastComputeUtc starts at MinValue, so the first Refresh always
    /// counts as stale.
    /// </summary>
    private PulseTasteProfile? _profile;
    private DateTime _lastComputeUtc = DateTime.MinValue;
    private bool _loaded;

    /// <summary>
    /// Keys are compared ordinally, so a key that differs only in case counts as a different title.
    /// </summary>
    public HashSet<string> Dismissed { get; } = new(StringComparer.Ordinal);

    private static string Path_ => SettingsService.GetDataFolderPath() is var folder
        ? System.IO.Path.Combine(folder, "WT4PR.sysdat")
        : string.Empty;

    public PulseTasteProfile Profile
    {
        get
        {
            lock (_lock)
            {
                Load();
                // An empty profile is created on demand but not saved, so the file keeps whatever
                // was last written.
                return _profile ?? (_profile = new PulseTasteProfile { ComputedUtc = DateTime.UtcNow });
            }
        }
    }

    public void Warm()
    {
        lock (_lock)
            Load();
    }

    /// <summary>
    /// Rebuild from live library/history when missing or older than PulseTasteProfileService.RecomputeEvery.
    /// </summary>
    public PulseTasteProfile Refresh(
        IReadOnlyList<GameData>? library,
        IReadOnlyList<GameData>? history,
        bool force = false)
    {
        lock (_lock)
        {
            Load();
            var stale = force
                || _profile == null
                || DateTime.UtcNow - _lastComputeUtc >= PulseTasteProfileService.RecomputeEvery;
            if (!stale)
                return _profile!;

            var computed = _service.Build(library, history);
            // An empty rebuild never overwrites a profile that had games, so the last profile with
            // games is kept when library and history yield nothing.
            if (computed.TotalGames == 0 && _profile != null && _profile.TotalGames > 0)
                return _profile;

            // An empty result with nothing to keep is returned without updating the timestamp or
            // saving, so the next call rebuilds again.
            if (computed.TotalGames == 0)
            {
                _profile = computed;
                return _profile;
            }

            _profile = computed;
            _lastComputeUtc = DateTime.UtcNow;
            Save();
            return _profile;
        }
    }

    public void Dismiss(string? normalizedTitle)
    {
        if (string.IsNullOrWhiteSpace(normalizedTitle))
            return;
        lock (_lock)
        {
            Load();
            // Saves only when the key is new, so a repeated dismissal causes no write.
            if (Dismissed.Add(normalizedTitle!))
                Save();
        }
    }

    public bool IsDismissed(string? normalizedTitle)
    {
        if (string.IsNullOrWhiteSpace(normalizedTitle))
            return false;
        lock (_lock)
        {
            Load();
            return Dismissed.Contains(normalizedTitle!);
        }
    }

    private void Load()
    {
        if (_loaded)
            return;
        // Marked as loaded before reading, so a missing, empty or unreadable file is not retried;
        // on failure the profile is cleared and treated as stale.
        _loaded = true;
        try
        {
            var path = Path_;
            if (!File.Exists(path)) return;
            var cipher = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(cipher)) return;
            var json = EncryptionService.DecryptString(cipher);
            if (string.IsNullOrWhiteSpace(json)) return;
            var stored = JsonSerializer.Deserialize<Stored>(json);
            if (stored == null) return;
            _profile = stored.Profile;
            _lastComputeUtc = stored.ComputedUtc;
            Dismissed.Clear();
            foreach (var key in stored.Dismissed)
                if (!string.IsNullOrWhiteSpace(key)) Dismissed.Add(key);
        }
        catch
        {
            _profile = null;
            _lastComputeUtc = DateTime.MinValue;
        }
    }

    private void Save()
    {
        try
        {
            var path = Path_;
            var stored = new Stored
            {
                Profile = _profile,
                Dismissed = new List<string>(Dismissed),
                ComputedUtc = _lastComputeUtc
            };
            var json = JsonSerializer.Serialize(stored);
            var cipher = EncryptionService.EncryptString(json);
            // Writing to a .tmp file first and then using File.Replace or File.Move leaves the
            // previous file intact if the write fails; the catch only removes the leftover
            // temporary file.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, cipher);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        catch
        {
            try
            {
                var tmp = Path_ + ".tmp";
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            catch { }
        }
    }

    private sealed class Stored
    {
        public PulseTasteProfile? Profile { get; set; }
        public DateTime ComputedUtc { get; set; }
        public List<string> Dismissed { get; set; } = new();
    }
}
