/*
 * Runs a debounced, cancellable web game search for Pulse and maps the hits into search-result
 * rows. SearchAsync waits out the debounce delay, checks the caller's token, queries
 * CompletedWebGameSearchService and converts each usable hit, marking every result as not owned. A
 * caller that cancels the previous token on each keystroke gets results only for the latest query.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Completion;

namespace EvmeRen.Services.Pulse;

/// <summary>
/// Live web game search for Pulse while the user types, debounced and
/// cancellable.
/// </summary>
public sealed class PulseWebSearchService
{
    public const int DebounceMilliseconds = 350;
    public const int MinimumQueryLength = 3;
    public const int DefaultMaxResults = 8;

    private readonly CompletedWebGameSearchService _inner = new();

    public async Task<IReadOnlyList<PulseSearchResult>> SearchAsync(
        string query,
        IReadOnlyCollection<string> excludeTitles,
        CancellationToken ct,
        int maxResults = DefaultMaxResults)
    {
        var empty = new List<PulseSearchResult>();
        var text = (query ?? string.Empty).Trim();
        // Short queries return at once, without waiting or calling the inner search; "ab " trims
        // to two characters and stops here.
        if (text.Length < MinimumQueryLength)
            return empty;

        try
        {
            // Cancelling during this wait throws, and the catch below turns that into an empty
            // list; the checks after each await cover a token that is cancelled just as the await
            // completes.
            await Task.Delay(DebounceMilliseconds, ct).ConfigureAwait(true);
            if (ct.IsCancellationRequested)
                return empty;

            // A null exclusion list is replaced by an empty one, so the inner search always gets a
            // collection.
            var hits = await _inner
                .SearchAsync(text, excludeTitles ?? new List<string>(), ct, maxResults)
                .ConfigureAwait(true);
            if (ct.IsCancellationRequested)
                return empty;

            var results = new List<PulseSearchResult>(hits.Count);
            foreach (var hit in hits)
            {
                if (hit == null)
                    continue;
                var title = hit.Title ?? string.Empty;
                if (title.Length == 0)
                    continue;
                // Only the first platform is shown; a hit with no platforms gets an empty display
                // string.
                var platformDisplay = hit.Platforms != null && hit.Platforms.Count > 0
                    ? hit.Platforms[0]
                    : string.Empty;
                results.Add(new PulseSearchResult
                {
                    Title = title,
                    SubLabel = hit.SourceName ?? string.Empty,
                    ThumbnailPath = hit.ThumbnailPath ?? string.Empty,
                    InitialLetter = FirstLetter(title),
                    Ownership = PulseOwnership.NotOwned,
                    ExternalStore = hit.SourceName ?? string.Empty,
                    Description = hit.Description ?? string.Empty,
                    Genre = hit.Genre ?? string.Empty,
                    Developer = hit.Developer ?? string.Empty,
                    Publisher = hit.Publisher ?? string.Empty,
                    ReleaseDate = hit.ReleaseDate,
                    PlatformDisplay = platformDisplay,
                });
            }
            return results;
        }
        catch
        {
            // A quiet empty list rather than an error in the middle of typing.
            return empty;
        }
    }

    /// <summary>
    /// Returns the first letter or digit, upper-cased; e.g. "  .hack" gives "H" and "007" gives
    /// "0", while a title with neither gives "#".
    /// </summary>
    private static string FirstLetter(string title)
    {
        foreach (var c in title)
        {
            if (char.IsLetterOrDigit(c))
                return char.ToUpperInvariant(c).ToString();
        }
        return "#";
    }
}
