/*
 * Builds the milestone strip for the history panel. Refresh clears the panel, asks
 * ComputeMilestones for a list of (icon, title, date) tuples and turns each tuple into a
 * fixed-width card via BuildMilestoneCard. ComputeMilestones sorts the games that have an install
 * date by their parsed date. It picks game-count milestones by index and takes the earliest
 * completion, Hall of Fame and 10/10 games by completion date. It then hands the sorted list to
 * AppendPlaytimeMilestones for running playtime totals. The container is shown only when at least
 * one milestone was produced.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.Helpers;

/// <summary>
/// MilestonesContainer / MilestonesPanel's filler. The HISTORY panel renders a horizontal
/// strip of milestone cards (FIRST GAME, 10 GAMES, FIRST COMPLETE, 100 HOURS, etc.)
/// computed from the full game list, each showing the date it was reached.
///
/// Pure function of its inputs: the same games list always yields the same cards
/// (no per-call state beyond the panel + container the caller passed in).
/// </summary>
public static class HistoryMilestonesBuilder
{
    public static void Refresh(StackPanel panel, Border container, ObservableCollection<GameData> games)
    {
        // A null or empty collection hides the whole strip and returns before the panel is cleared
        // or filled.
        if (games is null || games.Count == 0)
        {
            container.Visibility = Visibility.Collapsed;
            return;
        }

        // Clearing first makes each call rebuild the strip from scratch instead of appending to
        // cards from an earlier call.
        panel.Children.Clear();
        var milestones = ComputeMilestones(games);
        foreach (var (icon, title, date) in milestones)
            panel.Children.Add(BuildMilestoneCard(icon, title, date));
        // The list can still be empty when games exist, for example when no game has an install
        // date or a qualifying completion. Visibility therefore follows the computed count rather
        // than the game count.
        container.Visibility = milestones.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static System.Collections.Generic.List<(string icon, string title, string date)> ComputeMilestones(
        ObservableCollection<GameData> games)
    {
        var milestones = new System.Collections.Generic.List<(string icon, string title, string date)>();
        // A DateInstalled that does not parse maps to DateTime.MaxValue, so that game sorts after
        // every parsed date rather than being dropped. OrderBy is stable, so ties keep collection
        // order.
        var dated = games.Where(g => !string.IsNullOrEmpty(g.DateInstalled))
            .OrderBy(g => DateDisplayHelper.ParseLoose(g.DateInstalled) ?? DateTime.MaxValue).ToList();
        // The Nth-game milestone reads index N-1 of the sorted list. For example, with 12 dated
        // games the 10th is dated[9] and 25 GAMES is skipped. Dates stay as raw strings here and
        // are formatted later by the card.
        if (dated.Count >= 1) milestones.Add(("🎮", "FIRST GAME", dated[0].DateInstalled));
        if (dated.Count >= 10) milestones.Add(("🔟", "10 GAMES", dated[9].DateInstalled));
        if (dated.Count >= 25) milestones.Add(("🎲", "25 GAMES", dated[24].DateInstalled));
        if (dated.Count >= 50) milestones.Add(("🎯", "50 GAMES", dated[49].DateInstalled));
        if (dated.Count >= 100) milestones.Add(("💯", "100 GAMES", dated[99].DateInstalled));
        if (dated.Count >= 200) milestones.Add(("🏆", "200 GAMES", dated[199].DateInstalled));
        if (dated.Count >= 500) milestones.Add(("🌟", "500 GAMES", dated[499].DateInstalled));

        // Each completion-based milestone takes the earliest DateCompleted among matching games.
        // FirstOrDefault yields null when nothing matches, and then no card is added.
        var firstCompleted = games.Where(g => g.IsCompleted && !string.IsNullOrEmpty(g.DateCompleted))
            .OrderBy(g => DateDisplayHelper.ParseLoose(g.DateCompleted) ?? DateTime.MaxValue).FirstOrDefault();
        if (firstCompleted is not null) milestones.Add(("✅", "FIRST COMPLETE", firstCompleted.DateCompleted));

        var firstHof = games.Where(g => g.IsHallOfFame && !string.IsNullOrEmpty(g.DateCompleted))
            .OrderBy(g => DateDisplayHelper.ParseLoose(g.DateCompleted) ?? DateTime.MaxValue).FirstOrDefault();
        if (firstHof is not null) milestones.Add(("🏅", "FIRST HALL OF FAME", firstHof.DateCompleted));

        // Any rating that RatingParser reads as 10 or more counts. The game also needs a
        // DateCompleted, because that is the date the card shows.
        var firstTenTen = games
            .Where(g => RatingParser.TryParse(g.PersonalRating, out var rv) && rv >= 10 && !string.IsNullOrEmpty(g.DateCompleted))
            .OrderBy(g => DateDisplayHelper.ParseLoose(g.DateCompleted) ?? DateTime.MaxValue).FirstOrDefault();
        if (firstTenTen is not null) milestones.Add(("⭐", "FIRST 10/10", firstTenTen.DateCompleted));

        // Milestones are appended in a fixed order (counts, completions, then playtime), which
        // becomes the left-to-right card order rather than a chronological one.
        AppendPlaytimeMilestones(milestones, dated);

        return milestones;
    }

    /// <summary>
    /// Expects the install-date-sorted list from ComputeMilestones. Each hours milestone is dated
    /// with the install date of the game whose group pushed the running total over the threshold.
    /// </summary>
    private static void AppendPlaytimeMilestones(
        System.Collections.Generic.List<(string icon, string title, string date)> milestones,
        System.Collections.Generic.List<GameData> sorted)
    {
        double cumulativeHours = 0;
        string milestone100 = null, milestone500 = null, milestone1000 = null,
               milestone2000 = null, milestone5000 = null;
        // Both collections compare keys with OrdinalIgnoreCase, so keys that differ only in letter
        // case share a group.
        var seenGroups = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var groupPlaytime = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var g in sorted)
        {
            // Games with an AppId are grouped by it and others by name. The a: and n: prefixes
            // keep an AppId from matching a name with the same text. This first pass keeps the
            // highest EffectivePlaytimeMinutes seen for each group.
            var groupKey = !string.IsNullOrEmpty(g.AppId) ? $"a:{g.AppId}" : $"n:{g.Name ?? string.Empty}";
            if (!groupPlaytime.TryGetValue(groupKey, out var playtime) || g.EffectivePlaytimeMinutes > playtime)
                groupPlaytime[groupKey] = g.EffectivePlaytimeMinutes;
        }

        foreach (var g in sorted)
        {
            var groupKey = !string.IsNullOrEmpty(g.AppId) ? $"a:{g.AppId}" : $"n:{g.Name ?? string.Empty}";
            // HashSet.Add returns false for a group already counted, so each group contributes
            // once, at its earliest install.
            if (!seenGroups.Add(groupKey)) continue;

            // Group-level playtime is already the highest playtime for that group,
            // so summing once per group prevents repeated installs from inflating hours.
            cumulativeHours += groupPlaytime[groupKey];
            // The running total is summed from EffectivePlaytimeMinutes, so each threshold is
            // hours times 60, and 6000 is 100 hours. For example, groups of 4000, 1500 and 800
            // minutes reach 5500 and then 6300, so 100 HOURS takes the third game's install date.
            // The null checks keep only the first crossing.
            if (cumulativeHours >= 6000      && milestone100  is null) milestone100  = g.DateInstalled;
            if (cumulativeHours >= 30000     && milestone500  is null) milestone500  = g.DateInstalled;
            if (cumulativeHours >= 60000     && milestone1000 is null) milestone1000 = g.DateInstalled;
            if (cumulativeHours >= 120000    && milestone2000 is null) milestone2000 = g.DateInstalled;
            if (cumulativeHours >= 300000    && milestone5000 is null) milestone5000 = g.DateInstalled;
        }
        if (milestone100  is not null) milestones.Add(("⏱️", "100 HOURS",  milestone100));
        if (milestone500  is not null) milestones.Add(("⏱️", "500 HOURS",  milestone500));
        if (milestone1000 is not null) milestones.Add(("⏱️", "1000 HOURS", milestone1000));
        if (milestone2000 is not null) milestones.Add(("⏱️", "2000 HOURS", milestone2000));
        if (milestone5000 is not null) milestones.Add(("⏱️", "5000 HOURS", milestone5000));
    }

    /// <summary>
    /// Builds one card from the icon, the localized title and the date. The date string is reparsed
    /// with ParseLoose and shown via DateDisplayHelper.Date, or as a dash when it does not parse.
    /// </summary>
    private static Border BuildMilestoneCard(string icon, string title, string date) => new()
    {
        Background = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0A0A0A")),
        BorderBrush = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1E1E1E")),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(12, 8, 12, 8),
        Margin = new Thickness(0, 0, 8, 0),
        Width = 110,
        Child = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = icon,
                    FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(18),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 4)
                },
                new TextBlock
                {
                    Text = LocalizationManager.Tr(title),
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(8),
                    FontWeight = FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#AAAAAA")),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                },
                new TextBlock
                {
                    Text = DateDisplayHelper.ParseLoose(date) is DateTime parsed ? DateDisplayHelper.Date(parsed) : "—",
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(9),
                    FontWeight = FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                }
            }
        }
    };
}
