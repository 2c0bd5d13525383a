/*
 * Turns a link into a storefront label by parsing it as an absolute URI, lower-casing its host and
 * testing that host against a fixed list of domains in order. Blank, relative, hostless or unknown
 * links, and any exception, all yield an empty string.
 */
using System;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// Maps a release link's host to the storefront brand shown in the
/// "Available On" store selector. Returns empty when the host is unknown.
/// </summary>
public static class PulseStoreFromUrl
{
    public static string Resolve(string url)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }
            // Trimming first lets links with stray spaces still parse; a relative link fails here
            // and returns empty.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri))
            {
                return string.Empty;
            }
            // Lower-casing here is what lets HostIs compare ordinally yet still match
            // "Store.SteamPowered.com".
            string host = (uri.Host ?? string.Empty).ToLowerInvariant();
            if (host.Length == 0)
            {
                return string.Empty;
            }

            // The first matching line wins, so each host maps to a single label.
            if (HostIs(host, "epicgames.com") || HostIs(host, "unrealengine.com")) return "Epic";
            if (HostIs(host, "steampowered.com") || HostIs(host, "steamcommunity.com")) return "Steam";
            if (HostIs(host, "gog.com")) return "GOG";
            if (HostIs(host, "itch.io")) return "itch";
            if (HostIs(host, "valdemex.com") || HostIs(host, "vallara.com")) return "Valdemex";
            if (HostIs(host, "battle.net") || HostIs(host, "blizzard.com")) return "Battlenet";
            if (HostIs(host, "ea.com") || HostIs(host, "origin.com")) return "EA";
            if (HostIs(host, "xbox.com") || HostIs(host, "microsoft.com")) return "Xbox";
            if (HostIs(host, "playstation.com")) return "PSN";
            if (HostIs(host, "riotgames.com")) return "Riot";
            if (HostIs(host, "indiegala.com")) return "IndieGala";
            if (HostIs(host, "humblebundle.com")) return "Humble Store";
            if (HostIs(host, "fanatical.com")) return "Fanatical";
            if (HostIs(host, "greenmangaming.com")) return "GreenManGaming";
            if (HostIs(host, "gamesplanet.com")) return "GamesPlanet";
            if (HostIs(host, "alienwarearena.com")) return "Alienware Arena";
            return string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static bool HostIs(string host, string domain)
    {
        return host.Equals(domain, StringComparison.Ordinal)
               || host.EndsWith("." + domain, StringComparison.Ordinal);
    }
}
