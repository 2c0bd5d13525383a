using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Toast card widths that follow the user's text size: the text part of the authored width
    /// grows with the zoom, the fixed chrome (icon, padding, buttons) does not.
    /// </summary>
    public static class ToastCardMetrics
    {
        public static double ScaledWidth(double designWidth, double fixedChrome)
        {
            double zoom;
            try { zoom = FontScaleService.Instance.Scale; } catch { zoom = 1; }
            if (double.IsNaN(zoom) || double.IsInfinity(zoom) || zoom <= 0) zoom = 1;
            return fixedChrome + (designWidth - fixedChrome) * zoom;
        }
    }
}
