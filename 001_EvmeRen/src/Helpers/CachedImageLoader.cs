using System.IO;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Services.Data;

namespace EvmeRen.Helpers;

/// <summary>
/// Loads a local image file fully decoded and frozen, through the shared image cache, so the
/// detail hero's reel can hand the same bitmap to any thread. Null for a missing or broken file.
/// </summary>
public static class CachedImageLoader
{
    public static Task<BitmapImage?> GetCachedImageAwaitCompleteAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return Task.FromResult<BitmapImage?>(null);
        return Task.Run(() => ImageCacheService.GetOrLoad<BitmapImage>(path, () => Decode(path)));
    }

    private static BitmapImage? Decode(string path)
    {
        if (!File.Exists(path)) return null;
        return ImageDecodeGate.Run(() =>
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole file now, so the file is not held open and the bitmap is complete.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.UriSource = new Uri(path, UriKind.Absolute);
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        });
    }
}
