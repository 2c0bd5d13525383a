using System.Windows;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Lays out a stage on the game's monitor: the splits strip takes a column of the work area on the
/// chosen side and the game window, made borderless, fills the rest. The game window's original
/// style and placement are kept so the stage can put it back.
/// </summary>
public sealed class SpeedrunStageService
{
    private WindowArranger.OriginalWindowState? _original;

    /// <summary>
    /// The arrangement for a strip of <paramref name="stripWidthDip"/> on <paramref name="side"/>
    /// of the game's monitor, or null when the game window or its monitor cannot be read. The strip
    /// width is clamped so the game keeps at least half of the work area.
    /// </summary>
    public StageArrangement? Compute(nint gameHwnd, StageSide side, double stripWidthDip)
    {
        if (!WindowArranger.IsValidWindow(gameHwnd)) return null;
        var work = WindowArranger.GetMonitorWorkAreaPx(gameHwnd);
        var (sx, sy) = WindowArranger.GetMonitorDipScale(gameHwnd);
        return Compute(work, sx, sy, side, stripWidthDip);
    }

    /// <summary>The pure layout step of <see cref="Compute(nint, StageSide, double)"/>.</summary>
    public static StageArrangement? Compute(Rect workPx, double dipScaleX, double dipScaleY, StageSide side, double stripWidthDip)
    {
        if (workPx.IsEmpty || workPx.Width <= 0 || workPx.Height <= 0) return null;
        if (dipScaleX <= 0) dipScaleX = 1.0;
        if (dipScaleY <= 0) dipScaleY = 1.0;
        double stripPx = Math.Round(Math.Clamp(stripWidthDip, 0, double.MaxValue) * dipScaleX);
        stripPx = Math.Min(stripPx, Math.Floor(workPx.Width / 2));
        if (stripPx <= 0) return null;

        var strip = side == StageSide.Left
            ? new Rect(workPx.Left, workPx.Top, stripPx, workPx.Height)
            : new Rect(workPx.Right - stripPx, workPx.Top, stripPx, workPx.Height);
        var game = side == StageSide.Left
            ? new Rect(workPx.Left + stripPx, workPx.Top, workPx.Width - stripPx, workPx.Height)
            : new Rect(workPx.Left, workPx.Top, workPx.Width - stripPx, workPx.Height);
        return new StageArrangement
        {
            Side = side,
            MonitorWorkAreaPx = workPx,
            GameRectPx = game,
            StripRectPx = strip,
            StripRectDip = new Rect(strip.Left / dipScaleX, strip.Top / dipScaleY, strip.Width / dipScaleX, strip.Height / dipScaleY),
            DipScaleX = dipScaleX,
            DipScaleY = dipScaleY
        };
    }

    /// <summary>Makes the game borderless and moves it into its part of the arrangement.</summary>
    public bool ApplyToGame(nint gameHwnd, StageArrangement arrangement)
    {
        if (arrangement is null || !WindowArranger.IsValidWindow(gameHwnd)) return false;
        // The first capture is kept, so a re-apply never records the already-staged placement.
        _original ??= WindowArranger.Capture(gameHwnd);
        WindowArranger.MakeBorderless(gameHwnd);
        return WindowArranger.MoveResize(gameHwnd, arrangement.GameRectPx);
    }

    /// <summary>Puts the game window back as it was before the stage.</summary>
    public void RestoreGame()
    {
        var o = _original;
        _original = null;
        if (o is not null) WindowArranger.Restore(o);
    }
}
