/*
 * Returns true (an IGDB fill is needed) for every cover path except an absolute URI whose host is
 * one of the listed Steam CDN hosts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;

namespace EvmeRen.Helpers.Pulse
{
    public static class PulseCoverArtTrustRule
    {
        private static readonly string[] TrustedSteamHosts =
        {
            "cdn.cloudflare.steamstatic.com",
            "cdn.akamai.steamstatic.com",
            "steamcdn-a.akamaihd.net",
            "shared.akamai.steamstatic.com",
        };

        public static bool NeedsIgdbFill(string? imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath)) return true;
            // Relative or malformed paths such as "covers/x.jpg" fail the absolute parse and count
            // as needing a fill.
            if (!Uri.TryCreate(imagePath, UriKind.Absolute, out var uri)) return true;
            foreach (var h in TrustedSteamHosts)
            {
                // Exact host match ignoring case, so a subdomain of a listed host does not count.
                if (string.Equals(uri.Host, h, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }
    }
}
