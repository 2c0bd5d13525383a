using System.IO;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Local disk cache for P2P chat photos, keyed by sender token and stored
/// under the data folder in img/&lt;ext&gt;.
/// </summary>
public static class P2pImageStore
{
    /// <summary>
    /// Order only matters for FindLocal, which returns the first hit, so a token cached under two
    /// extensions resolves to the earlier one here.
    /// </summary>
    private static readonly string[] KnownExts = { "png", "jpg", "jpeg", "webp", "gif", "bmp" };

    /// <summary>
    /// Anything outside KnownExts, including null or blank, becomes "png", so ".JPG" gives "jpg"
    /// but "tiff" gives "png".
    /// </summary>
    public static string NormalizeExt(string? ext)
    {
        var e = (ext ?? "").Trim().TrimStart('.').ToLowerInvariant();
        if (e.Length == 0) return "png";
        foreach (var k in KnownExts) if (e == k) return e;
        return "png";
    }

    /// <summary>
    /// Creates the folder as a side effect, so even PathFor touches the disk.
    /// </summary>
    private static string DirFor(string ext)
    {
        var dir = Path.Combine(SettingsService.GetDataFolderPath(), "img", ext);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string PathFor(string token, string ext)
    {
        ext = NormalizeExt(ext);
        return Path.Combine(DirFor(ext), token + "." + ext);
    }

    /// <summary>
    /// Persist bytes under (token, ext). Atomic via tmp+rename. Overwrites
    /// any existing file at that key so a re-cache after a corrupted write
    /// heals cleanly. Returns the resolved path or null on any IO failure.
    /// </summary>
    public static string? Save(string token, string ext, byte[] bytes)
    {
        try
        {
            // Empty payloads are refused so a zero-byte file never shadows a later good copy.
            if (string.IsNullOrEmpty(token) || bytes is null || bytes.Length == 0) return null;
            var path = PathFor(token, ext);
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            // File.Move without overwrite throws if the target exists, hence the delete; between
            // delete and move the key briefly has no file.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            return path;
        }
        catch { return null; }
    }

    /// <summary>
    /// Walk the known extension dirs and return the first file matching
    /// the token, or null if none. Cheap — a handful of Exists calls.
    /// </summary>
    public static string? FindLocal(string token)
    {
        try
        {
            if (string.IsNullOrEmpty(token)) return null;
            foreach (var e in KnownExts)
            {
                // Builds the path directly rather than through PathFor, so a lookup never creates
                // missing extension folders.
                var p = Path.Combine(SettingsService.GetDataFolderPath(), "img", e, token + "." + e);
                if (File.Exists(p)) return p;
            }
        }
        catch { }
        return null;
    }
}
