/*
 * Builds the seven rows of the Stats rail's weekly summary from several app-wide singletons, all
 * measured from the same week start taken from ResetTimeService. Build adds the rows in a fixed
 * order: stories read, the three reading-earnings rows from AddEarningsRows, deals claimed, money
 * saved and games wishlisted. Each row falls back to the Unknown dash when its source has nothing
 * to report, and what counts as nothing differs from source to source.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse;

/// <summary>
/// Computes the Stats rail's "Last 7 days" numbers. Where nothing was
/// recorded the row shows a dash instead of a zero.
/// </summary>
public sealed class PulseWeekStatsService
{
    public const string Unknown = "—";

    /// <summary>
    /// Tr reads the LocalizationManager instance indexer, while TrV uses the static Tr and falls
    /// back to the English text when that returns null or empty.
    /// </summary>
    private static string Tr(string s) => LocalizationManager.Instance[s];

    private static string TrV(string english)
    {
        var translated = LocalizationManager.Tr(english);
        return string.IsNullOrEmpty(translated) ? english : translated;
    }

    /// <summary>
    /// Formats a whole number with the current culture's group separators, e.g. 12345 becomes
    /// "12,345" under en-US.
    /// </summary>
    private static string N(long value) => value.ToString("N0", CultureInfo.CurrentCulture);

    public List<PulseWeekStatRow> Build()
    {
        var weekStart = EvmeRen.Services.Core.ResetTimeService.Instance.CurrentWeekStartUtc;
        var rows = new List<PulseWeekStatRow>(7);

        // Empty read log: show an unknown dash rather than a 7-day "0".
        var readLog = PulseReadLog.Instance;
        rows.Add(new PulseWeekStatRow
        {
            Label = Tr("Stories read"),
            Value = readLog.IsEmpty ? Unknown : N(readLog.CountSince(weekStart)),
        });

        // Weekly CR, GS and XP earned from reading.
        AddEarningsRows(rows, weekStart);

        // Confirmed claims this week; a dash while the claim log is empty.
        var claims = PulseClaimLog.Instance.All();
        // Outcome must equal "confirmed" exactly, case included; the dash shows only when the
        // claim log has no entries at all, so a log with older claims but none this week shows
        // "0".
        var claimed = claims.Count(c =>
            string.Equals(c.Outcome, "confirmed", System.StringComparison.Ordinal) &&
            c.WhenUtc >= weekStart);
        rows.Add(new PulseWeekStatRow
        {
            Label = Tr("Deals claimed"),
            Value = claims.Count == 0 ? Unknown : N(claimed),
        });

        // Savings from the ledger; a dash when it has no figure.
        var savedCents = PulseSavingsLedger.Instance.SavedSince(weekStart);
        rows.Add(new PulseWeekStatRow
        {
            Label = Tr("Money saved"),
            Value = savedCents is null
                ? Unknown
                : PulseMoney.FromCents(savedCents.Value),
            Tint = PulseStatTint.Money,
        });

        // If there is no service provider or no registered wishlist service, the row shows the
        // dash; null wishlist entries are skipped in the count.
        var wishlist = App.Services?.GetService<EvmeRen.Services.Data.WishlistService>();
        rows.Add(new PulseWeekStatRow
        {
            Label = Tr("Games wishlisted"),
            Value = wishlist == null
                ? Unknown
                : N(wishlist.Snapshot().Count(g => g != null && g.AddedUtc >= weekStart)),
        });

        return rows;
    }

    private static void AddEarningsRows(List<PulseWeekStatRow> rows, System.DateTime weekStartUtc)
    {
        var store = PulseReadEarnStore.Instance;
        var haveReads = !store.IsEmpty;
        long crWeek = 0, gsWeek = 0, xpWeek = 0;
        if (haveReads)
        {
            // Rewards are recomputed for each earned id and summed in longs; with no reads
            // recorded, all three rows show the dash instead of "0 CR".
            foreach (var id in store.EarnedIdsSince(weekStartUtc))
            {
                var r = PulseReadRewardCalculator.For(id);
                crWeek += r.Cr;
                gsWeek += r.Gs;
                xpWeek += r.Xp;
            }
        }

        rows.Add(new PulseWeekStatRow
        {
            Label = Tr("CR earned reading"),
            Value = haveReads ? string.Format(TrV("{0} CR"), N(crWeek)) : Unknown,
            Tint = PulseStatTint.Cr,
        });
        rows.Add(new PulseWeekStatRow
        {
            Label = TrV("GS earned reading"),
            Value = haveReads ? string.Format(TrV("{0} GS"), N(gsWeek)) : Unknown,
            Tint = PulseStatTint.Gs,
        });
        rows.Add(new PulseWeekStatRow
        {
            Label = TrV("XP earned reading"),
            Value = haveReads ? string.Format(TrV("{0} XP"), N(xpWeek)) : Unknown,
            Tint = PulseStatTint.Xp,
        });
    }
}
