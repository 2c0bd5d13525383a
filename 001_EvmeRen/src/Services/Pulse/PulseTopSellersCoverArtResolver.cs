/*
 * Looks up a cover image URL for a game title through IgdbClient and caches results under a
 * trimmed, lower-cased title. Concurrent calls for the same title share one in-flight task, and a
 * two-slot semaphore caps simultaneous requests. A found URL, or an empty string for no match,
 * stays cached for the life of the process. Exceptions and null responses are not cached, so those
 * titles are tried again on the next call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Pulse;

/// <summary>
/// Resolves cover art for Steam Top Sellers rows missing thumbnails.
/// </summary>
public static class PulseTopSellersCoverArtResolver
{
    private const string ResolverLogFile = "pulse-topsellers-igdb-coverfill.txt";

    private static void Log(string message)
    {
        var line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] [Resolver] " + message + Environment.NewLine;
        DebugLog.WriteToDebugFiles(ResolverLogFile, line);
    }

    private static readonly ConcurrentDictionary<string, string> _cache = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, Task<string?>> _inFlight =
        new(StringComparer.Ordinal);
    private static readonly SemaphoreSlim _concurrency = new(2, 2);

    /// <summary>
    /// Returns an absolute image URL for the best IGDB name match, or null.
    /// </summary>
    public static async Task<string?> ResolveAsync(string title, CancellationToken ct = default)
    {
        var key = NormalizeTitle(title);
        if (key.Length == 0)
            return null;

        if (_cache.TryGetValue(key, out var cachedUrl))
        {
            // An empty cached value records a lookup that found no cover; it is returned as null
            // without querying again.
            var cachedHit = cachedUrl.Length > 0;
            return cachedHit ? cachedUrl : null;
        }

        var configured = IgdbClient.IsConfigured;
        if (!configured)
            return null;

        // The shared task runs with the cancellation token of the caller that started it.
        var task = _inFlight.GetOrAdd(key, _ => ResolveUncachedAsync(title.Trim(), key, ct));
        try
        {
            return await task.ConfigureAwait(false);
        }
        finally
        {
            // Removes the entry only if it still maps to this task, so a newer lookup started for
            // the same key is left in place.
            _inFlight.TryRemove(new KeyValuePair<string, Task<string?>>(key, task));
        }
    }

    private static async Task<string?> ResolveUncachedAsync(string title, string key, CancellationToken ct)
    {
        await _concurrency.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var body = $"search \"{IgdbClient.Escape(title)}\"; fields name,cover.url; limit 1;";
            var json = await IgdbClient.PostAsync("games", body, ct).ConfigureAwait(false);
            if (json == null)
                return null;
            var url = ParseCoverUrl(json);
            // Stored under the normalized key, so later calls that differ only in case or
            // surrounding spaces hit the cache.
            _cache[key] = url ?? string.Empty;
            return url;
        }
        catch (Exception ex)
        {
            Log($"EXCEPTION title='{title}' ex={ex.GetType().Name}: {ex.Message}");
            return null; // transient — do not cache negative
        }
        finally
        {
            _concurrency.Release();
        }
    }

    private static string? ParseCoverUrl(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return null;
            if (doc.RootElement.GetArrayLength() == 0)
                return null;
            var first = doc.RootElement[0];
            if (!first.TryGetProperty("cover", out var cover))
                return null;
            if (!cover.TryGetProperty("url", out var urlEl))
                return null;
            var raw = urlEl.GetString();
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            if (raw.StartsWith("//", StringComparison.Ordinal))
                raw = "https:" + raw;
            else if (!raw.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                raw = "https://" + raw;
            // Swaps the t_thumb size token in the path for t_cover_big_2x to request the larger
            // image size.
            return raw.Replace("t_thumb", "t_cover_big_2x");
        }
        catch
        {
            return null;
        }
    }

    private static string NormalizeTitle(string? title)
        => (title ?? string.Empty).Trim().ToLowerInvariant();
}
