using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Animation;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers;

/// <summary>
/// App-wide toggles for the performance suite:
///  * Disable animations — locks MDRF to 10 FPS for smoother UI on low-end hardware.
///  * Disable videos — stops every MediaElement in the locked windows.
///  * Minimized / faster games — layers on top of those two behaviour toggles: while any
///    emulator is running, animations slow down + videos stop as well. Auto-on/off from
///    GameLaunchController.
/// </summary>
public static class PerformanceSettings
{
    /// <summary>
    /// Guards only the one-time load in EnsureLoaded; flag reads and writes outside that block are
    /// not locked.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// File lives in a "Data" folder next to the executable and holds the flags as encrypted JSON.
    /// </summary>
    private const string FileName = "VX7PD.sysdat";
    private static bool _loaded;
    private static bool _disableAnimations;
    private static bool _disableVideos;
    private static bool _reduceEffects;
    private static bool _fasterImages;
    private static bool _reduceBackground;
    /// <summary>
    /// Runtime-only overrides: set by SetGameActive/SetAppMinimized, never written by Save.
    /// </summary>
    private static bool _gameActive;
    private static bool _appMinimized;
    // Master switch gating the user-uploaded "GAME ART" parallax background (default ON).
    // Independent of ReduceBackground so a low-end flag can't silently disable the feature.
    private static bool _gameArtBackdrop = true;

    /// <summary>Raised whenever any of the flags change.</summary>
    public static event Action? Changed;

    /// <summary>
    /// True when an emulated game is currently in progress. Combined with per-toggle user
    /// choice via <see cref="DisableAnimations"/> / <see cref="DisableVideos"/>; auto-on
    /// during a game, auto-off after.
    /// </summary>
    public static bool GameActive { get { EnsureLoaded(); return _gameActive; } }

    /// <summary>True when the user has minimized the app.</summary>
    public static bool AppMinimized { get { EnsureLoaded(); return _appMinimized; } }

    /// <summary>
    /// True when MDRF should skip its anim timeline. Honours the user's saved choice
    /// OR the "minimized/faster games" auto-force-on while a game is running OR while
    /// the app is minimized.
    /// </summary>
    public static bool DisableAnimations
    {
        get
        {
            EnsureLoaded();
            // The saved choice is left untouched, so the user's setting returns once the game ends
            // or the app is restored.
            return _disableAnimations || _gameActive || _appMinimized;
        }
    }

    /// <summary>
    /// True when every <see cref="System.Windows.Controls.MediaElement"/> in MDRF windows
    /// should stop. Same override semantics as <see cref="DisableAnimations"/>.
    /// </summary>
    public static bool DisableVideos
    {
        get
        {
            EnsureLoaded();
            // Same rule as animations: the saved flag OR a running game OR a minimized app.
            return _disableVideos || _gameActive || _appMinimized;
        }
    }

    /// <summary>Direct read of the BG anims toggle WITHOUT the game-active or app-minimized
    /// override — used by the settings UI so the master toggle stays sticky. Dashboard
    /// / GameCardsShell read <see cref="DisableAnimations"/> (which OR-s the override).</summary>
    public static bool DisableAnimationsUserChoice { get { EnsureLoaded(); return _disableAnimations; } }
    /// <summary>Direct read of the video toggle WITHOUT the game-active or app-minimized override.</summary>
    public static bool DisableVideosUserChoice    { get { EnsureLoaded(); return _disableVideos; } }
    /// <summary>User-only: short transitions, fewer WPF effects.</summary>
    public static bool ReduceEffectsUserChoice     { get { EnsureLoaded(); return _reduceEffects; } }
    /// <summary>User-only: lower image resampling when allowed.</summary>
    public static bool FasterImagesUserChoice      { get { EnsureLoaded(); return _fasterImages; } }
    /// <summary>User-only: skip ambient/heavy composite backdrops on the dashboard.</summary>
    public static bool ReduceBackgroundUserChoice  { get { EnsureLoaded(); return _reduceBackground; } }

    /// <summary>Master switch for the "GAME ART" parallax background (Settings → Backgrounds).</summary>
    public static bool GameArtBackdropEnabled { get { EnsureLoaded(); return _gameArtBackdrop; } }

    /// <summary>Persists the GAME ART master switch.</summary>
    public static void SetGameArtBackdropEnabled(bool value)
    {
        EnsureLoaded();
        // No-op when unchanged, so Changed listeners and the disk write fire only on real flips.
        if (_gameArtBackdrop == value) return;
        _gameArtBackdrop = value;
        Save();
        RaiseChanged();
    }

    /// <summary>
    /// True when shadows, blurs, fades, and heavy transitions should be trimmed right now.
    /// User toggle, or auto while any emulator is running.
    /// </summary>
    public static bool ReduceEffects { get { EnsureLoaded(); return _reduceEffects || _gameActive; } }

    /// <summary>Use low-quality image scaling where imagery allows.</summary>
    public static bool FasterImages { get { EnsureLoaded(); return _fasterImages || _gameActive; } }

    /// <summary>True when animated / ambient dashboard backdrops should stay off.
    /// Also true while the app is minimized (off-screen — running them is pure
    /// waste).</summary>
    public static bool ReduceBackground { get { EnsureLoaded(); return _reduceBackground || _gameActive || _appMinimized; } }

    /// <summary>True if any visual-polish flag is effectively on.</summary>
    public static bool AnyVisualOptimization { get { EnsureLoaded(); return _reduceEffects || _fasterImages || _gameActive; } }

    public static void SetDisableAnimations(bool value)
    {
        EnsureLoaded();
        if (_disableAnimations == value) return;
        _disableAnimations = value;
        Save();
        RaiseChanged();
    }

    public static void SetDisableVideos(bool value)
    {
        EnsureLoaded();
        if (_disableVideos == value) return;
        _disableVideos = value;
        Save();
        RaiseChanged();
    }

    public static void SetReduceEffects(bool value)
    {
        EnsureLoaded();
        if (_reduceEffects == value) return;
        _reduceEffects = value;
        Save();
        RaiseChanged();
    }

    public static void SetFasterImages(bool value)
    {
        EnsureLoaded();
        if (_fasterImages == value) return;
        _fasterImages = value;
        Save();
        RaiseChanged();
    }

    public static void SetReduceBackground(bool value)
    {
        EnsureLoaded();
        if (_reduceBackground == value) return;
        _reduceBackground = value;
        Save();
        RaiseChanged();
    }

    /// <summary>Internal setter used by GameLaunchController to flip the auto-on while a game
    /// is running. NOT persisted (the user's chosen base value comes from disk; the override
    /// is purely runtime).</summary>
    public static void SetGameActive(bool value)
    {
        EnsureLoaded();
        if (_gameActive == value) return;
        // Not saved: only the in-memory flag moves, and listeners see the new effective values.
        _gameActive = value;
        RaiseChanged();
    }

    /// <summary>Internal setter used by the tray host to flip the minimized-state override.
    /// NOT persisted — recomputed on every minimize/restore event.</summary>
    public static void SetAppMinimized(bool value)
    {
        EnsureLoaded();
        if (_appMinimized == value) return;
        _appMinimized = value;
        RaiseChanged();
    }

    /// <summary>
    /// Call once after App.Services is built. Caps the global animation frame rate at 10 FPS
    /// when animations are disabled, before windows are constructed.
    /// </summary>
    public static void ApplyStartupGlobalSettings()
    {
        EnsureLoaded();
        // Reads the saved choice only; a game or minimize override is not running yet at startup.
        if (!_disableAnimations)
            return;
        try
        {
            // OverrideMetadata may run only once per type; a second call throws, which the catch
            // below absorbs.
            Timeline.DesiredFrameRateProperty.OverrideMetadata(
                typeof(Timeline),
                new FrameworkPropertyMetadata(10));
        }
        catch
        {
            // Non-critical.
        }
    }

    private static void RaiseChanged()
    {
        // A throwing subscriber stops the remaining subscribers, but never the setter that raised
        // the event.
        try { Changed?.Invoke(); }
        catch { /* swallow handler errors */ }
    }

    private static void EnsureLoaded()
    {
        lock (_lock)
        {
            // First access from any property or setter loads from disk; later calls return at
            // once.
            if (_loaded) return;
            Load();
            _loaded = true;
        }
    }

    private static string FilePath()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "Data");
        // A failed create is ignored; the later read or write then fails and its own catch handles
        // it.
        try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch { /* ignore */ }
        return Path.Combine(dir, FileName);
    }

    private static void Load()
    {
        try
        {
            var fp = FilePath();
            // No file yet means every field keeps its default, so GameArtBackdrop stays on.
            if (!File.Exists(fp)) return;
            var enc = File.ReadAllText(fp);
            var json = EncryptionService.DecryptString(enc);
            if (string.IsNullOrWhiteSpace(json)) return;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Missing or null keys keep the defaults, so an older file without newer keys still
            // loads.
            if (root.TryGetProperty("DisableAnimations", out var a) && a.ValueKind != JsonValueKind.Null)
                _disableAnimations = a.GetBoolean();
            if (root.TryGetProperty("DisableVideos", out var v) && v.ValueKind != JsonValueKind.Null)
                _disableVideos = v.GetBoolean();
            if (root.TryGetProperty("ReduceEffects", out var re) && re.ValueKind != JsonValueKind.Null)
                _reduceEffects = re.GetBoolean();
            if (root.TryGetProperty("FasterImages", out var fi) && fi.ValueKind != JsonValueKind.Null)
                _fasterImages = fi.GetBoolean();
            if (root.TryGetProperty("ReduceBackground", out var rb) && rb.ValueKind != JsonValueKind.Null)
                _reduceBackground = rb.GetBoolean();
            if (root.TryGetProperty("GameArtBackdrop", out var gab) && gab.ValueKind != JsonValueKind.Null)
                _gameArtBackdrop = gab.GetBoolean();
        }
        catch { /* swallow — defaults stay */ }
    }

    private static void Save()
    {
        try
        {
            // All six saved flags are written each time; GameActive and AppMinimized are never in
            // the file.
            var payload = new Dictionary<string, object?>
            {
                ["DisableAnimations"] = _disableAnimations,
                ["DisableVideos"] = _disableVideos,
                ["ReduceEffects"] = _reduceEffects,
                ["FasterImages"] = _fasterImages,
                ["ReduceBackground"] = _reduceBackground,
                ["GameArtBackdrop"] = _gameArtBackdrop,
            };
            var json = JsonSerializer.Serialize(payload);
            var enc = EncryptionService.EncryptString(json);
            // A write failure is swallowed, so the in-memory value still changes but is lost at
            // restart.
            File.WriteAllText(FilePath(), enc);
        }
        catch { /* swallow */ }
    }
}
