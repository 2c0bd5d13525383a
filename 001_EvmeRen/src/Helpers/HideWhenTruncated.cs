/*
 * Collapses a TextBlock when its text, measured in its current font, is wider than its visual
 * parent's width minus the block's horizontal margins, and shows the block again once the text
 * fits. Enabling hooks Loaded, Unloaded and the block's own SizeChanged. On load it also
 * subscribes to the parent's SizeChanged and keeps that delegate in a private attached property,
 * so the same delegate can later be unsubscribed. Every trigger ends in a single measurement pass
 * that swallows all exceptions.
 */
namespace EvmeRen.Helpers;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public static class HideWhenTruncated
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(HideWhenTruncated),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Holds the per-element lambda, which captures its TextBlock, so DetachParent can remove that
    /// exact delegate instance.
    /// </summary>
    private static readonly DependencyProperty ParentHandlerProperty =
        DependencyProperty.RegisterAttached(
            "ParentHandler",
            typeof(SizeChangedEventHandler),
            typeof(HideWhenTruncated));

    public static void SetIsEnabled(DependencyObject element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    public static bool GetIsEnabled(DependencyObject element) =>
        (bool)element.GetValue(IsEnabledProperty);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock text)
            return;

        // Clears every hook first, so disabling leaves nothing attached and re-enabling never
        // doubles a subscription.
        text.Loaded -= OnLoaded;
        text.Unloaded -= OnUnloaded;
        text.SizeChanged -= OnTextSizeChanged;
        DetachParent(text);

        if (e.NewValue is true)
        {
            text.Loaded += OnLoaded;
            text.Unloaded += OnUnloaded;
            text.SizeChanged += OnTextSizeChanged;

            // Loaded has already fired for a block enabled after load, so the parent hook and the
            // first measurement happen here instead.
            if (text.IsLoaded)
            {
                AttachParent(text);
                Evaluate(text);
            }
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBlock text)
            return;

        AttachParent(text);
        Evaluate(text);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock text)
            DetachParent(text);
    }

    private static void OnTextSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is TextBlock text)
            Evaluate(text);
    }

    private static void AttachParent(TextBlock text)
    {
        if (VisualTreeHelper.GetParent(text) is not FrameworkElement parent)
            return;

        // A second Loaded, for example after the block is reattached, would otherwise stack
        // another parent handler.
        DetachParent(text);
        // A collapsed block stops reporting its own size changes, so this parent hook is what lets
        // the block reappear when the parent grows.
        var handler = new SizeChangedEventHandler((_, _) => Evaluate(text));
        parent.SizeChanged += handler;
        text.SetValue(ParentHandlerProperty, handler);
    }

    private static void DetachParent(TextBlock text)
    {
        if (text.GetValue(ParentHandlerProperty) is not SizeChangedEventHandler handler)
            return;

        if (VisualTreeHelper.GetParent(text) is FrameworkElement parent)
            parent.SizeChanged -= handler;

        text.ClearValue(ParentHandlerProperty);
    }

    private static void Evaluate(TextBlock text)
    {
        try
        {
            if (VisualTreeHelper.GetParent(text) is not FrameworkElement parent)
                return;

            // For example, a parent 200 wide with margins of 8 and 8 leaves 184. A NaN or zero
            // width before layout skips the pass and leaves visibility unchanged.
            double availableWidth = parent.ActualWidth - text.Margin.Left - text.Margin.Right;
            if (double.IsNaN(availableWidth) || availableWidth <= 0)
                return;

            string value = text.Text ?? string.Empty;
            // Empty text also leaves the current visibility as it is, including Collapsed.
            if (value.Length == 0)
                return;

            double pixelsPerDip = 1.0;
            try
            {
                pixelsPerDip = VisualTreeHelper.GetDpi(text).PixelsPerDip;
            }
            catch
            {
                // Best effort: keep the default DPI assumption if unavailable.
            }

            var formatted = new FormattedText(
                value,
                CultureInfo.CurrentUICulture,
                text.FlowDirection,
                new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch),
                text.FontSize,
                Brushes.Black,
                pixelsPerDip);

            // Allows a 1-DIP tolerance: against 184 available, text measuring 184.6 stays visible,
            // while 185.2 collapses.
            Visibility visibility = formatted.WidthIncludingTrailingWhitespace <= availableWidth + 1
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Assigning only on a real change avoids needless layout passes.
            if (text.Visibility != visibility)
                text.Visibility = visibility;
        }
        catch
        {
            // Never let an accessibility/visual polish helper break stats rendering.
        }
    }
}
