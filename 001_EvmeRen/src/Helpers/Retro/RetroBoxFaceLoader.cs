/*
 * Loads box-face images from disk at fixed decode sizes: front and back at a set width, the spine
 * at a set height. Each pair of path and size is cached once through ImageCacheService. A blank
 * path, a missing file or any load error gives null.
 */
using System.IO;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Services.Data;

namespace EvmeRen.Helpers.Retro;

public static class RetroBoxFaceLoader
{
    private const string CacheKeyPrefix = "retroboxface::";

    public const int FrontDecodeWidth = 420;
    public const int BackDecodeWidth = 300;
    public const int SpineDecodeHeight = 600;

    public static BitmapImage? Front(string? path) => Load(path, FrontDecodeWidth, 0);

    public static BitmapImage? Back(string? path) => Load(path, BackDecodeWidth, 0);

    public static BitmapImage? Spine(string? path) => Load(path, 0, SpineDecodeHeight);

    public static BitmapImage? Load(string? path, int decodeWidth, int decodeHeight)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            if (!File.Exists(path)) return null;

            // One cached instance per path and decode size.
            var key = CacheKeyPrefix + path + "_" + decodeWidth + "x" + decodeHeight;
            // Example: Front("a.png") uses the key "retroboxface::a.png_420x0", so the same file
            // loaded as a back face is cached under a separate key.
            return ImageCacheService.GetOrLoad(key,
                () => GatedBitmap.FromUri(path, decodeWidth, decodeHeight),
                decodeWidth);
        }
        catch
        {
            return null;
        }
    }
}
