using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Renders an emoji glyph into a pre-multiplied (PBGRA) bitmap using the
/// Direct2D + DirectWrite colour-emoji pipeline, returning a frozen WPF
/// <see cref="ImageSource"/>. The glyph is drawn at twice the requested size
/// so it stays sharp when scaled down. Any failure returns <c>null</c> and
/// callers keep their own fallback.
///
/// Caching is owned here too: <see cref="Cache"/> memoises by size+glyph, and
/// render surfaces are kept per pixel size.
/// </summary>
public static class EmojiImageRenderer
{
    /// <summary>
    /// Rendering at twice the display size means a 20 DIP request rasterises a 40×40 surface, which
    /// WPF then scales down.
    /// </summary>
    private const int Supersample = 2;

    /// <summary>
    /// Set on the first attempt whether or not it succeeds, so a failed factory creation is never
    /// retried for the life of the process.
    /// </summary>
    private static bool _initTried;
    private static bool _available;
    private static Vortice.Direct2D1.ID2D1Factory? _d2d;
    private static Vortice.DirectWrite.IDWriteFactory? _dwrite;
    private static Vortice.WIC.IWICImagingFactory? _wic;

    // Guarded by Gate — the D2D/DirectWrite/WIC factories, the cached per-size
    // surfaces, and the size+glyph map all live here.
    private static readonly object Gate = new();
    /// <summary>
    /// Failures are cached as null too, so a glyph that cannot be drawn is tried once per size and
    /// never again.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache =
        new(StringComparer.Ordinal);

    private sealed class Surface
    {
        public int Pixels;
        public Vortice.WIC.IWICBitmap Bitmap = null!;
        public Vortice.Direct2D1.ID2D1RenderTarget Target = null!;
        public Vortice.Direct2D1.ID2D1SolidColorBrush Brush = null!;
        public Vortice.DirectWrite.IDWriteTextFormat Format = null!;
    }

    /// <summary>
    /// Keyed by the rendered pixel size, not the display size; surfaces are reused across glyphs
    /// and never released.
    /// </summary>
    private static readonly Dictionary<int, Surface> Surfaces = new();

    /// <summary>
    /// Returns a frozen, pre-rendered emoji bitmap sized for
    /// <paramref name="displaySize"/> device-independent pixels, or <c>null</c>
    /// if it can't be produced (caller falls back).
    /// </summary>
    public static ImageSource? Get(string glyph, int displaySize)
    {
        if (string.IsNullOrEmpty(glyph) || displaySize <= 0) return null;
        var key = displaySize + "\u0001" + glyph;
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var cached)) return cached;
            ImageSource? image = null;
            // Regional-indicator flag pairs are shown from the bundled flag
            // images first, and everything else (or a missing flag asset) goes
            // through the D2D pipeline. Caught separately so a flag failure
            // can't lose a perfectly good glyph render.
            try { image = TryFlag(glyph); } catch { image = null; }
            if (image == null)
            {
                // Render at twice the display size so the bitmap stays sharp
                // when scaled down.
                try { image = Render(glyph, displaySize * Supersample); }
                catch { image = null; }
            }
            // Caches whatever came out, including null, so later calls for this key skip both the
            // flag and the render attempts.
            Cache[key] = image;
            return image;
        }
    }

    private static void EnsureInit()
    {
        if (_initTried) return;
        _initTried = true;
        try
        {
            // The single-threaded D2D factory relies on every use going through Gate.
            _d2d = Vortice.Direct2D1.D2D1.D2D1CreateFactory<Vortice.Direct2D1.ID2D1Factory>(
                Vortice.Direct2D1.FactoryType.SingleThreaded, Vortice.Direct2D1.DebugLevel.None);
            _dwrite = Vortice.DirectWrite.DWrite.DWriteCreateFactory<Vortice.DirectWrite.IDWriteFactory>(
                Vortice.DirectWrite.FactoryType.Isolated);
            _wic = new Vortice.WIC.IWICImagingFactory();
            // All three factories must exist; any one missing turns the whole pipeline off.
            _available = _d2d != null && _dwrite != null && _wic != null;
        }
        catch
        {
            _available = false;
        }
    }

    /// <summary>
    /// True only when the D2D/DirectWrite/WIC factories initialised. Callers
    /// that depend on <see cref="Get"/> producing an image check this to
    /// decide between the rendered path and a text fallback.
    /// </summary>
    public static bool IsAvailable
    {
        get { lock (Gate) { EnsureInit(); return _available; } }
    }

    // Must run under Gate.
    private static Surface? GetSurface(int pixels)
    {
        EnsureInit();
        // Once the pipeline is off, every size returns null without touching the factories.
        if (!_available || _d2d == null || _dwrite == null || _wic == null) return null;
        if (Surfaces.TryGetValue(pixels, out var existing)) return existing;
        try
        {
            var bitmap = _wic.CreateBitmap((uint)pixels, (uint)pixels,
                Vortice.WIC.PixelFormat.Format32bppPBGRA, Vortice.WIC.BitmapCreateCacheOption.CacheOnLoad);
            var props = new Vortice.Direct2D1.RenderTargetProperties(
                Vortice.Direct2D1.RenderTargetType.Default,
                new Vortice.DCommon.PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm,
                    Vortice.DCommon.AlphaMode.Premultiplied),
                96f, 96f,
                Vortice.Direct2D1.RenderTargetUsage.None,
                Vortice.Direct2D1.FeatureLevel.Default);
            var target = _d2d.CreateWicBitmapRenderTarget(bitmap, props);
            var brush = target.CreateSolidColorBrush(new Vortice.Mathematics.Color4(1f, 1f, 1f, 1f));
            var format = _dwrite.CreateTextFormat("Segoe UI Emoji", null,
                Vortice.DirectWrite.FontWeight.Normal, Vortice.DirectWrite.FontStyle.Normal,
                Vortice.DirectWrite.FontStretch.Normal, pixels * 0.76f);
            format.TextAlignment = Vortice.DirectWrite.TextAlignment.Center;
            format.ParagraphAlignment = Vortice.DirectWrite.ParagraphAlignment.Center;
            var surface = new Surface { Bitmap = bitmap, Target = target, Brush = brush, Format = format, Pixels = pixels };
            Surfaces[pixels] = surface;
            return surface;
        }
        catch
        {
            // A single failed surface turns rendering off for every size, not just this one.
            _available = false;
            return null;
        }
    }

    private static ImageSource? Render(string glyph, int pixels)
    {
        var surface = GetSurface(pixels);
        if (surface == null) return null;
        byte[]? buffer = null;
        // Drawn through the shared decode gate; the returned PBGRA buffer is
        // handed to a BitmapSource and never touched after.
        buffer = EvmeRen.Helpers.Imaging.ImageDecodeGate.Run<byte[]?>(() =>
        {
            try
            {
                surface.Target.BeginDraw();
                // Clearing to fully transparent is needed because the surface is reused and would
                // otherwise still hold the previous glyph.
                surface.Target.Clear(new Vortice.Mathematics.Color4(0f, 0f, 0f, 0f));
                surface.Target.DrawText(
                    glyph,
                    surface.Format,
                    new Vortice.Mathematics.Rect(0f, 0f, pixels, pixels),
                    surface.Brush,
                    Vortice.Direct2D1.DrawTextOptions.EnableColorFont);
                surface.Target.EndDraw();

                // Four bytes per PBGRA pixel, so a 40 px surface gives a 160-byte stride and a
                // 6,400-byte buffer.
                var stride = pixels * 4;
                var pbgra = new byte[stride * pixels];
                unsafe
                {
                    fixed (byte* p = pbgra)
                    {
                        surface.Bitmap.CopyPixels(new Vortice.Mathematics.RectI(0, 0, pixels, pixels),
                            (uint)stride, (uint)pbgra.Length, (nint)p);
                    }
                }
                return pbgra;
            }
            catch
            {
                return null;
            }
        });
        if (buffer == null) return null;
        var pixelStride = pixels * 4;
        // An all-transparent result is treated as a glyph the font could not draw, and null is
        // returned.
        if (IsBlank(buffer)) return null; // glyph missing from the font → caller falls back
        var bmp = EvmeRen.Helpers.Imaging.ImageDecodeGate.Run<BitmapSource>(() =>
        {
            var image = BitmapSource.Create(pixels, pixels, 96, 96, PixelFormats.Pbgra32, null,
                buffer, pixelStride);
            // Freezing lets the image be used from threads other than the one that created it and
            // shared through the cache.
            image.Freeze();
            return image;
        });
        return bmp;
    }

    /// <summary>
    /// A regional-indicator flag pair → our bundled flag PNG, found by ISO
    /// code (see <see cref="CountryCode"/>). Returns <c>null</c> for any other
    /// string, so it falls through to the D2D rasteriser instead of erroring.
    /// </summary>
    private static ImageSource? TryFlag(string glyph)
    {
        var cc = CountryCode(glyph);
        // Anything that is not exactly two regional indicators skips the bundled-image lookup.
        if (cc == null) return null;
        return EvmeRen.Helpers.Imaging.GatedBitmap.FromUri(
            "pack://application:,,,/img/flags/" + cc + ".png");
    }

    /// <summary>
    /// A regional-indicator pair is two surrogate pairs; compose the ISO
    /// 3166-1 alpha-2 code from them. Regional indicators U+1F1E6–U+1F1FF
    /// map to letters 'a'–'z' by offset (base = 'a').
    /// </summary>
    private static string? CountryCode(string glyph)
    {
        if (string.IsNullOrEmpty(glyph) || glyph.Length != 4) return null; // two surrogate pairs
        if (!char.IsSurrogatePair(glyph, 0) || !char.IsSurrogatePair(glyph, 2)) return null;
        var a = char.ConvertToUtf32(glyph, 0);
        var b = char.ConvertToUtf32(glyph, 2);
        const int RiBase = 0x1F1E6;
        // Both code points must lie in U+1F1E6–U+1F1FF; U+1F1FA U+1F1F8, for example, gives "us".
        if (a < RiBase || a > 0x1F1FF || b < RiBase || b > 0x1F1FF) return null;
        return new string(new[] { (char)('a' + (a - RiBase)), (char)('a' + (b - RiBase)) });
    }

    private static bool IsBlank(byte[] pbgra)
    {
        // was the glyph rasterised at all into the bitmap?
        for (var i = 3; i < pbgra.Length; i += 4) if (pbgra[i] != 0) return false;
        return true;
    }
}
