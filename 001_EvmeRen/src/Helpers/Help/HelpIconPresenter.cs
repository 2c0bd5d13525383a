using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Helpers.Help;

/// <summary>
/// Attached property that resolves a help icon at render time: assign an <c>IconKey</c> (e.g.
/// "crown.gold", "pro.badge", "you") and this property turns it into the real element via
/// <see cref="HelpIconResolver"/> and places it in the host's Content.
/// </summary>
public static class HelpIconPresenter
{
    /// <summary>
    /// Default null raises no change, so a host shows nothing until a key is assigned.
    /// </summary>
    public static readonly DependencyProperty IconKeyProperty =
        DependencyProperty.RegisterAttached(
            "IconKey",
            typeof(string),
            typeof(HelpIconPresenter),
            new PropertyMetadata(null, OnIconKeyChanged));

    public static string? GetIconKey(DependencyObject o) => (string?)o.GetValue(IconKeyProperty);
    public static void SetIconKey(DependencyObject o, string? v) => o.SetValue(IconKeyProperty, v);

    static void OnIconKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ContentControl cc)
        {
            // Runs on every key change; a null or cleared key still gets content, the '?'
            // placeholder, rather than an empty host.
            cc.Content = HelpIconResolver.Resolve(e.NewValue as string);
        }
        // Non-ContentControl hosts are ignored.
    }
}
