using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Services.Analytics;

public sealed class CareerAnalyticsService
{
    private const int PageSize = 500;
    private const int MaxEntries = 5000;
    private const int TopReasonSlices = 8;

    private readonly LedgerClient _ledger;

    public CareerAnalyticsService(LedgerClient ledger)
    {
        _ledger = ledger;
    }

    public async Task<CareerAnalyticsResult> BuildAsync(int rangeDays, CancellationToken ct = default)
    {
        try
        {
            var now = DateTime.UtcNow;
            // The range starts at the beginning of the UTC day. With rangeDays = 7 it covers today
            // plus the six days before. Zero or a negative value means the whole history.
            DateTime rangeStart = rangeDays > 0
                ? now.Date.AddDays(-(rangeDays - 1))
                : DateTime.MinValue;

            var all = await FetchRangeAsync(rangeStart, ct);

            if (all.Count == 0)
                return CareerAnalyticsResult.Empty(rangeDays);

            // A ledger that holds exactly MaxEntries entries in range is also reported as
            // truncated. The count cannot tell a full ledger apart from a cut-off one.
            bool truncated = all.Count >= MaxEntries;
            // Pages arrive newest-first from the cursor walk, so the entries are sorted ascending
            // here before the time-based builders run.
            var entries = all.OrderBy(e => e.CreatedUtc).ToList();

            var economy    = BuildEconomyByDay(entries);
            var earned     = BuildReasonSlices(entries, earned: true);
            var spent      = BuildReasonSlices(entries, earned: false);
            var xpByDay    = BuildBalanceByDay(entries, "xp");
            var gsByDay    = BuildBalanceByDay(entries, "gs");
            // Reuses the per-day closing CR balance from the economy series rather than summing
            // amounts, so this series follows the server's running balance.
            var crCumByDay = economy.Select(d => new TimeSeriesPoint(d.Day, d.BalanceAfter)).ToList();
            var levelByDay = BuildLevelByDay(xpByDay);
            var achVelocity = BuildAchievementVelocity(entries);
            var heat      = BuildActivityHeat(entries);
            var dowHour   = BuildDowHour(entries);
            var topGames  = BuildTopGames(entries);

            return new CareerAnalyticsResult(
                rangeDays,
                economy,
                earned,
                spent,
                xpByDay,
                gsByDay,
                crCumByDay,
                levelByDay,
                achVelocity,
                heat,
                dowHour,
                topGames,
                truncated,
                entries.Count);
        }
        catch
        {
            return CareerAnalyticsResult.Empty(rangeDays);
        }
    }

    private async Task<List<LedgerClient.Entry>> FetchRangeAsync(DateTime rangeStart, CancellationToken ct)
    {
        var collected = new List<LedgerClient.Entry>();
        string? since = null;
        // The cap is checked only before each fetch, so up to PageSize - 1 entries beyond
        // MaxEntries can be collected. For example, nine full pages give 4,500 entries and a tenth
        // gives 5,000.
        while (collected.Count < MaxEntries)
        {
            var page = await _ledger.FetchAsync(since, limit: PageSize, ct: ct);
            if (page.Count == 0) break;
            collected.AddRange(page);

            // Pages are walked backwards by passing the oldest timestamp seen as the next cursor.
            // Once a page reaches past rangeStart, every later page would be older still, so the
            // loop stops.
            var oldest = page.Min(e => e.CreatedUtc);
            if (oldest < rangeStart)
                break;
            if (page.Count < PageSize)
                break;
            // The round-trip "o" format keeps full precision, so the cursor points at exactly the
            // oldest entry already collected.
            since = oldest.ToString("o");
        }
        // The last page usually reaches past rangeStart, so entries older than the range are
        // dropped here.
        return collected.Where(e => e.CreatedUtc >= rangeStart).ToList();
    }

    /// <summary>
    /// Fetch only CR events matching a humanized reason category recorded in the last
    /// <paramref name="rangeDays"/>. Used by the "where did your CR go" drill-in: click a
    /// slice on the Career analytics reason-share chart and we show the per-day net flow
    /// for just that reason (so you can spot when bonuses or achievements dominated).
    ///
    /// <paramref name="reason"/> matches on the humanized category -- same grouping the
    /// pie chart uses -- so the click on a slice labelled "Monthly bonus" returns matching
    /// rows even if the underlying raw reasons carry a detail suffix such as
    /// "monthly_bonus:202604".
    /// </summary>
    public async Task<IReadOnlyList<EconomyDayPoint>> BuildEconomyByReasonAsync(
        int rangeDays,
        string reason,
        CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrEmpty(reason))
                return Array.Empty<EconomyDayPoint>();

            var now = DateTime.UtcNow;
            DateTime rangeStart = rangeDays > 0
                ? now.Date.AddDays(-(rangeDays - 1))
                : DateTime.MinValue;

            var all = await FetchRangeAsync(rangeStart, ct);
            var entries = all
                .Where(IsCr)
                .Where(e => string.Equals(ReasonCategory(e), reason, StringComparison.Ordinal))
                .OrderBy(e => e.CreatedUtc)
                .ToList();

            if (entries.Count == 0)
                return Array.Empty<EconomyDayPoint>();

            // Re-aggregate per local day with a running total built from zero (rather than
            // the balance returned by the server for the full ledger). The goal here is to
            // isolate this reason's swing, not reproduce the overall CR trajectory.
            long cumulative = 0;
            var result = new List<EconomyDayPoint>();
            foreach (var grp in entries
                .GroupBy(e => e.CreatedUtc.ToLocalTime().Date)
                .OrderBy(g => g.Key))
            {
                long inSum  = grp.Where(e => e.Amount > 0).Sum(e => e.Amount);
                long outSum = grp.Where(e => e.Amount < 0).Sum(e => -e.Amount);
                cumulative += inSum - outSum;
                result.Add(new EconomyDayPoint(grp.Key, inSum, outSum, cumulative));
            }
            return result;
        }
        catch
        {
            return Array.Empty<EconomyDayPoint>();
        }
    }

    private static bool IsCr(LedgerClient.Entry e)
        => string.Equals(e.Type, "cr", StringComparison.OrdinalIgnoreCase);

    private static List<EconomyDayPoint> BuildEconomyByDay(List<LedgerClient.Entry> entries)
    {
        var result = new List<EconomyDayPoint>();
        foreach (var grp in entries
            .Where(IsCr)
            .GroupBy(e => e.CreatedUtc.ToLocalTime().Date)
            .OrderBy(g => g.Key))
        {
            long inSum  = grp.Where(e => e.Amount > 0).Sum(e => e.Amount);
            long outSum = grp.Where(e => e.Amount < 0).Sum(e => -e.Amount);
            // The balance after the day's latest entry becomes that day's closing balance. Day
            // grouping uses local time while the ordering uses UTC timestamps.
            long last   = grp.OrderBy(e => e.CreatedUtc).Last().BalanceAfter;
            result.Add(new EconomyDayPoint(grp.Key, inSum, outSum, last));
        }
        return result;
    }

    /// <summary>
    /// Reason pie charts get noisy fast when every unique reason string becomes its own
    /// category -- e.g. "achievement_award:dark_souls_1_master_trophy" and
    /// "achievement_award:30fps_hero" are conceptually the same "Achievement award" and
    /// should merge. Strip the detail gloss (text after `:` or `|`), humanize the
    /// remainder, and cut the humanized text at its first `:` or `|` as well, so any
    /// detail it carries doesn't split a category. Result: categories, not individual
    /// events. Anything outside the top N slices gets folded into an "Other" bucket.
    /// </summary>
    private static string ReasonCategory(LedgerClient.Entry e)
    {
        var stripped = e.Reason ?? "";
        int cut = stripped.IndexOfAny(new[] { ':', '|' });
        // The check is cut > 0, not >= 0, so a reason that starts with ':' or '|' is kept whole
        // rather than cut down to an empty string.
        if (cut > 0) stripped = stripped[..cut];

        var humanized = LedgerReasonHumanizer.Humanize(stripped);
        // Drop any detail the humanized text carries after ':' or '|' so related
        // events merge into one slice.
        int detail = humanized.IndexOfAny(new[] { ':', '|' });
        if (detail > 0) humanized = humanized[..detail].TrimEnd();

        // A null, empty or blank reason falls into "Other". That label is the same one used for
        // the overflow bucket, so the two merge on the chart.
        return string.IsNullOrWhiteSpace(humanized) ? "Other" : humanized;
    }

    private static List<ReasonSlice> BuildReasonSlices(List<LedgerClient.Entry> entries, bool earned)
    {
        var groups = entries
            .Where(IsCr)
            .Where(e => earned ? e.Amount > 0 : e.Amount < 0)
            .GroupBy(ReasonCategory)
            .Select(g => new { Label = g.Key, Amount = Math.Abs(g.Sum(e => e.Amount)) })
            .Where(x => x.Amount > 0)
            .OrderByDescending(x => x.Amount)
            .ToList();

        if (groups.Count == 0)
            return new List<ReasonSlice>();

        var top = groups.Take(TopReasonSlices).ToList();
        long rest = groups.Skip(TopReasonSlices).Sum(x => x.Amount);
        long total = groups.Sum(x => x.Amount);
        // Guards the division below. Every group is already above zero here, so this only matters
        // if the filtering changes.
        if (total <= 0) total = 1;

        var result = top.Select(x =>
            new ReasonSlice(x.Label, x.Amount, (double)x.Amount / total)).ToList();

        if (rest > 0)
            result.Add(new ReasonSlice("Other", rest, (double)rest / total));

        return result;
    }

    private static List<TimeSeriesPoint> BuildBalanceByDay(List<LedgerClient.Entry> entries, string type)
    {
        var rows = entries.Where(e => string.Equals(e.Type, type, StringComparison.OrdinalIgnoreCase)).ToList();
        if (rows.Count == 0)
            return new List<TimeSeriesPoint>();

        var byDay = rows
            .GroupBy(e => e.CreatedUtc.ToLocalTime().Date)
            .OrderBy(g => g.Key)
            .Select(g => new { Day = g.Key, Balance = g.OrderBy(e => e.CreatedUtc).Last().BalanceAfter })
            .ToList();

        var filled = new List<TimeSeriesPoint>();
        var first = byDay.First().Day;
        var last = byDay.Last().Day;
        // current is only read after the first day's balance has been assigned, because the loop
        // begins at byDay.First().Day.
        double current = 0;
        int i = 0;
        for (var d = first; d <= last; d = d.AddDays(1))
        {
            // Carries the last known balance forward through days with no entries. Days with
            // balance 10, nothing, then 30 become the series 10, 10, 30.
            while (i < byDay.Count && byDay[i].Day == d)
            {
                current = byDay[i].Balance;
                i++;
            }
            filled.Add(new TimeSeriesPoint(d, current));
        }
        return filled;
    }

    private static List<TimeSeriesPoint> BuildLevelByDay(List<TimeSeriesPoint> xpByDay)
    {
        if (xpByDay.Count == 0)
            return new List<TimeSeriesPoint>();
        // Returns an empty series when the service provider or LevelingService can't be resolved,
        // instead of throwing.
        var leveling = App.Services?.GetService(typeof(Services.Career.LevelingService)) as Services.Career.LevelingService;
        if (leveling == null)
            return new List<TimeSeriesPoint>();
        return xpByDay
            .Select(p => new TimeSeriesPoint(p.Day, leveling.ComputeLevel((long)p.Value)))
            .ToList();
    }

    /// <summary>
    /// Count of achievement-related events per day over the range: any entry whose
    /// reason contains "achievement" (case-insensitive).
    /// </summary>
    private static List<TimeSeriesPoint> BuildAchievementVelocity(List<LedgerClient.Entry> entries)
    {
        var daily = entries
            .Where(e => (e.Reason ?? "").Contains("achievement", StringComparison.OrdinalIgnoreCase))
            .GroupBy(e => e.CreatedUtc.ToLocalTime().Date)
            .OrderBy(g => g.Key)
            .Select(g => new TimeSeriesPoint(g.Key, g.Count()));
        return daily.ToList();
    }

    private static List<HeatCell> BuildActivityHeat(List<LedgerClient.Entry> entries)
    {
        var daily = entries
            .GroupBy(e => e.CreatedUtc.ToLocalTime().Date)
            .OrderBy(g => g.Key)
            .Select(g => new { Day = g.Key, Count = g.Count() })
            .ToList();
        if (daily.Count == 0)
            return new List<HeatCell>();
        int max = daily.Max(x => x.Count);
        if (max <= 0) max = 1;
        // Intensity is each day's count relative to the busiest day, so the busiest day maps to 1.
        // Counts of 2 and 8 give 0.25 and 1.
        return daily.Select(x => new HeatCell(x.Day, x.Count, Math.Clamp((double)x.Count / max, 0, 1))).ToList();
    }

    private static List<DowHourCell> BuildDowHour(List<LedgerClient.Entry> entries)
    {
        return entries
            .GroupBy(e =>
            {
                var local = e.CreatedUtc.ToLocalTime();
                // DayOfWeek puts Sunday at 0, so Sunday sorts first in the grid.
                return new { Dow = (int)local.DayOfWeek, Hour = local.Hour };
            })
            .Select(g => new DowHourCell(g.Key.Dow, g.Key.Hour, g.Count()))
            .OrderBy(c => c.DayOfWeek).ThenBy(c => c.Hour)
            .ToList();
    }

    private static List<TopGameBar> BuildTopGames(List<LedgerClient.Entry> entries)
    {
        // Game names come from the "Title:" segment of ReasonDetail; entries without one are skipped.
        return entries
            .Select(e => CleanGameName(e.ReasonDetail))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .GroupBy(name => name)
            .Select(g => new TopGameBar(g.Key, g.Count()))
            .OrderByDescending(x => x.Value)
            .Take(10)
            .ToList();
    }

    private static string CleanGameName(string? detail)
    {
        var d = detail ?? "";
        // Only the text after the first "Title:" is used, up to the next '|'. For example, "Title:
        // Halo | x" gives "Halo".
        var idx = d.IndexOf("Title:", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return "";
        d = d[(idx + "Title:".Length)..];
        var cut = d.IndexOf('|');
        if (cut >= 0) d = d[..cut];
        return d.Trim();
    }
}
