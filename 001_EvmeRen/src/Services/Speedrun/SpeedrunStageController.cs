using EvmeRen.Helpers.Win32;
using EvmeRen.Models.Speedrun;
using EvmeRen.Views.Windows;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Opens the split-borders stage for a run: waits for the game's window, lays the game and the
/// splits strip side by side on its monitor and shows the strip window. Raises
/// <see cref="StageUnavailable"/> when no game window turns up.
/// </summary>
public sealed class SpeedrunStageController
{
    private const int FindAttempts = 40;   // ~10 s at 250 ms
    private const int FindIntervalMs = 250;

    private readonly SpeedrunStageService _stage;
    private SpeedrunStageWindow? _window;
    private nint _gameHwnd;

    public SpeedrunStageController(SpeedrunStageService stage)
    {
        _stage = stage ?? throw new ArgumentNullException(nameof(stage));
    }

    public event Action? StageUnavailable;

    public bool IsOpen => _window is not null;
    public IntPtr GameWindowHandle => _window is null ? IntPtr.Zero : _gameHwnd;
    public IntPtr StageWindowHandle
    {
        get
        {
            var w = _window;
            if (w is null) return IntPtr.Zero;
            try { return new System.Windows.Interop.WindowInteropHelper(w).Handle; } catch { return IntPtr.Zero; }
        }
    }

    public async Task OpenAsync(SpeedrunTarget target, SpeedrunCategory category)
    {
        if (target is null) return;
        Close();

        // The game was just launched, so its window may take a few seconds to come up.
        uint ownPid = (uint)Environment.ProcessId;
        nint game = IntPtr.Zero;
        for (int i = 0; i < FindAttempts && game == IntPtr.Zero; i++)
        {
            game = GameWindowProbe.TryGetForegroundGameWindowHandle(ownPid);
            if (game == IntPtr.Zero) await Task.Delay(FindIntervalMs).ConfigureAwait(true);
        }
        if (game == IntPtr.Zero) { StageUnavailable?.Invoke(); return; }

        var theme = App.Services?.GetService<StageThemeService>()?.Current ?? new StageLayoutTheme();
        var arrangement = _stage.Compute(game, theme.Side, theme.StripWidth);
        if (arrangement is null) { StageUnavailable?.Invoke(); return; }

        var w = new SpeedrunStageWindow();
        w.Closed += OnWindowClosed;
        try
        {
            await w.LoadForStripAsync(target, category, arrangement).ConfigureAwait(true);
            _stage.ApplyToGame(game, arrangement);
            _gameHwnd = game;
            _window = w;
            w.Show();
        }
        catch
        {
            try { w.Closed -= OnWindowClosed; w.Close(); } catch { }
            _stage.RestoreGame();
            _window = null;
            _gameHwnd = IntPtr.Zero;
            StageUnavailable?.Invoke();
        }
    }

    public void Close()
    {
        var w = _window;
        _window = null;
        _gameHwnd = IntPtr.Zero;
        if (w is not null)
        {
            try { w.Closed -= OnWindowClosed; } catch { }
            try { w.Close(); } catch { }
        }
        _stage.RestoreGame();
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (!ReferenceEquals(sender, _window)) return;
        _window = null;
        _gameHwnd = IntPtr.Zero;
        _stage.RestoreGame();
    }
}
