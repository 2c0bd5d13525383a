using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Helpers.Retro;

/// <summary>
/// Verified game descriptions from Wikipedia.
///
/// Accuracy rules:
///   * Look up the BASE title only — never region/revision tags in
///     parentheses or brackets, which match no article.
///   * Search first, then verify: the first video-game hit whose lead section
///     corroborates the entry's known release YEAR (or developer) wins.
///     No corroboration -> no description. A missing description beats
///     a wrong one.
///   * Disambiguation pages are rejected outright.
/// </summary>
public static class WikipediaDescriptions
{
    private const string UserAgent = "EvmeRen/1.0 (+https://retro-library.example)";
    private const int MinIntervalMs = 900;   // Wikimedia asks for polite pacing
    private const int MaxDescriptionChars = 700;

    /// <summary>
    /// One shared client for every call; the 15 s timeout applies to each request.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Only one fetch runs at a time, which keeps the pacing below consistent across callers.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Read and written only while _gate is held.
    /// </summary>
    private static DateTime _lastCallUtc = DateTime.MinValue;

    /// <summary>
    /// Verified Wikipedia description for a game, or null. <paramref name="knownYear"/>
    /// and <paramref name="knownDeveloper"/> are the entry's releaseDate /
    /// developer — used to confirm the article is OUR game.
    /// </summary>
    public static async Task<string?> FetchAsync(
        string title, string? knownDeveloper, string? knownYear, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(title))
            return null;

        var cleanTitle = StripForQuery(title);
        if (string.IsNullOrWhiteSpace(cleanTitle))
            return null;

        // Only the first year from 1900 to 2099 is kept, e.g. "1991-07-14" gives "1991".
        var year = ExtractYear(knownYear);
        var devTokens = SplitDevelopers(knownDeveloper);
        if (year == null && devTokens.Length == 0)
            return null; // nothing to verify against — refuse to guess

        // The gate is awaited outside the inner try, so cancelling while waiting throws to the
        // caller instead of returning null.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            try
            {
                // Spacing is counted from the end of the last request, so back-to-back fetches
                // stay at least 900 ms apart.
                var min = TimeSpan.FromMilliseconds(MinIntervalMs);
                var since = DateTime.UtcNow - _lastCallUtc;
                if (since < min)
                    await Task.Delay(min - since, ct).ConfigureAwait(false);

                var candidates = await SearchTitlesAsync(cleanTitle, ct).ConfigureAwait(false);
                _lastCallUtc = DateTime.UtcNow;
                if (candidates.Length == 0)
                    return null;

                // Search order is opensearch order (relevance); video-game-y
                // pages first, but never trust one without corroboration.
                foreach (var page in candidates.OrderByDescending(
                             p => p.ToLowerInvariant().Contains("video game")))
                {
                    ct.ThrowIfCancellationRequested();
                    var summary = await GetSummaryAsync(page, ct).ConfigureAwait(false);
                    _lastCallUtc = DateTime.UtcNow;
                    if (summary == null)
                        continue;

                    var (extract, type) = summary.Value;
                    if (string.IsNullOrWhiteSpace(extract))
                        continue; // no lead text to verify
                    if (string.Equals(type, "disambiguation", StringComparison.OrdinalIgnoreCase))
                        continue; // never ship a disambiguation page

                    // The hit must be clearly about a game, or the
                    // search turned up a same-named film/album/actor article.
                    var lower = extract.ToLowerInvariant();
                    // A rough filter on words in the lead text; it needs "game" plus at least one
                    // word about release or platform.
                    var looksLikeGame = lower.Contains("game")
                        && (lower.Contains("develop") || lower.Contains("publish")
                            || lower.Contains("released") || lower.Contains("platform")
                            || lower.Contains("arcade") || lower.Contains("player")
                            || lower.Contains("console") || lower.Contains("nintendo")
                            || lower.Contains("sega"));
                    if (!looksLikeGame)
                        continue;

                    // The year is matched as a substring of the text, so "1991" also matches
                    // inside a longer number.
                    var yearOk = year != null && extract.Contains(year);
                    // Developer tokens are matched as substrings of the lowercased extract.
                    var devOk = devTokens.Any(d => lower.Contains(d));
                    if (!yearOk && !devOk)
                        continue;

                    return Trim(extract);
                }

                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation here yields null rather than an exception, the same as any other
                // failure.
                return null;
            }
            catch
            {
                return null; // network/parse failure — never fail enrichment
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task<string[]> SearchTitlesAsync(string title, CancellationToken ct)
    {
        // "(video game)" first; without a hit, retry the bare title once.
        foreach (var query in new[] { title + " (video game)", title })
        {
            // Asks for at most five candidates; every candidate can cost one summary request.
            var url = "https://en.wikipedia.org/w/api.php?action=opensearch&limit=5&namespace=0&format=json&search="
                      + Uri.EscapeDataString(query);
            var json = await GetStringAsync(url, ct).ConfigureAwait(false);
            if (json == null)
                continue;

            try
            {
                using var doc = JsonDocument.Parse(json);
                // [ "query", ["title", ...], ["desc",...], ["url",...] ]
                if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() < 2)
                    continue;
                // Index 1 of the opensearch reply holds the page titles.
                var titles = doc.RootElement[1];
                if (titles.ValueKind == JsonValueKind.Array && titles.GetArrayLength() > 0)
                    return titles.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToArray();
            }
            catch
            {
                // unparsable response — try the next query
            }
        }

        return Array.Empty<string>();
    }

    private static async Task<(string Extract, string? Type)?> GetSummaryAsync(
        string pageTitle, CancellationToken ct)
    {
        var url = "https://en.wikipedia.org/api/rest_v1/page/summary/"
                  + Uri.EscapeDataString(pageTitle);
        var json = await GetStringAsync(url, ct).ConfigureAwait(false);
        if (json == null)
            return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var extract = root.TryGetProperty("extract", out var e) ? e.GetString() : null;
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            return (extract ?? string.Empty, type);
        }
        catch
        {
            return null;
        }
    }

    private static async Task<string?> GetStringAsync(string url, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.UserAgent.ParseAdd(UserAgent);
            // ResponseHeadersRead lets a failed status return before the body is read.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return null;
            return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so FetchAsync can tell cancellation apart from network errors.
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Drop region/revision tags in parentheses or brackets *and their
    /// contents* — Wikipedia has no article for those: base title only.
    /// </summary>
    private static string StripForQuery(string title)
    {
        // Removes each bracketed group, e.g. "Contra (USA) [!]" becomes "Contra". The opening and
        // closing brackets may be of different kinds.
        var noTags = Regex.Replace(title, @"[\(\[][^\)\]]*[\)\]]", " ");
        // collapse the gaps the removed tags leave behind
        noTags = Regex.Replace(noTags, @"\s+", " ").Trim();
        return noTags;
    }

    private static string? ExtractYear(string? releaseDate)
    {
        if (string.IsNullOrWhiteSpace(releaseDate))
            return null;
        var m = Regex.Match(releaseDate, @"(19|20)\d{2}");
        return m.Success ? m.Value : null;
    }

    /// <summary>
    /// "Namco, Bandai Games" -> [namco, bandai games]. Tokens shorter than 4
    /// chars are too generic to corroborate with.
    /// </summary>
    private static string[] SplitDevelopers(string? developer)
    {
        if (string.IsNullOrWhiteSpace(developer))
            return Array.Empty<string>();
        // Tokens shorter than 4 characters are dropped, e.g. "SNK / Namco" keeps only "namco".
        return developer.Split(new[] { ',', '/', '&' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim().ToLowerInvariant())
            .Where(d => d.Length >= 4)
            .ToArray();
    }

    private static string Trim(string extract)
    {
        var text = extract.Trim();
        if (text.Length <= MaxDescriptionChars)
            return text;
        // prefer ending on a full sentence
        var cut = text[..MaxDescriptionChars];
        var end = cut.LastIndexOf(". ", StringComparison.Ordinal);
        // Cuts at the last ". " only when that leaves more than 200 characters; otherwise it
        // hard-cuts at 700 and adds an ellipsis.
        return end > 200 ? cut[..(end + 1)] : cut.TrimEnd() + "…";
    }
}
