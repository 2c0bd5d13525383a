using EvmeRen.Models;

namespace EvmeRen.Services.Completion;

/// <summary>
/// Rolls the wider completed-games collection up into global and per-system stats for the
/// Completed page. Everything is computed in memory from a snapshot of
/// CompletedGameService.GetAllAsync() — it never re-queries the DB per element, and callers
/// are expected to do the one GetAllAsync() read on a background thread and pass the result in here.
/// </summary>
public class CompletedStatsService
{
    /// <summary>
    /// Systems that signal a "retro" library even if no individual entry is explicitly tagged
    /// as emulated/retro — adding one of these is an unambiguous signal. Platforms like PC, PS4,
    /// and PS5 are deliberately excluded: plenty of people play retro games on those too.
    /// </summary>
    private static readonly HashSet<string> RetroSystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "NES", "SNES", "N64", "Game Boy Advance", "GameCube", "Wii", "Wii U", "Genesis",
        "Master System", "Dreamcast", "Atari 2600", "PS1", "PS2", "XBOX", "XBOX 360", "PS3",
        "3DS", "Arcade"
    };

    /// <summary>
    /// Builds the global (entire collection) completion stats — the header stats at the top of
    /// the Completed page.
    /// </summary>
    public GlobalCompletionStats ComputeGlobal(IEnumerable<CompletedGame> all)
    {
        var list = all.ToList();
        // An empty collection returns default stats, so every sum, mode and percentage below can
        // assume at least one game.
        if (list.Count == 0) return new GlobalCompletionStats();

        int total = list.Count;
        // A known release date with YearsLate of 0 counts as beaten in the first year; entries
        // without a date are left out of both this count and the denominator below.
        int beatFirstYear = list.Count(g => g.HasKnownReleaseDate && g.YearsLate == 0);
        int withKnownDate = list.Count(g => g.HasKnownReleaseDate);
        int cheated = list.Count(g => g.CheatsUsed);
        // Emulated is compared to true so that a null value counts as not emulated.
        int emulated = list.Count(g => g.Emulated == true);

        // The save-state share only looks at entries tagged Retro, so a retro platform with
        // untagged entries adds nothing to it.
        var retroGames = list.Where(g => g.Category == CompletionCategory.Retro).ToList();
        int retroWithSaveStates = retroGames.Count(g => g.SaveStatesUsed == true);

        return new GlobalCompletionStats
        {
            TotalGamesCompleted = total,
            TotalGameValue = list.Sum(g => g.Value),
            TotalYearsLate = list.Where(g => g.HasKnownReleaseDate).Sum(g => g.YearsLate),
            TotalTimesCompleted = list.Sum(g => g.TimesCompleted),
            TotalHundredPercent = list.Count(g => g.HundredPercent),
            TotalBeatInFirstYear = beatFirstYear,
            // Of the games whose release date is known, the share beaten within a year of launch.
            FirstYearFinishingPercentage = FormatPercent(beatFirstYear, withKnownDate),
            AverageCheatingPercentage = FormatPercent(cheated, total),
            TotalEmulatedGames = emulated,
            // Save-state usage is a retro-only concept; it's meaningless for modern games.
            AverageSaveStatesPercentage = retroGames.Count > 0 ? FormatPercent(retroWithSaveStates, retroGames.Count) : "0.0%",
            PreferredPlatform = Mode(list, g => g.System),
            PerSystemBreakdown = ComputePerSystem(list)
        };
    }

    /// <summary>
    /// Builds the stats for a single system out of the full collection — used by the Overview
    /// tab's per-system browsing. <paramref name="system"/> is an exact (case-insensitive)
    /// system name (e.g. "PS5"); use <see cref="ComputeForAll"/> for the synthesized everything view.
    /// </summary>
    public SystemCompletionStats ComputeForSystem(string system, IEnumerable<CompletedGame> all)
    {
        // The match is exact apart from case, so "ps5" selects the "PS5" entries. No name here is
        // trimmed or mapped.
        var games = all.Where(g => string.Equals(g.System, system, StringComparison.OrdinalIgnoreCase)).ToList();
        return ComputeSystemStats(system, games);
    }

    /// <summary>
    /// The synthesized "All Systems" entry — behaves like a single system whose games are
    /// simply everything in the collection.
    /// </summary>
    public SystemCompletionStats ComputeForAll(IEnumerable<CompletedGame> all)
        => ComputeSystemStats("All Systems", all.ToList());

    /// <summary>
    /// One stats block per distinct system in the collection, ordered by games completed
    /// descending so the most-played platform sits first after the global view.
    /// </summary>
    public IReadOnlyList<SystemCompletionStats> ComputePerSystem(IEnumerable<CompletedGame> all)
    {
        var list = all.ToList();
        return list
            .GroupBy(g => g.System, StringComparer.OrdinalIgnoreCase)
            .Select(grp => ComputeSystemStats(grp.Key, grp.ToList()))
            .OrderByDescending(s => s.GamesCompleted)
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// The shared per-system computation used by both per-system blocks and <see cref="ComputeForAll"/>.
    /// Percentage fields are computed here directly off <paramref name="games"/> rather than
    /// read back from the global totals, so a single system's numbers are always self-consistent
    /// (e.g. PS5's TotalHundredPercent never exceeds its own TotalGamesCompleted).
    /// </summary>
    private SystemCompletionStats ComputeSystemStats(string system, List<CompletedGame> games)
    {
        // A system with no games still reports IsRetro from the fixed platform list, but it has no
        // totals, modes or retro-only fields.
        if (games.Count == 0)
        {
            return new SystemCompletionStats
            {
                System = system,
                IsRetro = RetroSystems.Contains(system)
            };
        }

        int total = games.Count;

        // Retro-ness for a whole system: either the platform itself is retro, or any single
        // entry in it was tagged Retro. That way a modern platform can still reveal the new
        // Retro-specific rows for the games within it that qualify.
        bool isRetro = RetroSystems.Contains(system) || games.Any(g => g.Category == CompletionCategory.Retro);

        int beatFirstYear = games.Count(g => g.HasKnownReleaseDate && g.YearsLate == 0);
        int cheated = games.Count(g => g.CheatsUsed);
        int emulated = games.Count(g => g.Emulated == true);
        // The year is read once, so every game is checked against the same year even if the clock
        // rolls over during the count.
        int currentYear = DateTime.Now.Year;

        var stats = new SystemCompletionStats
        {
            System = system,
            GamesCompleted = total,
            TotalGameValue = games.Sum(g => g.Value),
            TotalYearsLate = games.Where(g => g.HasKnownReleaseDate).Sum(g => g.YearsLate),
            TotalTimesCompleted = games.Sum(g => g.TimesCompleted),
            TotalHundredPercent = games.Count(g => g.HundredPercent),
            TotalCompletedThisYear = games.Count(g => g.CompletedDate.Year > 1 && g.CompletedDate.Year == currentYear),
            TotalBeatInFirstYear = beatFirstYear,
            CheatingPercentage = FormatPercent(cheated, total),
            PreferredDeveloper = Mode(games, g => g.Developer),
            PreferredPublisher = Mode(games, g => g.Publisher),
            PreferredGenre = Mode(games, g => g.Genre),
            PreferredYear = Mode(games, g => g.ReleaseDate.Year > 1 ? g.ReleaseDate.Year.ToString() : null),
            MostCommonRegion = Mode(games, g => g.Region),
            PreferredDifficulty = Mode(games, g => g.Difficulty),
            PreferredRarity = Mode(games, g => g.Rarity),
            IsRetro = isRetro
        };

        // Emulation, device, format, save-state and boxed-value fields are filled only for retro
        // systems and otherwise keep their defaults.
        if (isRetro)
        {
            stats.TotalEmulatedGames = emulated;
            stats.PreferredDevice = Mode(games, g => g.CompletedOnDevice);
            stats.PreferredFormat = Mode(games, g => g.Format);
            int retroWithSaveStates = games.Count(g => g.SaveStatesUsed == true);
            // Unlike the global figure, this divides by every game on the system, not only the
            // Retro-tagged ones. For example, 2 save-state games out of 10 give "20.0%".
            stats.SaveStatesPercentage = FormatPercent(retroWithSaveStates, total);
            // A missing price counts as 0, so the totals only cover the games that have a value.
            stats.TotalLooseValue = games.Sum(g => g.LooseValue ?? 0m);
            stats.TotalCiBValue = games.Sum(g => g.CiBValue ?? 0m);
            stats.TotalSealedValue = games.Sum(g => g.SealedValue ?? 0m);
        }

        return stats;
    }

    /// <summary>
    /// "Mode" of an arbitrary string property across a set of games — the value that appears
    /// most often. Blank/null values are ignored so an entry with no value for a field doesn't
    /// drag the mode toward a meaningless empty result; with no values at all the result is "—".
    /// Ties resolve alphabetically for a stable, predictable result.
    /// </summary>
    private static string? Mode<T>(List<CompletedGame> games, Func<CompletedGame, T?> selector)
    {
        // Values are compared through ToString, so non-string fields such as years take part as
        // text.
        var values = games
            .Select(selector)
            .Where(v => v is not null && !string.IsNullOrWhiteSpace(v.ToString()))
            .Select(v => v!.ToString()!)
            .ToList();

        if (values.Count == 0) return "—";

        // Grouping ignores case, so "Capcom" and "capcom" count together. The key that comes back
        // is the spelling of the first one met.
        return values
            .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .First().Key;
    }

    /// <summary>
    /// Renders a 0–100 percentage with one decimal place and a '%'. A zero denominator is
    /// guarded so the page never shows NaN or crashes on an empty collection/system.
    /// </summary>
    private static string FormatPercent(int numerator, int denominator)
    {
        if (denominator == 0) return "0.0%";
        // For example, 3 of 8 gives 37.5, which is shown as "37.5%".
        double percentage = (double)numerator / denominator * 100.0;
        return $"{percentage:0.0}%";
    }
}
