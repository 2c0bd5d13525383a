using EvmeRen.Controls.Speedrun;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Helpers.Speedrun;

/// <summary>
/// Single source of truth for translating a <see cref="SpeedrunStreamLayout"/>
/// into pixel rectangles inside an N-pixel canvas. 1920×1080 reference
/// space — every dimension scales by the same ratio (<c>canvasW/1920</c> for
/// horizontal, <c>canvasH/1080</c> for vertical) so the operator's saved
/// <c>LeftWidth</c>/<c>TopHeight</c> land at the same proportion regardless
/// of preview/export size.
///
/// Clamping: desired strip dims that would push the game canvas below
/// 2 px in either axis are scaled back proportionally, so the game never
/// collapses entirely.
/// </summary>
public static class StreamCanvasGeometry
{
    public readonly struct Rect
    {
        public readonly double X, Y, W, H;
        public Rect(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; }
        /// <summary>
        /// Zero or negative width or height counts as empty.
        /// </summary>
        public bool IsEmpty => W <= 0 || H <= 0;
    }

    public readonly struct CanvasRects
    {
        public readonly Rect Game, Left, Right, Top, Bottom;
        public readonly bool ShowLeft, ShowRight, ShowTop, ShowBottom;
        public CanvasRects(Rect game, Rect left, Rect right, Rect top, Rect bottom,
            bool sl, bool sr, bool st, bool sb)
        {
            Game = game; Left = left; Right = right; Top = top; Bottom = bottom;
            ShowLeft = sl; ShowRight = sr; ShowTop = st; ShowBottom = sb;
        }
    }

    public const double ReferenceWidth  = 1920.0;
    public const double ReferenceHeight = 1080.0;

    public static CanvasRects Compute(SpeedrunStreamLayout layout, int canvasW, int canvasH,
                                  double refW = ReferenceWidth, double refH = ReferenceHeight)
    {
        double W = canvasW, H = canvasH;
        // A null layout gives the whole canvas to the game and hides every strip.
        if (layout == null) return new CanvasRects(new Rect(0, 0, W, H),
                                                   new Rect(), new Rect(), new Rect(), new Rect(),
                                                   false, false, false, false);

        // A reference size below 1 would blow up the scale or divide by zero, so it falls back to
        // 1920×1080.
        if (refW < 1) refW = ReferenceWidth;
        if (refH < 1) refH = ReferenceHeight;
        double scaleX = W / refW;
        double scaleY = H / refH;

        // Each strip is clamped to the canvas axis first, e.g. LeftWidth 480 on a 960-wide canvas
        // gives scaleX 0.5 and 240 px.
        double desiredL = layout.ShowLeftSide   ? Clamp(layout.LeftWidth   * scaleX, 0, W) : 0;
        double desiredR = layout.ShowRightSide  ? Clamp(layout.RightWidth  * scaleX, 0, W) : 0;
        double desiredT = layout.ShowTopSide    ? Clamp(layout.TopHeight   * scaleY, 0, H) : 0;
        double desiredB = layout.ShowBottomSide ? Clamp(layout.BottomHeight* scaleY, 0, H) : 0;

        // Reserve a minimum square for the game so it doesn't collapse when
        // the operator drags the horizontal sliders to max. 2 px keeps the
        // game visibly never-empty.
        const double MinGame = 2.0;
        // Both sides shrink by the same factor k, keeping their ratio. With W 100 and desired 80 +
        // 40, k = 98/120, giving about 65.3 + 32.7 and a 2 px game.
        if (desiredL + desiredR > 0 && desiredL + desiredR > W - MinGame)
        {
            double k = (W - MinGame) / (desiredL + desiredR);
            desiredL *= k; desiredR *= k;
        }
        // Same proportional shrink on the vertical axis; it is independent of the horizontal one.
        if (desiredT + desiredB > 0 && desiredT + desiredB > H - MinGame)
        {
            double k = (H - MinGame) / (desiredT + desiredB);
            desiredT *= k; desiredB *= k;
        }

        double gameX = desiredL;
        double gameY = desiredT;
        double gameW = W - desiredL - desiredR;
        double gameH = H - desiredT - desiredB;

        var gameRect   = new Rect(gameX, gameY, gameW, gameH);
        var leftRect   = new Rect(0,            0,                 desiredL, H);
        var rightRect  = new Rect(W - desiredR, 0,                 desiredR, H);
        // Stream-side top/bottom strips are drawn BESIDE the left/right strips,
        // not under them:
        //   col 1            col 2 (game)             col 3
        //   [LeftSideImage]  [TopStreamSideImage]     [RightStreamSideImage]
        //                    [GameCanvasArea]
        //                    [BottomStreamSideImage]
        // Disabled side (ShowLeftSide=false) collapses its column to zero
        // width, naturally giving the 2-column flex above.
        var topRect    = new Rect(desiredL,                  0,      W - desiredL - desiredR, desiredT);
        var bottomRect = new Rect(desiredL,                  H - desiredB, W - desiredL - desiredR, desiredB);

        // A strip only reports as shown when enabled and at least 0.5 px... more exactly, when its
        // clamped size is above zero, so a zero width hides it even if enabled.
        return new CanvasRects(
            gameRect, leftRect, rightRect, topRect, bottomRect,
            layout.ShowLeftSide   && desiredL > 0,
            layout.ShowRightSide  && desiredR > 0,
            layout.ShowTopSide    && desiredT > 0,
            layout.ShowBottomSide && desiredB > 0);
    }

    private static double Clamp(double v, double min, double max)
        => v < min ? min : (v > max ? max : v);
}
