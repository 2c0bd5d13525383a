/*
 * Decodes a local image file into a frozen bitmap, bypassing WPF's image cache so that a file
 * rewritten at the same path is read again. A missing path or any failure gives null.
 */
using System;
using System.Windows.Media.Imaging;

namespace EvmeRen.Helpers.Imaging;

public static class AvatarImageLoader
{
    public static BitmapImage? LoadFresh(string? localPath)
    {
        try
        {
            if (string.IsNullOrEmpty(localPath) || !System.IO.File.Exists(localPath))
                return null;
            return ImageDecodeGate.Run(() =>
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // OnLoad reads the file fully during EndInit, so the file is not held open
                // afterwards.
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.UriSource = new Uri(localPath);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            });
        }
        catch
        {
            return null;
        }
    }
}
