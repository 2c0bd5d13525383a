/*
 * An attached behavior for TextBlock that lowers FontSize in one-point steps until the text fits
 * the control's width minus horizontal padding, or shows a fallback text when even the minimum
 * size overflows. Turning Enabled on hooks Loaded, SizeChanged and TargetUpdated, and each of
 * these calls Fit. Fit keeps its state per TextBlock in private attached properties: the starting
 * font size, the last real text and a flag that is set while Write changes Text. Write is the only
 * place that changes FontSize or Text after a fit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace EvmeRen.Helpers.UI
{
    public static class ShrinkToFitText
    {
        /// <summary>
        /// Only a TextBlock reacts to this property; on any other element, setting it does nothing.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(ShrinkToFitText),
                new PropertyMetadata(false, OnEnabledChanged));

        public static readonly DependencyProperty MinFontSizeProperty =
            DependencyProperty.RegisterAttached("MinFontSize", typeof(double), typeof(ShrinkToFitText),
                new PropertyMetadata(8.0, OnInputChanged));

        public static readonly DependencyProperty FallbackTextProperty =
            DependencyProperty.RegisterAttached("FallbackText", typeof(string), typeof(ShrinkToFitText),
                new PropertyMetadata(string.Empty, OnInputChanged));

        public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);
        public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);

        public static void SetMinFontSize(DependencyObject d, double value) => d.SetValue(MinFontSizeProperty, value);
        public static double GetMinFontSize(DependencyObject d) => (double)d.GetValue(MinFontSizeProperty);

        public static void SetFallbackText(DependencyObject d, string value) => d.SetValue(FallbackTextProperty, value);
        public static string GetFallbackText(DependencyObject d) => (string)d.GetValue(FallbackTextProperty);

        /// <summary>
        /// Zero means no starting size has been stored yet, so Fit reads FontSize on its first run.
        /// </summary>
        private static readonly DependencyProperty BaseFontSizeProperty =
            DependencyProperty.RegisterAttached("BaseFontSize", typeof(double), typeof(ShrinkToFitText),
                new PropertyMetadata(0.0));

        // Reentrancy guard so our own Text write doesn't re-trigger Fit.
        private static readonly DependencyProperty SelfWriteProperty =
            DependencyProperty.RegisterAttached("SelfWrite", typeof(bool), typeof(ShrinkToFitText),
                new PropertyMetadata(false));

        /// <summary>
        /// Holds the real text, so it can be measured again after the fallback has replaced Text.
        /// </summary>
        private static readonly DependencyProperty SourceTextProperty =
            DependencyProperty.RegisterAttached("SourceText", typeof(string), typeof(ShrinkToFitText),
                new PropertyMetadata(string.Empty));

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBlock tb) return;
            // Turning it off only detaches the handlers; FontSize and Text keep their last written
            // values.
            if (e.NewValue is true)
            {
                tb.SizeChanged += OnSizeChanged;
                tb.TargetUpdated += OnTargetUpdated;
                tb.Loaded += OnLoaded;
                Fit(tb);
            }
            else
            {
                tb.SizeChanged -= OnSizeChanged;
                tb.TargetUpdated -= OnTargetUpdated;
                tb.Loaded -= OnLoaded;
            }
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBlock tb) Fit(tb);
        }

        private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Fit measures width only, so a change in height alone does not refit.
            if (sender is TextBlock tb && e.WidthChanged) Fit(tb);
        }

        // A binding rewrote Text: remember it as the source text and refit. Our own writes
        // (SelfWrite) are skipped so they don't loop.
        private static void OnTargetUpdated(object? sender, DataTransferEventArgs e)
        {
            if (sender is not TextBlock tb) return;
            // Changes to any bound property other than Text are ignored.
            if (!ReferenceEquals(e.Property, TextBlock.TextProperty)) return;
            if ((bool)tb.GetValue(SelfWriteProperty)) return;
            tb.SetValue(SourceTextProperty, tb.Text ?? string.Empty);
            Fit(tb);
        }

        private static void OnInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A change to MinFontSize or FallbackText refits only when the behavior is on.
            if (d is TextBlock tb && GetEnabled(tb)) Fit(tb);
        }

        private static void Fit(TextBlock tb)
        {
            try
            {
                if (tb == null) return;

                // Capture the design font size once so widening later grows text back up to it.
                double baseSize = (double)tb.GetValue(BaseFontSizeProperty);
                if (baseSize <= 0)
                {
                    baseSize = tb.FontSize;
                    if (baseSize <= 0) return;
                    tb.SetValue(BaseFontSizeProperty, baseSize);
                }

                // Use the live text and store it as the source text, unless the live text is the
                // fallback we wrote; then keep the stored source text.
                string source = (string)tb.GetValue(SourceTextProperty);
                string live = tb.Text ?? string.Empty;
                string currentFallback = GetFallbackText(tb) ?? string.Empty;
                // The live text becomes the source in every case except one: a source is stored, a
                // fallback is set, and the live text equals that fallback. In that case the
                // displayed text is our own fallback, and the stored source is kept so that it can
                // fit again after the control gets wider.
                if (string.IsNullOrEmpty(source) || currentFallback.Length == 0 || !string.Equals(live, currentFallback, StringComparison.Ordinal))
                {
                    source = live;
                    tb.SetValue(SourceTextProperty, source);
                }
                // With no text to measure, the starting size is restored and Text is left as it
                // is.
                if (string.IsNullOrEmpty(source))
                {
                    tb.FontSize = baseSize;
                    return;
                }

                double available = tb.ActualWidth;
                if (available <= 0) return; // not laid out yet; SizeChanged will fire later
                available -= tb.Padding.Left + tb.Padding.Right;
                // A width of one DIP or less after padding counts as no usable space.
                if (available <= 1) return;

                double min = GetMinFontSize(tb);
                // A bad minimum falls back to 8 or to the starting size, whichever is smaller;
                // with a starting size of 6 and MinFontSize 10, min becomes 6.
                if (min <= 0 || min > baseSize) min = Math.Min(8.0, baseSize);

                double dpi = 1.0;
                // If the DPI lookup fails, measuring goes on at 1.0 pixels per DIP.
                try { dpi = VisualTreeHelper.GetDpi(tb).PixelsPerDip; } catch { /* keep default */ }

                var typeface = new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch);

                // With a starting size of 14 and a minimum of 8, this tries 14, 13 … 8, seven
                // sizes in all. With a minimum of 8.5, the last size tried is 9.
                for (double size = baseSize; size >= min; size -= 1.0)
                {
                    if (MeasureWidth(source, typeface, size, tb.Foreground, dpi) <= available)
                    {
                        Write(tb, source, size);
                        return;
                    }
                }

                // Even the smallest size doesn't fit — use the fallback text, or the source at the minimum size.
                string fallback = GetFallbackText(tb) ?? string.Empty;
                // With no fallback, the source text is written at the minimum size even though it
                // is wider than the space.
                if (fallback.Length == 0) { Write(tb, source, min); return; }
                // The fallback is shown at the starting size without being measured.
                Write(tb, fallback, baseSize);
            }
            catch { /* purely cosmetic; never throw out of a renderer hook */ }
        }

        private static double MeasureWidth(string text, Typeface typeface, double fontSize, Brush? foreground, double pixelsPerDip)
        {
            var formatted = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                foreground ?? System.Windows.Media.Brushes.White,
                pixelsPerDip);
            // Trailing spaces are included, so text that ends in spaces is measured at its full
            // width.
            return formatted.WidthIncludingTrailingWhitespace;
        }

        private static void Write(TextBlock tb, string text, double size)
        {
            tb.FontSize = size;
            // FontSize is applied even when the text is unchanged; a Text write is skipped when
            // the text already matches.
            if (string.Equals(tb.Text, text, StringComparison.Ordinal)) return;
            tb.SetValue(SelfWriteProperty, true);
            // SetCurrentValue leaves any binding on Text in place. SelfWrite stays set for this
            // call and is cleared in finally, so OnTargetUpdated ignores the update it causes.
            try { tb.SetCurrentValue(TextBlock.TextProperty, text); }
            finally { tb.SetValue(SelfWriteProperty, false); }
        }
    }
}
