using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Web;

namespace EvmeRen.Services.Server;

/// <summary>
/// Transforms outbound links into affiliate-tagged variants when the rewriter is
/// enabled in remote config AND a store rule matches the URL's host. No-op otherwise —
/// the original URL passes through unchanged.
///
/// Rules JSON is an array of host-keyed rules:
/// <code>
/// [
///   { "host": "store.steampowered.com", "param": "curator_clanid", "value": "UNTOUCHED", "template": "{url}" },
///   { "host": "store.epicgames.com",     "param": "epic_affiliate_id", "value": "APPROVED_&lt;id&gt;", "skipIfParams": "curator_clanid" },
///   { "host": "psdeals.net",             "template": "https://psdeals.net/?aff={aff}&amp;url={url}" }
/// ]
/// </code>
/// <c>skipIfParams</c> is the comma-separated list of query keys that, when present in the
/// source URL, mean "leave it alone"; <c>stripParams</c> lists extra keys to remove.
/// </summary>
public static class AffiliateLinkService
{
    // Remote config flag keys.
    const string EnabledKey = "affiliate.enabled";
    const string RulesKey = "affiliate.rules_json";

    private sealed class AffiliateRule
    {
        public string Host { get; init; } = "";
        public string Param { get; init; } = "";
        public string Value { get; init; } = "";
        public string Template { get; init; } = "";
        public string SkipIfParams { get; init; } = "";
        public string StripParams { get; init; } = "";
    }

    // Hosts that should NEVER be rewritten, regardless of feature_flags.
    private static readonly string[] NeverRewriteHosts =
    {
        "vendor-site.example",
        "discord.com",
        "discord.gg",
        "discordapp.com",
        "stripe.com",
        "login.live.com",
        // Store web-sign-in hosts.
        "www.epicgames.com",
        "account-public-service-prod03.ol.epicgames.com",
        "login.gog.com",
        "auth.gog.com",
        "embed.gog.com",
        "accounts.ea.com"
    };

    // Generic tracking parameters stripped before rewriting. Exact keys compare
    // case-insensitively; utm_* family matches by prefix.
    private static readonly string[] GenericTrackingParams =
    {
        "aff", "affid", "awinaffid", "awinmid", "irclickid", "irgwc",
        "clickref", "cjevent", "ref", "referrer", "partner", "tag"
    };

    /// <summary>
    /// Returns the URL unchanged unless the rewriter is enabled, the URL host matches
    /// an active rule, and none of the rule's skip-parameters are present.
    /// Result is guaranteed to be a valid http(s) URL — falls back to the original
    /// if the rule produces something we can't parse.
    /// </summary>
    public static string Rewrite(string url)
    {
        // Null, empty and blank input is returned as given.
        if (string.IsNullOrWhiteSpace(url)) return url;

        try
        {
            // Relative or unparseable URLs pass through unchanged.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var inputUri)) return url;
            if (inputUri.Scheme != Uri.UriSchemeHttp && inputUri.Scheme != Uri.UriSchemeHttps) return url;

            // Lower-cased once here because HostMatches compares ordinally against lower-cased
            // candidates.
            var host = inputUri.Host.ToLowerInvariant();
            // The deny-list is checked before remote config, so config can never turn on rewriting
            // for these hosts or their subdomains.
            foreach (var neverHost in NeverRewriteHosts)
                if (HostMatches(host, neverHost)) return url;

            var provider = App.Services?.GetService<IRemoteConfigProvider>();
            if (provider is null) return url;

            // Rewriting is off unless the flag exists and is true.
            if (!provider.GetBool(EnabledKey, false)) return url;

            var rulesJson = provider.GetString(RulesKey, "[]");
            var rules = ParseRules(rulesJson);
            if (rules.Count == 0) return url;

            AffiliateRule? matched = null;
            foreach (var rule in rules)
            {
                // The first matching rule wins, so a broad host listed before a specific one hides
                // the specific one.
                if (HostMatches(host, rule.Host)) { matched = rule; break; }
            }
            if (matched is null) return url;

            // Checked on the original query, before stripping, so a skip key that is also a strip
            // key still blocks the rewrite.
            var query = HttpUtility.ParseQueryString(inputUri.Query);
            foreach (var skipKey in SplitList(matched.SkipIfParams))
                if (query[skipKey] is not null) return url;
            // A URL that already carries the rule's own param is left alone rather than tagged
            // twice.
            if (!string.IsNullOrWhiteSpace(matched.Param) && query[matched.Param] is not null) return url;

            // Strip tracking params before appending our own tag.
            string strippedUrl = StripTrackingParams(url, matched);
            // If stripping produced something unparseable, the original URL is returned, not a
            // half-stripped one.
            if (!Uri.TryCreate(strippedUrl, UriKind.Absolute, out var strippedUri)) return url;

            var rewritten = BuildRewrittenUrl(strippedUrl, strippedUri, matched);
            if (string.IsNullOrWhiteSpace(rewritten)) return url;

            // Final safety — if our rewritten string isn't a valid absolute http(s) URL,
            // fall back to the original.
            if (!Uri.TryCreate(rewritten, UriKind.Absolute, out var rewrittenUri)) return url;
            if (rewrittenUri.Scheme != Uri.UriSchemeHttp && rewrittenUri.Scheme != Uri.UriSchemeHttps) return url;

            return rewritten;
        }
        catch
        {
            // Any exception returns the input unchanged, so callers always get a usable link.
            return url;
        }
    }

    /// <summary>
    /// Best-effort query param strip. Generic ad-campaign / click-ID
    /// tags (<see cref="GenericTrackingParams"/> plus anything matching the <c>utm_</c>
    /// family) and the active rule's <c>StripParams</c> are removed. If nothing matched,
    /// the original string is returned byte-for-byte (no re-serialization).
    /// </summary>
    private static string StripTrackingParams(string originalUrl, AffiliateRule rule)
    {
        var fragment = "";
        var baseUrl = originalUrl;
        var hashIdx = originalUrl.IndexOf('#');
        // The fragment is split off first so a '?' or '&' inside it is not treated as query text.
        if (hashIdx >= 0) { fragment = originalUrl[hashIdx..]; baseUrl = originalUrl[..hashIdx]; }

        var qIdx = baseUrl.IndexOf('?');
        if (qIdx < 0) return originalUrl; // no query string at all — nothing to strip

        var afterHost = baseUrl[..qIdx];
        var query = baseUrl[(qIdx + 1)..];
        if (query.Length == 0) return originalUrl;

        var stripKeys = new HashSet<string>(GenericTrackingParams, StringComparer.OrdinalIgnoreCase);
        foreach (var k in SplitList(rule.StripParams)) stripKeys.Add(k);

        // Walk the raw (still percent-encoded) query tokens, preserving the rest byte-for-byte;
        // only tokens whose decoded key matches the strip set are dropped.
        var keep = new List<string>();
        var changed = false;
        foreach (var token in query.Split('&'))
        {
            // Empty tokens from "&&" or a trailing '&' are dropped, which only counts as a change
            // if something else was stripped.
            if (token.Length == 0) continue;
            // Key is whatever precedes the FIRST '=' (or the whole token if there's no '=').
            var rawKey = token;
            var eq = token.IndexOf('=');
            if (eq >= 0) rawKey = token[..eq];
            string key;
            // If a key is badly percent-encoded and cannot be decoded, the raw text is used as the
            // key instead.
            try { key = Uri.UnescapeDataString(rawKey); } catch { key = rawKey; }

            bool strip = stripKeys.Contains(key)
                         || key.StartsWith("utm_", StringComparison.OrdinalIgnoreCase);
            if (strip) { changed = true; continue; }
            keep.Add(token);
        }

        if (!changed) return originalUrl;
        // When every parameter is stripped, the '?' is dropped as well. For example "/p?utm_a=1#f"
        // becomes "/p#f".
        var newQuery = keep.Count > 0 ? "?" + string.Join("&", keep) : "";
        return afterHost + newQuery + fragment;
    }

    /// <summary>
    /// Builds the rewritten URL from a (possibly strip-cleaned) source URL, either via
    /// the rule's template or by appending the rule's param to the query.
    /// </summary>
    private static string? BuildRewrittenUrl(string strippedUrl, Uri strippedUri, AffiliateRule rule)
    {
        // A template takes priority over param/value. The whole stripped URL, fragment included,
        // is escaped into {url}. Any {aff} placeholder is replaced with the escaped rule value.
        if (!string.IsNullOrWhiteSpace(rule.Template) && rule.Template.Contains("{url}"))
        {
            return rule.Template.Replace("{aff}", Uri.EscapeDataString(rule.Value))
                                .Replace("{url}", Uri.EscapeDataString(strippedUrl));
        }

        // Without a template, both param and value are required. Returning null makes Rewrite keep
        // the original URL.
        if (string.IsNullOrWhiteSpace(rule.Param) || string.IsNullOrWhiteSpace(rule.Value))
        {
            return null;
        }

        // General case: append the param to the (cleaned) URL's existing query.
        // Fragment stays last if the user's URL had one.
        string fragment = "";
        string baseUrl = strippedUrl;
        int fragIdx = strippedUrl.IndexOf('#');
        if (fragIdx >= 0)
        {
            fragment = strippedUrl[fragIdx..];
            baseUrl = strippedUrl[..fragIdx];
        }

        // Uses the parsed query, so a URL ending in a bare "?" has an empty query and gets a
        // second "?". For example "x?" becomes "x??p=v".
        var separator = strippedUri.Query.Length == 0 ? "?" : "&";
        return $"{baseUrl}{separator}{Uri.EscapeDataString(rule.Param)}={Uri.EscapeDataString(rule.Value)}{fragment}";
    }

    private static bool HostMatches(string host, string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        candidate = candidate.Trim().ToLowerInvariant();
        // Matches the exact host or any subdomain. "steampowered.com" matches
        // "store.steampowered.com" but not "notsteampowered.com".
        return host == candidate || host.EndsWith("." + candidate, StringComparison.Ordinal);
    }

    private static List<AffiliateRule> ParseRules(string json)
    {
        var result = new List<AffiliateRule>();
        if (string.IsNullOrWhiteSpace(json)) return result;

        try
        {
            // The catch below also covers a null or invalid document, so bad config only ever
            // means "no rules".
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return result;

            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // Entries that are not objects, or have no host, are skipped, while the rest of
                // the rules are kept.
                if (el.ValueKind != JsonValueKind.Object) continue;

                var host = GetString(el, "host");
                if (string.IsNullOrWhiteSpace(host)) continue;

                result.Add(new AffiliateRule
                {
                    Host = host,
                    Param = GetString(el, "param"),
                    Value = GetString(el, "value"),
                    Template = GetString(el, "template"),
                    SkipIfParams = GetString(el, "skipIfParams"),
                    StripParams = GetString(el, "stripParams")
                });
            }
        }
        catch
        {
            // Malformed rules JSON = no rules. Fail safe.
            return new List<AffiliateRule>();
        }

        return result;
    }

    private static string GetString(JsonElement obj, string property)
        => obj.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "")
            : "";

    private static IEnumerable<string> SplitList(string commaSeparated)
    {
        if (string.IsNullOrWhiteSpace(commaSeparated)) yield break;
        // Blank entries are dropped. For example " a, ,b " gives "a" and "b".
        foreach (var part in commaSeparated.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part.Length > 0) yield return part;
        }
    }
}
