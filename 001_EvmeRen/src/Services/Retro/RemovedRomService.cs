/*
 * Keeps two persisted sets of removed entries, ROM file paths and ROM hashes, and answers whether
 * a given path or hash is in them. Both sets are loaded together on first use from one file
 * through SecureFileService and then cached, with a null path set marking the cache as not loaded.
 * Async add and remove calls hold a single-slot semaphore, load if needed, change a set and
 * rewrite the file only when something changed. The synchronous lookups load under the same
 * semaphore by blocking. Entries are compared after normalization, so differently written forms of
 * the same path or hash match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Retro;

/// <summary>
/// Persiste a lista de ROMs removidas explicitamente pelo usuário (esvaziar library),
/// gravada via SecureFileService. Garante que a ROM continua em disco;
/// apenas impede que apareça novamente na library.
/// </summary>
public class RemovedRomService : IRemovedRomService
{
    private readonly SecureFileService _secureFileService;
    /// <summary>
    /// Null until a load succeeds; it is assigned together with _hashCache, so both sets are either
    /// loaded or not.
    /// </summary>
    private HashSet<string>? _cache;
    private HashSet<string>? _hashCache;

    private string _dataPath => Path.Combine(SettingsService.GetDataFolderPath(), "BL7QX.sysdat");

    /// <summary>
    /// Serializes loading and writing between the async mutators and the blocking synchronous load.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public RemovedRomService(SecureFileService secureFileService)
    {
        _secureFileService = secureFileService;
    }

    public async Task EnsureLoadedAsync()
    {
        // Unlocked fast path; LoadInternalAsync checks again under the lock, so concurrent callers
        // load the file only once.
        if (_cache != null) return;

        await _lock.WaitAsync();
        try { await LoadInternalAsync(); }
        finally { _lock.Release(); }
    }

    public async Task AddAsync(string romPath)
    {
        if (string.IsNullOrWhiteSpace(romPath)) return;
        var normalized = Normalize(romPath);

        await _lock.WaitAsync();
        try
        {
            await LoadInternalAsync();
            // HashSet.Add returns false for a path already present, so a duplicate add skips the
            // file write.
            if (_cache!.Add(normalized))
                await PersistInternalAsync();
        }
        finally { _lock.Release(); }
    }

    public async Task RemoveAsync(string romPath)
    {
        if (string.IsNullOrWhiteSpace(romPath)) return;
        var normalized = Normalize(romPath);

        await _lock.WaitAsync();
        try
        {
            await LoadInternalAsync();
            if (_cache!.Remove(normalized))
                await PersistInternalAsync();
        }
        finally { _lock.Release(); }
    }

    public bool Contains(string romPath)
    {
        if (string.IsNullOrWhiteSpace(romPath)) return false;
        EnsureLoadedSync();
        // _cache can still be null after a failed synchronous load, and the comparison with true
        // then reports false.
        return _cache?.Contains(Normalize(romPath)) == true;
    }

    public async Task AddHashesAsync(IEnumerable<string> hashes)
    {
        if (hashes == null) return;

        await _lock.WaitAsync();
        try
        {
            await LoadInternalAsync();
            bool changed = false;
            foreach (var h in hashes)
            {
                var normalized = NormalizeHash(h);
                if (normalized != null && _hashCache!.Add(normalized))
                    changed = true;
            }
            // One write covers the whole batch, and a batch of only blank or already present
            // hashes writes nothing.
            if (changed)
                await PersistInternalAsync();
        }
        finally { _lock.Release(); }
    }

    public async Task RemoveHashesAsync(IEnumerable<string> hashes)
    {
        if (hashes == null) return;

        await _lock.WaitAsync();
        try
        {
            await LoadInternalAsync();
            bool changed = false;
            foreach (var h in hashes)
            {
                var normalized = NormalizeHash(h);
                if (normalized != null && _hashCache!.Remove(normalized))
                    changed = true;
            }
            if (changed)
                await PersistInternalAsync();
        }
        finally { _lock.Release(); }
    }

    public bool ContainsHash(string hash)
    {
        var normalized = NormalizeHash(hash);
        if (normalized == null) return false;
        EnsureLoadedSync();
        return _hashCache?.Contains(normalized) == true;
    }

    // --- Carregamento/persistência ---

    private async Task LoadInternalAsync()
    {
        if (_cache != null) return;

        var data = await _secureFileService.ReadSecure<RemovedRomData>(_dataPath);
        // ReadSecure gives null for a file it cannot read; that file is not replaced by empty sets.
        if (data == null && File.Exists(_dataPath)) throw new IOException("The removed-ROM list could not be read.");
        (_cache, _hashCache) = BuildSets(data);
    }

    private async Task PersistInternalAsync()
    {
        // Writes a full snapshot of both sets, so a path change also rewrites the stored hashes
        // and the other way round.
        var data = new RemovedRomData
        {
            BlocklistedPaths = _cache!.ToList(),
            BlocklistedHashes = _hashCache!.ToList()
        };
        await _secureFileService.WriteSecure(_dataPath, data);
    }

    private void EnsureLoadedSync()
    {
        if (_cache != null) return;

        // Blocks the calling thread; the second null check below covers a load that finished while
        // this thread was waiting.
        _lock.Wait();
        try
        {
            if (_cache == null)
                (_cache, _hashCache) = LoadSync();
        }
        finally { _lock.Release(); }
    }

    private (HashSet<string> Paths, HashSet<string> Hashes) LoadSync()
    {
        try
        {
            // Blocks on the async read so the synchronous lookups can load without awaiting.
            var data = _secureFileService.ReadSecure<RemovedRomData>(_dataPath).GetAwaiter().GetResult();
            if (data == null && File.Exists(_dataPath)) throw new IOException("The removed-ROM list could not be read.");
            return BuildSets(data);
        }
        catch
        {
            // On failure nothing is cached, so lookups report no match and a later load tries
            // the file again.
            return (null!, null!);
        }
    }

    private static (HashSet<string> Paths, HashSet<string> Hashes) BuildSets(RemovedRomData data)
    {
        // Case-insensitive comparison, so C:\Roms\A.nes and c:\roms\a.nes count as one entry.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // data is null when the file does not exist yet, which yields two empty sets.
        if (data?.BlocklistedPaths != null)
        {
            foreach (var p in data.BlocklistedPaths)
                if (!string.IsNullOrWhiteSpace(p)) paths.Add(Normalize(p));
        }
        if (data?.BlocklistedHashes != null)
        {
            foreach (var h in data.BlocklistedHashes)
            {
                var norm = NormalizeHash(h);
                if (norm != null) hashes.Add(norm);
            }
        }

        return (paths, hashes);
    }

    private static string Normalize(string path)
    {
        // Relative paths resolve against the current directory; a path that GetFullPath rejects is
        // kept as written.
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }

    private static string? NormalizeHash(string? hash)
    {
        if (string.IsNullOrWhiteSpace(hash)) return null;
        var t = hash.Trim();
        // Example: " 0xab cd " trims to "0xab cd", loses the prefix to "ab cd", drops spaces to
        // "abcd" and returns "ABCD".
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t[2..];
        t = t.Replace(" ", string.Empty);
        // An input of only "0x" ends up empty here and yields null, so it is never stored or
        // matched.
        return string.IsNullOrEmpty(t) ? null : t.ToUpperInvariant();
    }
}
