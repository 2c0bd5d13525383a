/*
 * Loads avatar images into WPF Image elements off the UI thread and keeps decoded, frozen bitmaps
 * in a bounded shared cache keyed by source plus decode width. SetSource writes a token naming the
 * requested source into the Image's Tag and applies cache hits at once. Otherwise it starts
 * LoadAndAssignAsync, which tries the URL and then the fallback through DecodeGatedAsync. The
 * result is assigned on the Image's dispatcher only while the Tag still holds that token.
 * DecodeGatedAsync downloads http sources, decodes pack URIs on the application dispatcher and
 * reads anything else as a file. Every decode runs inside ImageDecodeGate.Run and ends in
 * StoreInCache.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers.Imaging;

/// <summary>
/// Background-load helper for avatar/medallion <see cref="Image"/> elements.
/// </summary>
public static class AccountImageLoader
{
    /// <summary>
    /// Keys compare case-insensitively, so sources that differ only in letter case share one entry.
    /// _cacheOrder records first-insertion order and drives eviction.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapImage> _cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentQueue<string> _cacheOrder = new();
    private const int MaxCacheEntries = 400;

    /// <summary>
    /// Assigns <paramref name="img"/>'s Source without blocking the UI thread.
    /// </summary>
    public static void SetSource(
        Image img,
        string? url,
        string? fallbackPackUri = null,
        int decodeWidth = 0)
    {
        if (img == null) return;
        string u = (url ?? "").Trim();
        string fb = (fallbackPackUri ?? "").Trim();
        string token = u.Length > 0 ? u : (fb.Length > 0 ? "fb:" + fb : "");
        img.Tag = token;
        // With neither a URL nor a fallback, the image is cleared instead of keeping a previous
        // avatar.
        if (token.Length == 0)
        {
            try { img.Source = null; } catch { }
            return;
        }

        if (u.Length > 0 && _cache.TryGetValue(CacheKey(u, decodeWidth), out var hit))
        {
            try { img.Source = hit; } catch { }
            return;
        }
        // The cached fallback is used directly only when no URL was given. When a URL is given but
        // not cached, the fallback is tried later, after the URL load fails.
        if (u.Length == 0 && fb.Length > 0 && _cache.TryGetValue(CacheKey(fb, decodeWidth), out var fhit))
        {
            try { img.Source = fhit; } catch { }
            return;
        }

        // Fire-and-forget: LoadAndAssignAsync catches its own errors, so nothing is lost by
        // discarding the task.
        _ = LoadAndAssignAsync(img, u, fb, token, decodeWidth);
    }

    private static async Task LoadAndAssignAsync(
        Image img, string key, string fb, string token, int decodeWidth)
    {
        BitmapImage? bmp = null;
        if (key.Length > 0)
        {
            try { bmp = await DecodeGatedAsync(key, decodeWidth).ConfigureAwait(false); }
            catch { bmp = null; }
        }
        // The fallback is decoded only when the primary source produced nothing.
        if (bmp == null && fb.Length > 0)
        {
            try { bmp = await DecodeGatedAsync(fb, decodeWidth).ConfigureAwait(false); }
            catch { bmp = null; }
        }
        if (bmp == null) return;
        try
        {
            var disp = img.Dispatcher;
            if (disp == null) return;
            // After ConfigureAwait(false) this may run on a pool thread. CheckAccess decides
            // whether to assign directly or marshal to the Image's dispatcher. The bitmap is
            // frozen, so it may cross threads.
            if (disp.CheckAccess())
            {
                // The Tag check drops the bitmap if SetSource has since pointed this Image at
                // another source.
                try { if (img.Tag as string == token) img.Source = bmp; }
                catch { }
                return;
            }
            // Background priority lets assignments wait behind input and layout work.
            disp.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    // The token is compared again on the dispatcher, because the Tag may change
                    // between queueing and running.
                    if (img.Tag as string == token)
                        img.Source = bmp;
                }
                catch { }
            }));
        }
        catch { }
    }

    /// <summary>
    /// The cache is checked again because another load may have filled the entry since SetSource
    /// looked.
    /// </summary>
    private static async Task<BitmapImage?> DecodeGatedAsync(string src, int decodeWidth)
    {
        if (string.IsNullOrEmpty(src)) return null;
        string cacheKey = CacheKey(src, decodeWidth);
        if (_cache.TryGetValue(cacheKey, out var hit)) return hit;

        try
        {
            // Any source starting with "http", including https, is downloaded whole through the
            // shared HttpClient before decoding.
            if (src.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                byte[] bytes = await HttpClientService.Client.GetByteArrayAsync(src).ConfigureAwait(false);
                return DecodeBytes(cacheKey, bytes, decodeWidth);
            }

            // pack URIs are decoded on the application's dispatcher thread. Invoke blocks the
            // calling thread until that decode returns.
            if (src.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
            {
                var disp = System.Windows.Application.Current?.Dispatcher;
                if (disp == null) return null;
                return disp.Invoke(() => DecodeUriGated(src, cacheKey, decodeWidth));
            }

            // A relative path is first tried against the application base directory. If no file
            // exists there, the path is used as given and resolved against the current directory.
            string local = src;
            if (!Path.IsPathRooted(local))
            {
                string anchored = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, local);
                if (File.Exists(anchored)) local = anchored;
            }
            if (File.Exists(local))
            {
                byte[] bytes = await Task.Run(() => File.ReadAllBytes(local)).ConfigureAwait(false);
                return DecodeBytes(cacheKey, bytes, decodeWidth);
            }
        }
        catch { }
        // Unknown schemes, missing files and any swallowed failure all end here as null.
        return null;
    }

    /// <summary>
    /// CacheOption OnLoad makes EndInit read the whole stream, so the MemoryStream can be disposed
    /// right after. Freeze makes the bitmap usable from any thread and suitable for sharing through
    /// the cache. A positive decodeWidth scales the decode to that pixel width.
    /// </summary>
    private static BitmapImage? DecodeBytes(string cacheKey, byte[] bytes, int decodeWidth)
    {
        try
        {
            return ImageDecodeGate.Run(() =>
            {
                var bmp = new BitmapImage();
                using (var ms = new MemoryStream(bytes))
                {
                    bmp.BeginInit();
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                bmp.Freeze();
                StoreInCache(cacheKey, bmp);
                return bmp;
            });
        }
        catch { return null; }
    }

    /// <summary>
    /// Same decode as DecodeBytes, but WPF loads the pack URI itself; it is called on the
    /// application dispatcher.
    /// </summary>
    private static BitmapImage? DecodeUriGated(string uri, string cacheKey, int decodeWidth)
    {
        try
        {
            return ImageDecodeGate.Run(() =>
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
                bmp.UriSource = new Uri(uri, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                StoreInCache(cacheKey, bmp);
                return bmp;
            });
        }
        catch { return null; }
    }

    /// <summary>
    /// Bitmaps decoded at different widths get separate entries. For example, ("a.png", 64) gives
    /// "a.png|w64", while width 0 or below gives "a.png".
    /// </summary>
    private static string CacheKey(string url, int decodeWidth)
        => decodeWidth > 0 ? url + "|w" + decodeWidth : url;

    /// <summary>
    /// A new key is queued, then the oldest keys are evicted until at most 400 remain. Eviction
    /// follows first insertion, not recent use. A key that is already present is overwritten in
    /// place and keeps its queue position.
    /// </summary>
    private static void StoreInCache(string key, BitmapImage bmp)
    {
        if (_cache.TryAdd(key, bmp))
        {
            _cacheOrder.Enqueue(key);
            while (_cache.Count > MaxCacheEntries && _cacheOrder.TryDequeue(out var evict))
                _cache.TryRemove(evict, out _);
        }
        else
        {
            _cache[key] = bmp;
        }
    }
}
