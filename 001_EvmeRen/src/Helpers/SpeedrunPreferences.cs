using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers.Sync;
using EvmeRen.Services.Core;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.Helpers;

/// <summary>
/// Settings for the speedrun surface, stored locally; part of them is synced across devices.
/// </summary>
public static class SpeedrunPreferences
{
    private const string KeyShowAffordances = "Speedrun.ShowAffordances";
    private const string KeyAutoStartOverlay = "Speedrun.AutoStartOverlay";
    private const string KeyListFilter = "Speedrun.ListFilter";
    private const string KeyStageSide = "Speedrun.StageSide";
    private const string KeyStageStripWidth = "Speedrun.StageStripWidth";
    private const string KeySetupWizardSeen = "Speedrun.SetupWizardSeen";
    private const string KeyWebcamDeviceId = "Speedrun.WebcamDeviceId";
    private const string KeyStageSideLeftMigrated = "Speedrun.StageSideLeftMigrated";
    // Pause screen of the stream while the run is paused: "image" shows the
    // chosen picture; "camtext" shows the text in a chosen spot.
    private const string KeyPauseMode = "Speedrun.PauseMode";
    private const string KeyPauseImagePath = "Speedrun.PauseImagePath";
    private const string KeyPauseText = "Speedrun.PauseText";
    private const string KeyPauseTextSide = "Speedrun.PauseTextSide";
    private const string KeyStandbyImagePath = "Speedrun.StandbyImagePath";
    private const string KeyStreamWebcamEnabled = "Speedrun.StreamWebcamEnabled";
    private const string KeyStreamMicEnabled = "Speedrun.StreamMicEnabled";
    private const string KeyStreamMicDeviceId = "Speedrun.StreamMicDeviceId";
    private const string KeyStreamMicVolume = "Speedrun.StreamMicVolume";
    private const string KeyStreamFps = "Speedrun.StreamFps";
    private const string KeyStreamGameplayOnly = "Speedrun.StreamGameplayOnly";

    /// <summary>
    /// The store file name must match _prefsFilePath, since that file's existence marks a device as
    /// not fresh.
    /// </summary>
    private static readonly IsolatedSettingsStore _store = new("SR7QW.sysdat",
        KeyShowAffordances, KeyAutoStartOverlay, KeyListFilter, KeyStageSide, KeyStageStripWidth,
        KeySetupWizardSeen, KeyWebcamDeviceId, KeyStageSideLeftMigrated,
        KeyPauseMode, KeyPauseImagePath, KeyPauseText, KeyPauseTextSide, KeyStandbyImagePath,
        KeyStreamWebcamEnabled, KeyStreamMicEnabled, KeyStreamMicDeviceId, KeyStreamMicVolume,
        KeyStreamFps, KeyStreamGameplayOnly);

    private const int StageStripWidthMin = 260;
    private const int StageStripWidthMax = 560;
    private const int StageStripWidthDefault = 380;
    private static readonly string _prefsFilePath = Path.Combine(SettingsService.GetDataFolderPath(), "SR7QW.sysdat");

    /// <summary>Fires after a reset, a server hydrate, or a change to a setting that affects the display.</summary>
    public static event Action? Changed;

    private static void Raise()
    {
        Changed?.Invoke();
    }

    public static void ResetToDefaults()
    {
        _store.ResetToDefaults();
        Raise();
    }

    public static bool ShowSpeedrunAffordances
    {
        get => _store.Get<bool>(KeyShowAffordances, true);
        set { _store.Set(KeyShowAffordances, value); Raise(); SyncPush(); }
    }

    /// <summary>Start the overlay automatically. Synced.</summary>
    public static bool AutoStartOverlay
    {
        get => _store.Get<bool>(KeyAutoStartOverlay, true);
        set { _store.Set(KeyAutoStartOverlay, value); Raise(); SyncPush(); }
    }

    /// <summary>
    /// Preferred edge for the docked stage strip: <c>"Left"</c> or <c>"Right"</c>.
    /// Existing users (and the migration) resolve to <c>"Left"</c>.
    /// </summary>
    public static string StageSide
    {
        // On first read the side is forced to Left once, whatever was stored before; later reads
        // accept only "Right", and anything else reads as Left.
        get
        {
            if (!_store.Get<bool>(KeyStageSideLeftMigrated, false))
            {
                // This getter writes to the store, so BuildSyncDoc can persist the migration too.
                _store.Set(KeyStageSide, "Left");
                _store.Set(KeyStageSideLeftMigrated, true);
                return "Left";
            }
            var v = _store.Get<string>(KeyStageSide, "Left");
            return string.Equals(v, "Right", StringComparison.OrdinalIgnoreCase) ? "Right" : "Left";
        }
        set
        {
            // The inverse of the getter: anything other than "Left", including null, is stored as
            // Right.
            var side = string.Equals(value, "Left", StringComparison.OrdinalIgnoreCase) ? "Left" : "Right";
            _store.Set(KeyStageSide, side);
            _store.Set(KeyStageSideLeftMigrated, true);
            Raise();
            SyncPush();
        }
    }

    /// <summary>Width of the docked stage strip, clamped to 260–560 px.</summary>
    public static int StageStripWidth
    {
        // Stored as a double; the fractional part is truncated, then clamped, e.g. 600.7 reads as
        // 560.
        get => ClampStripWidth((int)_store.Get<double>(KeyStageStripWidth, StageStripWidthDefault));
        set { _store.Set(KeyStageStripWidth, ClampStripWidth(value)); Raise(); SyncPush(); }
    }

    private static int ClampStripWidth(int px)
    {
        if (px < StageStripWidthMin) return StageStripWidthMin;
        if (px > StageStripWidthMax) return StageStripWidthMax;
        return px;
    }

    /// <summary>Persisted list filter; <c>"Pc"</c> when unset or empty.</summary>
    public static string ListFilter
    {
        get => _store.Get<string>(KeyListFilter, "Pc") ?? "Pc";
        // Does not raise Changed, because the filter does not affect the display.
        set { _store.Set(KeyListFilter, string.IsNullOrEmpty(value) ? "Pc" : value); SyncPush(); }
    }

    /// <summary>Local-only: has the first-run speedrun setup card been dismissed? Never synced.</summary>
    public static bool SetupWizardSeen
    {
        get => _store.Get<bool>(KeySetupWizardSeen, false);
        // No SyncPush, so the flag stays local to this device.
        set => _store.Set(KeySetupWizardSeen, value);
    }

    /// <summary>Explicitly chosen stream-camera device id. Empty until the user picks one. Device-local: never synced.</summary>
    public static string WebcamDeviceId
    {
        get => _store.Get<string>(KeyWebcamDeviceId, string.Empty) ?? string.Empty;
        set => _store.Set(KeyWebcamDeviceId, value ?? string.Empty);
    }

    /// <summary>Master switch for broadcasting the player cam on the stream. Off by default. Synced; only <see cref="WebcamDeviceId"/> stays local.</summary>
    public static bool StreamWebcamEnabled
    {
        get => _store.Get<bool>(KeyStreamWebcamEnabled, false);
        set { _store.Set(KeyStreamWebcamEnabled, value); SyncPush(); }
    }

    /// <summary>Master switch for broadcasting the chosen microphone. Off by default. Synced; the mic device itself is not.</summary>
    public static bool StreamMicEnabled
    {
        get => _store.Get<bool>(KeyStreamMicEnabled, false);
        set { _store.Set(KeyStreamMicEnabled, value); SyncPush(); }
    }

    public static bool StreamGameplayOnly
    {
        get => _store.Get<bool>(KeyStreamGameplayOnly, false);
        set { _store.Set(KeyStreamGameplayOnly, value); SyncPush(); }
    }

    /// <summary>Explicitly chosen microphone device id. Empty until picked. Device-local: never synced.</summary>
    public static string StreamMicDeviceId
    {
        get => _store.Get<string>(KeyStreamMicDeviceId, string.Empty) ?? string.Empty;
        set => _store.Set(KeyStreamMicDeviceId, value ?? string.Empty);
    }

    /// <summary>Broadcast mic gain, clamped to 0.0 (mute) .. 1.0 (unity). Synced.</summary>
    public static double StreamMicVolume
    {
        get
        {
            var v = _store.Get<double>(KeyStreamMicVolume, 1.0);
            // The setter clamps too, but values written by hydrate are stored raw, so the getter
            // clamps again.
            return v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v);
        }
        set { _store.Set(KeyStreamMicVolume, value < 0.0 ? 0.0 : (value > 1.0 ? 1.0 : value)); SyncPush(); }
    }

    /// <summary>Stream frame-rate cap, clamped to 0..360; defaults to 30. Synced.</summary>
    public static int StreamFps
    {
        get
        {
            // Rounded before clamping, e.g. 29.6 becomes 30 and 400 becomes 360; 0 or less becomes
            // 0.
            var v = (int)Math.Round(_store.Get<double>(KeyStreamFps, 30.0));
            return v <= 0 ? 0 : (v > 360 ? 360 : v);
        }
        set
        {
            _store.Set(KeyStreamFps, (double)(value <= 0 ? 0 : (value > 360 ? 360 : value)));
            SyncPush();
        }
    }

    /// <summary>"image" or "camtext"; anything else resolves to image. Synced.</summary>
    public static string PauseMode
    {
        get
        {
            var v = _store.Get<string>(KeyPauseMode, "image");
            return string.Equals(v, "camtext", StringComparison.OrdinalIgnoreCase) ? "camtext" : "image";
        }
        set
        {
            _store.Set(KeyPauseMode, string.Equals(value, "camtext", StringComparison.OrdinalIgnoreCase) ? "camtext" : "image");
            Raise();
            SyncPush();
        }
    }

    /// <summary>Device-local pause image path; not synced.</summary>
    public static string PauseImagePath
    {
        get => _store.Get<string>(KeyPauseImagePath, string.Empty) ?? string.Empty;
        set { _store.Set(KeyPauseImagePath, value ?? string.Empty); Raise(); }
    }

    /// <summary>The pause-screen text; defaults to "BE RIGHT BACK". Synced.</summary>
    public static string PauseText
    {
        get => _store.Get<string>(KeyPauseText, "BE RIGHT BACK") ?? "BE RIGHT BACK";
        set { _store.Set(KeyPauseText, value ?? string.Empty); Raise(); SyncPush(); }
    }

    /// <summary>Where the text sits in the cam-panel pause screen: Left, Center, Right, Top or Bottom. Synced.</summary>
    public static string PauseTextSide
    {
        get => NormalizePauseSide(_store.Get<string>(KeyPauseTextSide, "Center"));
        set { _store.Set(KeyPauseTextSide, NormalizePauseSide(value)); Raise(); SyncPush(); }
    }

    private static string NormalizePauseSide(string? v) => (v ?? "Center").Trim().ToLowerInvariant() switch
    {
        "left" => "Left",
        "right" => "Right",
        "top" => "Top",
        "bottom" => "Bottom",
        _ => "Center"
    };

    /// <summary>Optional custom standby image path (device-local).</summary>
    public static string StandbyImagePath
    {
        get => _store.Get<string>(KeyStandbyImagePath, string.Empty) ?? string.Empty;
        set { _store.Set(KeyStandbyImagePath, value ?? string.Empty); Raise(); }
    }

    /// <summary>
    /// Only the synced subset; device ids and image paths are left out on purpose, because they
    /// differ per machine.
    /// </summary>
    private sealed class SyncDoc
    {
        public bool ShowSpeedrunAffordances { get; set; } = true;
        public bool AutoStartOverlay { get; set; } = true;
        public string StageSide { get; set; } = "Left";
        public int StageStripWidth { get; set; } = StageStripWidthDefault;
        public string ListFilter { get; set; } = "Pc";
        public bool StreamWebcamEnabled { get; set; }
        public bool StreamMicEnabled { get; set; }
        public bool StreamGameplayOnly { get; set; }
        public double StreamMicVolume { get; set; } = 1.0;
        public int StreamFps { get; set; } = 30;
        public string PauseMode { get; set; } = "image";
        public string PauseText { get; set; } = "BE RIGHT BACK";
        public string PauseTextSide { get; set; } = "Center";
    }

    /// <summary>
    /// Built from the getters, so every value is normalized and clamped before it is pushed.
    /// </summary>
    private static SyncDoc BuildSyncDoc() => new()
    {
        ShowSpeedrunAffordances = ShowSpeedrunAffordances,
        AutoStartOverlay = AutoStartOverlay,
        StageSide = StageSide,
        StageStripWidth = StageStripWidth,
        ListFilter = ListFilter,
        StreamWebcamEnabled = StreamWebcamEnabled,
        StreamMicEnabled = StreamMicEnabled,
        StreamGameplayOnly = StreamGameplayOnly,
        StreamMicVolume = StreamMicVolume,
        StreamFps = StreamFps,
        PauseMode = PauseMode,
        PauseText = PauseText,
        PauseTextSide = PauseTextSide
    };

    private static void SyncPush() => SpeedrunSyncHelper.PushFireAndForget("speedrun.preferences", BuildSyncDoc());

    /// <summary>
    /// Hydration runs on the first touch of any member; the static store is initialized before this
    /// runs.
    /// </summary>
    static SpeedrunPreferences()
    {
        TryHydrateFromServerFireAndForget();
    }

    private static void TryHydrateFromServerFireAndForget()
    {
        // Fresh machine only: with no local store file to protect, the
        // server's settings follow the account onto this device.
        if (File.Exists(_prefsFilePath))
        {
            // Local file exists: publish this machine's view if it was never pushed.
            SyncedStoreBridge.PushIfNeverPushed("speedrun.preferences", () => JsonSerializer.Serialize(BuildSyncDoc(), JsonOptionsProvider.Compact));
            return;
        }

        // Runs off the UI thread, so Changed may fire on a background thread; handlers must
        // marshal to the UI themselves.
        _ = Task.Run(async () =>
        {
            try
            {
                var pulled = await SpeedrunSyncHelper.TryPullAsync<SyncDoc>("speedrun.preferences").ConfigureAwait(false);
                if (pulled == null) return;
                // Checked again after the pull, so a setting changed meanwhile is not overwritten
                // by server values.
                if (File.Exists(_prefsFilePath)) return;

                _store.SetMany(
                [
                    new KeyValuePair<string, object>(KeyShowAffordances, pulled.ShowSpeedrunAffordances),
                    new KeyValuePair<string, object>(KeyAutoStartOverlay, pulled.AutoStartOverlay),
                    new KeyValuePair<string, object>(KeyStageSide, pulled.StageSide),
                    new KeyValuePair<string, object>(KeyStageSideLeftMigrated, true),
                    new KeyValuePair<string, object>(KeyStageStripWidth, (double)pulled.StageStripWidth),
                    new KeyValuePair<string, object>(KeyListFilter, pulled.ListFilter),
                    new KeyValuePair<string, object>(KeyStreamWebcamEnabled, pulled.StreamWebcamEnabled),
                    new KeyValuePair<string, object>(KeyStreamMicEnabled, pulled.StreamMicEnabled),
                    new KeyValuePair<string, object>(KeyStreamGameplayOnly, pulled.StreamGameplayOnly),
                    new KeyValuePair<string, object>(KeyStreamMicVolume, pulled.StreamMicVolume),
                    new KeyValuePair<string, object>(KeyStreamFps, (double)pulled.StreamFps),
                    new KeyValuePair<string, object>(KeyPauseMode, pulled.PauseMode),
                    new KeyValuePair<string, object>(KeyPauseText, pulled.PauseText),
                    new KeyValuePair<string, object>(KeyPauseTextSide, pulled.PauseTextSide)
                ]);
                Raise();
            }
            catch
            {
                // best-effort
            }
        });
    }
}
