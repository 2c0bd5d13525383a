using System.Net.Http;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Twitch;
using EvmeRen.Models.Profile;

namespace EvmeRen.Services.Profile;

/// <summary>
/// Resolves preview still addresses for a Twitch embed tile from the Helix API. Reuses the
/// launcher's own Twitch app token (TwitchAppToken.GetAsync) and the shared ApiKeyStore client
/// id - no new integration.
///
/// Every resolution (an empty one too) is held in a process-lifetime in-memory cache keyed by
/// target+id, so each unique Twitch embed costs one Helix lookup per session.
/// </summary>
public static class TwitchStillResolver
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// Lookups with no stills are stored as well, including ones that failed on a network error or
    /// a missing token. A failed lookup stays empty until the process restarts.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<string>> Cache = new(StringComparer.Ordinal);
    private static readonly object Gate = new();

    public static async Task<IReadOnlyList<string>> ResolveAsync(ProfileEmbed embed, CancellationToken ct = default)
    {
        if (embed == null)
            return Array.Empty<string>();
        if (embed.Kind != ProfileEmbedKind.Twitch)
            return Array.Empty<string>();
        if (embed.Id.Length == 0)
            return Array.Empty<string>();

        // The target is part of the key, so the same id looked up as a clip and as a video gets
        // separate entries.
        var cacheKey = embed.Target.ToString() + ":" + embed.Id;
        // The lock is never held across the await. Two concurrent calls for the same key can both
        // reach Helix, and the later write wins. Both writes come from the same kind of lookup, so
        // either one is a usable result.
        lock (Gate)
        {
            if (Cache.TryGetValue(cacheKey, out var hit))
                return hit;
        }

        // ResolveUncachedAsync catches its own exceptions and returns an empty list. Any result
        // that comes back, empty or not, is cached below unless the caller cancelled.
        var result = await ResolveUncachedAsync(embed, ct).ConfigureAwait(false);
        if (ct.IsCancellationRequested)
            return result;
        lock (Gate)
        {
            Cache[cacheKey] = result;
        }
        return result;
    }

    private static async Task<IReadOnlyList<string>> ResolveUncachedAsync(
        ProfileEmbed embed,
        CancellationToken ct)
    {
        try
        {
            var clientId = ApiKeyStore.IgdbClientId;
            // With no client id configured, Helix is never called and the empty result is cached
            // for this key.
            if (!ApiKeyStore.Has(clientId))
                return Array.Empty<string>();
            var token = await TwitchAppToken.GetAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
                return Array.Empty<string>();

            // A clip (Helix /clips) and a channel (Helix /streams, then /users) have their own
            // thumbnail shapes; everything else resolves as a VOD (Helix /videos).
            var (stills, _) = embed.Target switch
            {
                ProfileEmbedTarget.Clip => await ResolveClipAsync(clientId, token, embed.Id, ct).ConfigureAwait(false),
                ProfileEmbedTarget.Channel => await ResolveChannelAsync(clientId, token, embed.Id, ct).ConfigureAwait(false),
                _ => await ResolveVideoAsync(clientId, token, embed.Id, ct).ConfigureAwait(false),
            };
            // The diagnostic text is dropped here. Callers only see the still list, which is empty
            // on every failure path.
            return stills;
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static async Task<(IReadOnlyList<string> Stills, string Diag)> ResolveVideoAsync(
        string clientId, string token, string id, CancellationToken ct)
    {
        var first = await GetFirstDataElementAsync(
            "https://api.twitch.tv/helix/videos?id=" + Uri.EscapeDataString(id),
            clientId, token, ct).ConfigureAwait(false);
        if (!first.HasValue) return (Array.Empty<string>(), "Helix returned no data");
        var template = StringProp(first.Value, "thumbnail_url");
        if (template.Length == 0) return (Array.Empty<string>(), "Helix returned no thumbnail_url");
        // A video still being processed returns a placeholder thumbnail, so it resolves to
        // nothing. That empty result is cached, so a later call in the same session does not
        // recheck once processing finishes.
        if (template.Contains("404_processing", StringComparison.OrdinalIgnoreCase))
            return (Array.Empty<string>(), "thumbnail still processing");

        var still = SubstituteSize(template);
        return still.Length > 0
            ? (new[] { still }, "resolved")
            : (Array.Empty<string>(), "substituted thumbnail address was empty");
    }

    private static async Task<(IReadOnlyList<string> Stills, string Diag)> ResolveClipAsync(
        string clientId, string token, string id, CancellationToken ct)
    {
        var first = await GetFirstDataElementAsync(
            "https://api.twitch.tv/helix/clips?id=" + Uri.EscapeDataString(id),
            clientId, token, ct).ConfigureAwait(false);
        if (!first.HasValue) return (Array.Empty<string>(), "Helix returned no data");
        var raw = StringProp(first.Value, "thumbnail_url");
        if (raw.Length == 0) return (Array.Empty<string>(), "Helix returned no thumbnail_url");

        var still = SubstituteSize(raw);
        return still.Length > 0
            ? (new[] { still }, "resolved")
            : (Array.Empty<string>(), "substituted thumbnail address was empty");
    }

    /// <summary>
    /// Helix's /streams matches on user_login directly (the channel target's Id is a login).
    /// A live channel yields its current stream thumbnail (templated, like a VOD's, so the same
    /// %{width}/%{height} substitution applies); otherwise the channel's offline_image_url and
    /// then its profile_image_url are offered as candidates.
    /// </summary>
    private static async Task<(IReadOnlyList<string> Stills, string Diag)> ResolveChannelAsync(
        string clientId, string token, string login, CancellationToken ct)
    {
        var live = await GetFirstDataElementAsync(
            "https://api.twitch.tv/helix/streams?user_login=" + Uri.EscapeDataString(login),
            clientId, token, ct).ConfigureAwait(false);
        if (live.HasValue)
        {
            // A live stream with no thumbnail_url gives "" here, and SubstituteSize keeps it "".
            // The method then falls through to the /users lookup instead of returning.
            var liveStill = SubstituteSize(StringProp(live.Value, "thumbnail_url"));
            if (liveStill.Length > 0)
                return (new[] { liveStill }, "resolved (live preview)");
        }

        var user = await GetFirstDataElementAsync(
            "https://api.twitch.tv/helix/users?login=" + Uri.EscapeDataString(login),
            clientId, token, ct).ConfigureAwait(false);
        // A failed /streams request and an offline channel look the same, since both give null.
        // Either way the /users lookup decides the result.
        if (!user.HasValue) return (Array.Empty<string>(), "Helix returned no data");

        // offline_image_url first (a channel's own banner, only present when it set one),
        // then profile_image_url.
        var candidates = new List<string>(2);
        var offline = StringProp(user.Value, "offline_image_url");
        if (offline.Length > 0) candidates.Add(offline);
        var profile = StringProp(user.Value, "profile_image_url");
        if (profile.Length > 0) candidates.Add(profile);
        return candidates.Count > 0
            ? (candidates, "resolved (offline/profile picture)")
            : (Array.Empty<string>(), "channel has no offline or profile picture set");
    }

    /// <summary>First element of a Helix response's "data" array (videos/streams/clips/users
    /// all wrap their records this way), or null on any failure.</summary>
    private static async Task<JsonElement?> GetFirstDataElementAsync(
        string url, string clientId, string token, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("Client-Id", clientId);
            req.Headers.Add("Authorization", "Bearer " + token);
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("data", out var data)) return null;
            if (data.ValueKind != JsonValueKind.Array || data.GetArrayLength() == 0) return null;
            // Clone is needed because the JsonDocument is disposed when this method returns.
            // Without it the returned element would point at released memory.
            return data[0].Clone();
        }
        catch
        {
            return null;
        }
    }

    private static string StringProp(JsonElement element, string name) =>
        element.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// Fixes the still at 1280x720. For example, "…/thumb-%{width}x%{height}.jpg" becomes
    /// "…/thumb-1280x720.jpg". Clip addresses without placeholders pass through unchanged.
    /// </summary>
    private static string SubstituteSize(string template)
    {
        if (template.Length == 0)
            return string.Empty;

        return template
            .Replace("%{width}", "1280")
            .Replace("%{height}", "720");
    }
}
