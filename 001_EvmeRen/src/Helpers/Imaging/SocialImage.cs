using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Helpers.Imaging
{
    /// <summary>
    /// Paints a shape with an image. The social page uses it for banners, logos
    /// and avatars, which come in a few different sizes and all need decoding
    /// down to something small.
    ///
    /// The value is a path on disk or a URL. Local paths go through
    /// SocialArtLoader; the URL branch reuses AvatarUrlToImageConverter rather
    /// than growing a second URL cache.
    /// </summary>
    public static class SocialImage
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached("Source", typeof(string), typeof(SocialImage),
                new PropertyMetadata(null, OnSourceChanged));

        public static string GetSource(DependencyObject o)
            => (string)o.GetValue(SourceProperty);
        public static void SetSource(DependencyObject o, string value)
            => o.SetValue(SourceProperty, value);

        /// <summary>
        /// This is async void because property-changed callbacks can't return a Task. Every failure
        /// is caught here, because an exception escaping would go to the dispatcher.
        /// </summary>
        private static async void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Shape shape) return;

            // The fill is cleared first so the previous picture doesn't linger while the new one
            // loads. A null or blank source leaves the shape transparent.
            shape.Fill = System.Windows.Media.Brushes.Transparent;
            if (e.NewValue is not string src || string.IsNullOrWhiteSpace(src)) return;

            ImageSource img = null;
            try
            {
                // Only http and https, in any letter case, count as remote. Anything else is
                // treated as a local file path.
                bool remote = src.StartsWith("http://",  System.StringComparison.OrdinalIgnoreCase)
                           || src.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase);
                img = remote
                    ? await AvatarUrlToImageConverter.GetOrLoadAsync(src)
                    : SocialArtLoader.LoadSmall(src);
            }
            catch { img = null; }

            // A failed load leaves the transparent fill from above in place.
            if (img == null) return;
            // The property can have moved on while the download was in flight.
            if (shape.GetValue(SourceProperty) is not string current) return;
            if (!string.Equals(current, src, System.StringComparison.Ordinal)) return;

            shape.Fill = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
        }
    }
}
