using EvmeRen.Services.Core;

namespace EvmeRen.Helpers;

/// <summary>
/// Toast card width that follows the user's text size: the text part of the authored (scale 1.0)
/// width grows with <see cref="FontScaleService"/>'s scale, the fixed chrome (icon, padding) does not.
/// </summary>
public static class ToastCardMetrics
{
    public static double ScaledWidth(double designWidth, double fixedChrome)
    {
        double scale;
        try { scale = FontScaleService.Instance.Scale; }
        catch { scale = 1.0; }
        if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0) scale = 1.0;
        return fixedChrome + (designWidth - fixedChrome) * scale;
    }
}
