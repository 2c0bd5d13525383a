using EvmeRen.Services.Platform;
using EvmeRen.Services.Core;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Economy;

/// <summary>
/// Downloads server-supplied store preview images, mirrors them into a local
/// cache, and returns the best available path for each item.
/// </summary>
public sealed class StoreImageService
{
    /// <summary>
    /// The path is recomputed on every access, so it follows whatever GetGlobalDataFolderPath
    /// returns at that moment.
    /// </summary>
    private string _cacheDir
        => Path.Combine(SettingsService.GetGlobalDataFolderPath(), "StoreImages");

    public StoreImageService()
    {
        Directory.CreateDirectory(_cacheDir);
    }

    /// <summary>
    /// Attempts to download the resource at <paramref name="imageUrl"/> into
    /// the local cache.
    /// </summary>
    /// <returns>Absolute path to the cached file, or <c>null</c> if
    /// unavailable.</returns>
    public async Task<string?> GetOrDownloadImageAsync(string imageUrl, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(imageUrl)) return null;

        // Relative paths and files that already exist on disk are returned
        // as-is.
        if (imageUrl.StartsWith("img/", StringComparison.OrdinalIgnoreCase)
            || imageUrl.StartsWith("/", StringComparison.OrdinalIgnoreCase)
            || File.Exists(imageUrl))
        {
            return imageUrl;
        }

        var cacheFileName = GetCacheFileName(imageUrl);
        var cachePath = Path.Combine(_cacheDir, cacheFileName);

        // Download into the cache with a single attempt.
        var result = await CachedImageDownloader.EnsureAsync(
            imageUrl, cachePath, "store-image", false, ct)
            .ConfigureAwait(false);
        // Skipped (already cached) is accepted along with Unchanged and Written, so cachePath can be returned even
        // when no file was written. Any other result gives null.
        if (result != CachedImageDownloader.ImageFetchResult.Skipped
            && result != CachedImageDownloader.ImageFetchResult.Unchanged
            && result != CachedImageDownloader.ImageFetchResult.Written)
        {
            return null;
        }
        return cachePath;
    }

    /// <summary>Clears every mirrored store preview image from disk.</summary>
    public void ClearCache()
    {
        // Deletion errors are ignored. A locked file stops the remaining deletions without
        // reporting.
        try
        {
            if (Directory.Exists(_cacheDir))
            {
                foreach (var f in Directory.GetFiles(_cacheDir))
                {
                    File.Delete(f);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Derives a stable, filesystem-safe cache key for a given URL using its
    /// SHA-256 hash, preserving the original file extension.
    /// </summary>
    private static string GetCacheFileName(string url)
    {
        byte[] hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(url));
        // Only the first 32 hex characters (128 bits) of the hash are kept. For example, the hash
        // prefix plus ".png" gives a 36-character file name.
        string hash = Convert.ToHexString(hashBytes).Substring(0, 32);
        // The query and fragment are removed before the extension is taken, so "a.png?v=2" gives
        // ".png". A URL with no extension gives a bare hash name.
        string path = url.Split('?', '#')[0];
        string ext = Path.GetExtension(path); // e.g. ".svg" or ".png"
        return hash + ext;
    }
}
