/*
 * Keeps the chat emoji picker's recent glyphs in an in-memory list that is loaded lazily under one
 * lock and stored on disk as encrypted JSON. Note moves a glyph to the front, trims the list to
 * capacity, then saves a copy. A missing or unreadable file yields an empty list, and save
 * failures are ignored.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Local-only recents for the chat emoji picker. SYSDAT on disk, encrypted at
/// rest, newest first, ≤ <see cref="Capacity"/> entries.
/// </summary>
public static class RecentEmojiStore
{
    public const int Capacity = 24;

    private const string FileName = "RJ4WQ.sysdat";
    private static readonly object Gate = new();
    private static List<string>? _cache;

    private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), FileName);

    /// <summary>Snapshot of the current recents, newest first.</summary>
    public static IReadOnlyList<string> Recent
    {
        get
        {
            lock (Gate)
            {
                _cache ??= Load();
                // Returns a copy, so later edits made by Note cannot change what a caller already
                // holds.
                return _cache.ToList();
            }
        }
    }

    public static void Note(string glyph)
    {
        if (string.IsNullOrWhiteSpace(glyph)) return;
        List<string> snapshot;
        lock (Gate)
        {
            _cache ??= Load();
            // Removing any existing copy first keeps entries unique; for example, [a,b,c] after
            // Note(b) becomes [b,a,c].
            _cache.RemoveAll(g => string.Equals(g, glyph, System.StringComparison.Ordinal));
            _cache.Insert(0, glyph);
            while (_cache.Count > Capacity) _cache.RemoveAt(_cache.Count - 1);
            snapshot = _cache.ToList();
        }
        // Writes the snapshot after the lock is released, so reads are not held up by disk I/O.
        Save(snapshot);
    }

    private static List<string> Load()
    {
        try
        {
            var p = FilePath;
            if (!File.Exists(p)) return new List<string>();
            var json = SecureFileService.ReadDecryptedWithBackup(p);
            if (string.IsNullOrWhiteSpace(json)) return new List<string>();
            var list = JsonSerializer.Deserialize<List<string>>(json);
            // Drops blank entries and caps the count, so a file holding more than Capacity items
            // is trimmed on load.
            return (list ?? new()).Where(g => !string.IsNullOrWhiteSpace(g)).Take(Capacity).ToList();
        }
        catch { return new List<string>(); }
    }

    private static void Save(List<string> list)
    {
        try
        {
            var plain = JsonSerializer.Serialize(list);
            var cipher = EncryptionService.EncryptString(plain);
            SecureFileService.AtomicWriteAllText(FilePath, cipher);
        }
        catch { }
    }
}
