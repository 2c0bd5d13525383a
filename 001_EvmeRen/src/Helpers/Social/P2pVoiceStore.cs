using System.IO;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Local disk cache for P2P voice notes, keyed by sender token and stored
/// under the data folder in audio/&lt;ext&gt;. Mirrors <see cref="P2pImageStore"/>.
/// </summary>
public static class P2pVoiceStore
{
    // The local store only keeps WAV files.
    private static readonly string[] KnownExts = { "wav" };

    /// <summary>
    /// Every input, known or not, maps to "wav", so all voice notes share one folder.
    /// </summary>
    public static string NormalizeExt(string? ext)
    {
        var e = (ext ?? "").Trim().TrimStart('.').ToLowerInvariant();
        if (e.Length == 0) return "wav";
        foreach (var k in KnownExts) if (e == k) return e;
        // Anything unexpected lands as wav so the cache path is deterministic.
        return "wav";
    }

    private static string DirFor(string ext)
    {
        var dir = Path.Combine(SettingsService.GetDataFolderPath(), "audio", ext);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string PathFor(string token, string ext)
    {
        ext = NormalizeExt(ext);
        return Path.Combine(DirFor(ext), token + "." + ext);
    }

    /// <summary>
    /// Persist bytes under (token, ext) atomically (tmp + rename). Returns
    /// the resolved path, or null on any IO failure.
    /// </summary>
    public static string? Save(string token, string ext, byte[] bytes)
    {
        try
        {
            // Same guard as the image store: no token or no bytes means nothing is written and
            // null comes back.
            if (string.IsNullOrEmpty(token) || bytes is null || bytes.Length == 0) return null;
            var path = PathFor(token, ext);
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            // Delete first because File.Move does not overwrite; a crash here leaves only the .tmp
            // file.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            return path;
        }
        catch { return null; }
    }

    /// <summary>
    /// Walk the known ext dirs and return the first file matching the
    /// token, or null if none. Cheap — a handful of Exists calls.
    /// </summary>
    public static string? FindLocal(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            foreach (var e in KnownExts)
            {
                // Goes through PathFor, which creates the audio folder as a side effect even when
                // nothing is found.
                var p = PathFor(token, e);
                if (File.Exists(p)) return p;
            }
        }
        catch { }
        return null;
    }
}
