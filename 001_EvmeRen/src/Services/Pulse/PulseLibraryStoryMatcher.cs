/*
 * Turns wire stories into story cards for games the user has in their library or play history.
 * Games are first indexed by normalized name. Stories are then walked newest first, and a story is
 * kept only when one of its tags is an owned key and its headline actually names that game; the
 * first such tag decides the game. Matches are read starting from a rotated position, with a cap
 * per game and a cap in total. BuildRow then formats each match with art, an age label and a
 * category chip chosen from the game's state.
 */
namespace EvmeRen.Services.Pulse;

using System.IO;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;

public sealed class PulseLibraryStoryMatcher
{
    public const int MaxRows = 14;
    public const int MaxRowsPerGame = 2;

    public const int FillTargetRows = 10;

    public IReadOnlyList<PulseStoryCard> Match(
        IEnumerable<PulseWireStory>? stories,
        IReadOnlyList<GameData>? library,
        IReadOnlyList<GameData>? history,
        int rotationOffset = 0)
    {
        var rows = new List<PulseStoryCard>();
        if (stories is null)
            return rows;

        // The lookup is ordinal, so story tags must already be in normalized key form for a hit.
        var owned = new Dictionary<string, GameData>(StringComparer.Ordinal);
        void takeOwnedGames(IReadOnlyList<GameData>? source)
        {
            if (source is null)
                return;

            foreach (var game in source)
            {
                if (game is null)
                    continue;

                var key = PulseTitleKey.Normalize(game.Name);
                if (key.Length == 0)
                    continue;
                if (!owned.ContainsKey(key))
                    owned[key] = game;
            }
        }

        // The library is indexed before history, so when both have a game with the same key, the
        // library entry is used.
        takeOwnedGames(library);
        takeOwnedGames(history);

        if (owned.Count == 0)
            return rows;

        var storyMatches = new List<(PulseWireStory Story, GameData Game)>();
        var seenStoryIds = new HashSet<long>();

        // The sort is newest first and stable, so a repeated story Id keeps its newest copy and
        // later copies are skipped.
        foreach (var story in stories.OrderByDescending(s => s.PublishedUtc))
        {
            if (story?.GameTags is null) continue;
            if (!seenStoryIds.Add(story.Id)) continue;
            var headlineKey = PulseTitleKey.Normalize(story.Title);
            foreach (var tag in story.GameTags)
            {
                if (string.IsNullOrWhiteSpace(tag)) continue;
                if (!owned.TryGetValue(tag, out var game)) continue;
                // A tag alone is not enough: the normalized headline must contain the game key as
                // whole words.
                if (!PulseHeadlineMatch.NamesGame(headlineKey, tag)) continue;
                storyMatches.Add((story, game));
                break;
            }
        }

        if (storyMatches.Count == 0)
            return rows;

        int n = storyMatches.Count;
        // The offset is normalized into 0..n-1 even when negative. For example, rotationOffset -3
        // with n=5 gives ((-3)+5)%5=2, so reading starts at match 2 and wraps around.
        int offset = ((rotationOffset % n) + n) % n;
        var perGameCount = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int k = 0; k < n && rows.Count < MaxRows; k++)
        {
            var (story, game) = storyMatches[(offset + k) % n];
            var key = PulseTitleKey.Normalize(game.Name);
            if (key.Length > 0)
            {
                perGameCount.TryGetValue(key, out int seen);
                // A game over its cap is skipped, but the loop goes on, so matches for other games
                // can still fill the rows.
                if (seen >= MaxRowsPerGame)
                    continue;
                perGameCount[key] = seen + 1;
            }
            rows.Add(BuildRow(story, game));
        }
        return rows;
    }

    private static PulseStoryCard BuildRow(PulseWireStory story, GameData game)
    {
        // The invariant-culture Id string is both the card Id and the key passed to the reward
        // calculator.
        var id = story.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var row = new PulseStoryCard
        {
            Id = id,
            Title = story.Title ?? string.Empty,
            Dek = story.Summary ?? string.Empty,
            ImagePath = FirstReal(game.CustomCoverImagePath, game.HeaderImagePath, game.CoverImagePath, story.ImageUrl),
            ArtTitle = game.Name ?? string.Empty,
            ArtIndex = PulseArtPalette.IndexForTitle(game.Name),
            SourceName = story.SourceName ?? string.Empty,
            FooterText = Age(story.PublishedUtc),
            Kind = PulseStoryCardKind.Story,
            BadgeText = PulseReadTimeFormatter.FormatWireStory(
                story.ReadMinutes,
                story.Title,
                story.Summary),
            RewardChipText = PulseReadRewardCalculator.ChipText(id),
            RewardPaysCr = PulseReadRewardCalculator.PaysCr(id),
            Link = story.Link ?? string.Empty,
            HasLiveLocalizedText = true,
            RawReadMinutes = story.ReadMinutes,
            PublishedUtc = story.PublishedUtc,
        };

        // Tone: green when installed, gold for the Hall of Fame, teal when the
        // library play time is known, neutral otherwise.
        bool installed = string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase);
        // Chip priority is installed, then Hall of Fame, then known play time, then plain library
        // entry.
        if (installed)
        {
            row.CategoryLabel = Tr("Installed");
            row.CategoryTone = PulseChipTone.Green;
            row.CategoryToken = "Installed";
        }
        else if (game.IsHallOfFame)
        {
            row.CategoryLabel = Tr("Hall of Fame");
            row.CategoryTone = PulseChipTone.Gold;
            row.CategoryToken = "Hall of Fame";
        }
        else if (game.EffectivePlaytimeMinutes > 0)
        {
            // Hours are truncated, so 90 minutes shows as 1h and 59 minutes as 0h.
            var hours = (int)(game.EffectivePlaytimeMinutes / 60);
            row.CategoryLabel = string.Format(Tr("{0}h played"), hours);
            row.CategoryTone = PulseChipTone.Teal;
        }
        else
        {
            row.CategoryLabel = Tr("In your library");
            row.CategoryTone = PulseChipTone.Neutral;
            row.CategoryToken = "In your library";
        }

        return row;
    }

    /// <summary>
    /// Example: 45 minutes gives "45 minutes ago" and 30 hours gives 1.25 days, shown as "1d ago".
    /// Times in the future give a negative span and read "just now".
    /// </summary>
    private static string Age(DateTime publishedUtc)
    {
        var d = DateTime.UtcNow - publishedUtc;
        if (d.TotalMinutes < 2) return Tr("just now");
        if (d.TotalMinutes < 60) return string.Format(Tr("{0} minutes ago"), (int)d.TotalMinutes);
        if (d.TotalHours < 24) return string.Format(Tr("{0}h ago"), (int)d.TotalHours);
        return string.Format(Tr("{0}d ago"), Math.Max(1, (int)d.TotalDays));
    }

    /// <summary>
    /// Returns the first usable candidate, or an empty string if there is none. Strings starting
    /// with http are returned without any check. Relative paths must exist under the app base
    /// directory but are returned still relative. Rooted paths must exist. A candidate whose path
    /// check throws is skipped.
    /// </summary>
    private static string FirstReal(params string[] candidates)
    {
        foreach (var c in candidates)
        {
            if (string.IsNullOrWhiteSpace(c)) continue;
            if (c.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return c;
            try
            {
                var path = c;
                if (!Path.IsPathRooted(path))
                {
                    var full = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        path);
                    if (File.Exists(full)) return path;
                    continue;
                }
                if (File.Exists(path)) return path;
            }
            catch
            {
            }
        }
        return string.Empty;
    }

    private static string Tr(string key) => Helpers.Localization.LocalizationManager.Instance[key];
}
