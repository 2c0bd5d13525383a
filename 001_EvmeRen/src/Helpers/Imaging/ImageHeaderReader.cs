using System;
using System.IO;

namespace EvmeRen.Helpers.Imaging;

/// <summary>
/// Pixel size of an image read from its header bytes only (PNG, JPEG, GIF, BMP, WebP), without
/// decoding it. (0, 0) or false when the format is unknown or the header is cut short.
/// </summary>
public static class ImageHeaderReader
{
    private const int MaxHeaderBytes = 256 * 1024;

    public static (int Width, int Height) GetPixelSize(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return (0, 0);
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buffer = new byte[(int)Math.Min(fs.Length, MaxHeaderBytes)];
            int filled = 0, read;
            while (filled < buffer.Length && (read = fs.Read(buffer, filled, buffer.Length - filled)) > 0) filled += read;
            return TryGetPixelSizeFromHeader(buffer, filled, out int w, out int h) ? (w, h) : (0, 0);
        }
        catch { return (0, 0); }
    }

    public static (int Width, int Height) GetPixelSizeFromBytes(byte[]? bytes)
        => bytes != null && TryGetPixelSizeFromHeader(bytes, bytes.Length, out int w, out int h) ? (w, h) : (0, 0);

    public static bool TryGetPixelSizeFromHeader(byte[]? data, int length, out int width, out int height)
    {
        width = height = 0;
        if (data == null) return false;
        length = Math.Min(length, data.Length);
        try
        {
            // PNG: signature, then the IHDR chunk with big-endian width and height.
            if (length >= 24 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            {
                width = BigEndian(data, 16);
                height = BigEndian(data, 20);
            }
            // GIF: "GIF8", little-endian 16-bit width and height at 6.
            else if (length >= 10 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F')
            {
                width = data[6] | (data[7] << 8);
                height = data[8] | (data[9] << 8);
            }
            // BMP: "BM", 32-bit width and height at 18 (height negative for top-down).
            else if (length >= 26 && data[0] == 'B' && data[1] == 'M')
            {
                width = BitConverter.ToInt32(data, 18);
                height = Math.Abs(BitConverter.ToInt32(data, 22));
            }
            // WebP: RIFF....WEBP then a VP8 / VP8L / VP8X chunk.
            else if (length >= 30 && data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F'
                     && data[8] == 'W' && data[9] == 'E' && data[10] == 'B' && data[11] == 'P')
            {
                if (data[12] == 'V' && data[13] == 'P' && data[14] == '8' && data[15] == ' ')
                {
                    width = (data[26] | (data[27] << 8)) & 0x3FFF;
                    height = (data[28] | (data[29] << 8)) & 0x3FFF;
                }
                else if (data[12] == 'V' && data[13] == 'P' && data[14] == '8' && data[15] == 'L')
                {
                    int bits = data[21] | (data[22] << 8) | (data[23] << 16) | (data[24] << 24);
                    width = (bits & 0x3FFF) + 1;
                    height = ((bits >> 14) & 0x3FFF) + 1;
                }
                else if (data[12] == 'V' && data[13] == 'P' && data[14] == '8' && data[15] == 'X')
                {
                    width = 1 + (data[24] | (data[25] << 8) | (data[26] << 16));
                    height = 1 + (data[27] | (data[28] << 8) | (data[29] << 16));
                }
            }
            // JPEG: walk the markers to the first start-of-frame.
            else if (length >= 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < length)
                {
                    if (data[i] != 0xFF) { i++; continue; }
                    byte marker = data[i + 1];
                    if (marker == 0xFF) { i++; continue; }
                    if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                    int segment = (data[i + 2] << 8) | data[i + 3];
                    bool isFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (isFrame)
                    {
                        height = (data[i + 5] << 8) | data[i + 6];
                        width = (data[i + 7] << 8) | data[i + 8];
                        break;
                    }
                    if (segment < 2) return false;
                    i += 2 + segment;
                }
            }
        }
        catch
        {
            width = height = 0;
        }
        if (width > 0 && height > 0) return true;
        width = height = 0;
        return false;
    }

    private static int BigEndian(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
}
