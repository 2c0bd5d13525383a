/*
 * Downloads avatar images into a local cache and returns their file path, or null. ResolveAsync
 * names each file from the SHA-256 of its URL, under a per-extension folder that GuessExt and
 * CacheDirFor derive. A non-empty cached file is returned without any request. Before the first
 * resolve in a process, LegacyPurge deletes an older avatars folder.
 */
using System.Net.Http;
using System.IO;

namespace EvmeRen.Helpers;

public static class AvatarDownloadCache
{
    /// <summary>
    /// Set to 1 by LegacyPurge through Interlocked.Exchange, so the purge runs at most once per
    /// process even under concurrent calls.
    /// </summary>
    private static int _legacyPurged;

    /// <summary>
    /// ".PNG" maps to the folder "img/png"; an empty extension, or "." alone, maps to "img/webp".
    /// </summary>
    private static string CacheDirFor(string ext)
    {
        string sub = ext.TrimStart('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(sub)) sub = "webp";
        return Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "img", sub);
    }
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    public static async Task<string?> ResolveAsync(string? avatarUrl, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(avatarUrl)) return null;
        LegacyPurge();

        try
        {
            string ext = GuessExt(avatarUrl);
            string dir = CacheDirFor(ext);
            Directory.CreateDirectory(dir);

            string hash = Sha256Hex(avatarUrl);
            string dest = Path.Combine(dir, "avatar_" + hash + ext);

            // A zero-length file is treated as a miss and downloaded again.
            if (File.Exists(dest) && new FileInfo(dest).Length > 0) return dest;

            using HttpResponseMessage resp = await Http.GetAsync(avatarUrl, ct);
            if (!resp.IsSuccessStatusCode) return null;

            await using Stream srcStream = await resp.Content.ReadAsStreamAsync(ct);
            // File.Create truncates an existing zero-length file. If the copy fails after this
            // point, the partial file is deleted so it is not served from cache later.
            try
            {
                await using (FileStream fs = File.Create(dest))
                {
                    await srcStream.CopyToAsync(fs, ct);
                }
            }
            catch
            {
                try { File.Delete(dest); } catch { }
                throw;
            }

            return dest;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Removes the avatars folder under LocalApplicationData\EvmeRen, and then the EvmeRen folder
    /// itself only if it is left empty. Each failure is ignored.
    /// </summary>
    private static void LegacyPurge()
    {
        if (Interlocked.Exchange(ref _legacyPurged, 1) != 0) return;

        try
        {
            string legacyDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvmeRen");
            string legacyAvatars = Path.Combine(legacyDir, "avatars");
            if (Directory.Exists(legacyAvatars))
            {
                try { Directory.Delete(legacyAvatars, recursive: true); } catch { }
            }
            if (Directory.Exists(legacyDir) &&
                Directory.GetFileSystemEntries(legacyDir).Length == 0)
            {
                try { Directory.Delete(legacyDir); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Takes the text from the last dot in the URL path when that suffix, dot included, has at most
    /// 6 characters: "/u/a.PNG" gives ".png". URLs with no short extension, and strings that are
    /// not absolute URIs, give ".webp".
    /// </summary>
    private static string GuessExt(string url)
    {
        try
        {
            Uri u = new(url);
            string path = u.AbsolutePath;
            int dot = path.LastIndexOf('.');
            if (dot > 0 && (path.Length - dot) <= 6)
                return path[dot..].ToLowerInvariant();
        }
        catch { }
        return ".webp";
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, so the same URL always maps to the same file name.
    /// </summary>
    private static string Sha256Hex(string s)
    {
        byte[] bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s));
        System.Text.StringBuilder sb = new(bytes.Length * 2);
        foreach (byte b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
