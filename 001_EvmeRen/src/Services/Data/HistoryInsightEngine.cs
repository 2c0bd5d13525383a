/*
 * Builds lists of HistoryInsightItem cards from a collection of GameData rows. Each public method
 * applies its own filter, formats localized text through LocalizationManager.Tr, and sorts or caps
 * the result. The methods keep no mutable state and share only the placeholder set behind
 * IsRealMetadataValue, so callers may invoke them in any order. Dates are parsed with
 * DateDisplayHelper.TryParse and prices with PriceParser.TryParse; when a value does not parse,
 * the row is either skipped or given a default such as zero days.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.Services.Data;

public static class HistoryInsightEngine
{
    // Placeholder metadata values are treated the same as null/empty so they
    // never bubble up as "top genre" or "top developer" wins.
    private static readonly HashSet<string> _placeholderMetadataValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "N/A", "NA", "Unknown", "Unknown Developer", "Unknown Publisher",
        "Unknown Genre", "-", "--", "TBD", "TBA", "None", "null"
    };

    /// <summary>
    /// Trim is used only for the placeholder lookup. Grouping callers still key on the raw string,
    /// so "Valve" and "Valve " end up in separate groups.
    /// </summary>
    private static bool IsRealMetadataValue(string value) =>
        !string.IsNullOrWhiteSpace(value) && !_placeholderMetadataValues.Contains(value.Trim());

    public static List<HistoryInsightItem> GetBackToTheVault(ObservableCollection<GameData> games)
    {
        // A game qualifies only if it was deleted at least six months ago. A game deleted eight
        // months ago passes this check; one deleted last month is skipped at the next comparison.
        var threshold = DateTime.Now.AddMonths(-6);
        var items = new List<HistoryInsightItem>();

        foreach (var g in games)
        {
            if (string.IsNullOrEmpty(g.DeletedOn)) continue;
            if (!DateDisplayHelper.TryParse(g.DeletedOn, out var deleted)) continue;
            if (deleted > threshold) continue;
            // A row is kept when it has at least an hour of playtime or any personal rating. An
            // unrated game with 30 minutes is dropped, while a rated one with the same playtime
            // stays.
            if (g.EffectivePlaytimeMinutes < 60 && string.IsNullOrEmpty(g.PersonalRating)) continue;

            // Months are approximated as 30-day blocks and rounded by the "0" format. For example,
            // 200 days gives 6.67, which displays as "7".
            var months = (DateTime.Now - deleted).TotalDays / 30.0;
            items.Add(new HistoryInsightItem
            {
                Category = "Back to the Vault",
                Title = g.Name,
                Subtitle = string.Format(LocalizationManager.Tr("Uninstalled {0} months ago"), months.ToString("0")),
                StatLine = g.EffectivePlaytimeMinutes > 0
                    ? string.Format(LocalizationManager.Tr("{0}h played"), (g.EffectivePlaytimeMinutes / 60.0).ToString("0.0"))
                    : LocalizationManager.Tr("Barely played"),
                ActionLabel = LocalizationManager.Tr("REPLAY"),
                InsightType = "vault",
                RelatedGame = g,
                Thumbnail = g.RowThumbnail
            });
        }

        // Only the eight most-played qualifying games are returned.
        return items
            .OrderByDescending(x => x.RelatedGame?.EffectivePlaytimeMinutes ?? 0)
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// A non-null currentGames replaces games entirely, so games is read only as a fallback. The
    /// result list has no cap on its length.
    /// </summary>
    public static List<HistoryInsightItem> GetFinishItNudge(ObservableCollection<GameData> games,
        ObservableCollection<GameData> currentGames)
    {
        // Prefer the current collection when one is given.
        var source = currentGames ?? games;
        var items = new List<HistoryInsightItem>();

        foreach (var g in source.Where(g =>
            string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase) &&
            g.EffectivePlaytimeMinutes < 120))
        {
            // daysInstalled stays 0 when the date is missing or unparseable. The cast truncates,
            // so an install 0.9 days old also gives 0, and every one of these cases shows
            // "Recently installed".
            var daysInstalled = 0;
            if (!string.IsNullOrEmpty(g.DateInstalled) &&
                DateDisplayHelper.TryParse(g.DateInstalled, out var installed))
            {
                daysInstalled = (int)(DateTime.Now - installed).TotalDays;
            }

            items.Add(new HistoryInsightItem
            {
                Category = "Finish It",
                Title = g.Name,
                Subtitle = daysInstalled > 0
                    ? string.Format(LocalizationManager.Tr("Installed {0} days ago"), daysInstalled)
                    : LocalizationManager.Tr("Recently installed"),
                StatLine = g.EffectivePlaytimeMinutes > 0
                    ? string.Format(LocalizationManager.Tr("{0} min played"), g.EffectivePlaytimeMinutes.ToString("0"))
                    : LocalizationManager.Tr("0 minutes played"),
                ActionLabel = LocalizationManager.Tr("VIEW"),
                InsightType = "finish",
                RelatedGame = g,
                Thumbnail = g.RowThumbnail
            });
        }

        // All entries are under two hours by the filter above. Sorting puts those closest to 120
        // minutes first.
        return items
            .OrderByDescending(x => x.RelatedGame?.EffectivePlaytimeMinutes ?? 0)
            .ToList();
    }

    public static List<HistoryInsightItem> GetExpensiveMistakes(ObservableCollection<GameData> games)
    {
        var items = new List<HistoryInsightItem>();

        foreach (var g in games)
        {
            // Unparseable prices are excluded. The cutoff is inclusive, so 20 with 29 minutes
            // qualifies, while 19.99 does not, and neither does 30 minutes at any price.
            if (!PriceParser.TryParse(g.GamePrice, out var priceValue)) continue;
            if (priceValue < 20) continue;
            if (g.EffectivePlaytimeMinutes >= 30) continue;

            // The Subtitle shows the raw GamePrice text. The StatLine always prefixes a dollar
            // sign and formats the parsed value with invariant culture, whatever currency the
            // source string used.
            items.Add(new HistoryInsightItem
            {
                Category = "Expensive Mistakes",
                Title = g.Name,
                Subtitle = string.Format(LocalizationManager.Tr("{0} game — only {1} min played"), g.GamePrice, g.EffectivePlaytimeMinutes.ToString("0")),
                StatLine = $"${priceValue.ToString("N2", CultureInfo.InvariantCulture)} / {g.EffectivePlaytimeMinutes:0} min",
                InsightType = "mistake",
                RelatedGame = g,
                Thumbnail = g.RowThumbnail
            });
        }

        // Each price is parsed again for ordering, and the six most expensive are kept.
        return items
            .OrderByDescending(x => PriceParser.TryParse(x.RelatedGame?.GamePrice, out var p) ? p : 0)
            .Take(6)
            .ToList();
    }

    public static List<HistoryInsightItem> GetForgottenGems(ObservableCollection<GameData> games)
    {
        var items = new List<HistoryInsightItem>();

        // Only deleted games with meaningful price but low playtime
        foreach (var g in games.Where(g => !string.IsNullOrEmpty(g.DeletedOn)))
        {
            // Unlike the vault list, DeletedOn only has to be non-empty here and is never parsed.
            // The playtime limit is inclusive, so exactly 60 minutes still counts.
            if (!PriceParser.TryParse(g.GamePrice, out var priceValue)) continue;
            if (priceValue < 20) continue;
            if (g.EffectivePlaytimeMinutes > 60) continue;

            items.Add(new HistoryInsightItem
            {
                Category = "Forgotten Gems",
                Title = g.Name,
                Subtitle = string.Format(LocalizationManager.Tr("{0} game — only {1} min played before uninstall"), g.GamePrice, g.EffectivePlaytimeMinutes.ToString("0")),
                StatLine = string.Format(LocalizationManager.Tr("Deleted: {0}"), DateDisplayHelper.DateString(g.DeletedOn)),
                ActionLabel = LocalizationManager.Tr("REPLAY"),
                InsightType = "gem",
                RelatedGame = g,
                Thumbnail = g.RowThumbnail
            });
        }

        return items
            .OrderByDescending(x => PriceParser.TryParse(x.RelatedGame?.GamePrice, out var p) ? p : 0)
            .Take(6)
            .ToList();
    }

    public static List<HistoryInsightItem> GetDeveloperLoyalty(ObservableCollection<GameData> games)
    {
        var items = new List<HistoryInsightItem>();

        // Groups use the default case-sensitive comparer on the exact developer string. At least
        // three games are required per group, and the largest groups come first. Because
        // OrderByDescending is stable, equal-sized groups keep their first-seen order.
        var devGroups = games
            .Where(g => IsRealMetadataValue(g.Developer))
            .GroupBy(g => g.Developer)
            .Where(grp => grp.Count() >= 3)
            .OrderByDescending(grp => grp.Count());

        foreach (var dev in devGroups.Take(5))
        {
            var completed = dev.Count(g => g.IsCompleted);
            // Minutes are summed and then converted to hours. For example, 90 + 30 + 0 gives 120
            // minutes, shown as "2.0h".
            var totalPlay = dev.Sum(g => g.EffectivePlaytimeMinutes) / 60.0;

            // RelatedGame is the group's first game in source order. No thumbnail is set for
            // developer cards.
            items.Add(new HistoryInsightItem
            {
                Category = "Developer Loyalty",
                Title = dev.Key,
                Subtitle = string.Format(LocalizationManager.Tr("You've played {0} games from this developer"), dev.Count()),
                StatLine = string.Format(LocalizationManager.Tr("{0}h total • {1} completed"), totalPlay.ToString("0.0"), completed),
                InsightType = "developer",
                RelatedGame = dev.First()
            });
        }

        return items;
    }

    public static List<HistoryInsightItem> GetGamingHabits(ObservableCollection<GameData> games)
    {
        var items = new List<HistoryInsightItem>();
        // With fewer than three games the method returns an empty list, including no season card.
        if (games.Count < 3) return items;

        // Installs are counted per calendar month with years merged, so the keys fall in the range
        // 1–12.
        var monthCounts = new Dictionary<int, int>();
        foreach (var g in games.Where(g => !string.IsNullOrEmpty(g.DateInstalled)))
        {
            if (DateDisplayHelper.TryParse(g.DateInstalled, out var date))
            {
                monthCounts[date.Month] = monthCounts.GetValueOrDefault(date.Month, 0) + 1;
            }
        }

        if (monthCounts.Count > 0)
        {
            // Ties are not broken explicitly; the first entry the dictionary enumerates wins.
            var peak = monthCounts.OrderByDescending(x => x.Value).First();
            var monthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(peak.Key);
            items.Add(new HistoryInsightItem
            {
                Category = "Gaming Habits",
                Title = string.Format(LocalizationManager.Tr("Peak Month: {0}"), monthName),
                Subtitle = string.Format(LocalizationManager.Tr("You install the most games in {0}"), monthName),
                StatLine = string.Format(LocalizationManager.Tr("{0} games added in {1} across all years"), peak.Value, monthName),
                InsightType = "habit"
            });
        }

        // Rate is a percentage, and only genres with three or more games count. For example, 2
        // completed out of 3 gives 66.67, shown as "67".
        var genreCompletion = games
            .Where(g => IsRealMetadataValue(g.Genre))
            .GroupBy(g => g.Genre)
            .Where(grp => grp.Count() >= 3)
            .Select(grp => new
            {
                Genre = grp.Key,
                Rate = (double)grp.Count(g => g.IsCompleted) / grp.Count() * 100
            })
            .OrderByDescending(x => x.Rate)
            .FirstOrDefault();

        if (genreCompletion != null)
        {
            items.Add(new HistoryInsightItem
            {
                Category = "Gaming Habits",
                Title = string.Format(LocalizationManager.Tr("Best Genre: {0}"), genreCompletion.Genre),
                Subtitle = string.Format(LocalizationManager.Tr("You complete {0}% of {1} games"), genreCompletion.Rate.ToString("0"), genreCompletion.Genre),
                StatLine = LocalizationManager.Tr("Your strongest genre"),
                InsightType = "habit"
            });
        }

        // All four seasons are seeded with zero, so the season card is added even when no install
        // date parses; in that case it reports 0 games.
        var seasonCounts = new Dictionary<string, int> { ["WINTER"] = 0, ["SPRING"] = 0, ["SUMMER"] = 0, ["FALL"] = 0 };
        foreach (var g in games.Where(g => !string.IsNullOrEmpty(g.DateInstalled)))
        {
            if (DateDisplayHelper.TryParse(g.DateInstalled, out var date))
            {
                // Months 9–11 fall through to FALL. The season keys also serve as localization
                // lookup keys.
                var season = date.Month switch { 12 or 1 or 2 => "WINTER", 3 or 4 or 5 => "SPRING", 6 or 7 or 8 => "SUMMER", _ => "FALL" };
                seasonCounts[season]++;
            }
        }
        var topSeason = seasonCounts.OrderByDescending(x => x.Value).First();

        items.Add(new HistoryInsightItem
        {
            Category = "Gaming Habits",
            Title = string.Format(LocalizationManager.Tr("Most Active: {0}"), LocalizationManager.Tr(topSeason.Key)),
            Subtitle = string.Format(LocalizationManager.Tr("You install the most games during {0}"), LocalizationManager.Tr(topSeason.Key)),
            StatLine = string.Format(LocalizationManager.Tr("{0} games added across all {1} seasons"), topSeason.Value, LocalizationManager.Tr(topSeason.Key)),
            InsightType = "habit"
        });

        return items;
    }

    public static List<HistoryInsightItem> GetWorthReturningTo(ObservableCollection<GameData> games)
    {
        var items = new List<HistoryInsightItem>();

        // Matching is a case-insensitive substring test, so a stored reason such as "Waiting for
        // DLC release" qualifies.
        var reasons = new[] { "Waiting for updates", "Playing something else", "Waiting for DLC" };

        foreach (var g in games.Where(g =>
            !string.IsNullOrEmpty(g.WhyUninstalled) &&
            reasons.Any(r => g.WhyUninstalled.Contains(r, StringComparison.OrdinalIgnoreCase))))
        {
            items.Add(new HistoryInsightItem
            {
                Category = "Worth Returning To",
                Title = g.Name,
                Subtitle = string.Format(LocalizationManager.Tr("You left because: {0}"), LocalizationManager.Tr(g.WhyUninstalled)),
                StatLine = g.EffectivePlaytimeMinutes > 0 ? string.Format(LocalizationManager.Tr("{0}h invested"), (g.EffectivePlaytimeMinutes / 60.0).ToString("0.0")) : "",
                ActionLabel = LocalizationManager.Tr("REPLAY"),
                InsightType = "return",
                RelatedGame = g,
                Thumbnail = g.RowThumbnail
            });
        }

        // The list is not sorted, so the first six matches in source order are returned.
        return items.Take(6).ToList();
    }
}
