/*
 * Shows a string that shrinks to fit its slot and, when shrinking would go below a minimum font
 * size, switches to a single line cut with an ellipsis at that minimum. Two text blocks share one
 * grid, one inside a Viewbox that only scales down and one flat copy, and only one of them is
 * visible at a time. Every dependency property triggers a new measure pass. There MeasureOverride
 * copies the current values onto both blocks, predicts the Viewbox scale from the unscaled text
 * size, and picks which block to show before measuring the grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvmeRen.Controls.History;

/// <summary>
/// Text block that auto-shrinks to fit its slot via a Viewbox stretch, with
/// a single-line ellipsis fallback below a configurable size threshold.
/// </summary>
public sealed class HistoryAutoFitText : Decorator
{
    private readonly Viewbox _viewbox;
    /// <summary>
    /// Measured at FontSize, either with no width limit or wrapped to the slot width, to predict
    /// how far the Viewbox would shrink it.
    /// </summary>
    private readonly TextBlock _scaledText = new();
    /// <summary>
    /// Shown only in fallback. It never wraps, even with AllowWrap on, and its font size is set
    /// only when fallback is chosen.
    /// </summary>
    private readonly TextBlock _flatText = new();
    /// <summary>
    /// Both blocks sit in the same grid cell, so visibility alone decides which one the grid
    /// measures and draws.
    /// </summary>
    private readonly Grid _host = new();

    public HistoryAutoFitText()
    {
        _viewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            Child = _scaledText
        };
        _flatText.TextTrimming = TextTrimming.CharacterEllipsis;
        _flatText.TextWrapping = TextWrapping.NoWrap;
        _flatText.Visibility = Visibility.Collapsed;

        _host.Children.Add(_viewbox);
        _host.Children.Add(_flatText);
        Child = _host;
    }

    /// <summary>
    /// Every property here is flagged AffectsMeasure, Foreground included, because values reach the
    /// inner text blocks only when MeasureOverride runs SyncCommon. A change that skipped measure
    /// would leave both blocks stale.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(HistoryAutoFitText),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty FontSizeProperty =
        DependencyProperty.Register(nameof(FontSize), typeof(double), typeof(HistoryAutoFitText),
            new FrameworkPropertyMetadata(14.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty MinFontSizeProperty =
        DependencyProperty.Register(nameof(MinFontSize), typeof(double), typeof(HistoryAutoFitText),
            new FrameworkPropertyMetadata(9.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty FontWeightProperty =
        DependencyProperty.Register(nameof(FontWeight), typeof(FontWeight), typeof(HistoryAutoFitText),
            new FrameworkPropertyMetadata(FontWeights.Normal, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty FontFamilyProperty =
        DependencyProperty.Register(nameof(FontFamily), typeof(FontFamily), typeof(HistoryAutoFitText),
            new FrameworkPropertyMetadata(new FontFamily("Segoe UI"), FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(HistoryAutoFitText),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty TextAlignmentProperty =
        DependencyProperty.Register(nameof(TextAlignment), typeof(TextAlignment), typeof(HistoryAutoFitText),
            new FrameworkPropertyMetadata(TextAlignment.Left, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty AllowWrapProperty =
        DependencyProperty.Register(nameof(AllowWrap), typeof(bool), typeof(HistoryAutoFitText),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    public double MinFontSize
    {
        get => (double)GetValue(MinFontSizeProperty);
        set => SetValue(MinFontSizeProperty, value);
    }

    public FontWeight FontWeight
    {
        get => (FontWeight)GetValue(FontWeightProperty);
        set => SetValue(FontWeightProperty, value);
    }

    public FontFamily FontFamily
    {
        get => (FontFamily)GetValue(FontFamilyProperty);
        set => SetValue(FontFamilyProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public TextAlignment TextAlignment
    {
        get => (TextAlignment)GetValue(TextAlignmentProperty);
        set => SetValue(TextAlignmentProperty, value);
    }

    public bool AllowWrap
    {
        get => (bool)GetValue(AllowWrapProperty);
        set => SetValue(AllowWrapProperty, value);
    }

    public static HistoryAutoFitText Build(string text, FontFamily fontFamily, double fontSize,
        FontWeight fontWeight, Brush foreground, bool allowWrap = false,
        TextAlignment alignment = TextAlignment.Left, double minFontSize = 9,
        bool autoFit = true, bool clip = false, TextAlignment? align = null)
    {
        // Without auto-fit, or with clip on, the text never shrinks: overflow is cut with an
        // ellipsis at full size.
        if (!autoFit || clip) minFontSize = fontSize;
        // A non-null align overrides alignment. When MinFontSize equals fontSize, any overflow at
        // all selects the ellipsis fallback.
        return new HistoryAutoFitText
        {
            Text = text,
            FontFamily = fontFamily,
            FontSize = fontSize,
            FontWeight = fontWeight,
            Foreground = foreground,
            AllowWrap = allowWrap,
            TextAlignment = align ?? alignment,
            MinFontSize = minFontSize
        };
    }

    protected override Size MeasureOverride(Size constraint)
    {
        SyncCommon(_scaledText);
        SyncCommon(_flatText);
        _scaledText.FontSize = FontSize;
        _scaledText.TextWrapping = AllowWrap ? TextWrapping.Wrap : TextWrapping.NoWrap;

        // If the un-scaled text would shrink the Viewbox below MinFontSize,
        // flip to a flat ellipsis-truncated TextBlock at MinFontSize.
        double maxWidth = constraint.Width;
        double maxHeight = constraint.Height;
        bool needsFallback = false;
        // With unbounded width there is nothing to fit against, so the Viewbox path is kept
        // without a check.
        if (!double.IsInfinity(maxWidth))
        {
            // Wrapped text is measured at the slot width so its height shows the overflow.
            // Unwrapped text gets unlimited width so its full single-line length shows.
            var unscaled = new Size(
                AllowWrap ? Math.Max(0, maxWidth) : double.PositiveInfinity,
                double.PositiveInfinity);
            _scaledText.Measure(unscaled);
            var natural = _scaledText.DesiredSize;

            // Half a pixel of slack keeps layout rounding from pushing text that already fits into
            // the shrink path.
            bool heightFits = double.IsInfinity(maxHeight) || natural.Height <= maxHeight + 0.5;
            bool widthFits = natural.Width <= maxWidth + 0.5;
            if (!(widthFits && heightFits))
            {
                // The tighter of the two ratios is the Uniform scale the Viewbox would use, capped
                // at 1 because it only shrinks. Example: FontSize 14, MinFontSize 9, a slot 100
                // wide and a natural width of 200 on one line give 0.5, so 7 is below 9 and the
                // fallback is used. A natural width of 140 gives about 0.71, so 10, and the
                // Viewbox shrinks. A zero-size slot gives 0 and falls back whenever MinFontSize is
                // positive.
                double widthRatio = maxWidth > 0 ? maxWidth / Math.Max(natural.Width, 0.0001) : 0;
                double heightRatio = double.IsInfinity(maxHeight) ? double.PositiveInfinity
                    : (maxHeight > 0 ? maxHeight / Math.Max(natural.Height, 0.0001) : 0);
                double scale = Math.Min(1, Math.Min(widthRatio, heightRatio));
                double effective = FontSize * scale;
                needsFallback = effective < MinFontSize;
            }
        }

        // The full text goes into the tooltip only while it may be cut. Clearing it otherwise
        // stops a stale tooltip from staying.
        if (needsFallback)
        {
            _flatText.FontSize = MinFontSize;
            _flatText.ToolTip = Text;
            _viewbox.Visibility = Visibility.Collapsed;
            _flatText.Visibility = Visibility.Visible;
        }
        else
        {
            _flatText.ToolTip = null;
            _viewbox.Visibility = Visibility.Visible;
            _flatText.Visibility = Visibility.Collapsed;
        }

        // Measuring the grid with the real constraint lets the visible child lay out, and the
        // Viewbox measures its block again and applies the actual scale.
        _host.Measure(constraint);
        return _host.DesiredSize;
    }

    /// <summary>
    /// Copies the properties both blocks share. Font size and wrapping differ between the blocks
    /// and are set separately in MeasureOverride.
    /// </summary>
    private void SyncCommon(TextBlock target)
    {
        target.Text = Text;
        target.FontFamily = FontFamily;
        target.FontWeight = FontWeight;
        target.Foreground = Foreground;
        target.TextAlignment = TextAlignment;
    }
}
