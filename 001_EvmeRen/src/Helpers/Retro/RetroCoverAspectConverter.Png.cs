using System.Buffers.Binary;
using System.IO;

namespace EvmeRen.Helpers.Retro;

public partial class RetroCoverAspectConverter
{
    /// <summary>
    /// Width and height from a PNG's IHDR chunk, read from the first 24 bytes without decoding;
    /// (0, 0) when the file is not a readable PNG.
    /// </summary>
    private static (int Width, int Height) ReadPngSize(string path)
    {
        try
        {
            Span<byte> head = stackalloc byte[24];
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) < head.Length) return (0, 0);
            // Signature 89 50 4E 47, then the IHDR chunk: length (4), "IHDR" (4), width, height.
            if (head[0] != 0x89 || head[1] != 0x50 || head[2] != 0x4E || head[3] != 0x47) return (0, 0);
            if (head[12] != (byte)'I' || head[13] != (byte)'H' || head[14] != (byte)'D' || head[15] != (byte)'R') return (0, 0);
            return (BinaryPrimitives.ReadInt32BigEndian(head.Slice(16, 4)), BinaryPrimitives.ReadInt32BigEndian(head.Slice(20, 4)));
        }
        catch
        {
            return (0, 0);
        }
    }
}
