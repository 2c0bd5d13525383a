using System;
using System.IO;
using System.Text.Json;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers;

/// <summary>
/// Standalone read/write for retro view-state — which mode the grid was last in, the tile-scale,
/// the active sort, the active group-by and the last-selected shelf/platform.
///
/// This state lives in its own small encrypted file in the app data folder, not inside the
/// shared settings. All operations are best-effort: a missing/corrupt file just yields the
/// defaults, and a failed save is swallowed.
/// </summary>
public static class RetroViewStateStore
{
    /// <summary>The persisted slice — every field nullable so an unset value falls back to the default.</summary>
    public sealed class RetroViewState
    {
        public RetroViewMode? ViewMode { get; set; }
        public double? ViewScale { get; set; }
        public SortField? SortField { get; set; }
        public bool? SortAscending { get; set; }
        public string? GroupBy { get; set; }
        public string? LastSelectedShelf { get; set; }
        public string? LastSelectedPlatformId { get; set; }
    }

    /// <summary>
    /// Shared by Load, Save and the background cloud pull so the file is never read while
    /// half-written.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>State file path — in the app data root.</summary>
    private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), "VW6HT.sysdat");

    /// <summary>
    /// Best-effort read. A missing or corrupt file returns a fresh defaults instance so callers
    /// just overlay whatever they find.
    /// </summary>
    public static RetroViewState Load()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var encrypted = File.ReadAllText(FilePath);
                    var json = EncryptionService.DecryptString(encrypted);

                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        var state = JsonSerializer.Deserialize<RetroViewState>(json);
                        if (state != null) return state;
                    }
                }
            }
            catch
            {
                // Best-effort: fall back to defaults below
            }

            // A fresh instance has every field null, which callers read as "use the default".
            return new RetroViewState();
        }
    }

    /// <summary>
    /// Best-effort write. Creates the data folder if needed and silently ignores IO/serialize
    /// failures so a flaky disk never blocks browse or pop-out.
    /// </summary>
    public static void Save(RetroViewState state)
    {
        // A null state is ignored rather than written as an empty file.
        if (state == null) return;

        lock (_lock)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var json = JsonSerializer.Serialize(state);
                var encrypted = EncryptionService.EncryptString(json);
                File.WriteAllText(FilePath, encrypted);

                // Push the view state to the cloud (fire-and-forget; the local file
                // is already durable above).
                RetroSyncHelper.PushFireAndForget("retro.viewstate", state);
            }
            catch
            {
                // Best-effort: not persisting is acceptable
            }
        }
    }

    static RetroViewStateStore()
    {
        // Runs once on first use of the store. With a local file, the cloud copy is seeded from
        // it; without one, the cloud copy is pulled.
        if (File.Exists(FilePath))
        {
            // Local state exists — push it to the cloud once if it was never pushed.
            Helpers.Sync.SyncedStoreBridge.PushIfNeverPushed(
                "retro.viewstate",
                () =>
                {
                    try
                    {
                        // The delegate rechecks existence because it may run later, after a
                        // Reset-like deletion.
                        return File.Exists(FilePath)
                            ? Services.Security.EncryptionService.DecryptString(File.ReadAllText(FilePath))
                            : null;
                    }
                    catch
                    {
                        return null;
                    }
                });
            return;
        }

        // No local file → pull the cloud state on a background thread.
        // Fire-and-forget; best-effort. Any failure leaves the defaults in place.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                var pulled = await RetroSyncHelper.TryPullAsync<RetroViewState>("retro.viewstate").ConfigureAwait(false);
                if (pulled == null) return;

                // Hold the same lock Save() uses so a racing foreground Save() can't
                // be overwritten by the pulled state.
                lock (_lock)
                {
                    // Checked under the lock: if Save ran while the pull was in flight, the newer
                    // local state is kept and the pulled one dropped.
                    if (File.Exists(FilePath)) return; // someone saved first; local wins
                    var dir = Path.GetDirectoryName(FilePath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    var json = JsonSerializer.Serialize(pulled);
                    var encrypted = EncryptionService.EncryptString(json);
                    File.WriteAllText(FilePath, encrypted);
                }
            }
            catch
            {
                // Best-effort: offline / missing remote / decrypt failure → keep defaults.
            }
        });
    }

    /// <summary>
    /// Convenience: persist the view-state slice currently held on a <see cref="RetroSettings"/>
    /// instance — what the grid calls when the user picks a mode, scale, or sort.
    /// </summary>
    public static void SaveFromSettings(RetroSettings settings)
    {
        if (settings == null) return;
        // Loads first so fields not on RetroSettings (group-by, last shelf and platform) are
        // preserved across this save.
        var state = Load();
        state.ViewMode = settings.ViewMode;
        // A zero or negative scale is stored as 1.0 so a bad value is never persisted.
        state.ViewScale = settings.ViewScale > 0 ? settings.ViewScale : 1.0;
        state.SortField = settings.SortField;
        state.SortAscending = settings.SortAscending;
        Save(state);
    }
}
