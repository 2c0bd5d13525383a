/*
 * Cleans up user-entered profile links, sorts them by host into link kinds and display labels, and
 * turns YouTube and Twitch links into embed records that carry a sanitized id. Normalize runs
 * before IsAllowed, and HostOf uses both, so host detection and labeling see the same cleaned URL
 * that Parse works on. Parse handles the YouTube host forms itself, passes Twitch hosts to
 * ParseTwitch, and otherwise falls back to an Unknown embed. No mutable state is shared; the
 * reserved Twitch path set is only read.
 */
using EvmeRen.Models.Profile;

namespace EvmeRen.Helpers.Profile;

public static class ProfileUrlParser
{
    public static string Normalize(string raw)
    {
        var url = (raw ?? string.Empty).Trim();
        if (url.Length == 0) return string.Empty;
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return url;
        if (url.Contains("://", StringComparison.Ordinal)) return url;  // another scheme: keep, IsAllowed rejects it
        return "https://" + url;
    }

    public static bool IsAllowed(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        return u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// The first host match wins. Is accepts the domain itself or any subdomain, so "m.youtube.com"
    /// is YouTube but "notyoutube.com" is not. An unparseable or disallowed URL gives an empty host
    /// and counts as Website.
    /// </summary>
    public static ProfileLinkKind DetectLinkKind(string url)
    {
        var host = HostOf(url);
        if (host.Length == 0) return ProfileLinkKind.Website;
        if (Is(host, "youtube.com") || Is(host, "youtu.be")) return ProfileLinkKind.YouTube;
        if (Is(host, "twitch.tv")) return ProfileLinkKind.Twitch;
        if (Is(host, "twitter.com") || Is(host, "x.com")) return ProfileLinkKind.Twitter;
        if (Is(host, "discord.gg") || Is(host, "discord.com")) return ProfileLinkKind.Discord;
        if (Is(host, "steamcommunity.com") || Is(host, "steampowered.com")) return ProfileLinkKind.Steam;
        if (Is(host, "github.com")) return ProfileLinkKind.GitHub;
        if (Is(host, "kick.com")) return ProfileLinkKind.Kick;
        if (Is(host, "tiktok.com")) return ProfileLinkKind.TikTok;
        if (Is(host, "instagram.com")) return ProfileLinkKind.Instagram;
        return ProfileLinkKind.Website;
    }

    public static string SuggestLabel(string url)
    {
        var kind = DetectLinkKind(url);
        if (kind != ProfileLinkKind.Website) return kind.ToString();

        var host = HostOf(url);
        if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) host = host[4..];
        return host.Length > 0 ? host : "Link";
    }

    /// <summary>
    /// An embed is always returned, never null; a disallowed URL yields kind Unknown with an empty
    /// id and the trimmed caption.
    /// </summary>
    public static ProfileEmbed Parse(string rawUrl, string? title = null)
    {
        var url = Normalize(rawUrl);
        var caption = (title ?? string.Empty).Trim();

        if (!IsAllowed(url))
            return new ProfileEmbed(url, ProfileEmbedKind.Unknown, string.Empty, caption, ProfileEmbedTarget.Video);

        // This cannot throw here, because IsAllowed has already parsed the same string with
        // TryCreate.
        var uri = new Uri(url);
        var host = uri.Host.ToLowerInvariant();
        // Slashes are trimmed from both ends, so "/embed/xyz/" becomes "embed/xyz" and the prefix
        // checks below line up.
        var path = uri.AbsolutePath.Trim('/');

        if (Is(host, "youtu.be"))
            return YouTube(url, FirstSegment(path), caption);

        if (Is(host, "youtube.com"))
        {
            // A watch?v= id takes precedence over path forms. A youtube.com URL that matches none
            // of them drops through to the Unknown result.
            var id = QueryValue(uri, "v");
            if (id.Length > 0) return YouTube(url, id, caption);
            if (path.StartsWith("embed/", StringComparison.OrdinalIgnoreCase))
                return YouTube(url, FirstSegment(path["embed/".Length..]), caption);
            if (path.StartsWith("shorts/", StringComparison.OrdinalIgnoreCase))
                return YouTube(url, FirstSegment(path["shorts/".Length..]), caption);
        }

        if (Is(host, "twitch.tv"))
        {
            var twitch = ParseTwitch(host, path, uri, url, caption);
            if (twitch != null) return twitch;
        }

        return new ProfileEmbed(url, ProfileEmbedKind.Unknown, string.Empty, caption, ProfileEmbedTarget.Video);
    }

    /// <summary>
    /// Returns null when no Twitch form matches, which sends Parse to its Unknown fallback. Hosts
    /// are compared by exact equality, so a subdomain other than player or clips goes down the
    /// channel-site path.
    /// </summary>
    private static ProfileEmbed? ParseTwitch(string host, string path, Uri uri, string url, string caption)
    {
        if (host == "player.twitch.tv")
        {
            // On the player host, clip outranks video, and video outranks channel.
            var clip = QueryValue(uri, "clip");
            if (clip.Length > 0) return TwitchClip(url, clip, caption);
            var video = QueryValue(uri, "video");
            if (video.Length > 0) return TwitchVideo(url, video, caption);
            var channel = QueryValue(uri, "channel");
            if (channel.Length > 0) return TwitchChannel(url, channel, caption);
            return null;
        }

        if (host == "clips.twitch.tv")
        {
            var clip = QueryValue(uri, "clip"); // accept ?clip= explicitly
            if (clip.Length > 0) return TwitchClip(url, clip, caption);

            // The clip slug is the first path segment; a bare "embed" path with no ?clip= gives
            // null.
            var id = FirstSegment(path);
            if (id.Length > 0 && !string.Equals(id, "embed", StringComparison.OrdinalIgnoreCase))
                return TwitchClip(url, id, caption);

            return null;
        }

        // www.twitch.tv / twitch.tv
        var vParam = QueryValue(uri, "video"); // popout: ?video=v123
        if (vParam.Length > 0) return TwitchVideo(url, vParam, caption);

        // "videos/123456/extra" yields id "123456".
        if (path.StartsWith("videos/", StringComparison.OrdinalIgnoreCase))
            return TwitchVideo(url, FirstSegment(path["videos/".Length..]), caption);

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // /<channel>/clip/<slug>
        if (segments.Length >= 3 && string.Equals(segments[1], "clip", StringComparison.OrdinalIgnoreCase))
            return TwitchClip(url, segments[2], caption);

        // /<channel>/v/<videoId>
        if (segments.Length >= 3 && string.Equals(segments[1], "v", StringComparison.OrdinalIgnoreCase))
            return TwitchVideo(url, segments[2], caption);

        // Only a single-segment path can be a channel, so "twitch.tv/someone/about" gives null.
        if (segments.Length == 1 && IsLikelyChannelLogin(segments[0]))
            return TwitchChannel(url, segments[0], caption);

        return null;
    }

    private static bool IsLikelyChannelLogin(string segment)
    {
        // A login is 3 to 25 characters of letters, digits or underscore and is not a reserved
        // site path; char.IsLetterOrDigit also accepts non-ASCII letters.
        if (segment.Length < 3 || segment.Length > 25) return false;
        if (ReservedTwitchPaths.Contains(segment)) return false;
        foreach (var ch in segment)
        {
            if (!char.IsLetterOrDigit(ch) && ch != '_') return false;
        }
        return true;
    }

    private static ProfileEmbed YouTube(string url, string id, string caption)
        => new(url, ProfileEmbedKind.YouTube, Sanitize(id), caption.Length > 0 ? caption : "YouTube video", ProfileEmbedTarget.Video);

    private static ProfileEmbed TwitchVideo(string url, string id, string caption)
        => new(url, ProfileEmbedKind.Twitch, Sanitize(id), caption.Length > 0 ? caption : "Twitch video", ProfileEmbedTarget.Video);

    private static ProfileEmbed TwitchClip(string url, string id, string caption)
        => new(url, ProfileEmbedKind.Twitch, Sanitize(id), caption.Length > 0 ? caption : "Twitch clip", ProfileEmbedTarget.Clip);

    /// <summary>
    /// Logins are lowercased after sanitizing, so "SomeStreamer" and "somestreamer" produce the
    /// same embed id.
    /// </summary>
    private static ProfileEmbed TwitchChannel(string url, string login, string caption)
        => new(url, ProfileEmbedKind.Twitch, Sanitize(login).ToLowerInvariant(), caption.Length > 0 ? caption : "Twitch stream", ProfileEmbedTarget.Channel);

    /// <summary>
    /// Keeps letters, digits, hyphen and underscore and stops at 100 kept characters, so "ab.c!d"
    /// becomes "abcd".
    /// </summary>
    private static string Sanitize(string id)
    {
        var sb = new System.Text.StringBuilder(id.Length);
        foreach (var ch in id)
        {
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') sb.Append(ch);
            if (sb.Length >= 100) break;
        }
        return sb.ToString();
    }

    private static string HostOf(string url)
    {
        var norm = Normalize(url);
        if (!IsAllowed(norm)) return string.Empty;
        return new Uri(norm).Host.ToLowerInvariant();
    }

    private static bool Is(string host, string domain)
        => host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);

    /// <summary>
    /// "abc/def" gives "abc"; a '?' inside the segment also ends it.
    /// </summary>
    private static string FirstSegment(string path)
    {
        var slash = path.IndexOf('/');
        var seg = slash >= 0 ? path[..slash] : path;
        var q = seg.IndexOf('?');
        return q >= 0 ? seg[..q] : seg;
    }

    /// <summary>
    /// Matches keys case-insensitively and returns the first match, unescaped. Pairs without '=' or
    /// with an empty key are skipped, and a missing key gives empty.
    /// </summary>
    private static string QueryValue(Uri uri, string key)
    {
        var query = uri.Query.TrimStart('?');
        if (query.Length == 0) return string.Empty;
        foreach (var pair in query.Split('&'))
        {
            var eq = pair.IndexOf('=');
            if (eq <= 0) continue;
            if (!string.Equals(pair[..eq], key, StringComparison.OrdinalIgnoreCase)) continue;
            return Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        return string.Empty;
    }

    // Twitch paths that look like a channel login but are not.
    private static readonly HashSet<string> ReservedTwitchPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "directory", "videos", "settings", "downloads", "jobs", "turbo", "subscriptions",
        "friends", "inventory", "wallet", "drops", "store", "products", "prime", "p",
        "u", "search", "following", "broadcast", "dashboard", "team", "teams", "about",
        "legal", "privacy", "terms", "security", "login", "signup", "payments", "bits",
        "communities", "esports", "event", "events", "popout", "embed", "moderator",
        "creatorcamp", "messages"
    };
}
