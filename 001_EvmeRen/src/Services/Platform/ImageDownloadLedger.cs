/*
 * Keeps a per-URL record of image downloads in memory: a content hash, a pixel size, a rejection
 * flag per scope, HTTP validators and a length. The record is loaded lazily from an encrypted file
 * in the current data folder and saved back to it. Reads go through TryGetEntry and writes through
 * Update, and both call EnsureLoaded first, which also drops and reloads all state when the data
 * folder changes. Each Update stamps the entry, marks the store dirty, prunes past the cap and
 * starts a background save once the debounce interval since the last save has passed. A separate
 * cache holds SHA-256 hashes of files on disk. Failures are swallowed and reported as "not known".
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System;
using System.Threading.Tasks;
using EvmeRen.Services.Security;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Platform;

public static class ImageDownloadLedger
{
    private const string StoreFileName = "DL5FQ.sysdat";
    /// <summary>
    /// Once the count exceeds 60000, Prune keeps the 48000 (60000 × 0.8) most recently used
    /// entries.
    /// </summary>
    private const int MaxEntries = 60000;
    private const double PruneKeepFraction = 0.8;
    /// <summary>
    /// When the file-hash cache passes this size it is cleared wholesale rather than trimmed.
    /// </summary>
    private const int MaxFileHashes = 4000;

    /// <summary>
    /// Age is measured from the entry's last Update, so recording any field on a URL also refreshes
    /// the age of its size and rejection.
    /// </summary>
    private static readonly TimeSpan RejectRecheckWindow = TimeSpan.FromDays(14);
    private static readonly TimeSpan SizeRecheckWindow = TimeSpan.FromDays(30);
    private static readonly TimeSpan SaveDebounce = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Keys are either a plain URL or a scoped "url scope" key for rejections, compared
    /// case-sensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Entry> _entries =
        new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);
    /// <summary>
    /// Keys are "path|length|lastWriteTicks" and are compared case-insensitively, so a file that
    /// was rewritten gets a new key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _fileHashes =
        new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private static readonly object _ioLock = new object();
    /// <summary>
    /// These flags are volatile so the unlocked fast-path checks see values written under _ioLock.
    /// </summary>
    private static volatile bool _loaded;
    private static volatile bool _dirty;
    private static DateTime _lastSaveUtc = DateTime.MinValue;
    /// <summary>
    /// This is the folder the current entries came from; SaveLocked writes there, so pending data
    /// from one folder never lands in another.
    /// </summary>
    private static string _loadedFromFolder = string.Empty;
    /// <summary>
    /// The folder lookup is cached for two seconds to avoid calling SettingsService on every
    /// access.
    /// </summary>
    private static string _folderCache = string.Empty;
    private static DateTime _folderCacheAtUtc = DateTime.MinValue;
    private static readonly TimeSpan FolderCacheTtl = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Short JSON names keep the file small. A is not serialized; EnsureLoaded sets it from U on
    /// load and Prune ranks by it.
    /// </summary>
    private sealed class Entry
    {
        [JsonPropertyName("h")] public string? H { get; set; }
        [JsonPropertyName("w")] public int W { get; set; }
        [JsonPropertyName("t")] public int T { get; set; }
        [JsonPropertyName("r")] public bool R { get; set; }
        [JsonPropertyName("e")] public string? E { get; set; }
        [JsonPropertyName("m")] public string? M { get; set; }
        [JsonPropertyName("l")] public long L { get; set; }
        [JsonPropertyName("u")] public long U { get; set; }
        [JsonIgnore] public long A { get; set; }
    }

    /// <summary>
    /// Returns false when the entry is missing, has a non-positive W or T, or was last updated 30
    /// or more days ago. A hit refreshes A so Prune keeps the entry.
    /// </summary>
    public static bool TryGetSize(string url, out int width, out int height)
    {
        width = 0; height = 0;
        try
        {
            if (!TryGetEntry(url, out var e)) return false;
            if (e.W <= 0 || e.T <= 0) return false;
            if (IsOlderThan(e, SizeRecheckWindow)) return false;
            Touch(e);
            width = e.W; height = e.T;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Locks on the entry, as Update does, so A is not written while Update stamps the entry.
    /// </summary>
    private static void Touch(Entry entry)
    {
        try { lock (entry) { entry.A = DateTime.UtcNow.Ticks; } }
        catch { }
    }

    private static bool IsOlderThan(Entry entry, TimeSpan window)
    {
        // A U of 0 maps to year 1 and therefore counts as old, as does any conversion failure.
        try { return DateTime.UtcNow - new DateTime(entry.U, DateTimeKind.Utc) >= window; }
        catch { return true; }
    }

    public static bool IsRejected(string url, string scope)
    {
        try
        {
            // Looks up the scoped key, so a rejection recorded under one scope has no effect on
            // another.
            if (!TryGetEntry(ScopedKey(url, scope), out var e)) return false;
            if (!e.R) return false;
            if (IsOlderThan(e, RejectRecheckWindow)) return false;
            Touch(e);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// For example, url "img" and scope "thumb" give "img thumb", and a null scope leaves a
    /// trailing space. A blank url gives null, which TryGetEntry and Update both ignore.
    /// </summary>
    private static string? ScopedKey(string url, string? scope)
        => string.IsNullOrWhiteSpace(url) ? null : url + " " + (scope ?? string.Empty);

    public static string? GetContentHash(string url)
    {
        try
        {
            // Unlike the size and rejection lookups, the hash has no age limit.
            if (!TryGetEntry(url, out var e)) return null;
            Touch(e);
            return e.H;
        }
        catch { return null; }
    }

    /// <summary>
    /// True when the file on disk is already the content previously recorded for this <paramref name="url"/>.
    /// </summary>
    public static bool FileAlreadyHasUrlContent(string? path, string url)
    {
        try
        {
            var hash = GetContentHash(url);
            if (string.IsNullOrEmpty(hash)) return false;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            var fileHash = HashOfFile(path);
            // Both hashes are lowercase hex when produced by this class, so an ordinal comparison
            // is enough.
            return fileHash != null && string.Equals(fileHash, hash, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>
    /// Cache validators recorded for this URL (ETag / Last-Modified and content length).
    /// Returns false when neither an ETag nor a Last-Modified value is known.
    /// </summary>
    public static bool TryGetValidators(string url, out string? etag, out string? lastModified, out long length)
    {
        etag = null; lastModified = null; length = 0;
        try
        {
            // The out values are filled even when the method returns false, so a known length can
            // come back alongside false.
            if (!TryGetEntry(url, out var e)) return false;
            Touch(e);
            etag = e.E;
            lastModified = e.M;
            length = e.L;
            return !string.IsNullOrWhiteSpace(etag) || !string.IsNullOrWhiteSpace(lastModified);
        }
        catch { return false; }
    }

    public static long GetContentLength(string url)
    {
        try
        {
            if (!TryGetEntry(url, out var e)) return 0;
            Touch(e);
            return e.L;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Remember what a fetch was able to tell us about its cache identity, keyed by requested URL.
    /// Uses the same entry—and therefore gets persisted, debounced and pruned exactly like hashes.
    /// </summary>
    public static void RecordValidators(string url, string? etag, string? lastModified, long length)
    {
        // Returns early so that a fetch with nothing to report does not create an empty entry.
        // Only non-empty values overwrite, so an ETag-only response keeps an earlier
        // Last-Modified.
        if (string.IsNullOrWhiteSpace(etag) && string.IsNullOrWhiteSpace(lastModified) && length <= 0) return;
        Update(url, e =>
        {
            if (!string.IsNullOrWhiteSpace(etag)) e.E = etag;
            if (!string.IsNullOrWhiteSpace(lastModified)) e.M = lastModified;
            if (length > 0) e.L = length;
        });
    }

    public static void RecordContentHash(string url, string hash)
    {
        // The string is stored as given; FileAlreadyHasUrlContent compares it ordinally with
        // lowercase hex, so only a lowercase hex value will ever match.
        if (string.IsNullOrWhiteSpace(hash)) return;
        Update(url, e => e.H = hash);
    }

    public static void RecordSize(string url, int width, int height)
    {
        if (width <= 0 || height <= 0) return;
        Update(url, e => { e.W = width; e.T = height; });
    }

    public static void RecordRejected(string url, string scope)
        => Update(ScopedKey(url, scope), e => e.R = true);

    public static void RecordContent(string url, byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return;
        var hash = HashOfBytes(bytes);
        if (string.IsNullOrEmpty(hash)) return;
        Update(url, e => { e.H = hash; });
    }

    /// <summary>
    /// Returns lowercase hex SHA-256, or an empty string for null or empty input or on failure.
    /// </summary>
    public static string HashOfBytes(byte[] bytes)
    {
        try
        {
            if (bytes == null || bytes.Length == 0) return string.Empty;
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }
        catch { return string.Empty; }
    }

    public static string? HashOfFile(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            // Because length and write time are part of the key, a changed file misses the cache
            // and is hashed again. FileShare.ReadWrite lets the hash be read while another handle
            // has the file open for writing.
            var key = path + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            if (_fileHashes.TryGetValue(key, out var cached)) return cached;
            string hash;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            // Clearing everything past 4000 keeps the cache bounded without any recency tracking.
            if (_fileHashes.Count > MaxFileHashes) _fileHashes.Clear();
            _fileHashes[key] = hash;
            return hash;
        }
        catch { return null; }
    }

    public static void InvalidateFileHash(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // The trailing "|" stops "a.jpg" from also matching entries for "a.jpg.bak". Keys
            // returns a snapshot, so removing items inside the loop is allowed.
            var prefix = path + "|";
            foreach (var k in _fileHashes.Keys)
                if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    _fileHashes.TryRemove(k, out _);
        }
        catch { }
    }

    /// <summary>True when the path already holds exactly these bytes (size + content hash match).</summary>
    public static bool FileMatchesBytes(string? path, byte[] bytes)
    {
        try
        {
            if (bytes == null || bytes.Length == 0) return false;
            if (string.IsNullOrWhiteSpace(path)) return false;
            var info = new FileInfo(path);
            // The cheap length check runs first, so files of a different size are never hashed.
            if (!info.Exists || info.Length != bytes.Length) return false;
            var fileHash = HashOfFile(path); // uses the cache; recomputes only if the file changed
            if (fileHash == null) return false;
            return string.Equals(fileHash, HashOfBytes(bytes), StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>
    /// Several callers can queue tasks at once, so _dirty and the debounce are checked again under
    /// _ioLock. The first task saves, and later ones find the store clean or recently saved. force
    /// skips only the debounce.
    /// </summary>
    private static void SaveInBackground(bool force)
    {
        try
        {
            Task.Run(() =>
            {
                try
                {
                    lock (_ioLock)
                    {
                        if (!_dirty) return;
                        if (!force && (DateTime.UtcNow - _lastSaveUtc) < SaveDebounce) return;
                        SaveLocked();
                    }
                }
                catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// Waits at most three seconds. If the save takes longer, shutdown goes on and the task keeps
    /// running.
    /// </summary>
    public static void FlushOnShutdown()
    {
        try
        {
            if (!_dirty) return;
            var t = Task.Run(() => { try { lock (_ioLock) { if (_dirty) SaveLocked(); } } catch { } });
            t.Wait(TimeSpan.FromSeconds(3));
        }
        catch { }
    }

    /// <summary>
    /// Returns without waiting for the save to finish.
    /// </summary>
    public static void FlushNow() => SaveInBackground(force: true);

    private static bool SaveIsDue()
    {
        try { return _dirty && (DateTime.UtcNow - _lastSaveUtc) >= SaveDebounce; }
        catch { return false; }
    }

    private static bool TryGetEntry(string? url, out Entry entry)
    {
        entry = null!;
        if (string.IsNullOrWhiteSpace(url)) return false;
        EnsureLoaded();
        return _entries.TryGetValue(url, out entry!) && entry != null;
    }

    private static void Update(string? url, Action<Entry> apply)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            EnsureLoaded();
            // Each entry is locked on its own so that apply and the timestamp stamps land
            // together.
            var e = _entries.GetOrAdd(url, _ => new Entry());
            lock (e)
            {
                apply(e);
                e.U = DateTime.UtcNow.Ticks;
                e.A = e.U;
            }
            // Setting _dirty under _ioLock orders it with SaveLocked, so a change made during a
            // save is not lost when the save clears the flag.
            lock (_ioLock) { _dirty = true; }
            if (_entries.Count > MaxEntries) Prune();
            if (SaveIsDue()) SaveInBackground(force: false);
        }
        catch { }
    }

    /// <summary>
    /// Entries are ranked by last access, newest first, and every entry from index 48000 onward is
    /// removed. For example, 60001 entries lose 12001.
    /// </summary>
    private static void Prune()
    {
        try
        {
            var keep = (int)(MaxEntries * PruneKeepFraction);
            var all = _entries.ToArray();
            var byRecency = all.OrderByDescending(kv => kv.Value?.A ?? 0).ToArray();
            for (var i = keep; i < byRecency.Length; i++)
                _entries.TryRemove(byRecency[i].Key, out _);
        }
        catch { }
    }

    private static string StorePath() => Path.Combine(CurrentFolder(), StoreFileName);

    /// <summary>
    /// On failure it falls back to the last cached folder.
    /// </summary>
    private static string CurrentFolder()
    {
        try
        {
            var cached = _folderCache;
            if (!string.IsNullOrEmpty(cached) && (DateTime.UtcNow - _folderCacheAtUtc) < FolderCacheTtl)
                return cached;
            var folder = SettingsService.GetDataFolderPath() ?? string.Empty;
            _folderCache = folder;
            _folderCacheAtUtc = DateTime.UtcNow;
            return folder;
        }
        catch { return _folderCache ?? string.Empty; }
    }

    /// <summary>
    /// The folder is checked twice: a cheap check first, then again under _ioLock. Pending changes
    /// are saved to the old folder (through _loadedFromFolder) before clearing. Resetting
    /// _folderCacheAtUtc forces a fresh folder lookup, and _loaded = false makes EnsureLoaded read
    /// the new folder's file.
    /// </summary>
    private static void ResetIfAccountChanged()
    {
        try
        {
            var folder = CurrentFolder();
            if (!_loaded || string.Equals(folder, _loadedFromFolder, StringComparison.OrdinalIgnoreCase)) return;
            lock (_ioLock)
            {
                if (string.Equals(folder, _loadedFromFolder, StringComparison.OrdinalIgnoreCase)) return;
                try { if (_dirty) SaveLocked(); } catch { }
                _entries.Clear();
                _fileHashes.Clear();
                _dirty = false;
                _lastSaveUtc = DateTime.MinValue;
                _folderCacheAtUtc = DateTime.MinValue;
                _loaded = false;
            }
        }
        catch { }
    }

    /// <summary>
    /// _loaded is set in finally, even after the early returns, so a missing, empty or unreadable
    /// file leaves the store empty and loading is not tried again for that folder.
    /// </summary>
    private static void EnsureLoaded()
    {
        ResetIfAccountChanged();
        if (_loaded) return;
        lock (_ioLock)
        {
            if (_loaded) return;
            _loadedFromFolder = CurrentFolder();
            try
            {
                var path = StorePath();
                if (!File.Exists(path)) return;
                var plain = SecureFileService.ReadDecryptedWithBackup(path);
                if (string.IsNullOrWhiteSpace(plain)) return;
                var dict = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, Entry>>(plain);
                if (dict == null) return;
                foreach (var kv in dict)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null) continue;
                    // A starts at U, so loaded entries are ranked for pruning by their last
                    // update.
                    kv.Value.A = kv.Value.U;
                    _entries[kv.Key] = kv.Value;
                }
            }
            catch { }
            finally { _loaded = true; }
        }
    }

    /// <summary>
    /// The caller must hold _ioLock. The store is copied into a snapshot, encrypted and written
    /// atomically. _dirty and _lastSaveUtc change only on success, so a failed save stays dirty and
    /// is tried again later.
    /// </summary>
    private static void SaveLocked()
    {
        try
        {
            var snapshot = new System.Collections.Generic.Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (var kv in _entries)
                if (kv.Value != null) snapshot[kv.Key] = kv.Value;
            var json = JsonSerializer.Serialize(snapshot);
            var enc = EncryptionService.EncryptString(json);
            var folder = string.IsNullOrEmpty(_loadedFromFolder) ? CurrentFolder() : _loadedFromFolder;
            var path = Path.Combine(folder, StoreFileName);
            SecureFileService.AtomicWriteAllText(path, enc);
            _dirty = false;
            _lastSaveUtc = DateTime.UtcNow;
        }
        catch { }
    }
}
