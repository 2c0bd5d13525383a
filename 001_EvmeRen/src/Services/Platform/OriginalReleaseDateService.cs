/*
 * Looks up the earliest release date for batches of games and returns each date as an MM/dd/yyyy
 * string, keyed by the request's Key. ResolveManyAsync sorts requests into Steam-id, GOG-id and
 * cleaned-name groups and answers what it can from a process-wide cache. It then sends the
 * remaining groups in chunks as query bodies to IgdbClient.PostAsync and keeps the earliest date
 * per id or name. Ids and names from every call that returned a response are cached, misses
 * included, while failed calls leave Complete false. CacheLock guards the shared cache because
 * calls may run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform;

public static class OriginalReleaseDateService
{
    /// <summary>
    /// Sent as external_game_source in store-id queries, and ResolveManyAsync picks one from the
    /// request's platform.
    /// </summary>
    const int SourceSteam = 1;
    const int SourceGog = 5;
    static readonly object CacheLock = new();
    /// <summary>
    /// Keys carry an "s:", "g:" or "n:" prefix. An empty value means the item was looked up and not
    /// found, and it still counts as a hit. Comparison ignores case, so names that differ only in
    /// case share one entry.
    /// </summary>
    static readonly Dictionary<string, string?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public sealed record Request(string Key, string Name, string Platform, string StoreId);
    /// <summary>
    /// Dates maps request Key to date. Complete is false if a query failed, cancellation stopped a
    /// loop, or an exception escaped.
    /// </summary>
    public sealed record Resolution(Dictionary<string, string> Dates, bool Complete);

    public static async Task<string?> ResolveOneAsync(string name, string platform, string storeId, CancellationToken ct = default)
    {
        // Wraps the arguments in a single request keyed "one", turning null arguments into empty
        // strings.
        var outcome = await ResolveManyAsync(new[] { new Request("one", name ?? "", platform ?? "", storeId ?? "") }, ct).ConfigureAwait(false);
        return outcome.Dates.TryGetValue("one", out var d) && !string.IsNullOrEmpty(d) ? d : null;
    }

    public static async Task<Resolution> ResolveManyAsync(IReadOnlyList<Request> requests, CancellationToken ct = default)
    {
        var results = new Dictionary<string, string>(StringComparer.Ordinal);
        if (requests == null || requests.Count == 0) return new Resolution(results, true);
        var complete = true;

        try
        {
            var bySteamId = new Dictionary<string, List<Request>>(StringComparer.Ordinal);
            var byGogId = new Dictionary<string, List<Request>>(StringComparer.Ordinal);
            var byName = new Dictionary<string, List<Request>>(StringComparer.OrdinalIgnoreCase);

            foreach (var r in requests)
            {
                // Results are keyed by Key, so keyless requests are skipped, and a duplicate Key
                // is overwritten by the later request's date.
                if (r == null || string.IsNullOrWhiteSpace(r.Key)) continue;
                var storeId = (r.StoreId ?? "").Trim();
                var cleanName = CleanName(r.Name);
                // A store id counts only when the trimmed platform equals "Steam" or "GOG"
                // ignoring case and the id is all digits. For example, Platform " steam" with
                // StoreId "570" gives cache key "s:570", while StoreId "abc" falls back to the
                // name.
                var steam = UsesStoreId(r.Platform, "Steam") && IsNumericId(storeId);
                var gog = UsesStoreId(r.Platform, "GOG") && IsNumericId(storeId);
                // Itch requests without a usable store id are dropped rather than looked up by
                // name.
                if (!steam && !gog && IsItch(r.Platform))
                {
                    continue;
                }
                if (string.IsNullOrEmpty(cleanName) && !steam && !gog) continue;
                var cacheKey = steam ? "s:" + storeId : gog ? "g:" + storeId : "n:" + cleanName;
                lock (CacheLock)
                {
                    // A cache hit skips querying even when the cached value is empty. An empty
                    // value just adds no result.
                    if (Cache.TryGetValue(cacheKey, out var cached))
                    {
                        if (!string.IsNullOrEmpty(cached)) results[r.Key] = cached!;
                        continue;
                    }
                }

                // Requests sharing an id or cleaned name share one bucket list, so each is queried
                // once and the date is copied to every Key in the list.
                var bucket = steam ? bySteamId : gog ? byGogId : byName;
                var bucketKey = (steam || gog) ? storeId : cleanName;
                if (!bucket.TryGetValue(bucketKey, out var list)) bucket[bucketKey] = list = new List<Request>();
                list.Add(r);
            }

            // Groups run one after another. A false from one group does not stop the later groups;
            // it only clears complete.
            if (bySteamId.Count > 0) complete &= await ResolveByStoreIdAsync(SourceSteam, "s:", bySteamId, results, ct).ConfigureAwait(false);
            if (byGogId.Count > 0) complete &= await ResolveByStoreIdAsync(SourceGog, "g:", byGogId, results, ct).ConfigureAwait(false);
            if (byName.Count > 0) complete &= await ResolveByExactNameAsync(byName, results, ct).ConfigureAwait(false);
        }
        catch
        {
            // Dates already written to results are still returned, marked incomplete.
            complete = false;
        }

        return new Resolution(results, complete);
    }

    static async Task<bool> ResolveByStoreIdAsync(int source, string cachePrefix, Dictionary<string, List<Request>> byId, Dictionary<string, string> results, CancellationToken ct)
    {
        var complete = true;
        // Ids are queried 100 at a time, and each chunk's outcome is handled before the next
        // request.
        foreach (var chunk in Chunk(byId.Keys.ToList(), 100))
        {
            // Cancellation returns false but keeps any dates already added to results.
            if (ct.IsCancellationRequested) return false;
            // For example, ids 570 and 730 become ("570","730").
            var uidList = "(" + string.Join(",", chunk.Select(u => "\"" + Escape(u) + "\"")) + ")";
            var body = "fields uid,game.first_release_date; where external_game_source = " + source +
                       " & uid = " + uidList + "; limit 500;";
            var json = await PostAsync("external_games", body, ct).ConfigureAwait(false);
            var found = new Dictionary<string, string>(StringComparer.Ordinal);

            if (json != null)
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    foreach (var row in doc.RootElement.EnumerateArray())
                    {
                        if (!row.TryGetProperty("uid", out var uidEl)) continue;
                        // The uid may come back as a number or a string, so it is normalised to
                        // invariant digits to match the bucket keys.
                        var uid = uidEl.ValueKind == System.Text.Json.JsonValueKind.Number
                            ? uidEl.GetInt64().ToString(System.Globalization.CultureInfo.InvariantCulture) : uidEl.GetString() ?? "";
                        if (string.IsNullOrEmpty(uid)) continue;
                        if (!row.TryGetProperty("game", out var gameEl) || gameEl.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                        var date = ReadUnixDate(gameEl, "first_release_date");
                        if (date == null) continue;
                        // When several rows share a uid, the earliest date wins.
                        if (!found.TryGetValue(uid, out var have) || IsEarlier(date, have)) found[uid] = date;
                    }
                }
                catch
                {
                }
            }

            foreach (var uid in chunk)
            {
                found.TryGetValue(uid, out var date);
                // A null response leaves these ids uncached so a later call retries them. A
                // response with no date for an id caches "" so it is not asked again.
                if (json != null) Remember(cachePrefix + uid, date ?? "");
                if (!string.IsNullOrEmpty(date) && byId.TryGetValue(uid, out var reqs))
                    foreach (var r in reqs) results[r.Key] = date!;
            }

            if (json == null) complete = false;
        }

        return complete;
    }

    static async Task<bool> ResolveByExactNameAsync(Dictionary<string, List<Request>> byName, Dictionary<string, string> results, CancellationToken ct)
    {
        var complete = true;
        // Names are queried 40 at a time.
        foreach (var chunk in Chunk(byName.Keys.ToList(), 40))
        {
            if (ct.IsCancellationRequested) return false;
            var nameList = "(" + string.Join(",", chunk.Select(n => "\"" + Escape(n) + "\"")) + ")";
            var body = "fields name,first_release_date; where name = " + nameList +
                       " & first_release_date != null; limit 500;";
            var json = await PostAsync("games", body, ct).ConfigureAwait(false);
            // The lookup ignores case, so a returned name differing only in case still maps back
            // to the requested name.
            var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (json != null)
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    foreach (var row in doc.RootElement.EnumerateArray())
                    {
                        if (!row.TryGetProperty("name", out var nameEl)) continue;
                        var igdbName = nameEl.GetString() ?? "";
                        if (string.IsNullOrEmpty(igdbName)) continue;
                        var date = ReadUnixDate(row, "first_release_date");
                        if (date == null) continue;
                        if (!found.TryGetValue(igdbName, out var have) || IsEarlier(date, have)) found[igdbName] = date;
                    }
                }
                catch
                {
                }
            }

            foreach (var wanted in chunk)
            {
                // Only names returned verbatim (case aside) match; anything else counts as not
                // found.
                found.TryGetValue(wanted, out var date);
                if (json != null) Remember("n:" + wanted, date ?? "");
                if (!string.IsNullOrEmpty(date) && byName.TryGetValue(wanted, out var reqs))
                    foreach (var r in reqs) results[r.Key] = date!;
            }

            if (json == null) complete = false;
        }

        return complete;
    }

    static Task<string?> PostAsync(string endpoint, string body, CancellationToken ct)
        => IgdbClient.PostAsync(endpoint, body, ct);

    static bool UsesStoreId(string? platform, string wanted)
        => string.Equals((platform ?? "").Trim(), wanted, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null, blank or any non-digit character rejects the id.
    /// </summary>
    static bool IsNumericId(string? id)
        => !string.IsNullOrWhiteSpace(id) && id!.All(char.IsDigit);

    static bool IsItch(string? platform)
    {
        var p = (platform ?? "").Trim();
        return p.Equals("itch", StringComparison.OrdinalIgnoreCase) ||
               p.Equals("itch.io", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips ™, ® and © and collapses whitespace runs, so "Foo™  Bar " becomes "Foo Bar".
    /// </summary>
    static string CleanName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var s = name.Replace("™", "").Replace("®", "").Replace("©", "");
        s = Regex.Replace(s, @"\s+", " ");
        return s.Trim();
    }

    /// <summary>
    /// Backslashes are escaped before quotes so the added escapes are not doubled. For example, a"b
    /// becomes a\"b.
    /// </summary>
    static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Returns null for a missing or non-numeric field, a year before 1958 or more than ten years
    /// past the current year, or seconds out of range, which throw and are caught. For example, 0
    /// gives "01/01/1970".
    /// </summary>
    static string? ReadUnixDate(System.Text.Json.JsonElement obj, string property)
    {
        if (!obj.TryGetProperty(property, out var tsEl) ||
            tsEl.ValueKind != System.Text.Json.JsonValueKind.Number) return null;
        try
        {
            var secs = tsEl.GetInt64();
            var dt = DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime;
            if (dt.Year < 1958 || dt.Year > DateTime.UtcNow.Year + 10) return null;
            return dt.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
        catch { return null; }
    }

    /// <summary>
    /// An unparseable candidate never replaces the existing date, while an unparseable existing
    /// date is always replaced.
    /// </summary>
    static bool IsEarlier(string candidate, string existing)
    {
        if (!TryParse(candidate, out var a)) return false;
        if (!TryParse(existing, out var b)) return true;
        return a < b;
    }

    public static bool TryParse(string? value, out DateTime parsed)
    {
        parsed = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var trimmed = value.Trim();
        // These placeholder texts are treated as having no date.
        if (trimmed.Equals("N/A", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Unknown", StringComparison.OrdinalIgnoreCase)) return false;

        // The exact MM/dd/yyyy form is tried first, then a general invariant-culture parse, so
        // "2020-05-01" is also accepted.
        if (DateTime.TryParseExact(trimmed, "MM/dd/yyyy",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
            return true;
        return DateTime.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out parsed);
    }

    /// <summary>
    /// Overwrites any earlier entry for the key.
    /// </summary>
    static void Remember(string key, string value)
    {
        lock (CacheLock)
        {
            Cache[key] = value;
        }
    }

    static IEnumerable<List<T>> Chunk<T>(List<T> items, int size)
    {
        // The last chunk may be shorter: 250 items with size 100 yield 100, 100 and 50.
        for (var i = 0; i < items.Count; i += size)
            yield return items.GetRange(i, Math.Min(size, items.Count - i));
    }
}
