namespace EvmeRen.Services.Speedrun.Compositor;

/// <summary>
/// CPU pixel work of the compositor on 32-bit BGRA buffers: filling a rectangle with a colour and
/// drawing a source frame into a rectangle, scaled to fit with its aspect kept (nearest sample).
/// </summary>
public static class FrameBlit
{
    /// <summary>Fills x,y,w,h (clipped to the canvas) with one BGRA colour.</summary>
    public static void Fill(byte[] dst, int dstW, int dstH, int x, int y, int w, int h, uint bgra)
    {
        if (dst is null) return;
        int x0 = Math.Max(0, x), y0 = Math.Max(0, y);
        int x1 = Math.Min(dstW, x + w), y1 = Math.Min(dstH, y + h);
        if (x1 <= x0 || y1 <= y0) return;
        var px = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(dst.AsSpan());
        for (int row = y0; row < y1; row++) px.Slice(row * dstW + x0, x1 - x0).Fill(bgra);
    }

    /// <summary>
    /// Draws src (srcW×srcH, rows srcStride bytes apart) into the box x,y,w,h of dst, scaled to fit
    /// inside the box with its aspect ratio kept and centred; the rest of the box is left as it is.
    /// Returns the rectangle actually covered.
    /// </summary>
    public static (int X, int Y, int W, int H) DrawFit(byte[] dst, int dstW, int dstH,
        ReadOnlySpan<byte> src, int srcW, int srcH, int srcStride, int x, int y, int w, int h)
    {
        if (dst is null || srcW <= 0 || srcH <= 0 || w <= 0 || h <= 0 || srcStride < srcW * 4
            || src.Length < srcStride * (srcH - 1) + srcW * 4)
            return (0, 0, 0, 0);
        double scale = Math.Min((double)w / srcW, (double)h / srcH);
        int fw = Math.Max(1, (int)Math.Round(srcW * scale));
        int fh = Math.Max(1, (int)Math.Round(srcH * scale));
        int fx = x + (w - fw) / 2;
        int fy = y + (h - fh) / 2;

        var dstPx = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(dst.AsSpan());
        int cx0 = Math.Max(0, fx), cy0 = Math.Max(0, fy);
        int cx1 = Math.Min(dstW, fx + fw), cy1 = Math.Min(dstH, fy + fh);
        for (int dy = cy0; dy < cy1; dy++)
        {
            int sy = Math.Min(srcH - 1, (int)((dy - fy) * (long)srcH / fh));
            var srcRow = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(src.Slice(sy * srcStride, srcW * 4));
            int rowBase = dy * dstW;
            for (int dx = cx0; dx < cx1; dx++)
            {
                int sx = Math.Min(srcW - 1, (int)((dx - fx) * (long)srcW / fw));
                dstPx[rowBase + dx] = srcRow[sx] | 0xFF000000u;
            }
        }
        return (fx, fy, fw, fh);
    }

    /// <summary>
    /// Parses "#RRGGBB" or "#AARRGGBB" into a BGRA pixel value (alpha forced opaque, as the encoder
    /// carries no alpha); null for anything else.
    /// </summary>
    public static uint? ParseColor(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        var s = hex.Trim();
        if (!s.StartsWith('#')) return null;
        s = s[1..];
        if (s.Length == 8) s = s[2..];
        if (s.Length != 6 || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out uint rgb)) return null;
        return 0xFF000000u | rgb;
    }
}
