using EvmeRen.Models.Social;
using System;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Resolves the URL of a platform's compose/upload page for opening in the
/// user's default browser, or null where there is no such page (Discord).
///
/// X and Reddit receive the caption via <c>text=</c>/<c>title=</c>, Facebook
/// via <c>quote=</c>. Instagram and TikTok get their bare pages.
/// </summary>
public static class SharePlatformUrlBuilder
{
    public static string? BuildComposeUrl(SharePlatform platform, string caption)
    {
        // Caption is percent-encoded once for every platform; null is treated as empty.
        var c = System.Uri.EscapeDataString(caption ?? string.Empty);
        switch (platform)
        {
            case SharePlatform.X:
                return "https://twitter.com/intent/tweet?text=" + c;
            case SharePlatform.Reddit:
                return "https://www.reddit.com/submit?title=" + c;
            case SharePlatform.Facebook:
                // The u= value is already encoded and must not pass through EscapeDataString
                // again.
                return "https://www.facebook.com/sharer/sharer.php?u=https%3A%2F%2Fcards.example&quote=" + c;
            case SharePlatform.Instagram:
                // No caption parameter; only the bare page.
                return "https://www.instagram.com/";
            case SharePlatform.TikTok:
                // No caption parameter; only the upload page.
                return "https://www.tiktok.com/upload";
            case SharePlatform.Discord:
                // There is no compose URL for Discord.
                return null;
            default:
                // Unknown platforms get null, same as Discord, so callers treat both as "no page".
                return null;
        }
    }
}
