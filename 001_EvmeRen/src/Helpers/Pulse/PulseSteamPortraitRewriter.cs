using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using EvmeRen.Services.Core;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// Helpers for swapping a Steam capsule URL for the matching 600x900 portrait
/// URL when Pulse is in portrait mode.
///
/// <para>The per-AppID portrait HEAD probe is cached, so steady state has zero HTTP cost.</para>
/// </summary>
public static class PulseSteamPortraitRewriter
{
    /// <summary>
    /// Trusted Steam CDN hosts that we are willing to HEAD-probe back. The regex
    /// gate alone would let any host through; this allowlist makes sure the swap
    /// stays on Valve's domains.
    /// </summary>
    private static readonly string[] TrustedSteamHosts = new string[]
    {
        "cdn.cloudflare.steamstatic.com",
        "cdn.akamai.steamstatic.com",
        "steamcdn-a.akamaihd.net",
        "shared.akamai.steamstatic.com",
    };

    /// <summary>
    /// Match a Steam app image URL and lift AppID + filename. Accepts any file inside
    /// /steam/apps/{id}/, since Steam ships different files per game.
    /// </summary>
    private static readonly Regex SteamAppPathRegex = new(
        @"/steam/apps/(\d+)/([^/?]+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Per-AppID portrait-availability cache. ConcurrentDictionary keeps this safe
    /// off the UI thread. Stores empty string for a known miss so we do not
    /// re-probe missing portraits.
    /// </summary>
    private static readonly ConcurrentDictionary<int, string> _cache = new();

    /// <summary>
    /// True when <paramref name="imagePath"/> looks like a Steam app image URL
    /// from a trusted CDN host. The caller can then probe the portrait sibling
    /// via <see cref="TryGetVerifiedPortraitUrlAsync"/>.
    ///
    /// <para>Accepts any filename under <c>/steam/apps/{id}/</c> except an existing
    /// portrait file, since which files Steam ships varies per game.</para>
    /// </summary>
    public static bool IsWideSteamCandidate(string imagePath, out string host, out int appId)
    {
        host = string.Empty;
        appId = 0;

        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return false;
        }

        if (!Uri.TryCreate(imagePath, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        bool trustedHost = false;
        foreach (string trusted in TrustedSteamHosts)
        {
            if (string.Equals(uri.Host, trusted, StringComparison.OrdinalIgnoreCase))
            {
                trustedHost = true;
                break;
            }
        }
        if (!trustedHost)
        {
            return false;
        }

        var match = SteamAppPathRegex.Match(uri.AbsolutePath);
        if (!match.Success)
        {
            return false;
        }

        // Group 2 is the filename, group 1 the AppID digits.
        string filename = match.Groups[2].Value;
        // Refuse to rewrite a portrait URL into another portrait probe.
        if (filename.StartsWith("library_600x900", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The regex accepts any digit run; parsing fails on overflow past int range, and AppID
        // zero is refused too.
        if (!int.TryParse(match.Groups[1].Value, out appId) || appId <= 0)
        {
            return false;
        }

        // Probes later reuse this same host, so the request goes back to the CDN the URL came
        // from.
        host = uri.Host;
        return true;
    }

    /// <summary>
    /// Probe Steam's CDN for the portrait URL of <paramref name="appId"/>.
    ///
    /// <para>Two-tier probe: 2x variant first, then the base file as a fallback.
    /// Cached so the HTTP cost stays bounded to one probe cycle per AppID per
    /// process.</para>
    /// </summary>
    /// <returns>The portrait URL string, or null if neither variant answered a HEAD request successfully.</returns>
    public static async Task<string?> TryGetVerifiedPortraitUrlAsync(string host, int appId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(host) || appId <= 0)
        {
            return null;
        }

        if (_cache.TryGetValue(appId, out string? cached))
        {
            // An empty cached string is a remembered miss, so a missing portrait is probed only
            // once per process.
            return cached.Length > 0 ? cached : null;
        }

        // The 2x file goes first, so it wins when both exist.
        string[] candidates =
        {
            $"https://{host}/steam/apps/{appId}/library_600x900_2x.jpg",
            $"https://{host}/steam/apps/{appId}/library_600x900.jpg",
        };

        foreach (string candidate in candidates)
        {
            if (await UrlRespondsOkAsync(candidate, ct).ConfigureAwait(false))
            {
                // Two callers racing on one AppID may both probe; the last write wins, and both
                // results are the same kind of answer.
                _cache[appId] = candidate;
                return candidate;
            }
        }

        // A cancelled or failed probe also lands here, so that AppID stays a miss for the rest of
        // the process.
        _cache[appId] = string.Empty;
        return null;
    }

    private static async Task<bool> UrlRespondsOkAsync(string url, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using HttpResponseMessage response = await HttpClientService.Client.SendAsync(request, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
