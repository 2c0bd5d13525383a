/*
 * Attached Url property that fills a Shape with the image GetOrLoadAsync returns for that URL,
 * clearing the shape to transparent while it loads and when the URL is blank.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Helpers.Imaging;

public static class AvatarBrush
{
    public static readonly DependencyProperty UrlProperty =
        DependencyProperty.RegisterAttached(
            "Url",
            typeof(string),
            typeof(AvatarBrush),
            new PropertyMetadata(null, OnUrlChanged));

    public static string GetUrl(DependencyObject o) => (string)o.GetValue(UrlProperty);
    public static void SetUrl(DependencyObject o, string value) => o.SetValue(UrlProperty, value);

    /// <summary>
    /// Async void, as a property-changed callback. Every change first blanks the fill so an old
    /// avatar never stays under a new URL.
    /// </summary>
    private static async void OnUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Shape shape) return;

        shape.Fill = Brushes.Transparent;
        var url = e.NewValue as string;
        if (string.IsNullOrWhiteSpace(url)) return;

        ImageSource? img = null;
        try { img = await AvatarUrlToImageConverter.GetOrLoadAsync(url); }
        catch { img = null; }
        if (img == null) return;
        // Drops the image if Url changed during the await, so a slower earlier load cannot
        // overwrite a newer one.
        if (!string.Equals(GetUrl(shape), url, StringComparison.Ordinal)) return;

        shape.Fill = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
    }
}
