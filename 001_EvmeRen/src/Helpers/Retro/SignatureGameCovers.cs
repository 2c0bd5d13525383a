using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Resources;

namespace EvmeRen.Helpers.Retro;

/// <summary>
/// Marketing box-cover artwork for the console "Signature games", keyed by
/// platform id, plus storefront tiles. Files are application resources at
/// pack://application:,,,/img/signature-games-covers/&lt;key&gt;.png
/// (or .jpg). Art that isn't bundled simply isn't returned, so the UI keeps
/// its own fallback.
/// </summary>
public static class SignatureGameCovers
{
    /// <summary>
    /// Order matters: png is tried before jpg, so when both are bundled the png wins.
    /// </summary>
    private static readonly string[] Extensions = { "png", "jpg" };

    private static readonly Dictionary<string, string> StorefrontFileKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Steam"] = "store-steam",
            ["GOG"] = "store-gog",
            ["Epic"] = "store-epic",
            ["EA"] = "store-ea",
            ["Valdemex"] = "store-valdemex",
            ["itch.io"] = "store-itch",
            ["Battle.net"] = "store-battlenet",
            ["Riot"] = "store-riot",
            ["PSN"] = "store-psn",
            ["Xbox"] = "store-xbox",
        };

    /// <summary>
    /// The pack:// URI for a platform's Signature box art, or null when the
    /// file hasn't been shipped in img/signature-games-covers. Checks png then jpg.
    /// </summary>
    public static string? ResolvePackUri(string platformId) => ResolveFileKey(platformId);

    /// <summary>
    /// Marketing tile for a storefront label (e.g. "Steam"), or null when none is bundled.
    /// </summary>
    public static string? ResolveStorefrontPackUri(string? storefrontKey)
    {
        if (string.IsNullOrWhiteSpace(storefrontKey))
            return null;
        // Labels outside the table return null even when a file with that name is bundled; the
        // lookup ignores case, so "steam" also works.
        return StorefrontFileKeys.TryGetValue(storefrontKey, out var fileKey)
            ? ResolveFileKey(fileKey)
            : null;
    }

    /// <summary>
    /// Probes the resources by trying to open each candidate and returns the first URI that opens.
    /// </summary>
    private static string? ResolveFileKey(string? fileKey)
    {
        if (string.IsNullOrWhiteSpace(fileKey))
            return null;

        foreach (var ext in Extensions)
        {
            var packUri =
                $"pack://application:,,,/img/signature-games-covers/{fileKey}.{ext}";
            // GetResourceStream can throw for a missing resource instead of returning null, so
            // each extension is guarded on its own.
            try
            {
                var uri = new Uri(packUri, UriKind.Absolute);
                StreamResourceInfo? info = Application.GetResourceStream(uri);
                if (info?.Stream != null)
                {
                    // The stream only proves the file exists, so it is disposed at once; callers
                    // load the image again from the URI.
                    info.Stream.Dispose();
                    return packUri;
                }
            }
            catch
            {
                // not bundled for this format — try the next one
            }
        }

        return null;
    }
}
