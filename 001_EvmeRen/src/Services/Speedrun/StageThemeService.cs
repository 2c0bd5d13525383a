using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Owns the global <see cref="StageLayoutTheme"/>, exposes the built-in
/// preset list, and provides a single <see cref="ThemeChanged"/> event for live
/// preview. Thread-safe initialization via <see cref="SemaphoreSlim"/>.
/// </summary>
public sealed class StageThemeService
{
    private readonly StageLayoutStore _store;
    private readonly SemaphoreSlim _initGate = new(1, 1);
    private StageLayoutTheme _global = new();
    private StageLayoutTheme? _activeRunLook;
    private bool _initialized;

    public StageThemeService(StageLayoutStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>Fires whenever <see cref="Current"/> changes (preset applied, color edited, etc.).</summary>
    public event EventHandler<StageLayoutTheme>? ThemeChanged;

    /// <summary>
    /// The theme the renderer should use right now. During an active run, this returns
    /// the snapshotted per-run look; otherwise the global theme.
    /// </summary>
    public StageLayoutTheme Current => _activeRunLook ?? _global;

    /// <summary>The persistent global theme, regardless of any active run snapshot.</summary>
    public StageLayoutTheme Global => _global;

    /// <summary>True when a per-run look is currently snapshotted.</summary>
    public bool HasActiveRunLook => _activeRunLook is not null;

    /// <summary>Loads the persisted theme once. Safe to call many times.</summary>
    public async Task<StageLayoutTheme> InitializeAsync()
    {
        // Fast path without the gate; a stale false here only costs a wait on the semaphore, where
        // the flag is checked again.
        if (_initialized) return _global;
        await _initGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Second check under the gate: a caller that queued behind the first loader returns
            // here instead of reloading the store.
            if (_initialized) return _global;
            await _store.EnsureLoadedAsync().ConfigureAwait(false);
            // A store with nothing persisted yields a default theme, so Global is never null after
            // initialization.
            _global = _store.Current ?? new StageLayoutTheme();
            _initialized = true;
        }
        finally
        {
            _initGate.Release();
        }

        // Raised after the gate is released so handlers run without holding it; only the caller
        // that actually loaded reaches this line.
        RaiseChanged();
        return _global;
    }

    /// <summary>Persist a new global theme. Triggers ThemeChanged so any open overlays update.</summary>
    public async Task SaveAsync(StageLayoutTheme theme)
    {
        if (theme is null) return;
        // Initializes first so a later InitializeAsync cannot overwrite the theme saved here with
        // the stored one.
        if (!_initialized) await InitializeAsync().ConfigureAwait(false);
        await _store.SaveAsync(theme).ConfigureAwait(false);
        // Assigned only after the store save completes; if saving throws, Global and listeners
        // keep the previous theme.
        _global = theme;
        RaiseChanged();
    }

    /// <summary>Apply a theme without persisting. Used for hover-preview and drag updates.</summary>
    public void ApplyLive(StageLayoutTheme theme)
    {
        if (theme is null) return;
        // While a run look is snapshotted, live edits change that snapshot and leave the global
        // theme untouched, so ClearRunLook still reverts to the unedited global.
        if (_activeRunLook is not null)
        {
            _activeRunLook = theme;
        }
        else
        {
            _global = theme;
        }
        RaiseChanged();
    }

    /// <summary>Snapshot a theme as the per-run look (called when a new run starts).</summary>
    public void ApplyRunLook(StageLayoutTheme runLook)
    {
        // A null argument here behaves like ClearRunLook, since Current then falls back to the
        // global theme.
        _activeRunLook = runLook;
        RaiseChanged();
    }

    /// <summary>Drop the per-run snapshot and revert to <see cref="Global"/>.</summary>
    public void ClearRunLook()
    {
        _activeRunLook = null;
        RaiseChanged();
    }

    /// <summary>Built-in presets for the preset dropdown.</summary>
    public IReadOnlyList<StageThemePreset> GetBuiltInPresets()
    {
        // Each call builds fresh theme instances, so a caller that edits a preset's theme does not
        // alter the list returned on the next call.
        var standard = new StageLayoutTheme { PresetKey = "Standard" };
        var midnight = new StageLayoutTheme { PresetKey = "Midnight", BackgroundColor = "#F00A1230", BackgroundOpacity = 0.92, TitleColor = "#EAF2FF", SplitNameColor = "#B9C6E0", TimerColor = "#FFFFFF", AheadGainColor = "#3DDC97", AheadLossColor = "#8CE0BE", BehindGainColor = "#FF9AA2", BehindLossColor = "#FF5D73", GoldColor = "#FFCC66", AccentColor = "#4F8CFF", SplitsFontFamily = "Segoe UI" };
        var neon = new StageLayoutTheme { PresetKey = "Neon", BackgroundColor = "#F00A0612", BackgroundOpacity = 0.9, TitleColor = "#00E5FF", SplitNameColor = "#D6D0E8", TimerColor = "#00E5FF", AheadGainColor = "#00E676", AheadLossColor = "#66FFB2", BehindGainColor = "#FF79C6", BehindLossColor = "#FF2E88", GoldColor = "#FFE24D", AccentColor = "#FF2EC4", SplitsFontFamily = "Segoe UI" };
        var white = new StageLayoutTheme { PresetKey = "Clean White", BackgroundColor = "#F5EDEFF2", BackgroundOpacity = 0.96, TitleColor = "#101418", SplitNameColor = "#2A2F36", TimerColor = "#0B0E12", AheadGainColor = "#0E9F52", AheadLossColor = "#4CAF7A", BehindGainColor = "#E06A6A", BehindLossColor = "#D32F2F", GoldColor = "#B8860B", AccentColor = "#00A344", SplitsFontFamily = "Segoe UI" };
        var retro = new StageLayoutTheme { PresetKey = "Retro", BackgroundColor = "#F0000000", BackgroundOpacity = 0.95, TitleColor = "#33FF66", SplitNameColor = "#2ADF5A", TimerColor = "#33FF66", AheadGainColor = "#33FF66", AheadLossColor = "#8CFFA8", BehindGainColor = "#FFB067", BehindLossColor = "#FF5533", GoldColor = "#FFE24D", AccentColor = "#33FF66", SplitsFontFamily = "Consolas" };
        var mono = new StageLayoutTheme { PresetKey = "Mono", BackgroundColor = "#F00E0E0E", BackgroundOpacity = 0.92, TitleColor = "#FFFFFF", SplitNameColor = "#C7C7C7", TimerColor = "#FFFFFF", AheadGainColor = "#E0E0E0", AheadLossColor = "#BDBDBD", BehindGainColor = "#9E9E9E", BehindLossColor = "#757575", GoldColor = "#FFFFFF", AccentColor = "#BDBDBD", SplitsFontFamily = "Segoe UI" };

        return new List<StageThemePreset>
        {
            new() { Id = "builtin-standard", Name = "Standard", IsBuiltIn = true, Theme = standard },
            new() { Id = "builtin-midnight", Name = "Midnight", IsBuiltIn = true, Theme = midnight },
            new() { Id = "builtin-neon", Name = "Neon", IsBuiltIn = true, Theme = neon },
            new() { Id = "builtin-white", Name = "Clean White", IsBuiltIn = true, Theme = white },
            new() { Id = "builtin-retro", Name = "Retro", IsBuiltIn = true, Theme = retro },
            new() { Id = "builtin-mono", Name = "Mono", IsBuiltIn = true, Theme = mono }
        };
    }

    /// <summary>
    /// Handlers receive Current, which is the run look when one is active, not necessarily the
    /// theme that was just saved or applied.
    /// </summary>
    private void RaiseChanged() => ThemeChanged?.Invoke(this, Current);
}
