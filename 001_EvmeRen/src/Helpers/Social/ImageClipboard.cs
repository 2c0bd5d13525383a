using System.Windows;
using System.Windows.Media.Imaging;

namespace EvmeRen.Helpers.Social;

/// <summary>Puts chat images on the system clipboard.</summary>
public static class ImageClipboard
{
    /// <summary>
    /// Copies a bitmap to the clipboard via <see cref="System.Windows.Clipboard.SetImage"/>;
    /// returns false when there is nothing to copy or the clipboard is unavailable.
    /// </summary>
    public static bool CopyImage(BitmapSource? image)
    {
        if (image == null) return false;
        try
        {
            // The clipboard can be held by another process, which throws; that is reported as
            // false instead of propagating.
            Clipboard.SetImage(image);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
