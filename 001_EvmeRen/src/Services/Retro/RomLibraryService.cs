using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Retro;
using EvmeRen.Helpers.Sync;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Retro;

public class RomLibraryService : IRomLibraryService
{
    private readonly SecureFileService _secureFileService;
    private readonly RetroPlatformCatalog _catalog;
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Guards short, in-memory reads and writes of the snapshot's game and playlist
    /// lists. Never held across I/O or an <c>await</c>.
    /// </summary>
    private readonly object _gamesGate = new();

    private EvmeRen.Models.Retro.RetroLibrarySnapshot? _snapshot;
    private System.Timers.Timer? _saveDebounceTimer;
    private bool _dirty;
    private int _saveSuspendDepth;
    private Dictionary<string, RetroCurationEntry>? _pulledCuration;

    private const string LibraryFileName = "RL5MK.sysdat";

    private string LibraryPath => Path.Combine(GetRetroBasePath(), LibraryFileName);
    private string BackupPath => LibraryPath + ".bak";

    private void MigrateLegacyLibraryName(string basePath)
    {
        try
        {
            foreach (var suffix in new[] { "", ".bak", ".tmp", ".prev" })
            {
                var legacy = Path.Combine(basePath, "library.ssdat" + suffix);
                var current = Path.Combine(basePath, LibraryFileName + suffix);
                if (File.Exists(legacy) && !File.Exists(current))
                    File.Move(legacy, current);
            }
        }
        catch
        {
            // Best-effort; leave library.ssdat untouched if rename fails (locked, permissions).
        }
    }

    /// <summary>
    /// The library path the snapshot was last loaded from. <see cref="LoadAsync"/> only
    /// skips the reload when it still matches the current path.
    /// </summary>
    private string? _loadedFromPath;

    /// <summary>
    /// Content hash of the last written library, used to skip saves when nothing changed.
    /// </summary>
    private string? _lastSavedFingerprint;

    /// <summary>
    /// True when a library file existed on disk but could not be read this session.
    /// While set, every save no-ops (see <see cref="SaveSnapshotToDiskAsync"/>) so the
    /// empty fallback snapshot never overwrites the real file.
    /// </summary>
    private bool _libraryReadFailedNoSave;

    public event EventHandler? LibraryChanged;
    /// <summary>Raised after a ROM image new to the library has been added.</summary>
    public event EventHandler<RomImageImportedEventArgs>? ImageImported;
    private Func<RetroGame, CancellationToken, Task<bool>>? _metadataTagger;

    /// <summary>Sets what fills the metadata of a ROM image before it enters the library.</summary>
    public void SetMetadataTagger(Func<RetroGame, CancellationToken, Task<bool>> tagger) => _metadataTagger = tagger;

    public IReadOnlyList<RetroGame> Games
    {
        get
        {
            // Return a copy taken under the gate so callers never enumerate the live list.
            lock (_gamesGate)
            {
                return _snapshot?.Games != null ? new List<RetroGame>(_snapshot.Games) : new List<RetroGame>();
            }
        }
    }

    public IReadOnlyList<RetroPlatform> Platforms => _catalog.Platforms;
    public EvmeRen.Models.Retro.RetroSettings Settings => _snapshot?.Settings ?? new();
    public IReadOnlyList<EmulatorConfig> Emulators => _snapshot?.Emulators ?? new List<EmulatorConfig>();

    public RomLibraryService(SecureFileService secureFileService, RetroPlatformCatalog catalog)
    {
        _secureFileService = secureFileService;
        _catalog = catalog;
    }

    private static string GetRetroBasePath() => RetroPaths.GetBasePath();

    private void EnsureRetroDirectories() => EnsureRetroDirectories(GetRetroBasePath());

    private void EnsureRetroDirectories(string basePath)
    {
        Directory.CreateDirectory(basePath);
        Directory.CreateDirectory(Path.Combine(basePath, "ROMS"));
        Directory.CreateDirectory(Path.Combine(basePath, "Images"));
        Directory.CreateDirectory(Path.Combine(basePath, "Consoles"));
        MigrateLegacyLibraryName(basePath);
    }

    public async Task LoadAsync()
    {
        // Whether this device had a library file before this load decides between
        // pulling curation from the server and backfilling it.
        var libraryFileExistedBeforeLoad = true;

        await _lock.WaitAsync();
        try
        {
            // Fast path: already loaded for THIS path.
            if (_snapshot != null && !_libraryReadFailedNoSave &&
                string.Equals(_loadedFromPath, LibraryPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            EnsureRetroDirectories();

            // Flush a dirty in-memory snapshot before the reload replaces it.
            if (_snapshot != null && _dirty &&
                (_loadedFromPath == null || string.Equals(_loadedFromPath, LibraryPath, StringComparison.OrdinalIgnoreCase)))
            {
                try { await SaveSnapshotToDiskAsync(); } catch { }
            }

            _libraryReadFailedNoSave = false; // fresh load attempt
            libraryFileExistedBeforeLoad = System.IO.File.Exists(LibraryPath);
            _snapshot = await _secureFileService.ReadSecure<RetroLibrarySnapshot>(LibraryPath);
            bool primaryPresentButUnreadable = _snapshot == null && System.IO.File.Exists(LibraryPath);
            if (_snapshot == null)
            {
                if (File.Exists(BackupPath))
                {
                    _snapshot = await _secureFileService.ReadSecure<RetroLibrarySnapshot>(BackupPath);
                    if (_snapshot != null)
                    {
                        LogDebug("Restored library from backup after primary file corruption.");
                        // The backup yielded a readable library, so saving may proceed normally.
                        primaryPresentButUnreadable = false;
                    }
                }
                if (_snapshot == null)
                {
                    _snapshot = new RetroLibrarySnapshot { RetroBasePath = GetRetroBasePath() };
                    if (primaryPresentButUnreadable)
                    {
                        _libraryReadFailedNoSave = true;
                        LogDebug("ROM library file present but UNREADABLE and backup did not recover it — refusing to overwrite it this session to protect the catalog.");
                    }
                }
            }

            if (_snapshot.Platforms.Count == 0)
            {
                _snapshot.Platforms = _catalog.Platforms.ToList();
            }

            if (NormalizeLegacyRetroPaths())
            {
                try { await SaveSnapshotToDiskAsync(); } catch { }
            }

            _loadedFromPath = LibraryPath;
        }
        finally
        {
            _lock.Release();
        }

        LibraryChanged?.Invoke(this, EventArgs.Empty);

        if (!libraryFileExistedBeforeLoad) TryHydrateCurationFromServerFireAndForget();
        else TryBackfillCurationIfNeverPushedFireAndForget();
    }

    public async Task SaveAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await SaveSnapshotToDiskAsync().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task SaveSnapshotToDiskAsync()
    {
        if (_snapshot == null) return;

        // Never overwrite a library file that exists but could not be read this session:
        // the in-memory snapshot is only an empty fallback.
        if (_libraryReadFailedNoSave)
        {
            LogDebug("Skipping ROM library save: the on-disk library was present but unreadable this session; not overwriting to protect the catalog.");
            _dirty = false;
            return;
        }

        EnsureRetroDirectories();

        var previousModified = _snapshot.LastModified;

        // Fingerprint the content only (LastModified zeroed first) so the timestamp
        // stamped below never makes the file look changed.
        string fingerprint;
        try
        {
            _snapshot.LastModified = default;
            var contentJson = JsonSerializer.SerializeToUtf8Bytes(_snapshot, JsonOptionsProvider.Compact);
            fingerprint = ComputeContentFingerprint(contentJson);
        }
        finally
        {
            _snapshot.LastModified = previousModified;
        }

        // No-change shortcut: skip rewriting an identical file, but still mark clean.
        if (!string.IsNullOrEmpty(_lastSavedFingerprint) && string.Equals(fingerprint, _lastSavedFingerprint, StringComparison.Ordinal)
            && System.IO.File.Exists(LibraryPath))
        {
            _dirty = false;
            return;
        }

        _snapshot.LastModified = DateTime.UtcNow;
        var tempPath = LibraryPath + ".tmp";
        await _secureFileService.WriteSecure(tempPath, _snapshot).ConfigureAwait(false);

        if (System.IO.File.Exists(LibraryPath))
        {
            try
            {
                File.Copy(LibraryPath, BackupPath, true);
            }
            catch
            {
                // best effort — keep it silent
            }
        }

        if (File.Exists(tempPath))
        {
            if (File.Exists(LibraryPath))
                File.Replace(tempPath, LibraryPath, null);
            else
                File.Move(tempPath, LibraryPath);
        }

        _lastSavedFingerprint = fingerprint;
        _dirty = false;
        // Push the curation and playlists in the background so the save returns quickly.
        SchedulePushCurationFireAndForget();
    }

    private static string ComputeContentFingerprint(ReadOnlySpan<byte> content)
    {
        if (content.IsEmpty)
            return string.Empty;

        Span<byte> digest = stackalloc byte[System.Security.Cryptography.SHA256.HashSizeInBytes];
        System.Security.Cryptography.SHA256.HashData(content, digest);
        return Convert.ToHexString(digest);
    }

    public IReadOnlyList<RetroPlaylist> Playlists
    {
        get
        {
            lock (_gamesGate)
            {
                return _snapshot?.Playlists != null
                    ? new List<RetroPlaylist>(_snapshot.Playlists)
                    : new List<RetroPlaylist>();
            }
        }
    }

    public async Task AddOrUpdatePlaylistAsync(RetroPlaylist playlist)
    {
        if (playlist == null) return;
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) await LoadAsyncInternal();
            lock (_gamesGate)
            {
                _snapshot!.Playlists ??= new List<RetroPlaylist>();
                var existing = _snapshot.Playlists.FindIndex(p => p.Id == playlist.Id);
                if (existing >= 0)
                    _snapshot.Playlists[existing] = playlist;
                else
                    _snapshot.Playlists.Add(playlist);
            }
            ScheduleDebouncedSave();
        }
        finally { _lock.Release(); }
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task DeletePlaylistAsync(string playlistId)
    {
        if (string.IsNullOrEmpty(playlistId)) return;
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) await LoadAsyncInternal();
            lock (_gamesGate)
            {
                _snapshot!.Playlists?.RemoveAll(p => p.Id == playlistId);
            }
            ScheduleDebouncedSave();
        }
        finally { _lock.Release(); }
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task AddOrUpdateGameAsync(RetroGame game)
    {
        // Apply any pulled curation for this game before taking the lock; it only mutates `game`.
        ApplyPulledCurationIfMatching(game);
        bool isNew = Games.All(g => g.Id != game.Id);
        if (isNew && _metadataTagger != null)
        {
            try { await _metadataTagger(game, CancellationToken.None); } catch { /* untagged games are backfilled later */ }
        }

        await _lock.WaitAsync();
        int gameCountAfterWrite;
        try
        {
            if (_snapshot == null) await LoadAsyncInternal();
            lock (_gamesGate)
            {
                var existing = _snapshot!.Games.FindIndex(g => g.Id == game.Id);
                if (existing >= 0)
                    _snapshot.Games[existing] = game;
                else
                    _snapshot.Games.Add(game);
                gameCountAfterWrite = _snapshot.Games.Count;
            }
            ScheduleDebouncedSave();
        }
        finally { _ = _lock.Release(); }
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        if (isNew) ImageImported?.Invoke(this, new RomImageImportedEventArgs { RomPath = game.RomPath });
        TryCompleteOnboardingOnNonEmptyLibrary(gameCountAfterWrite);
    }

    public async Task AddOrUpdateRangeAsync(IEnumerable<RetroGame> games)
    {
        if (games == null) return;
        await _lock.WaitAsync();
        int gameCountAfterWrite;
        try
        {
            if (_snapshot == null) await LoadAsyncInternal();
            lock (_gamesGate)
            {
                foreach (var game in games)
                {
                    if (game == null) continue;
                    ApplyPulledCurationIfMatching(game);
                    var existing = _snapshot!.Games.FindIndex(g => g.Id == game.Id);
                    if (existing >= 0)
                        _snapshot.Games[existing] = game;
                    else
                        _snapshot.Games.Add(game);
                }
                gameCountAfterWrite = _snapshot!.Games.Count;
            }
            ScheduleDebouncedSave();
        }
        finally { _ = _lock.Release(); }
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        TryCompleteOnboardingOnNonEmptyLibrary(gameCountAfterWrite);
    }

    public async Task ClearLibraryAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) await LoadAsyncInternal();
            lock (_gamesGate)
            {
                _snapshot!.Games.Clear();
            }
            await SaveSnapshotToDiskAsync();
        }
        finally { _ = _lock.Release(); }
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task RemoveGameAsync(string id)
    {
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) return;
            lock (_gamesGate)
            {
                _snapshot.Games.RemoveAll(g => g.Id == id);
            }
            ScheduleDebouncedSave();
        }
        finally { _ = _lock.Release(); }
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task RemoveGamesAsync(IEnumerable<string> ids)
    {
        if (ids == null) return;
        var idSet = new HashSet<string>(ids, StringComparer.Ordinal);
        if (idSet.Count == 0) return;
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) return;
            lock (_gamesGate)
            {
                _ = _snapshot.Games.RemoveAll(g => idSet.Contains(g.Id));
            }
            ScheduleDebouncedSave();
        }
        finally { _ = _lock.Release(); }
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task SetFavoriteAsync(string id, bool isFavorite)
    {
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) return;
            RetroGame? found;
            lock (_gamesGate)
            {
                found = _snapshot.Games.FirstOrDefault(g => g.Id == id);
            }
            if (found != null)
            {
                found.IsFavorite = isFavorite;
                ScheduleDebouncedSave();
            }
        }
        finally { _ = _lock.Release(); }
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task SetRatingAsync(string id, int rating)
    {
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) return;
            RetroGame? found;
            lock (_gamesGate)
            {
                found = _snapshot.Games.FirstOrDefault(g => g.Id == id);
            }
            if (found != null)
            {
                found.PersonalRating = Math.Clamp(rating, 0, 5);
                ScheduleDebouncedSave();
            }
        }
        finally { _ = _lock.Release(); }
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task MarkMissingAsync(string id)
    {
        await _lock.WaitAsync();
        var changed = false;
        try
        {
            if (_snapshot == null) return;
            RetroGame? found;
            lock (_gamesGate)
            {
                found = _snapshot.Games.FirstOrDefault(g => g.Id == id);
            }
            if (found != null && (!found.IsMissing || found.MissingSinceUtc == null))
            {
                found.IsMissing = true;
                found.MissingSinceUtc = DateTime.UtcNow;
                ScheduleDebouncedSave();
                changed = true;
            }
        }
        finally { _ = _lock.Release(); }
        if (changed) LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task MarkFoundAsync(string id)
    {
        await _lock.WaitAsync();
        var changed = false;
        try
        {
            if (_snapshot == null) return;
            RetroGame? found;
            lock (_gamesGate)
            {
                found = _snapshot.Games.FirstOrDefault(g => g.Id == id);
            }
            if (found != null && found.IsMissing)
            {
                found.IsMissing = false;
                found.MissingSinceUtc = null;
                ScheduleDebouncedSave();
                changed = true;
            }
        }
        finally { _ = _lock.Release(); }
        if (changed) LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Repoint a game at a new ROM path, for when the file lives somewhere the
    /// library doesn't know about. Clears the missing flag.
    /// </summary>
    public async Task UpdateRomPathAsync(string id, string newPath)
    {
        if (string.IsNullOrWhiteSpace(newPath)) return;
        await _lock.WaitAsync();
        var changed = false;
        try
        {
            if (_snapshot == null) return;
            var found = _snapshot.Games.FirstOrDefault(g => g.Id == id);
            if (found != null)
            {
                found.RomPath = newPath;
                found.RawFileName = Path.GetFileName(newPath);
                found.IsMissing = false;
                found.MissingSinceUtc = null;
                ScheduleDebouncedSave();
                changed = true;
            }
        }
        finally { _ = _lock.Release(); }
        if (changed) LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task SetNotesAsync(string id, string? notes)
    {
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) return;
            RetroGame? found;
            lock (_gamesGate)
            {
                found = _snapshot.Games.FirstOrDefault(g => g.Id == id);
            }
            if (found != null)
            {
                found.Notes = notes;
                ScheduleDebouncedSave();
            }
        }
        finally { _ = _lock.Release(); }
    }

    public async Task SetTagsAsync(string id, List<string> tags)
    {
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) return;
            RetroGame? found;
            lock (_gamesGate)
            {
                found = _snapshot.Games.FirstOrDefault(g => g.Id == id);
            }
            if (found != null)
            {
                found.CustomTags = tags;
                ScheduleDebouncedSave();
            }
        }
        finally { _ = _lock.Release(); }
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task SetCompletionAsync(string id, bool completed, int percent)
    {
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) return;
            RetroGame? found;
            lock (_gamesGate)
            {
                found = _snapshot.Games.FirstOrDefault(g => g.Id == id);
            }
            if (found != null)
            {
                found.Completed = completed;
                found.CompletionPercent = Math.Clamp(percent, 0, 100);
                ScheduleDebouncedSave();
            }
        }
        finally { _ = _lock.Release(); }
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task RecordPlayAsync(string id, double minutes, DateTime when, double sessionMinutes = 0)
    {
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) return;
            RetroGame? found;
            lock (_gamesGate)
            {
                found = _snapshot.Games.FirstOrDefault(g => g.Id == id);
            }
            if (found != null)
            {
                if (minutes > 0) found.TotalPlaytimeMinutes += minutes;
                if (sessionMinutes > found.BestSessionMinutes) found.BestSessionMinutes = sessionMinutes;
                found.LastPlayed = when;
#pragma warning disable CS0618 // legacy mirror
                found.LastPlaySessionDate = when;
#pragma warning restore CS0618
                ScheduleDebouncedSave();
            }
        }
        finally { _ = _lock.Release(); }
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task RecordLaunchAsync(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) return;
            RetroGame? found;
            lock (_gamesGate)
            {
                found = _snapshot.Games.FirstOrDefault(g => g.Id == id);
            }
            if (found != null)
            {
                found.PlayCount++;
                ScheduleDebouncedSave();
            }
        }
        finally { _ = _lock.Release(); }
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Adds live playtime minutes to a game while it is being played.
    /// </summary>
    public async Task AccrueLiveMinutesAsync(string id, double minutes)
    {
        if (string.IsNullOrEmpty(id)) return;
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) return;
            RetroGame? found;
            lock (_gamesGate)
            {
                found = _snapshot.Games.FirstOrDefault(g => g.Id == id);
            }
            if (found != null)
            {
                if (minutes > 0) found.TotalPlaytimeMinutes += minutes;
                found.LastPlayed = DateTime.UtcNow;
#pragma warning disable CS0618 // legacy mirror
                found.LastPlaySessionDate = found.LastPlayed;
#pragma warning restore CS0618
                ScheduleDebouncedSave();
            }
        }
        finally { _ = _lock.Release(); }
    }

    public async Task AddOrUpdateEmulatorAsync(EmulatorConfig emulator)
    {
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) await LoadAsyncInternal();
            var existing = _snapshot!.Emulators.FindIndex(e => e.Id == emulator.Id);
            if (existing >= 0)
                _snapshot.Emulators[existing] = emulator;
            else
                _snapshot.Emulators.Add(emulator);
            await SaveSnapshotToDiskAsync();
        }
        finally { _ = _lock.Release(); }
    }

    public async Task RemoveEmulatorAsync(string id)
    {
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) await LoadAsyncInternal();
            var idx = _snapshot!.Emulators.FindIndex(e => e.Id == id);
            if (idx >= 0)
            {
                _snapshot.Emulators.RemoveAt(idx);
                await SaveSnapshotToDiskAsync();
            }
        }
        finally { _ = _lock.Release(); }
    }

    private static void TryCompleteOnboardingOnNonEmptyLibrary(int gameCountAfterWrite)
    {
        if (gameCountAfterWrite <= 0) return;
        try
        {
            var ol = App.Services?.GetService<EvmeRen.Services.Core.OnboardingLockService>();
            ol?.CompleteOnboarding();
        }
        catch
        {
            // never break the calling save path on a best-effort gate check
        }
    }

    private static bool SafeExists(string? path)
    {
        try { return !string.IsNullOrEmpty(path) && File.Exists(path); }
        catch { return false; }
    }

    public EmulatorConfig? GetEmulatorForPlatform(string platformId)
    {
        if (_snapshot == null) return null;

        // Prefer an installed emulator with a default core for the platform, then an
        // installed default emulator, then any emulator that still resolves on disk.
        return _snapshot.Emulators.FirstOrDefault(e =>
                   e.DefaultCoresByPlatform.ContainsKey(platformId) && SafeExists(e.ExecutablePath))
               ?? _snapshot.Emulators.FirstOrDefault(e => e.IsDefault && SafeExists(e.ExecutablePath))
               ?? _snapshot.Emulators.FirstOrDefault(e => SafeExists(e.ExecutablePath));
    }

    public async Task UpdateSettingsAsync(EvmeRen.Models.Retro.RetroSettings settings)
    {
        await _lock.WaitAsync();
        try
        {
            if (_snapshot == null) await LoadAsyncInternal();
            _snapshot!.Settings = settings;
            ScheduleDebouncedSave();
        }
        finally { _ = _lock.Release(); }
    }

    public IEnumerable<RetroGame> Query(LibraryQuery query)
    {
        if (_snapshot == null) return Enumerable.Empty<RetroGame>();

        // The returned query is enumerated later by the caller, so it works on a
        // copy of the game list taken under the gate.
        List<RetroGame> queryGames;
        lock (_gamesGate)
        {
        queryGames = new List<RetroGame>(_snapshot.Games);
        }

        var query1 = query.ShowOnlyHidden
            ? queryGames.Where(g => g.Hidden)
            : queryGames.Where(g => !g.Hidden);

        if (!string.IsNullOrEmpty(query.PlatformId))
            query1 = query1.Where(g => g.PlatformId == query.PlatformId);

        if (query.FavoritesOnly)
            query1 = query1.Where(g => g.IsFavorite);

        if (query.RecentlyAddedOnly)
        {
            var cutoff = DateTime.UtcNow.AddDays(-30);
            query1 = query1.Where(g => g.DateAdded >= cutoff);
        }

        if (query.RecentlyPlayedOnly)
        {
            var cutoff = DateTime.UtcNow.AddDays(-30);
            query1 = query1.Where(g => g.LastPlayed.HasValue && g.LastPlayed.Value >= cutoff);
        }

        if (query.MinRating.HasValue)
            query1 = query1.Where(g => g.PersonalRating >= query.MinRating.Value);

        // Search matches field by field rather than through one joined string.
        if (!string.IsNullOrWhiteSpace(query.SearchText))
        {
            var terms = SearchTerms.Parse(query.SearchText);
            if (!terms.IsEmpty)
            {
                query1 = query1.Where(g =>
                {
                    SearchTerms.MatchState state = terms.Begin();
                    state.Add(g.Title);
                    state.Add(g.PlatformId);
                    state.Add(g.Developer);
                    state.Add(g.Publisher);
                    state.AddRange(g.CustomTags);
                    return state.Matched;
                });
            }
        }

        if (!string.IsNullOrEmpty(query.Shelf))
        {
            var playlist = _snapshot?.Playlists?.FirstOrDefault(p => p.Id == query.Shelf);
            if (playlist != null && playlist.IsSmart)
            {
                // Smart playlist — the roster is whatever the engine evaluates right now.
                var engine = App.Services.GetService<ISmartPlaylistEngine>();
                if (engine != null)
                {
                    var matchIds = engine.Evaluate(playlist).Select(g => g.Id).ToHashSet();
                    query1 = query1.Where(g => matchIds.Contains(g.Id));
                }
                else
                {
                    // No engine available: fall back to the stored member list.
                    query1 = query1.Where(g => g.PlaylistIds.Contains(query.Shelf));
                }
            }
            else
            {
                query1 = query1.Where(g => g.PlaylistIds.Contains(query.Shelf));
            }
        }

        if (query.Filters != null)
        {
            foreach (var filter in query.Filters)
            {
                switch (filter)
                {
                    case "favorites":
                        query1 = query1.Where(g => g.IsFavorite);
                        break;
                    case "has_video":
                        query1 = query1.Where(g => g.HasVideo);
                        break;
                    case "has_box":
                        query1 = query1.Where(g => g.HasBox);
                        break;
                    case "unplayed":
                        query1 = query1.Where(g => g.PlayCount == 0);
                        break;
                    case "completed":
                        query1 = query1.Where(g => g.Completed);
                        break;
                    case "has_achievements":
                        query1 = query1.Where(g => g.RaCompatible == true);
                        break;
                    case "broken":
                        query1 = query1.Where(g => g.Broken);
                        break;
                    case "signature":
                        query1 = query1.Where(g => SignatureGameMatcher.IsSignature(g));
                        break;
                    case "needs_media":
                        query1 = query1.Where(g => g.ScrapeStatus != ScrapeStatus.Complete);
                        break;
                    default:
                        if (filter.StartsWith("region:", StringComparison.OrdinalIgnoreCase))
                        {
                            query1 = query1.Where(g =>
                            {
                                var region = g.Region;
                                var token = filter.Substring(7).Trim();
                                return MatchesRegionToken(region, token);
                            });
                        }
                        else if (filter.StartsWith("dev:", StringComparison.OrdinalIgnoreCase))
                        {
                            query1 = FilterBySearchTerms(query1, filter.Substring(4), g => g.Developer);
                        }
                        else if (filter.StartsWith("year:", StringComparison.OrdinalIgnoreCase))
                        {
                            query1 = query1.Where(g => (g.ReleaseDate.GetYear()?.ToString() ?? "").StartsWith(filter.Substring(5)));
                        }
                        else if (filter.StartsWith("tag:", StringComparison.OrdinalIgnoreCase))
                        {
                            query1 = query1.Where(g => g.CustomTags.Any(t => t.Equals(filter.Substring(4), StringComparison.OrdinalIgnoreCase)));
                        }
                        else if (filter.StartsWith("genre:", StringComparison.OrdinalIgnoreCase))
                        {
                            query1 = FilterBySearchTerms(query1, filter.Substring(6), g => g.Genres);
                        }
                        break;
                }
            }
        }

        // Grouping by a metadata field: the group key is the primary comparison and
        // SortField drives the tiebreak within each group.
        var groupBy = query.GroupBy;
        bool hasGrouping = !string.IsNullOrEmpty(groupBy) &&
                           !string.Equals(groupBy, "none", StringComparison.OrdinalIgnoreCase);

        IOrderedEnumerable<RetroGame> orderedQuery;

        if (hasGrouping)
        {
            Func<RetroGame, string> groupKey = g => groupBy!.ToLowerInvariant() switch
            {
                "console" => g.PlatformId ?? string.Empty,
                "genre" => g.Genres != null && g.Genres.Count > 0 ? g.Genres[0] : "\uFFFF",  // push "unknown" to bottom
                "series" => string.IsNullOrEmpty(g.Series) ? "\uFFFF" : g.Series,
                "developer" => string.IsNullOrEmpty(g.Developer) ? "\uFFFF" : g.Developer,
                "year" => g.ReleaseDate.GetYear()?.ToString("D4") ?? "\uFFFF",
                "region" => g.Region.ToString(),
                "playstatus" => g.Completed ? "0_Completed" : (g.PlayCount > 0 ? "1_Played" : "2_Unplayed"),
                _ => string.Empty
            };

            orderedQuery = query1.OrderBy(groupKey, StringComparer.OrdinalIgnoreCase);
            orderedQuery = query.SortField switch
            {
                SortField.Title => query.SortAscending ? orderedQuery.ThenBy(g => g.SortTitle) : orderedQuery.ThenByDescending(g => g.SortTitle),
                SortField.LastPlayed => query.SortAscending ? orderedQuery.ThenBy(g => g.LastPlayed ?? DateTime.MinValue) : orderedQuery.ThenByDescending(g => g.LastPlayed ?? DateTime.MinValue),
                SortField.MostPlayed => query.SortAscending ? orderedQuery.ThenBy(g => g.TotalPlaytimeMinutes) : orderedQuery.ThenByDescending(g => g.TotalPlaytimeMinutes),
                SortField.Rating => query.SortAscending ? orderedQuery.ThenBy(g => g.PersonalRating) : orderedQuery.ThenByDescending(g => g.PersonalRating),
                SortField.DateAdded => query.SortAscending ? orderedQuery.ThenBy(g => g.DateAdded) : orderedQuery.ThenByDescending(g => g.DateAdded),
                SortField.ReleaseYear => query.SortAscending ? orderedQuery.ThenBy(g => g.ReleaseDate.GetYear() ?? (query.SortAscending ? int.MaxValue : int.MinValue)) : orderedQuery.ThenByDescending(g => g.ReleaseDate.GetYear() ?? (query.SortAscending ? int.MaxValue : int.MinValue)),
                // By console, then A→Z.
                SortField.Console => query.SortAscending
                    ? orderedQuery.ThenBy(g => g.PlatformId).ThenBy(g => g.SortTitle)
                    : orderedQuery.ThenByDescending(g => g.PlatformId).ThenBy(g => g.SortTitle),
                _ => orderedQuery.ThenBy(g => g.SortTitle)
            };
        }
        else
        {
            orderedQuery = query.SortField switch
            {
                SortField.Title => query.SortAscending ? query1.OrderBy(g => g.SortTitle) : query1.OrderByDescending(g => g.SortTitle),
                SortField.LastPlayed => query.SortAscending ? query1.OrderBy(g => g.LastPlayed ?? DateTime.MinValue) : query1.OrderByDescending(g => g.LastPlayed ?? DateTime.MinValue),
                SortField.MostPlayed => query.SortAscending ? query1.OrderBy(g => g.TotalPlaytimeMinutes) : query1.OrderByDescending(g => g.TotalPlaytimeMinutes),
                SortField.Rating => query.SortAscending ? query1.OrderBy(g => g.PersonalRating) : query1.OrderByDescending(g => g.PersonalRating),
                SortField.DateAdded => query.SortAscending ? query1.OrderBy(g => g.DateAdded) : query1.OrderByDescending(g => g.DateAdded),
                SortField.ReleaseYear => query.SortAscending ? query1.OrderBy(g => g.ReleaseDate.GetYear() ?? (query.SortAscending ? int.MaxValue : int.MinValue)) : query1.OrderByDescending(g => g.ReleaseDate.GetYear() ?? (query.SortAscending ? int.MaxValue : int.MinValue)),
                SortField.Console => query.SortAscending
                    ? query1.OrderBy(g => g.PlatformId).ThenBy(g => g.SortTitle)
                    : query1.OrderByDescending(g => g.PlatformId).ThenBy(g => g.SortTitle),
                _ => query1.OrderBy(g => g.SortTitle)
            };
        }

        return orderedQuery;
    }

    private async Task LoadAsyncInternal()
    {
        EnsureRetroDirectories();
        _libraryReadFailedNoSave = false;
        _snapshot = await _secureFileService.ReadSecure<RetroLibrarySnapshot>(LibraryPath);
        if (_snapshot == null && File.Exists(BackupPath))
        {
            _snapshot = await _secureFileService.ReadSecure<RetroLibrarySnapshot>(BackupPath);
        }
        if (_snapshot == null)
        {
            _libraryReadFailedNoSave = File.Exists(LibraryPath);
            _snapshot = new RetroLibrarySnapshot { RetroBasePath = GetRetroBasePath() };
        }
        if (_snapshot.Platforms.Count == 0)
        {
            _snapshot.Platforms = _catalog.Platforms.ToList();
        }

        if (NormalizeLegacyRetroPaths())
            _dirty = true;
    }

    private bool NormalizeLegacyRetroPaths()
    {
        if (_snapshot?.Games == null)
            return false;

        var changed = false;

        string? Fix(string? p)
        {
            var normalized = RetroPaths.RewriteLegacyRomOrMediaPath(p);
            if (!string.Equals(normalized, p, StringComparison.Ordinal))
                changed = true;
            return normalized;
        }

        foreach (var game in _snapshot.Games)
        {
            if (game == null)
                continue;

            game.RomPath = Fix(game.RomPath) ?? string.Empty;
            game.M3uPath = Fix(game.M3uPath);

            if (game.AdditionalRomPaths != null)
            {
                for (var i = 0; i < game.AdditionalRomPaths.Count; i++)
                    game.AdditionalRomPaths[i] = Fix(game.AdditionalRomPaths[i]) ?? game.AdditionalRomPaths[i];
            }

            var media = game.Media;
            if (media != null)
            {
                media.BoxFront = Fix(media.BoxFront);
                media.BoxBack = Fix(media.BoxBack);
                media.BoxSpine = Fix(media.BoxSpine);
                media.Box3DRender = Fix(media.Box3DRender);
                media.Cartridge = Fix(media.Cartridge);
                media.Disc = Fix(media.Disc);
                media.ClearLogo = Fix(media.ClearLogo);
                media.TitleSnap = Fix(media.TitleSnap);
                media.GameplaySnap = Fix(media.GameplaySnap);
                media.Fanart = Fix(media.Fanart);
                media.Marquee = Fix(media.Marquee);
                media.BannerWide = Fix(media.BannerWide);
                media.Manual = Fix(media.Manual);
                media.VideoSnapPath = Fix(media.VideoSnapPath);
                media.StartupVideoPath = Fix(media.StartupVideoPath);

                if (media.Screenshots != null)
                {
                    for (var i = 0; i < media.Screenshots.Count; i++)
                        media.Screenshots[i] = Fix(media.Screenshots[i]) ?? media.Screenshots[i];
                }
            }
        }

        var fixedBase = RetroPaths.GetBasePath();
        if (!string.Equals(_snapshot.RetroBasePath, fixedBase, StringComparison.Ordinal))
        {
            _snapshot.RetroBasePath = fixedBase;
            changed = true;
        }

        if (_snapshot.Settings != null &&
            !string.Equals(_snapshot.Settings.RetroBasePath, fixedBase, StringComparison.Ordinal))
        {
            _snapshot.Settings.RetroBasePath = fixedBase;
            changed = true;
        }

        return changed;
    }

    public void SuspendSaves() => Interlocked.Increment(ref _saveSuspendDepth);

    public async Task ResumeSavesAndFlushAsync()
    {
        if (Interlocked.Decrement(ref _saveSuspendDepth) > 0) return;
        if (Volatile.Read(ref _saveSuspendDepth) < 0)
            Interlocked.Exchange(ref _saveSuspendDepth, 0);
        try { _saveDebounceTimer?.Stop(); } catch { }
        if (_dirty)
            await SaveAsync().ConfigureAwait(false);
    }

    private void ScheduleDebouncedSave()
    {
        _dirty = true;
        if (Volatile.Read(ref _saveSuspendDepth) > 0)
            return;
        _saveDebounceTimer?.Stop();
        _saveDebounceTimer?.Dispose();
        _saveDebounceTimer = new System.Timers.Timer(750);
        _saveDebounceTimer.Elapsed += async (s, e) =>
        {
            try
            {
                _saveDebounceTimer?.Stop();
                if (_dirty)
                {
                    await SaveAsync();
                }
            }
            catch
            {
                // don't crash the timer thread
            }
        };
        _saveDebounceTimer.AutoReset = false;
        _saveDebounceTimer.Start();
    }

    public async Task FlushAsync()
    {
        _saveDebounceTimer?.Stop();
        if (_dirty)
        {
            await SaveAsync();
        }
    }

    private static void LogDebug(string message)
    {
#if DEBUG
        System.Diagnostics.Debug.WriteLine(message);
#endif
    }

    // ====================================================================
    // RETRO CURATION SYNC
    // ====================================================================

    /// <summary>
    /// Collect the curation fields of every curated game and the playlist list,
    /// then push them to the sync store in the background.
    /// </summary>
    private void SchedulePushCurationFireAndForget()
    {
        // Snapshot the curation-relevant fields under the gate; the lists may be
        // mutated concurrently.
        List<RetroCurationEntry> entries;
        List<RetroPlaylist> playlists;
        lock (_gamesGate)
        {
            entries = new List<RetroCurationEntry>();
            if (_snapshot?.Games != null)
            {
                foreach (var g in _snapshot.Games)
                {
                    if (g == null) continue;
                    if (!HasAnyCuration(g)) continue; // skip bare entries
                    entries.Add(BuildCurationEntry(g));
                }
            }

            playlists = new List<RetroPlaylist>();
            if (_snapshot?.Playlists != null)
            {
                foreach (var p in _snapshot.Playlists)
                {
                    if (p == null) continue;
                    playlists.Add(new RetroPlaylist
                    {
                        Id = p.Id,
                        Name = p.Name,
                        Description = p.Description,
                        IsSmart = p.IsSmart,
                        SmartQuery = p.SmartQuery,
                        SortOrder = p.SortOrder,
                        CreatedAt = p.CreatedAt,
                        GameIds = new List<string>(), // keep payload small
                        IconPath = null
                    });
                }
            }
        }

        // Curation entries are pushed in chunks; the playlists key stays single.
        RetroSyncHelper.PushChunkedFireAndForget("retro.curation", entries, 200000);
        RetroSyncHelper.PushFireAndForget("retro.playlists", playlists);
    }

    /// <summary>
    /// After loading an existing library: if the curation and playlists have never
    /// been pushed for the signed-in account, push the loaded snapshot once.
    /// </summary>
    private void TryBackfillCurationIfNeverPushedFireAndForget()
    {
        List<RetroCurationEntry> entries;
        List<RetroPlaylist> playlists;
        if (SyncedStoreBridge.IsBackfilled("retro.curation") &&
            SyncedStoreBridge.IsBackfilled("retro.playlists")) return;
        if (!SyncedStoreBridge.IsSignedIn()) return;

        lock (_gamesGate)
        {
            entries = new List<RetroCurationEntry>();
            if (_snapshot?.Games != null)
            {
                foreach (var g in _snapshot.Games)
                {
                    if (g == null) continue;
                    if (!HasAnyCuration(g)) continue;
                    entries.Add(BuildCurationEntry(g));
                }
            }

            playlists = new List<RetroPlaylist>();
            if (_snapshot?.Playlists != null)
            {
                foreach (var p in _snapshot.Playlists)
                {
                    if (p == null) continue;
                    playlists.Add(new RetroPlaylist
                    {
                        Id = p.Id,
                        Name = p.Name,
                        Description = p.Description,
                        IsSmart = p.IsSmart,
                        SmartQuery = p.SmartQuery,
                        SortOrder = p.SortOrder,
                        CreatedAt = p.CreatedAt,
                        GameIds = new List<string>(), // keep payload small
                        IconPath = null
                    });
                }
            }
        }

        RetroSyncHelper.PushChunkedIfNeverPushed<RetroCurationEntry>(
            "retro.curation", () => entries, 200000);
        SyncedStoreBridge.PushIfNeverPushed(
            "retro.playlists", () => JsonSerializer.Serialize(playlists, JsonOptionsProvider.Compact));
    }

    private static bool HasAnyCuration(RetroGame g) =>
        g.IsFavorite || g.PersonalRating > 0 ||
        (g.CustomTags?.Count > 0) ||
        (g.PlaylistIds?.Count > 0) ||
        !string.IsNullOrWhiteSpace(g.Notes) ||
        g.Hidden || g.Broken || g.Completed || g.CompletionPercent > 0 ||
        !string.IsNullOrEmpty(g.EmulatorIdOverride) ||
        !string.IsNullOrEmpty(g.CoreOverride) ||
        !string.IsNullOrEmpty(g.LaunchArgsOverride) ||
        g.Box3DAngle.HasValue;

    private static RetroCurationEntry BuildCurationEntry(RetroGame g) => new RetroCurationEntry
    {
        Key = MakeCurationKey(g),
        IsFavorite = g.IsFavorite,
        PersonalRating = g.PersonalRating,
        CustomTags = new List<string>(g.CustomTags ?? new List<string>()),
        PlaylistIds = new List<string>(g.PlaylistIds ?? new List<string>()),
        Notes = g.Notes,
        Hidden = g.Hidden,
        Broken = g.Broken,
        Completed = g.Completed,
        CompletionPercent = g.CompletionPercent,
        EmulatorIdOverride = g.EmulatorIdOverride,
        CoreOverride = g.CoreOverride,
        LaunchArgsOverride = g.LaunchArgsOverride,
        Box3DAngle = g.Box3DAngle
    };

    /// <summary>
    /// Stable, cross-machine key for a game: the file hash when known, otherwise
    /// platform plus normalized title.
    /// </summary>
    private static string MakeCurationKey(RetroGame g)
    {
        if (!string.IsNullOrWhiteSpace(g.Sha1)) return "sha1:" + g.Sha1.Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(g.Md5)) return "md5:" + g.Md5.Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(g.Crc32)) return "crc32:" + g.Crc32.Trim().ToLowerInvariant();
        return "title:" + (g.PlatformId ?? "").Trim().ToLowerInvariant() + ":" + NormalizeTitleForKey(g.Title);
    }

    /// <summary>
    /// Lowercases the title, collapses every whitespace run to a single space and trims it.
    /// </summary>
    private static string NormalizeTitleForKey(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return "";
        var sb = new System.Text.StringBuilder(title.Length);
        bool lastWasSpace = false;
        foreach (var ch in title.Trim())
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!lastWasSpace) { sb.Append(' '); lastWasSpace = true; }
            }
            else
            {
                sb.Append(char.ToLowerInvariant(ch));
                lastWasSpace = false;
            }
        }
        return sb.ToString();
    }

    private static void ApplyCurationEntry(RetroGame g, RetroCurationEntry e)
    {
        g.IsFavorite = e.IsFavorite;
        g.PersonalRating = e.PersonalRating;
        g.CustomTags = new List<string>(e.CustomTags ?? new List<string>());
        g.PlaylistIds = new List<string>(e.PlaylistIds ?? new List<string>());
        g.Notes = e.Notes;
        g.Hidden = e.Hidden;
        g.Broken = e.Broken;
        g.Completed = e.Completed;
        g.CompletionPercent = e.CompletionPercent;
        g.EmulatorIdOverride = e.EmulatorIdOverride;
        g.CoreOverride = e.CoreOverride;
        g.LaunchArgsOverride = e.LaunchArgsOverride;
        g.Box3DAngle = e.Box3DAngle;
    }

    /// <summary>
    /// If <paramref name="game"/> has no curation yet and the pulled curation holds
    /// an entry for its key, restore that entry into it.
    /// </summary>
    private void ApplyPulledCurationIfMatching(RetroGame game)
    {
        if (game == null) return;
        var pulled = System.Threading.Interlocked.CompareExchange(ref _pulledCuration, null, null);
        if (pulled == null || pulled.Count == 0) return;
        if (HasAnyCuration(game)) return; // local curation wins
        if (pulled.TryGetValue(MakeCurationKey(game), out var entry) && entry != null)
            ApplyCurationEntry(game, entry);
    }

    /// <summary>
    /// Fire-and-forget pull: cache the server's curation by key, restore missing
    /// playlists, and apply curation to loaded games that have none locally.
    /// </summary>
    private void TryHydrateCurationFromServerFireAndForget()
    {
        System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                var entries = await RetroSyncHelper.PullChunkedAsync<RetroCurationEntry>(
                    "retro.curation").ConfigureAwait(false);
                var dict = new Dictionary<string, RetroCurationEntry>(StringComparer.Ordinal);
                foreach (var e in entries)
                {
                    if (e != null && !string.IsNullOrEmpty(e.Key))
                        dict[e.Key] = e;
                }
                System.Threading.Interlocked.Exchange(ref _pulledCuration, dict);

                // Restore a pulled playlist only if no playlist with that id exists here;
                // never overwrite local ones.
                var pulledPlaylists = await RetroSyncHelper.TryPullAsync<List<RetroPlaylist>>(
                    "retro.playlists").ConfigureAwait(false);
                if (pulledPlaylists != null)
                {
                    var localIds = new HashSet<string>(Playlists.Select(p => p.Id), StringComparer.Ordinal);
                    foreach (var p in pulledPlaylists)
                    {
                        if (p == null || string.IsNullOrEmpty(p.Id) || localIds.Contains(p.Id)) continue;
                        await AddOrUpdatePlaylistAsync(new RetroPlaylist
                        {
                            Id = p.Id, Name = p.Name, Description = p.Description,
                            IsSmart = p.IsSmart, SmartQuery = p.SmartQuery,
                            SortOrder = p.SortOrder, CreatedAt = p.CreatedAt,
                            GameIds = new List<string>(), IconPath = null
                        }).ConfigureAwait(false);
                    }
                }

                if (dict.Count == 0) return;
                foreach (var g in Games)
                {
                    if (g == null || HasAnyCuration(g)) continue;
                    if (dict.TryGetValue(MakeCurationKey(g), out var entry) && entry != null)
                    {
                        ApplyCurationEntry(g, entry);
                        await AddOrUpdateGameAsync(g).ConfigureAwait(false);
                    }
                }
            }
            catch
            {
                // best-effort; never block the library load
            }
        });
    }

    /// <summary>
    /// Matches a region filter token against a game's region: the short codes
    /// USA/EUR/JPN/WLD/OTH, the enum name, or the region's short name.
    /// </summary>
    private static bool MatchesRegionToken(RegionCode region, string token)
    {
        token = (token ?? string.Empty).Trim();

        switch (token.ToUpperInvariant())
        {
            case "USA": return region == RegionCode.USA;
            case "EUR": return region == RegionCode.Europe;
            case "JPN": return region == RegionCode.Japan;
            case "WLD": return region == RegionCode.World;
            case "OTH": return region != RegionCode.USA && region != RegionCode.Europe && region != RegionCode.Japan && region != RegionCode.World && region != default(RegionCode);
        }

        return string.Equals(region.ToString(), token, StringComparison.OrdinalIgnoreCase)
               || string.Equals(RegionFlags.GetShortName(region), token, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Filters games whose field matches the parsed search terms; an empty term set
    /// leaves the source unchanged.
    /// </summary>
    private static IEnumerable<RetroGame> FilterBySearchTerms(
        IEnumerable<RetroGame> source, string value, Func<RetroGame, string?> field)
    {
        var terms = SearchTerms.Parse(value);
        return terms.IsEmpty
            ? source
            : source.Where(g => terms.Matches(field(g), null));
    }

    private static IEnumerable<RetroGame> FilterBySearchTerms(
        IEnumerable<RetroGame> source, string value, Func<RetroGame, IEnumerable<string>?> field)
    {
        var terms = SearchTerms.Parse(value);
        return terms.IsEmpty
            ? source
            : source.Where(g => terms.MatchesAny(field(g)));
    }
}

public class RomImageImportedEventArgs : EventArgs
{
    public string RomPath { get; init; } = string.Empty;
}
