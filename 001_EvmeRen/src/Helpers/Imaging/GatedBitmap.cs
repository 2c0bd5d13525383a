using System;
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace EvmeRen.Helpers.Imaging;

/// <summary>
/// Bitmap loading through <see cref="ImageDecodeGate"/>, so decodes across the app run one at a
/// time. Every image is fully read (OnLoad), optionally downscaled while decoding (a width or
/// height of 0 keeps that side as is) and frozen, so it can cross threads. Anything that cannot be
/// read or decoded gives null instead of throwing.
/// </summary>
public static class GatedBitmap
{
    private const int DefaultDownloadTimeoutMs = 15000;
    private static readonly HttpClient Http = new HttpClient();

    /// <param name="timeoutMs">Download limit for http(s) sources; 0 uses the default.</param>
    /// <param name="delayCreation">Non-zero defers decoding until the image is first used.</param>
    public static BitmapImage? FromUri(string? uri, int decodeWidth = 0, int decodeHeight = 0, int timeoutMs = 0, int delayCreation = 0)
    {
        if (string.IsNullOrWhiteSpace(uri)) return null;
        if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return Download(uri, decodeWidth, decodeHeight, timeoutMs);
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
        {
            if (!File.Exists(uri)) return null;
            parsed = new Uri(Path.GetFullPath(uri));
        }
        return Decode(bmp => bmp.UriSource = parsed, decodeWidth, decodeHeight, delayCreation != 0);
    }

    public static BitmapImage? FromUri(string? uri, int decodePixelWidth, int decodePixelHeight)
        => FromUri(uri, decodePixelWidth, decodePixelHeight, 0, 0);

    public static BitmapImage? FromFile(string? path, int decodeWidth = 0)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch { return null; }
        // Read into memory so the file is not kept locked by the decoder.
        return FromBytes(bytes, decodeWidth);
    }

    public static BitmapImage? FromFile(string? path, int decodePixelWidth, int decodePixelHeight = 0)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try { return FromBytes(File.ReadAllBytes(path), decodePixelWidth, decodePixelHeight); }
        catch { return null; }
    }

    public static BitmapImage? FromBytes(byte[]? bytes, int decodeWidth = 0, int decodeHeight = 0)
    {
        if (bytes == null || bytes.Length == 0) return null;
        return FromStream(new MemoryStream(bytes, writable: false), decodeWidth, decodeHeight);
    }

    /// <summary>Decodes the whole stream now; the caller keeps ownership of the stream.</summary>
    public static BitmapImage? FromStream(Stream? stream, int decodeWidth = 0, int decodeHeight = 0)
    {
        if (stream == null) return null;
        return Decode(bmp => bmp.StreamSource = stream, decodeWidth, decodeHeight, delayCreation: false);
    }

    private static BitmapImage? Download(string url, int decodeWidth, int decodeHeight, int timeoutMs)
    {
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(timeoutMs > 0 ? timeoutMs : DefaultDownloadTimeoutMs);
            byte[] bytes = Http.GetByteArrayAsync(url, cts.Token).GetAwaiter().GetResult();
            return FromBytes(bytes, decodeWidth, decodeHeight);
        }
        catch { return null; }
    }

    private static BitmapImage? Decode(Action<BitmapImage> setSource, int decodeWidth, int decodeHeight, bool delayCreation)
    {
        try
        {
            return ImageDecodeGate.Run(() =>
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile
                    | (delayCreation ? BitmapCreateOptions.DelayCreation : BitmapCreateOptions.None);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
                else if (decodeHeight > 0) bmp.DecodePixelHeight = decodeHeight;
                setSource(bmp);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            });
        }
        catch { return null; }
    }
}
