/*
 * Maps a free-form platform name to whether MultiPlatformAuthViewModel holds credentials for that
 * platform, using per-platform rules for which token fields count as linked.
 */
using EvmeRen.ViewModels;

namespace EvmeRen.Helpers;

/// <summary>
/// Whether a platform name resolves to live linked credentials on
/// <see cref="MultiPlatformAuthViewModel"/>.
/// </summary>
public static class PlatformSignInState
{
    public static bool IsSignedIn(MultiPlatformAuthViewModel? auth, string? platform)
    {
        // A null auth, a blank name, an unmatched name or any exception all give false.
        if (auth == null || string.IsNullOrWhiteSpace(platform)) return false;

        try
        {
            // The name is trimmed and lowercased, then tested by substring in a fixed order, so
            // the first matching branch wins; for example, "Steam Deck" hits the Steam check.
            var p = platform.Trim().ToLowerInvariant();

            // Steam needs a UserId and Epic an AccessToken, while GOG, Xbox and EA accept either
            // of two fields.
            if (p.Contains("steam"))
                return auth.SteamCredentials is { } steam && !string.IsNullOrWhiteSpace(steam.UserId);
            if (p.Contains("epic"))
                return auth.EpicCredentials is { } epic && !string.IsNullOrWhiteSpace(epic.AccessToken);
            if (p.Contains("gog"))
                return auth.GogCredentials is { } g
                       && (!string.IsNullOrWhiteSpace(g.AccessToken) || !string.IsNullOrWhiteSpace(g.RefreshToken));
            if (p.Contains("xbox") || p.Contains("microsoft"))
                return auth.XboxCredentials is { } x
                       && (!string.IsNullOrWhiteSpace(x.XstsToken) || !string.IsNullOrWhiteSpace(x.UserId));
            // EA is matched exactly, because a substring test for "ea" would also match names such
            // as "steam".
            if (p == "ea")
                return auth.EaCredentials is { } e
                       && (!string.IsNullOrWhiteSpace(e.AccessToken) || !string.IsNullOrWhiteSpace(e.RefreshToken));
            // Valdemex, Battle.net and Riot count as linked whenever a credentials object exists,
            // with no token check.
            if (p.Contains("valdemex"))
                return auth.ValdemexCredentials != null;
            if (p.Contains("battlenet") || p.Contains("blizzard"))
                return auth.BattlenetCredentials != null;
            if (p.Contains("riot"))
                return auth.RiotCredentials != null;
            if (p.Contains("itch"))
                return auth.ItchCredentials is { } itch && !string.IsNullOrWhiteSpace(itch.AccessToken);
            // A plain "playstation" with no 4, 5 or "network" after it matches none of these and
            // falls through to false.
            if (p.Contains("psn") || p.Contains("playstation 4") || p.Contains("playstation 5")
                || p.Contains("playstation network"))
                return auth.PsnCredentials is { } psn && !string.IsNullOrWhiteSpace(psn.AccessToken);
        }
        catch { /* never let UI mapping throw */ }

        return false;
    }
}
