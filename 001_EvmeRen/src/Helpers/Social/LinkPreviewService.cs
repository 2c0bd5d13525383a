/*
 * Finds the first usable https link in a message and fetches its preview through the social API
 * client, memoising one task per URL. FindFirstUrl walks the regex matches in order. GetAsync keys
 * its cache case-insensitively and hands each new URL to FetchAsync, so repeat callers for the
 * same URL share a single task.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Client for the relay's link-preview proxy.
/// Results are cached so a re-render never costs a second request.
/// </summary>
public static class LinkPreviewService
{
    private static readonly Regex UrlPattern = new(
        @"https?://[^\s<>\""]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly ConcurrentDictionary<string, Task<LinkPreview?>> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static string? FindFirstUrl(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        for (var m = UrlPattern.Match(text); m.Success; m = m.NextMatch())
        {
            var candidate = m.Value.TrimEnd('.', ',', ')', ']', '}', '!', '?', ';', ':', '"', '\'');
            if (candidate.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && candidate.Length > "https://".Length + 3
                && Uri.TryCreate(candidate, UriKind.Absolute, out _))
            {
                return candidate;
            }
        }

        return null;
    }

    public static Task<LinkPreview?> GetAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return Task.FromResult<LinkPreview?>(null);
        // The stored task is returned on every later call for that URL, including a task that
        // completed with null.
        return Cache.GetOrAdd(url, FetchAsync);
    }

    private static async Task<LinkPreview?> FetchAsync(string url)
    {
        try
        {
            var api = App.Services?.GetService<ISocialApiClient>();
            if (api == null) return null;
            var preview = await api.UnfurlAsync(url);
            // A preview without content is treated like a failure and yields null.
            return preview is { HasContent: true } ? preview : null;
        }
        catch
        {
            return null;
        }
    }
}
