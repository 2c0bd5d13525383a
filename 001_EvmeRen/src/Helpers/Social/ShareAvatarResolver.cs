using System.IO;
using EvmeRen.Services.Profile;
using EvmeRen.Services.Server;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Picks the freshest available local file for the share-card avatar.
///
/// Search order:
///   1. Caller's preferred path, if the file exists.
///   2. Cache file keyed by the user's id
///      (<see cref="AvatarUploadService.LocalCachePathFor"/>), if it exists.
///   3. The urlFallback the caller passed.
///   4. The L6DB2.AvatarPath itself if no urlFallback was given.
/// </summary>
public static class ShareAvatarResolver
{
    public static string? ResolveSelfAvatar(string? preferredLocalPath = null, string? urlFallback = null)
    {
        // A preferred path that doesn't exist falls through to the cache lookup.
        if (!string.IsNullOrWhiteSpace(preferredLocalPath) && SafeExists(preferredLocalPath))
            return preferredLocalPath;

        try
        {
            var l6 = App.Services?.GetService<L6DB2Cache>();
            var uid = l6?.Current?.UserId ?? 0;
            // A user id of 0 means none is known, so the id-keyed cache is skipped.
            if (uid > 0)
            {
                var localByBytes = AvatarUploadService.LocalCachePathFor(uid);
                if (SafeExists(localByBytes)) return localByBytes;
            }

            // The caller's URL beats the stored AvatarPath, which is used only when no URL was
            // given.
            if (!string.IsNullOrWhiteSpace(urlFallback)) return urlFallback;

            var l6Path = l6?.Current?.AvatarPath;
            if (!string.IsNullOrWhiteSpace(l6Path)) return l6Path;
        }
        catch { /* dependency missing — degrade to whatever was passed */ }

        // Reached when the stored path is blank or a lookup threw; the caller's URL is the last
        // resort.
        return string.IsNullOrWhiteSpace(urlFallback) ? null : urlFallback;
    }

    private static bool SafeExists(string path)
    {
        // Guards against malformed paths that make File.Exists throw.
        try { return File.Exists(path); }
        catch { return false; }
    }
}
