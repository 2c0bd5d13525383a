using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace EvmeRen.Helpers.Imaging;

/// <summary>
/// Loads an Image's source off the UI thread through <see cref="GatedBitmap"/> (decode gate,
/// download timeout), at the decode width set on the Image. A newer SetSource on the same Image
/// wins over a load still in flight; a null or blank source clears it.
/// </summary>
public static class GatedImage
{
    public static readonly DependencyProperty DecodeWidthProperty =
        DependencyProperty.RegisterAttached("DecodeWidth", typeof(int), typeof(GatedImage), new PropertyMetadata(0));

    private static readonly DependencyProperty PendingSourceProperty =
        DependencyProperty.RegisterAttached("PendingSource", typeof(string), typeof(GatedImage), new PropertyMetadata(null));

    public static void SetDecodeWidth(Image image, int width) => image?.SetValue(DecodeWidthProperty, Math.Max(0, width));
    public static int GetDecodeWidth(Image image) => image == null ? 0 : (int)image.GetValue(DecodeWidthProperty);

    public static void SetSource(Image image, string? source)
    {
        if (image == null) return;
        image.SetValue(PendingSourceProperty, source);
        if (string.IsNullOrWhiteSpace(source))
        {
            image.Source = null;
            return;
        }
        int width = GetDecodeWidth(image);
        var dispatcher = image.Dispatcher;
        Task.Run(() => GatedBitmap.FromUri(source, width)).ContinueWith(t =>
        {
            BitmapImage? bmp = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
            dispatcher.BeginInvoke(new Action(() =>
            {
                // Only the latest request may set the image.
                if (!string.Equals(image.GetValue(PendingSourceProperty) as string, source, StringComparison.Ordinal)) return;
                image.Source = bmp;
            }));
        }, TaskScheduler.Default);
    }
}
