using System.Windows;

namespace EvmeRen.Helpers;

/// <summary>
/// Attached flag marking an element as one whose hover should drive the galaxy backdrop
/// layers' opacity.
/// </summary>
public static class GalaxyHover
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(GalaxyHover),
            new PropertyMetadata(false));

    public static void SetIsEnabled(DependencyObject element, bool value)
        => element.SetValue(IsEnabledProperty, value);

    public static bool GetIsEnabled(DependencyObject element)
        => (bool)element.GetValue(IsEnabledProperty);
}
