/*
 * Merges the bound PC game collection and the ROM library into one deduplicated list of speedrun
 * targets, each annotated with favorite, attempt and personal-best status from the data store.
 * Favorites and a path-to-identity cache are persisted through SecureFileService, and
 * EnsureLoadedAsync must finish before GetTargets can see them. ROMs keep path-based identity keys
 * until WarmRomIdentitiesAsync replaces them with hash keys. Library changes, PC collection
 * changes (debounced by 120 ms), favorite toggles, server hydration and warming all go through
 * RaiseTargetsChanged, which rebuilds the personal-best index before notifying listeners.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;
using EvmeRen.Services.Retro;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Sync;
using System.Text.Json;

namespace EvmeRen.Services.Speedrun;

public sealed class SpeedrunTargetService
{
    /// <summary>
    /// A persisted hash result that stays valid only while the file's Length and MtimeTicks still
    /// match.
    /// </summary>
    public sealed class RomIdentityEntry
    {
        public string Path { get; set; } = string.Empty;
        public long Length { get; set; }
        public long MtimeTicks { get; set; }
        public string Identity { get; set; } = string.Empty;
    }

    private readonly IRomLibraryService _romLibrary;
    private readonly SpeedrunDataStore _dataStore;
    private readonly SecureFileService _secure;
    private readonly string _favoritesPath;
    private readonly string _identityCachePath;

    private ObservableCollection<GameData>? _pcGames;
    private readonly HashSet<string> _favorites = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a ROM Id to its warmed identity key; it lives only in memory and is refilled from
    /// _identityByPath or by hashing.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _romIdentityCache = new();
    private readonly SemaphoreSlim _favGate = new(1, 1);
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    private readonly ConcurrentDictionary<string, RomIdentityEntry> _identityByPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _identitySaveGate = new(1, 1);
    /// <summary>
    /// Personal best in milliseconds per target id, rebuilt on every RaiseTargetsChanged; it backs
    /// TryGetPb and HasPb.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _pbByTargetId = new(StringComparer.OrdinalIgnoreCase);

    private bool _loaded;
    /// <summary>
    /// 1 while a warm pass runs and 0 otherwise; it is only changed through Interlocked.
    /// </summary>
    private int _warming;
    private System.Threading.Timer? _targetsCoalesceTimer;
    private readonly object _coalesceLock = new();

    public event EventHandler? TargetsChanged;

    public SpeedrunTargetService(IRomLibraryService romLibrary, SpeedrunDataStore dataStore, SecureFileService secure)
    {
        _romLibrary = romLibrary ?? throw new ArgumentNullException(nameof(romLibrary));
        _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
        _secure = secure ?? throw new ArgumentNullException(nameof(secure));
        _favoritesPath = Path.Combine(SettingsService.GetDataFolderPath(), "SP1TG.sysdat");
        _identityCachePath = Path.Combine(SettingsService.GetDataFolderPath(), "RZ8KT.sysdat");
        _romLibrary.LibraryChanged += OnRomLibraryChanged;
    }

    public void BindPcGames(ObservableCollection<GameData> pcGames)
    {
        // Unsubscribing from the old collection first stops a rebind from leaving a stale handler
        // attached.
        if (pcGames == null || ReferenceEquals(pcGames, _pcGames)) return;
        if (_pcGames is not null) _pcGames.CollectionChanged -= OnPcGamesChanged;
        _pcGames = pcGames;
        _pcGames.CollectionChanged += OnPcGamesChanged;
        RaiseTargetsChanged();
    }

    public async Task EnsureLoadedAsync()
    {
        // The flag is set only after loading completes; concurrent callers wait on the gate, and a
        // failed load is retried by the next caller.
        if (_loaded) return;
        await _loadGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_loaded) return;
            await _dataStore.EnsureLoadedAsync().ConfigureAwait(false);

            // Whether the file existed is captured before reading, so an absent file triggers a
            // server pull, while an existing one is offered for an initial push.
            bool favoritesExisted = File.Exists(_favoritesPath);
            var saved = await _secure.ReadSecure<List<string>>(_favoritesPath).ConfigureAwait(false);
            if (saved != null) foreach (var id in saved) _favorites.Add(id);

            // Hydrate favorites from the server. Fire-and-forget so load isn't blocked.
            if (!favoritesExisted) HydrateFavoritesFromServerFireAndForget();
            else SyncedStoreBridge.PushIfNeverPushed("speedrun.favorites", () => JsonSerializer.Serialize(_favorites.ToList(), JsonOptionsProvider.Compact));

            try
            {
                // A corrupt or unreadable identity cache is ignored so that loading still
                // completes; entries with an empty path or identity are dropped.
                var savedIdentities = await _secure.ReadSecure<List<RomIdentityEntry>>(_identityCachePath).ConfigureAwait(false);
                if (savedIdentities != null)
                    foreach (var e in savedIdentities)
                        if (e != null && !string.IsNullOrEmpty(e.Path) && !string.IsNullOrEmpty(e.Identity))
                            _identityByPath[e.Path] = e;
            }
            catch
            {
            }
            _loaded = true;
        }
        finally
        {
            _loadGate.Release();
        }
    }

    private void HydrateFavoritesFromServerFireAndForget()
    {
        // The pull only adds ids and never removes local favorites; the file is rewritten only
        // when something new arrived, but listeners are notified whenever the pull returned any
        // ids.
        _ = Task.Run(async () =>
        {
            try
            {
                var pulled = await SpeedrunSyncHelper.TryPullAsync<List<string>>("speedrun.favorites").ConfigureAwait(false);
                if (pulled is { Count: > 0 })
                {
                    await _favGate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        bool changed = false;
                        foreach (var id in pulled)
                        {
                            if (!string.IsNullOrEmpty(id) && _favorites.Add(id))
                                changed = true;
                        }
                        if (changed)
                            await _secure.WriteSecure(_favoritesPath, _favorites.ToList()).ConfigureAwait(false);
                    }
                    finally { _favGate.Release(); }
                    RaiseTargetsChanged();
                }
            }
            catch { }
        });
    }

    public IReadOnlyList<SpeedrunTarget> GetTargets()
    {
        // PC games are added before ROMs, so when identity keys collide the PC target wins; ToList
        // iterates a snapshot of the bound collection.
        var byIdentity = new Dictionary<string, SpeedrunTarget>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<SpeedrunTarget>();

        var pc = _pcGames;
        if (pc != null)
        {
            foreach (var g in pc.ToList())
            {
                if (g == null || g.IsRemovedFromLibrary)
                    continue;

                var t = SpeedrunTargetMapper.FromGame(g);
                FillStatus(t);
                if (byIdentity.ContainsKey(t.IdentityKey))
                    continue;
                byIdentity[t.IdentityKey] = t;
                ordered.Add(t);
            }
        }

        foreach (var r in _romLibrary.Games)
        {
            if (r == null || r.IsMissing)
                continue;

            // The platform name is looked up by a linear scan per ROM, falling back to the raw
            // PlatformId when no platform matches.
            string platformName = _romLibrary.Platforms.FirstOrDefault(p => p.Id == r.PlatformId)?.Name ?? r.PlatformId;
            // Before warming, a ROM is keyed by its path; after warming, two ROMs with identical
            // content share a hash key and only the first is listed.
            string identity = _romIdentityCache.TryGetValue(r.Id, out var ident) ? ident : "rom:path:" + r.RomPath;
            var t = SpeedrunTargetMapper.FromRom(r, platformName, identity);
            FillStatus(t);
            if (byIdentity.ContainsKey(t.IdentityKey))
                continue;
            byIdentity[t.IdentityKey] = t;
            ordered.Add(t);
        }

        var collapsed = CollapseDisplayDuplicates(ordered);
        return collapsed;
    }

    /// <summary>
    /// Merges display duplicates that the raw IdentityKey dictionary can't catch. Keeps the
    /// richest entry per (Kind, Title, Platform); entries without a title are kept as they are.
    /// </summary>
    private static List<SpeedrunTarget> CollapseDisplayDuplicates(List<SpeedrunTarget> ordered)
    {
        var keyIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var result = new List<SpeedrunTarget>(ordered.Count);
        foreach (var t in ordered)
        {
            string key = DisplayKey(t);
            if (key.Length == 0)
            {
                result.Add(t);
                continue;
            }

            // A duplicate keeps the first occurrence's position but takes the richer target; on
            // equal richness the earlier target stays.
            if (keyIndex.TryGetValue(key, out int idx))
            {
                if (Richness(t) > Richness(result[idx]))
                    result[idx] = t;
            }
            else
            {
                keyIndex[key] = result.Count;
                result.Add(t);
            }
        }
        return result;
    }

    private static string DisplayKey(SpeedrunTarget t)
    {
        string titleNorm = NormalizeForKey(t.Title);
        if (titleNorm.Length == 0)
            return string.Empty;
        string platformNorm = NormalizeForKey(t.PlatformKey);
        // For example, title "  Super   Mario " on platform "SNES" becomes the kind number plus
        // "|super mario|snes".
        return ((int)t.Kind).ToString() + "|" + titleNorm + "|" + platformNorm;
    }

    private static string NormalizeForKey(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return string.Empty;
        var sb = new System.Text.StringBuilder(s.Length);
        bool lastWasSpace = false;
        string trimmed = s.Trim();
        foreach (char c in trimmed)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasSpace)
                {
                    sb.Append(' ');
                    lastWasSpace = true;
                }
            }
            else
            {
                sb.Append(char.ToLowerInvariant(c));
                lastWasSpace = false;
            }
        }
        return sb.ToString();
    }

    private static int Richness(SpeedrunTarget t)
    {
        // The weights are powers of two, so each signal outranks all lower ones combined; a
        // favorite alone (16) beats PB, attempts, art and installed together (15).
        int score = 0;
        if (t.IsFavorite) score += 16;
        if (t.HasPb) score += 8;
        if (t.AttemptCount > 0) score += 4;
        if (HasAnyArtPath(t)) score += 2;
        if (t.IsInstalled) score += 1;
        return score;
    }

    private static bool HasAnyArtPath(SpeedrunTarget t)
        => !string.IsNullOrWhiteSpace(t.RowThumbPath)
           || !string.IsNullOrWhiteSpace(t.CoverPath)
           || !string.IsNullOrWhiteSpace(t.HeroPath)
           || !string.IsNullOrWhiteSpace(t.LogoPath);

    private void FillStatus(SpeedrunTarget t)
    {
        // Favorites are keyed by target Id, not by IdentityKey, so a ROM's favorite follows its
        // library Id rather than its content hash.
        t.IsFavorite = _favorites.Contains(t.Id);
        var attempts = _dataStore.GetAttemptsForTarget(t.Id);
        t.AttemptCount = attempts.Count;
        var pb = SpeedrunStatsCalculator.PersonalBestMs(attempts);
        t.HasPb = pb.HasValue;
        t.PbMs = pb;
        t.HasGold = attempts.Any(a => !a.IsIntegrityFlagged && a.GoldSplitOrders != null && a.GoldSplitOrders.Length > 0);
        // A target counts as in progress when it has attempts but none that completed without
        // being reset.
        t.InProgress = attempts.Count > 0 && !attempts.Any(a => a.Completed && !a.Reset);
        t.LastRunUtc = attempts.Count > 0 ? attempts.Max(a => a.StartedUtc) : null;
    }

    public bool IsFavorite(string targetId) => _favorites.Contains(targetId);

    public async Task<bool> ToggleFavoriteAsync(string targetId)
    {
        if (string.IsNullOrEmpty(targetId))
            return false;
        // The limit is checked only when adding and outside the gate; a refusal returns the
        // unchanged state, which is false.
        bool willFavorite = !_favorites.Contains(targetId);
        if (willFavorite && !ProContentLimitGate.EnsureCanAdd(_favorites.Count))
            return _favorites.Contains(targetId);
        await _favGate.WaitAsync().ConfigureAwait(false);
        bool nowFavorite;
        try
        {
            if (_favorites.Remove(targetId))
                nowFavorite = false;
            else
            {
                _favorites.Add(targetId);
                nowFavorite = true;
            }
            // The write happens inside the gate so that a concurrent hydration cannot interleave
            // with it; the server push gets its own copy of the list.
            await _secure.WriteSecure(_favoritesPath, _favorites.ToList()).ConfigureAwait(false);
            SpeedrunSyncHelper.PushFireAndForget("speedrun.favorites", _favorites.ToList());
        }
        finally { _favGate.Release(); }
        RaiseTargetsChanged();
        return nowFavorite;
    }

    public async Task WarmRomIdentitiesAsync()
    {
        // A second call made during a pass returns at once instead of waiting for that pass to
        // finish.
        if (Interlocked.Exchange(ref _warming, 1) == 1)
            return;
        try
        {
            bool mappingChanged = false;
            bool cacheDirty = false;
            var snapshot = _romLibrary.Games.ToList();
            foreach (var r in snapshot)
            {
                if (r == null || r.IsMissing) continue;
                // ROMs that are already mapped are skipped, and ROMs whose files are missing stay
                // on their path-based keys.
                if (_romIdentityCache.ContainsKey(r.Id)) continue;

                string? path = r.RomPath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    continue;

                long len;
                long mtimeTicks;
                try
                {
                    var fi = new FileInfo(path);
                    len = fi.Length;
                    mtimeTicks = fi.LastWriteTimeUtc.Ticks;
                }
                catch
                {
                    continue;
                }

                // A cached hash is reused when size and modification time match, which avoids
                // rehashing; this changes the in-memory mapping but does not dirty the persisted
                // cache.
                if (_identityByPath.TryGetValue(path, out var cached)
                    && cached != null
                    && cached.Length == len
                    && cached.MtimeTicks == mtimeTicks
                    && !string.IsNullOrEmpty(cached.Identity))
                {
                    _romIdentityCache[r.Id] = cached.Identity;
                    mappingChanged = true;
                    continue;
                }

                // Files are hashed one at a time, so a large library delays the single
                // TargetsChanged event until every ROM is done.
                string identity = await SpeedrunTargetMapper.ComputeRomIdentityAsync(path).ConfigureAwait(false);
                _romIdentityCache[r.Id] = identity;
                _identityByPath[path] = new RomIdentityEntry
                {
                    Path = path,
                    Length = len,
                    MtimeTicks = mtimeTicks,
                    Identity = identity
                };
                mappingChanged = true;
                cacheDirty = true;
            }

            // The cache is saved before listeners are notified; a failed save is swallowed inside
            // SaveIdentityCacheAsync.
            if (cacheDirty)
                await SaveIdentityCacheAsync().ConfigureAwait(false);
            if (mappingChanged)
                RaiseTargetsChanged();
        }
        catch
        {
        }
        finally
        {
            // The flag is cleared even after a failure, so a later call can retry the ROMs that
            // are still unmapped.
            Interlocked.Exchange(ref _warming, 0);
        }
    }

    private async Task SaveIdentityCacheAsync()
    {
        await _identitySaveGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Every entry is written, including entries for paths that are no longer in the
            // library.
            await _secure.WriteSecure(_identityCachePath, _identityByPath.Values.ToList()).ConfigureAwait(false);
        }
        catch
        {
        }
        finally
        {
            _identitySaveGate.Release();
        }
    }

    private void OnRomLibraryChanged(object? sender, EventArgs e)
    {
        RaiseTargetsChanged();
    }

    private void OnPcGamesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => ScheduleTargetsChanged();

    private void ScheduleTargetsChanged()
    {
        try
        {
            lock (_coalesceLock)
            {
                // The timer is created once and starts disarmed; its callback runs on a
                // thread-pool thread.
                _targetsCoalesceTimer ??= new System.Threading.Timer(_ =>
                {
                    try { RaiseTargetsChanged(); }
                    catch { }
                }, null, Timeout.Infinite, Timeout.Infinite);
                // Each change restarts the 120 ms countdown, so a burst of collection edits
                // produces a single event after the burst ends.
                _targetsCoalesceTimer.Change(120, Timeout.Infinite);
            }
        }
        catch
        {
            // If the timer cannot be set up, the event is raised immediately instead of being
            // lost.
            try { RaiseTargetsChanged(); }
            catch { }
        }
    }

    private void RaiseTargetsChanged()
    {
        // The index is rebuilt first so that handlers calling TryGetPb see current values.
        RebuildPbIndex();
        TargetsChanged?.Invoke(this, EventArgs.Empty);
    }
    private void RebuildPbIndex()
    {
        try
        {
            var built = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // Attempts are grouped by TargetId, and empty or malformed ids are skipped; stale keys
            // are removed before new values are written, so readers during a rebuild may briefly
            // see a partial index.
            foreach (var group in _dataStore.GetAllAttempts().GroupBy(a => a.TargetId))
            {
                if (string.IsNullOrEmpty(group.Key)) continue;
                if (EvmeRen.Helpers.SpeedrunPbLookup.IsMalformedTargetId(group.Key)) continue;
                var pb = SpeedrunStatsCalculator.PersonalBestMs(group.ToList());
                if (pb.HasValue) built[group.Key] = pb.Value;
            }
            foreach (var k in _pbByTargetId.Keys.ToList())
                if (!built.ContainsKey(k)) _pbByTargetId.TryRemove(k, out _);
            foreach (var kv in built)
                _pbByTargetId[kv.Key] = kv.Value;
        }
        catch { }
    }
    public bool TryGetPb(string targetId, out long pbMs)
    {
        pbMs = 0;
        if (string.IsNullOrEmpty(targetId)) return false;
        return _pbByTargetId.TryGetValue(targetId, out pbMs);
    }
    /// <summary>
    /// Returns false for a null or empty id, and otherwise reports whether the last index rebuild
    /// found a PB.
    /// </summary>
    public bool HasPb(string targetId) { if (string.IsNullOrEmpty(targetId)) return false; return _pbByTargetId.ContainsKey(targetId); }
}
