using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Services.Core;

/// <summary>
/// Single owner of GS Launcher window lifecycle and entry points. Every
/// opener goes through here so there is exactly one "open/close" gate.
/// </summary>
public sealed class GSLauncherWindowController
{
    private Func<IEnumerable<GameData>>? _gamesProvider;
    private bool _isShowing;

    /// <summary>Supplies the library used by <see cref="GetLibrarySnapshot"/>.</summary>
    public void SetGamesProvider(Func<IEnumerable<GameData>>? provider) => _gamesProvider = provider;

    /// <summary>
    /// Current library snapshot. Pulled on demand rather than cached so
    /// callers always see the live library.
    /// </summary>
    public IEnumerable<GameData> GetLibrarySnapshot()
    {
        // A faulting provider yields an empty library, so callers fall back instead of crashing.
        try { return _gamesProvider?.Invoke() ?? Enumerable.Empty<GameData>(); }
        catch { return Enumerable.Empty<GameData>(); }
    }

    /// <summary>Registered by the shell; invoked whenever the user asks to open/close.</summary>
    public Action? ToggleHandler { get; set; }

    public bool IsShowing => _isShowing;
    public event EventHandler<bool>? ShowingChanged;

    /// <summary>Called by the window itself so every way of closing stays consistent.</summary>
    public void ReportShowing(bool showing)
    {
        try
        {
            // Raised only on a real change, so window close paths that report twice fire one
            // event.
            if (_isShowing == showing) return;
            _isShowing = showing;
            ShowingChanged?.Invoke(this, showing);
        }
        catch { }
    }

    /// <summary>
    /// Whether opening is allowed at all. The master switch AND feature access
    /// both have to say yes — a caller never re-implements the gate.
    /// </summary>
    public static bool CanShow()
    {
        // Any exception reads as "not allowed".
        try { return GSLauncherPreferences.Enabled && GSLauncherAccess.IsAvailable(); }
        catch { return false; }
    }

    public void Toggle()
    {
        try
        {
            // The gate is checked on every toggle, including closes. When the feature is disabled,
            // an open window can't be closed through here.
            if (!CanShow()) return;
            ToggleHandler?.Invoke();
        }
        catch { }
    }
}
