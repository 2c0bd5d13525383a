using System;
using System.Windows;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Scale-to-fit the shell when the monitor is too small for native size.
    /// Uniformly shrinks the design canvas (lower bound 70% of native size).
    ///
    /// Two independent constraints can lower the canvas scale; we take the <b>min</b>:
    ///   - <see cref="ResolutionScalingService.MaxSafeScaleForWindowSize"/> keeps the
    ///     window within the visible work area,
    ///   - the width-fit scale passed in by the caller keeps the canvas usable
    ///     when the window is narrow.
    /// </summary>
    public static class AppShellScrollService
    {
        /// <summary>
        /// Lower bound for the canvas scale; FloorScale never returns a positive value below it,
        /// even when the work area would call for a smaller one.
        /// </summary>
        public const double MinContentScale = 0.70;

        /// <summary>
        /// Slack in DIPs before a short window forces the canvas back to native height, so rounding
        /// by a pixel or two does not flip the height.
        /// </summary>
        private const double OverflowToleranceDips = 2.0;

        /// <summary>Design canvas whose height is kept in sync with the window.</summary>
        public static FrameworkElement Canvas { get; set; }

        /// <summary>
        /// Canvas scale = <c>min(widthFitScale, maxSafe)</c>, floored at
        /// <see cref="MinContentScale"/>. Returns <c>0</c> when neither input is usable
        /// (caller skips apply).
        /// </summary>
        public static double FloorScale(Window window, double widthFitScale)
        {
            try
            {
                if (window == null) return 0.0;

                // Zero is the "skip apply" signal, so any non-finite or non-positive input must
                // map to it rather than reach Math.Min.
                if (widthFitScale <= 0 || double.IsNaN(widthFitScale) || double.IsInfinity(widthFitScale))
                    return 0.0;

                var wa = ResolutionScalingService.GetScreenWorkAreaRectDips(window);
                double workW = wa.Item3;
                double workH = wa.Item4;
                if (workW <= 0 || workH <= 0) return 0.0;

                double maxSafe = ResolutionScalingService.MaxSafeScaleForWindowSize(workW, workH);
                if (maxSafe <= 0 || double.IsNaN(maxSafe) || double.IsInfinity(maxSafe)) return 0.0;

                // Example: widthFitScale 0.9 and maxSafe 0.8 give 0.8; widthFitScale 0.5 and
                // maxSafe 0.8 give 0.70 from the floor.
                double chosen = Math.Max(MinContentScale, Math.Min(widthFitScale, maxSafe));

                if (chosen <= 0 || double.IsNaN(chosen) || double.IsInfinity(chosen))
                    return 0.0;

                return chosen;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Keeps <see cref="Canvas"/> height tracking <c>window height / scale</c>, falling back to the
        /// native height when the result would fall short of it by more than the tolerance.
        /// </summary>
        public static void SyncCanvasHeight(double windowHeightDips, double scale)
        {
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) return;
            if (double.IsNaN(windowHeightDips) || double.IsInfinity(windowHeightDips) || windowHeightDips <= 0) return;
            double h = windowHeightDips / scale;
            const double nativeCanvasHeight = 1224.0;
            // Example: a 900 DIP window at scale 0.8 gives 1125, which is 99 short of 1224, so the
            // native height is used instead.
            if (nativeCanvasHeight - h > OverflowToleranceDips)
            {
                h = nativeCanvasHeight;
            }

            SetCanvasHeight(h);
        }

        /// <summary>
        /// Assigns the inner EvmeRen canvas <see cref="FrameworkElement.Height"/> without thrashing WPF
        /// when the value changes by a fraction of a pixel during theme / resize frames.
        /// </summary>
        public static void SetCanvasHeight(double heightDips)
        {
            var c = Canvas;
            if (c == null) return;
            if (heightDips <= 0 || double.IsNaN(heightDips) || double.IsInfinity(heightDips)) return;

            double cur = c.Height;
            // A NaN height means the canvas is still on auto size, so the value is always
            // assigned; otherwise changes of a quarter DIP or less are ignored.
            if (!double.IsNaN(cur) && Math.Abs(cur - heightDips) <= 0.25) return;

            c.Height = heightDips;
        }
    }
}
