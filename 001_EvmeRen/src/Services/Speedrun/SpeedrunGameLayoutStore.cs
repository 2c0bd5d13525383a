/*
 * Holds one layout choice per target id in a dictionary loaded once from an encrypted file in the
 * data folder, and writes the whole dictionary back after each change. A SemaphoreSlim guards the
 * load, the hydration merge and both setters; GetForTarget reads without it. If the file was
 * absent at load, a background task pulls the server copy and adds only targets not already
 * present; if it existed, the dictionary is offered for a one-time push. Each setter loads first,
 * creates the target's entry if needed and changes one property, leaving the other as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Per-game (target id) layout choice persisted in <c>PG7LC.sysdat</c> under the app's data folder.
/// </summary>
public sealed class SpeedrunGameLayoutStore
{
    private readonly EvmeRen.Services.Core.SecureFileService _secure;
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Not readonly because a successful load replaces it wholesale; a null read keeps this empty
    /// one.
    /// </summary>
    private Dictionary<string, PerGameLayoutChoice> _byTarget = new();
    private bool _loaded;

    public SpeedrunGameLayoutStore(EvmeRen.Services.Core.SecureFileService secure)
    {
        _secure = secure ?? throw new ArgumentNullException(nameof(secure));
        string dataFolderPath = EvmeRen.Services.Core.SettingsService.GetDataFolderPath();
        _path = Path.Combine(dataFolderPath, "PG7LC.sysdat");
    }

    public async Task EnsureLoadedAsync()
    {
        if (_loaded) { return; }
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_loaded) { return; }
            bool existed = File.Exists(_path);
            Dictionary<string, PerGameLayoutChoice>? saved =
                await _secure.ReadSecure<Dictionary<string, PerGameLayoutChoice>>(_path).ConfigureAwait(false);
            if (saved is not null) { _byTarget = saved; }
            _loaded = true;

            // An existing file, even one read as null, goes to the push path instead of hydration.
            if (!existed) { HydrateFromServerFireAndForget(); }
            else
            {
                // The lambda serializes this same dictionary instance, with the compact JSON
                // options, at whatever time it is invoked.
                Dictionary<string, PerGameLayoutChoice> snapshot = _byTarget;
                EvmeRen.Helpers.Sync.SyncedStoreBridge.PushIfNeverPushed(
                    "speedrun.gamelayout",
                    () => System.Text.Json.JsonSerializer.Serialize(snapshot, EvmeRen.Helpers.JsonOptionsProvider.Compact));
            }
        }
        finally { _gate.Release(); }
    }

    private void HydrateFromServerFireAndForget()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                Dictionary<string, PerGameLayoutChoice>? pulled =
                    await SpeedrunSyncHelper.TryPullAsync<Dictionary<string, PerGameLayoutChoice>>("speedrun.gamelayout").ConfigureAwait(false);
                // A null or empty pull ends the task without taking the gate or writing.
                if (pulled is null || pulled.Count == 0) { return; }
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    foreach (KeyValuePair<string, PerGameLayoutChoice> kv in pulled)
                    {
                        // Local choices win: a target already set, for example by SetSplitsAsync
                        // during the pull, keeps its value.
                        if (!_byTarget.ContainsKey(kv.Key)) _byTarget[kv.Key] = kv.Value;
                    }
                    await _secure.WriteSecure(_path, _byTarget).ConfigureAwait(false);
                }
                finally { _gate.Release(); }
            }
            catch { /* best-effort */ }
        });
    }

    public PerGameLayoutChoice GetForTarget(string targetId)
    {
        if (string.IsNullOrEmpty(targetId)) { return new PerGameLayoutChoice(); }
        // An empty or unknown target gets a fresh default that is not stored, so changes to it are
        // not saved.
        return _byTarget.TryGetValue(targetId, out PerGameLayoutChoice? c) && c is not null
            ? c
            : new PerGameLayoutChoice();
    }

    public async Task SetSplitsAsync(string targetId, string? presetId)
    {
        if (string.IsNullOrEmpty(targetId)) return;
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The entry is created and stored on first use, so setting splits keeps any stream
            // layout already chosen and the other way round.
            if (!_byTarget.TryGetValue(targetId, out PerGameLayoutChoice? c) || c is null)
            {
                c = new PerGameLayoutChoice();
                _byTarget[targetId] = c;
            }
            // A null presetId is stored as null.
            c.SplitsPresetId = presetId;
            await _secure.WriteSecure(_path, _byTarget).ConfigureAwait(false);
            SpeedrunSyncHelper.PushFireAndForget("speedrun.gamelayout", _byTarget);
        }
        finally { _gate.Release(); }
    }

    public async Task SetStreamAsync(string targetId, string? layoutId)
    {
        if (string.IsNullOrEmpty(targetId)) return;
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_byTarget.TryGetValue(targetId, out PerGameLayoutChoice? c) || c is null)
            {
                c = new PerGameLayoutChoice();
                _byTarget[targetId] = c;
            }
            // Only StreamLayoutId changes; SplitsPresetId on the same entry is left as it was.
            c.StreamLayoutId = layoutId;
            await _secure.WriteSecure(_path, _byTarget).ConfigureAwait(false);
            SpeedrunSyncHelper.PushFireAndForget("speedrun.gamelayout", _byTarget);
        }
        finally { _gate.Release(); }
    }
}
