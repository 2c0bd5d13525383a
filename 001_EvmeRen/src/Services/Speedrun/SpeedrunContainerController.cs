using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Data;
using EvmeRen.Services.Retro;
using EvmeRen.Views.Windows;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Owns one container window's lifetime during a speedrun session. Finds the game
/// window — a library game's own process, or the emulator of a retro game — and hands
/// it to <see cref="SpeedrunContainerWindow"/> to embed. Raises <see cref="Closed"/> when
/// the container window closes.
/// </summary>
public sealed class SpeedrunContainerController
{
    private const int LoopIntervalMs = 150;
    /// <summary>
    /// 20 ticks at 150 ms is about 3 s. A missing window is tolerated that long before the
    /// container closes.
    /// </summary>
    private const int MissTicksBeforeClose = 20; // ~3s: absorbs fused-shell launcher→game handoffs

    private SpeedrunContainerWindow? _window;
    private DispatcherTimer? _loop;
    private uint _ownPid;
    // HWND of the game window currently found or embedded.
    private nint _gameHwnd;
    private bool _everEmbedded;
    private int _missTicks;

    // Fused-shell launch pattern: periodically try to swap the captured HWND for the
    // game's real (larger) window while embedded.
    private const int UpgradeCheckEveryTicks = 10; // ~1.5s at the 150ms loop interval
    /// <summary>
    /// A new window must be more than 1.5 times the current area to replace it. This stops flapping
    /// between two windows of similar size.
    /// </summary>
    private const double UpgradeMinAreaRatio = 1.5;
    private int _upgradeTicks;

    private bool _hotkeyHooked;
    private bool _notifiedClosed;

    private SpeedrunTarget? _target;
    private bool _streamContext;

    // The game PID this container is hosting (reported to GameSessionCoordinator so the
    // rest of the app treats the embedded process as the running game). 0 when nothing is hosted.
    private int _hostedPid;

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    /// <summary>True while a container window exists.</summary>
    public bool IsOpen => _window is not null;

    public IntPtr ContainerWindowHandle => _window?.WindowHandle ?? IntPtr.Zero;
    public IntPtr GameWindowHandle => _window?.GameWindowHandle ?? IntPtr.Zero;
    public bool TryGetGameBoxFraction(out double fx, out double fy, out double fw, out double fh)
    {
        if (_window is not null) return _window.TryGetGameBoxFraction(out fx, out fy, out fw, out fh);
        fx = 0d; fy = 0d; fw = 1d; fh = 1d; return false;
    }

    /// <summary>Raised once when the container window closes (game window closed or user closed).</summary>
    public event EventHandler? Closed;

    /// <summary>Raised after the container window has been loaded and shown.</summary>
    public event EventHandler? Opened;

    /// <summary>Close the container and the game it is hosting.</summary>
    public void CloseGame() => Close();

    /// <summary>Brings the container window to the front in fullscreen.</summary>
    public void GoFullscreen()
    {
        _window?.BringToFrontFullscreen();
    }

    /// <summary>Applies a live layout snapshot to the open container window.</summary>
    public void PushLiveLayout(SpeedrunStreamLayout layout)
    {
        _window?.ApplyLiveLayoutSnapshot(layout);
    }

    public async Task OpenAsync(SpeedrunTarget target, SpeedrunCategory category, bool streamContext = false)
    {
        if (target is null) return;
        // Closing the previous session first raises Closed for it and clears its hosted game
        // before the new session's state is reset.
        Close();

        _target = target;
        _streamContext = streamContext;

        try { _ownPid = (uint)Process.GetCurrentProcess().Id; } catch { _ownPid = 0; }
        _gameHwnd = IntPtr.Zero;
        _everEmbedded = false;
        _missTicks = 0;
        _upgradeTicks = 0;
        // The reset here lets Closed fire again for this new session.
        _notifiedClosed = false;
        _hostedPid = 0;
        // Mark the session as streaming up front, not only once the game embeds.
        SetStreamingState(streamContext);

        _expectedExe = ResolveExpectedExecutables(target);

        // Load the container's content before showing the window.
        var window = new SpeedrunContainerWindow(streamContext);
        window.ContainerClosed += OnContainerClosed;
        try
        {
            // If loading throws, the catch below tears the window down. Opened is never raised and
            // the loop never starts.
            await window.LoadAsync(target, category).ConfigureAwait(true);

            // Hand the executables to the window before it's shown so its first
            // lookup already knows which exe to look for.
            window.SetExpectedExecutables(_expectedExe);

            _window = window;
            if (streamContext) window.ShowActivated = false;
            window.Show();
            if (!streamContext) window.Activate();
        }
        catch
        {
            try { window.ContainerClosed -= OnContainerClosed; } catch { }
            try { window.Close(); } catch { }
            _window = null;
            // This also clears the streaming flag that was set above.
            ClearHostedGame();
            return;
        }

        HookHotkey();

        StartLoop();
        try { Opened?.Invoke(this, EventArgs.Empty); } catch { }
    }

    private void HookHotkey()
    {
        // The handler is subscribed only once per controller, even across many OpenAsync calls. It
        // is never unsubscribed here.
        if (_hotkeyHooked) return;
        try
        {
            var hotkeys = App.Services?.GetService<SpeedrunHotkeyService>();
            if (hotkeys is not null)
            {
                hotkeys.StageViewToggleRequested += OnViewToggleHotkey;
                _hotkeyHooked = true;
            }
        }
        catch { /* hotkeys are best-effort */ }
    }

    /// <summary>Stage-view toggle hotkey: toggles the container's fullscreen state.</summary>
    private void OnViewToggleHotkey(object? sender, EventArgs e)
    {
        if (_window is null) return;
        try { _window.ToggleFullscreen(); } catch { }
    }

    /// <summary>Close game window and container UI.</summary>
    public void Close()
    {
        StopLoop();

        var window = _window;
        _window = null;
        _gameHwnd = IntPtr.Zero;
        _everEmbedded = false;
        _missTicks = 0;

        if (window is not null)
        {
            // The handler is detached before closing so that OnContainerClosed does not run a
            // second time for this same window.
            try { window.ContainerClosed -= OnContainerClosed; } catch { }
            try { window.Close(); } catch { }
        }

        // Close can be called more than once, and the window's own close event also ends up here.
        // The once-only guard keeps Closed, the hosted-game clear and the retro stop from
        // repeating.
        RaiseClosedOnce();
    }

    private void RaiseClosedOnce()
    {
        if (_notifiedClosed) return;
        _notifiedClosed = true;
        ClearHostedGame();
        KillTrackedRetroProcess();
        try { Closed?.Invoke(this, EventArgs.Empty); } catch { }
    }

    /// <summary>
    /// Ends the retro run when the container closes by asking the retro launch service
    /// to stop the tracked game.
    /// </summary>
    private void KillTrackedRetroProcess()
    {
        try
        {
            if (_target?.Source is EvmeRen.Models.Retro.RetroGame retroGame &&
                !string.IsNullOrEmpty(retroGame.Id))
            {
                App.Services?.GetService<IRetroLaunchService>()?.RequestStop(retroGame.Id);
            }
        }
        catch { }
    }

    // ---- hosted game session wiring -------------------------------------------
    // While a game is embedded, report its PID to GameSessionCoordinator so the rest
    // of the app reflects the hosted game. Cleared on Close.

    private void RegisterHostedGame()
    {
        if (_gameHwnd == IntPtr.Zero) return;

        int hostedPid;
        try
        {
            GetWindowThreadProcessId(_gameHwnd, out var gamePid);
            hostedPid = (int)gamePid;
        }
        catch { return; }

        // Only a change of PID is reported, so a coordinator update does not happen on every 150
        // ms tick.
        if (hostedPid <= 0 || hostedPid == _hostedPid) return;

        _hostedPid = hostedPid;
        try { App.Services?.GetService<GameSessionCoordinator>()?.SetContainerHostedGame(hostedPid); }
        catch { }
    }

    private void ClearHostedGame()
    {
        _hostedPid = 0;
        try { App.Services?.GetService<GameSessionCoordinator>()?.ClearContainerHostedGame(); }
        catch { }

        // No hosted game any more — leave the streaming state.
        SetStreamingState(false);
    }

    /// <summary>Sets <see cref="SpeedrunStateService.IsStreamingNow"/>.</summary>
    private static void SetStreamingState(bool streaming)
    {
        try
        {
            var state = App.Services?.GetService<SpeedrunStateService>();
            if (state is not null) state.IsStreamingNow = streaming;
        }
        catch { }
    }

    private void StartLoop()
    {
        StopLoop();
        _loop = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(LoopIntervalMs) };
        _loop.Tick += (_, _) => LoopTick();
        _loop.Start();
    }

    private void StopLoop()
    {
        try { _loop?.Stop(); } catch { }
        _loop = null;
    }

    private void LoopTick()
    {
        var window = _window;
        if (window is null) { StopLoop(); return; }

        // Stream context: the window only tracks the game window, it does not embed it.
        if (_streamContext)
        {
            // With known executables, the window is matched by executable. Otherwise the
            // foreground window is used, excluding this app's own process.
            nint gHwnd = _expectedExe.Count > 0
                ? GameWindowResolver.FindGameWindow(_expectedExe, _ownPid)
                : GameWindowProbe.TryGetForegroundGameWindowHandle(_ownPid);
            if (gHwnd != IntPtr.Zero)
            {
                _gameHwnd = gHwnd;
                _missTicks = 0;
                _everEmbedded = true;
                window.SetStreamGameWindow(gHwnd);
                RegisterHostedGame();
            }
            else if (_everEmbedded)
            {
                if (++_missTicks >= MissTicksBeforeClose)
                {
                    Close();
                }
            }
            return;
        }

        // Game already embedded and its window still valid.
        if (_gameHwnd != IntPtr.Zero && WindowEmbedder.IsValidWindow(_gameHwnd))
        {
            _missTicks = 0;
            RegisterHostedGame();

            // A launcher's window may have been embedded before the game's real window
            // existed. Periodically re-scan and swap to a clearly larger game window.
            if (_expectedExe.Count > 0 && ++_upgradeTicks >= UpgradeCheckEveryTicks)
            {
                _upgradeTicks = 0;
                var better = GameWindowResolver.FindGameWindow(_expectedExe, _ownPid);
                if (better != IntPtr.Zero && better != _gameHwnd)
                {
                    long currArea = GameWindowResolver.WindowArea(_gameHwnd);
                    long newArea = GameWindowResolver.WindowArea(better);
                    if (newArea > currArea * UpgradeMinAreaRatio)
                    {
                        // A failed swap leaves nothing embedded, so the next tick searches again.
                        _gameHwnd = window.EmbedGame(better) ? better : IntPtr.Zero;
                        // Returning here skips containment on the tick when the window is swapped.
                        return;
                    }
                }
            }

            window.EnforceContainment();
            return;
        }

        // Not embedded yet (or the window went away): look for the game window.
        var hwnd = _expectedExe.Count > 0
            ? GameWindowResolver.FindGameWindow(_expectedExe, _ownPid)
            : GameWindowProbe.TryGetForegroundGameWindowHandle(_ownPid);
        if (hwnd != IntPtr.Zero)
        {
            _gameHwnd = hwnd;
            _missTicks = 0;
            _upgradeTicks = 0;
            // Finding a window but failing to embed it leaves _everEmbedded unchanged, so a failed
            // first embed does not start the close countdown.
            if (window.EmbedGame(hwnd))
            {
                _everEmbedded = true;
                RegisterHostedGame();
            }
            else
            {
                _gameHwnd = IntPtr.Zero;
            }
        }
        else if (_everEmbedded)
        {
            if (++_missTicks >= MissTicksBeforeClose)
            {
                Close();
            }
        }
    }

    private void OnContainerClosed(object? sender, EventArgs e)
    {
        // Events from an earlier window that was already replaced are ignored.
        if (sender == _window)
        {
            _window = null;
            _gameHwnd = IntPtr.Zero;
            _everEmbedded = false;
            _missTicks = 0;
            StopLoop();
            RaiseClosedOnce();
        }
    }

    /// <summary>
    /// The executables the embed loop should recognise for this run: the library game's
    /// primary and additional executables, or the emulator configured for a retro game's
    /// platform.
    /// </summary>
    private List<string> _expectedExe = new();

    private static List<string> ResolveExpectedExecutables(SpeedrunTarget target)
    {
        var exes = new List<string>();
        try
        {
            // A retro game is hosted by its emulator, so the emulator for the game's platform is
            // what gets matched. Any lookup failure yields an empty list, which means the
            // foreground window is used.
            if (target?.Source is GameData game)
            {
                if (!string.IsNullOrWhiteSpace(game.PrimaryExecutablePath))
                    exes.Add(game.PrimaryExecutablePath);
                if (game.ExecutablePaths is not null)
                {
                    foreach (var path in game.ExecutablePaths)
                        if (!string.IsNullOrWhiteSpace(path)) exes.Add(path);
                }
            }
            else if (target?.Source is RetroGame retroGame)
            {
                var lib = App.Services?.GetService<IRomLibraryService>();
                var emu = lib?.GetEmulatorForPlatform(retroGame.PlatformId);
                if (emu is not null && !string.IsNullOrWhiteSpace(emu.ExecutablePath))
                    exes.Add(emu.ExecutablePath);
            }
        }
        catch { }
        return exes;
    }
}
