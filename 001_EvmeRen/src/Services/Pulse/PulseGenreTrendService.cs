/*
 * Builds the per-genre trend rows for the Pulse view by counting how many recent wire stories
 * touch each of the user's genres and comparing this week with the week before. A story counts for
 * a genre either through its game tags, looked up in genresByTitle, or through a word-bounded
 * synonym match in its title and summary, using patterns from BuildKeywordPatterns. Counts go into
 * one of two windows: the last 7 days or the 7 days before that. Rows follow the order of the
 * profile's genre list. The first few genres always get a row, later ones only when they had
 * stories, and the total is capped.
 */
namespace EvmeRen.Services.Pulse;

using System.Text.RegularExpressions;
using EvmeRen.Models.Pulse;

public static class PulseGenreTrendService
{
    public const int RisingThresholdPercent = 10;
    private const int MaxRows = 14;
    private const int GuaranteedRows = 8;
    public const int MinGenresToShow = 2;

    private static string Tr(string key) => Helpers.Localization.LocalizationManager.Instance[key];

    public static List<PulseGenreTrendRow> Build(
        PulseTasteProfile profile,
        IEnumerable<PulseWireStory> stories,
        IReadOnlyDictionary<string, List<string>> genresByTitle)
    {
        var tilesOut = new List<PulseGenreTrendRow>();
        // Fewer than MinGenresToShow top genres means no trend rows at all, even when TrendGenres
        // has enough entries.
        if (profile == null || profile.TopGenres.Count < MinGenresToShow) return tilesOut;
        if (stories == null || genresByTitle == null) return tilesOut;

        // TrendGenres is preferred when it has entries; otherwise TopGenres is used. Junk names
        // are then filtered out, and the minimum is checked again on what remains.
        var universe = profile.TrendGenres != null && profile.TrendGenres.Count > 0
            ? profile.TrendGenres
            : profile.TopGenres;
        if (universe.Count == 0) return tilesOut;
        universe = universe
            .Where(g => IsRealGenreName(g.Genre))
            .ToList();
        if (universe.Count < MinGenresToShow) return tilesOut;

        var keywordPatterns = BuildKeywordPatterns(universe);
        var now = DateTime.UtcNow;
        var recentCutoff = now.AddDays(-7);
        var previousCutoff = now.AddDays(-14);

        var recent = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var prior = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var s in stories)
        {
            if (s is null)
                continue;
            // Anything on or after the 7-day cutoff is recent, including stories stamped in the
            // future. Stories from 7 to 14 days old are prior, and older ones are skipped.
            var inRecent = s.PublishedUtc >= recentCutoff;
            var inPrevious = !inRecent && s.PublishedUtc >= previousCutoff;
            if (!inRecent && !inPrevious)
                continue;
            // The set is case-insensitive, so each genre counts at most once per story, however
            // many tags or synonyms hit it.
            var dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tag in s.GameTags ?? new List<string>())
            {
                if (!genresByTitle.TryGetValue(tag, out var gs))
                    continue;
                foreach (var g in gs)
                {
                    if (!string.IsNullOrWhiteSpace(g))
                        dedup.Add(g.Trim());
                }
            }

            if (keywordPatterns.Count > 0)
            {
                var hay = (s.Title ?? string.Empty) + " " + (s.Summary ?? string.Empty);
                foreach (var (genre, pattern) in keywordPatterns)
                {
                    // Keyword matching runs only for genres the tags have not already supplied, so
                    // the regex is skipped where it cannot change the result.
                    if (dedup.Contains(genre))
                        continue;
                    if (pattern.IsMatch(hay))
                        dedup.Add(genre);
                }
            }

            foreach (var genre in dedup)
            {
                var dest = inRecent ? recent : prior;
                dest[genre] = dest.TryGetValue(genre, out var cur) ? cur + 1 : 1;
            }
        }

        var i = 0;
        // i walks positions in the filtered genre list, not rows added. The first GuaranteedRows
        // positions are always kept, and at most MaxRows rows are produced.
        while (i < universe.Count && tilesOut.Count < MaxRows)
        {
            var g = universe[i];
            recent.TryGetValue(g.Genre, out var cr);
            prior.TryGetValue(g.Genre, out var cp);
            // Show up to GuaranteedRows regardless of activity (empty = 0 + flat),
            // but never pad with genres the corpus did not mention in this window.
            var keep = i < GuaranteedRows || cr > 0 || cp > 0;
            if (!keep)
            {
                i++;
                continue;
            }
            string changeText;
            bool rising;
            // With no prior stories there is no base for a percentage. The row shows NEW if this
            // week has stories, or 0% if it has none.
            if (cp == 0)
            {
                changeText = cr > 0 ? Tr("NEW") : "0%";
                rising = cr > 0;
            }
            else
            {
                // Worked example: cr=6 and cp=4 gives (2*100/4)=50, shown as +50% and rising. cr=3
                // and cp=4 gives -25, shown as -25%. A change of +5% shows a plus sign but is not
                // rising, because it is below RisingThresholdPercent.
                var pct = (int)Math.Round((cr - cp) * 100.0 / cp);
                changeText = (pct > 0 ? "+" : "") + pct.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
                rising = pct >= RisingThresholdPercent;
            }

            tilesOut.Add(new PulseGenreTrendRow
            {
                Genre = g.Genre,
                StoryCountText = cr == 1
                    ? Tr("1 new story this week")
                    : string.Format(Tr("{0} new stories this week"), cr),
                ChangeText = changeText,
                IsRising = rising,
            });
            i++;
        }

        return tilesOut;
    }

    /// <summary>
    /// A name is accepted only if it has at least 3 characters after trimming and contains at least
    /// one letter. For example, "4X" and "---" are both rejected.
    /// </summary>
    private static bool IsRealGenreName(string genre)
    {
        if (string.IsNullOrWhiteSpace(genre))
            return false;
        var trimmed = genre.Trim();
        if (trimmed.Length < 3)
            return false;
        foreach (var ch in trimmed)
        {
            if (char.IsLetter(ch))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Builds one case-insensitive regex per distinct genre, where the first spelling wins. Each
    /// synonym is escaped and wrapped in \b word boundaries, so "RPG" matches "new RPG out" but not
    /// "RPGs". Genres with no synonyms get no pattern and can match only through tags.
    /// </summary>
    private static Dictionary<string, Regex> BuildKeywordPatterns(List<GenreWeight> genres)
    {
        var map = new Dictionary<string, Regex>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in genres)
        {
            if (string.IsNullOrWhiteSpace(g.Genre) || map.ContainsKey(g.Genre))
                continue;
            var words = PulseGenreToIgdb.Synonyms(g.Genre);
            if (words.Count == 0)
                continue;
            var alternation = string.Join("|", words.Select(w => $@"\b{Regex.Escape(w)}\b"));
            map[g.Genre] = new Regex(alternation, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        return map;
    }
}
