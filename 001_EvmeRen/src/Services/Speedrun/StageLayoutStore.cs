using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Sync;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Speedrun;

/// <summary>
///     Persists the user's stage-layout theme (the saved layout a stage renders
///     with) to the local data folder through the secure file service.  When no
///     local file exists yet the theme is pulled from the server; otherwise the
///     local theme is pushed once if it was never pushed.
/// </summary>
public sealed class StageLayoutStore
{
    private readonly EvmeRen.Services.Core.SecureFileService _secure;
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private StageLayoutTheme _theme = new();
    private bool _loaded;
    private bool _savedLocally;

    public StageLayoutStore(EvmeRen.Services.Core.SecureFileService secure)
    {
        _secure = secure ?? throw new ArgumentNullException(nameof(secure));
        _path = Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "LT7QV.sysdat");
    }

    public async Task EnsureLoadedAsync()
    {
        // This is a fast path without the semaphore; the flag is checked again under the gate.
        if (_loaded) return;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_loaded) return;

            // Existence is checked before the read, so a present but unreadable file still counts
            // as existing and skips the server pull.
            var existed = File.Exists(_path);
            var saved = await _secure.ReadSecure<StageLayoutTheme>(_path).ConfigureAwait(false);
            if (saved is not null) _theme = saved;
            _loaded = true;

            if (!existed)
            {
                // On first run the server pull happens in the background. Current returns the
                // default theme until the pull completes.
                HydrateFromServerFireAndForget();
            }
            else
            {
                // The lambda serializes the theme held at load time, not whatever _theme holds
                // when the push runs.
                var themeSnapshot = _theme;
                SyncedStoreBridge.PushIfNeverPushed("speedrun.stagetheme",
                    () => JsonSerializer.Serialize(themeSnapshot, JsonOptionsProvider.Compact));
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>Non-blocking hydration from server so first-time sync doesn't delay Load().</summary>
    private void HydrateFromServerFireAndForget()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var pulled = await SpeedrunSyncHelper.TryPullAsync<StageLayoutTheme>("speedrun.stagetheme").ConfigureAwait(false);
                if (pulled is null) return;
                await _gate.WaitAsync().ConfigureAwait(false);
                try { if (_savedLocally) return; _theme = pulled; await _secure.WriteSecure(_path, _theme).ConfigureAwait(false); }
                finally { _gate.Release(); }
            }
            catch { /* hydration is best-effort */ }
        });
    }

    public StageLayoutTheme Current => _theme;

    public async Task SaveAsync(StageLayoutTheme theme)
    {
        if (theme is null) return;
        // Loading first means a later EnsureLoadedAsync cannot replace the theme saved here.
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _theme = theme;
            _savedLocally = true;
            await _secure.WriteSecure(_path, _theme).ConfigureAwait(false);
            // The push happens after the local write and while holding the gate.
            SpeedrunSyncHelper.PushFireAndForget("speedrun.stagetheme", _theme);
        }
        finally { _gate.Release(); }
    }
}
