using System.IO;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Sync;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// SL9TX — the user's saved stream-layout library (SR-13). ONE global file for the app,
/// ENCRYPTED at rest via <see cref="SecureFileService"/>. Reads/caches the whole
/// library once, then every load/save/rename/delete/set-active goes through this cache —
/// one decrypt per app session.
/// </summary>
public sealed class SpeedrunStreamLayoutStore
{
    private readonly SecureFileService _secure;
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _loaded;

    private sealed class Library
    {
        public List<SpeedrunStreamLayout> Layouts { get; set; } = [];
        public string ActiveLayoutId { get; set; } = "";
    }

    private Library _lib = new();

    public SpeedrunStreamLayoutStore(SecureFileService secure)
    {
        _secure = secure ?? throw new ArgumentNullException(nameof(secure));
        // Stored in the app data folder.
        _path = Path.Combine(SettingsService.GetDataFolderPath(), "SL9TX.sysdat"); // random-like internal name
    }

    /// <summary>Idempotent lazy load. Call before reading All/Active.</summary>
    public async Task EnsureLoadedAsync()
    {
        // This unlocked fast path is followed by a recheck under the gate, so concurrent first
        // callers load only once.
        if (_loaded) return;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_loaded) return;
            var existedBefore = File.Exists(_path);
            // Presence is sampled before the read so that an existing but empty or unreadable file
            // never triggers a cloud pull.
            var loaded = await _secure.ReadSecure<Library>(_path).ConfigureAwait(false);
            if (loaded?.Layouts is { Count: > 0 })
            {
                _lib = loaded;
                // This repairs a stale or empty ActiveLayoutId so Active always resolves to a
                // member of the list.
                if (!_lib.Layouts.Any(l => l.Id == _lib.ActiveLayoutId))
                    _lib.ActiveLayoutId = _lib.Layouts[0].Id;
                // W3.2 — stream layouts are a synced user-setting. If the cloud copy
                // hasn't been pushed this install yet, push it now.
                var libSnapshot = _lib;
                // The lambda captures a local snapshot reference rather than the field, which
                // later loads may replace.
                SyncedStoreBridge.PushIfNeverPushed("speedrun.streamlayouts",
                    () => System.Text.Json.JsonSerializer.Serialize(libSnapshot, EvmeRen.Helpers.JsonOptionsProvider.Compact));
            }
            else
            {
                // Cloud layouts are synced user data; only pulled when no local file
                // exists. Seed the first-run default when neither has one.
                var pulled = existedBefore ? null
                    : await SpeedrunSyncHelper.TryPullAsync<Library>("speedrun.streamlayouts").ConfigureAwait(false);
                if (pulled?.Layouts is { Count: > 0 })
                {
                    _lib = pulled;
                    if (!_lib.Layouts.Any(l => l.Id == _lib.ActiveLayoutId))
                        _lib.ActiveLayoutId = _lib.Layouts[0].Id;
                    // A pulled library is written straight away, so the next session finds a local
                    // file and does not pull again.
                    await WriteAsync().ConfigureAwait(false);
                }
                else
                {
                    // The first-run seed guarantees the library always has at least one layout,
                    // which DeleteAsync and Active rely on.
                    var seed = SpeedrunContainerLayoutStore.CaptureCurrent(Guid.NewGuid().ToString("N"), "Layout 1");
                    _lib = new Library { ActiveLayoutId = seed.Id };
                    _lib.Layouts.Add(seed);
                    await WriteAsync().ConfigureAwait(false);
                }
            }
            _loaded = true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// This reads the cache without the gate; it returns the empty default until EnsureLoadedAsync
    /// has run.
    /// </summary>
    public IReadOnlyList<SpeedrunStreamLayout> All => _lib.Layouts;

    /// <summary>The currently-active layout, or null if the library is empty.</summary>
    public SpeedrunStreamLayout? Active
    {
        get
        {
            var list = _lib.Layouts;
            if (list.Count == 0) return null;
            // Falls back to the first layout if the active id has gone stale.
            return list.FirstOrDefault(l => l.Id == _lib.ActiveLayoutId) ?? list[0];
        }
    }

    public async Task SetActiveAsync(string id)
    {
        await EnsureLoadedAsync().ConfigureAwait(false);
        // Each mutation calls EnsureLoadedAsync before taking the gate; loading takes the same
        // gate, so reversing that order would deadlock on the SemaphoreSlim(1,1).
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // An unknown id is ignored, which keeps ActiveLayoutId pointing at an existing layout.
            if (!_lib.Layouts.Any(l => l.Id == id)) return;
            _lib.ActiveLayoutId = id;
            await WriteAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task<SpeedrunStreamLayout> SaveAsAsync(string name, SpeedrunStreamLayout snapshot)
    {
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The snapshot is cloned and given a fresh id, so the caller's object and any existing
            // entry stay independent. The new copy becomes active.
            var copy = (snapshot ?? new SpeedrunStreamLayout()).Clone();
            copy.Id = Guid.NewGuid().ToString("N");
            // The default name is based on count, so after deletions it can repeat an existing
            // name.
            copy.Name = string.IsNullOrWhiteSpace(name) ? $"Layout {_lib.Layouts.Count + 1}" : name.Trim();
            _lib.Layouts.Add(copy);
            _lib.ActiveLayoutId = copy.Id;
            await WriteAsync().ConfigureAwait(false);
            return copy;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Overwrites a saved layout's stored snapshot in place. Keeps the same id.
    /// No-op if the id isn't found (e.g. layout was deleted before the debounce fired).</summary>
    public async Task UpdateAsync(SpeedrunStreamLayout layout)
    {
        if (layout == null) return;
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var idx = _lib.Layouts.FindIndex(l => l.Id == layout.Id);
            if (idx < 0) return;
            // The whole entry is replaced with a clone, keeping the library detached from the
            // caller's instance.
            _lib.Layouts[idx] = layout.Clone();
            await WriteAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task RenameAsync(string id, string name)
    {
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var l = _lib.Layouts.FirstOrDefault(x => x.Id == id);
            if (l == null || string.IsNullOrWhiteSpace(name)) return;
            l.Name = name.Trim();
            await WriteAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteAsync(string id)
    {
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Keeping at least one layout means the reassignment below always has a Layouts[0].
            if (_lib.Layouts.Count <= 1) return; // never delete the last layout
            var idx = _lib.Layouts.FindIndex(l => l.Id == id);
            if (idx < 0) return;
            var wasActive = _lib.ActiveLayoutId == id;
            _lib.Layouts.RemoveAt(idx);
            if (wasActive) _lib.ActiveLayoutId = _lib.Layouts[0].Id;
            await WriteAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Encrypt (unconditionally — a secured file is never left plain) and persist
    /// the cached library.</summary>
    private async Task WriteAsync()
    {
        // LG.3 — best-effort cloud mirror of the layout library.
        SpeedrunSyncHelper.PushFireAndForget("speedrun.streamlayouts", _lib);
        await _secure.WriteSecure(_path, _lib);
    }
}
