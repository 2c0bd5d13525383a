/*
 * Makes any element whose data context exposes a non-blank string PublicId property act as a
 * clickable player name. Setting the attached Attach property to true hooks data-context and mouse
 * events, and setting it to false unhooks them. Apply runs on attach and on every data-context
 * change, switching the hand cursor and a localized tooltip on or off. A left press is swallowed
 * in the preview phase, and the matching release opens the profile through ProfileOpener with
 * "Rankings" as the return page. PublicIdOf reads the id by reflection, so any data-context type
 * with that property works.
 */
using System.Windows;
using System.Windows.Input;
namespace EvmeRen.Helpers.Profile;

public static class PlayerNameClickBehavior
{
    public static readonly DependencyProperty AttachProperty =
        DependencyProperty.RegisterAttached(
            "Attach",
            typeof(bool),
            typeof(PlayerNameClickBehavior),
            new PropertyMetadata(false, OnAttachChanged));

    /// <summary>
    /// Records that the tooltip was placed by this behavior, so Apply only clears a tooltip it set
    /// itself and leaves one set elsewhere untouched.
    /// </summary>
    private static readonly DependencyProperty OwnsToolTipProperty =
        DependencyProperty.RegisterAttached(
            "OwnsToolTip",
            typeof(bool),
            typeof(PlayerNameClickBehavior),
            new PropertyMetadata(false));

    public static void SetAttach(DependencyObject element, bool value) => element.SetValue(AttachProperty, value);
    public static bool GetAttach(DependencyObject element) => (bool)element.GetValue(AttachProperty);

    private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;

        if (e.NewValue is true)
        {
            fe.DataContextChanged += OnDataContextChanged;
            fe.PreviewMouseLeftButtonDown += OnPreviewDown;
            fe.MouseLeftButtonUp += OnUp;
            Apply(fe);
        }
        else
        {
            fe.DataContextChanged -= OnDataContextChanged;
            fe.PreviewMouseLeftButtonDown -= OnPreviewDown;
            fe.MouseLeftButtonUp -= OnUp;
        }
    }

    private static void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is FrameworkElement fe) Apply(fe);
    }

    private static void Apply(FrameworkElement fe)
    {
        var hasProfile = !string.IsNullOrWhiteSpace(PublicIdOf(fe.DataContext));

        // Null clears the local cursor value, so the element falls back to whatever cursor it
        // would otherwise inherit.
        fe.Cursor = hasProfile ? Cursors.Hand : null;

        if (hasProfile)
        {
            // An existing tooltip, for example one set in XAML, is kept as it is, and OwnsToolTip
            // stays false for it.
            if (fe.ToolTip is null)
            {
                fe.ToolTip = Localization.LocalizationManager.Tr("View profile");
                fe.SetValue(OwnsToolTipProperty, true);
            }
        }
        else if ((bool)fe.GetValue(OwnsToolTipProperty))
        {
            fe.ToolTip = null;
            fe.SetValue(OwnsToolTipProperty, false);
        }
    }

    private static void OnPreviewDown(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (string.IsNullOrWhiteSpace(PublicIdOf(fe.DataContext))) return;
        // Handling the preview press stops ordinary handlers of the bubbling MouseLeftButtonDown
        // from also reacting to it. The profile is opened on release in OnUp.
        e.Handled = true; 
    }

    private static void OnUp(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        // The id is read again at release, so the data context current at release decides the
        // outcome, not the one at press.
        var publicId = PublicIdOf(fe.DataContext);
        if (string.IsNullOrWhiteSpace(publicId)) return;
        e.Handled = true;

        ProfileOpener.Open(publicId, "Rankings");
    }

    /// <summary>
    /// Returns null for a null context, a missing PublicId, a PublicId not typed as string, or any
    /// reflection failure such as an ambiguous match or a throwing getter. Callers treat null and
    /// blank alike.
    /// </summary>
    private static string? PublicIdOf(object? dataContext)
    {
        if (dataContext is null) return null;
        try
        {
            var prop = dataContext.GetType().GetProperty("PublicId");
            if (prop is null || prop.PropertyType != typeof(string)) return null;
            return prop.GetValue(dataContext) as string;
        }
        catch
        {
            return null;
        }
    }
}
