/*
 * An attached string property that turns any UIElement into a click target. While the value is
 * non-blank, a preview left-button handler reads the element's current value on each press and
 * reports it to the app's EasterEggService, provided the service provider and the service both
 * resolve.
 */
namespace EvmeRen.Helpers;

using System.Windows;
using EvmeRen.Services.EasterEggs;

public static class HeroKpiEggBehavior
{
    public static readonly DependencyProperty EggProperty =
        DependencyProperty.RegisterAttached(
            "Egg",
            typeof(string),
            typeof(HeroKpiEggBehavior),
            new PropertyMetadata(null, OnEggChanged));

    public static void SetEgg(DependencyObject element, string? value)
    {
        element?.SetValue(EggProperty, value);
    }

    public static string? GetEgg(DependencyObject element)
    {
        return element?.GetValue(EggProperty) as string;
    }

    private static void OnEggChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not System.Windows.UIElement element)
            return;

        // Removing the handler before adding it keeps at most one subscription per element. A null
        // or blank value leaves the handler detached.
        element.PreviewMouseLeftButtonDown -= OnElementClicked;

        if (!string.IsNullOrWhiteSpace(e.NewValue as string))
            element.PreviewMouseLeftButtonDown += OnElementClicked;
    }

    private static void OnElementClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not DependencyObject element)
            return;

        string? eggId = GetEgg(element);
        if (string.IsNullOrWhiteSpace(eggId))
            return;

        App.Services?.GetService<EasterEggService>()?.RegisterClick(eggId);
    }
}
