using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Services.Data;

/// <summary>
/// Stamps grouping info onto <see cref="GameData"/> rows:
/// every title with the same normalized title key goes into one
/// <see cref="GameData.HistoryGroupMembers"/> list shared by all members.
/// The parent row is the first after the ranking sort.
///
/// <b>Retro rows are excluded from merging</b> so local
/// library entries (e.g. a game imported from Steam &amp; a manual retro
/// entry with the same name) never collide.
/// </summary>
public static class HistoryGroupingService
{
    /// <summary>
    /// Rebuilds grouping for every row in place, so it must run before Emit. Each grouped row's
    /// HistoryGroupMembers points to one shared list whose first entry is the parent. Null rows are
    /// skipped.
    /// </summary>
    public static void StampGroups(System.Collections.ObjectModel.ObservableCollection<GameData> rows)
    {
        if (rows == null) return;

        var buckets = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<GameData>>(
            System.StringComparer.Ordinal);

        foreach (var g in rows)
        {
            if (g == null) continue;
            var key = string.IsNullOrWhiteSpace(g.Name) ? string.Empty : GameTitleGroupKey.For(g.Name);

            // Retro rows and rows with no usable key each become their own group of one, even when
            // another row has the same name.
            if (g.IsRetro || string.IsNullOrEmpty(key))
            {
                StampSolo(g);
                continue;
            }

            // Keys are compared ordinally, so any case or spacing folding has to happen inside
            // GameTitleGroupKey.For.
            if (!buckets.TryGetValue(key, out var list)) { list = new System.Collections.Generic.List<GameData>(); buckets[key] = list; }
            list.Add(g);
        }

        foreach (var list in buckets.Values)
        {
            // A key that matched only one row is stamped as solo, so it gets its own one-item list
            // and its expander is reset.
            if (list.Count == 1)
            {
                StampSolo(list[0]);
                continue;
            }

            // Parent ordering:
            //   local pseudo-platforms (EvmeRen) last → Installed → most playtime → newest added → platform name
            var ordered = list
                .OrderBy(m => IsLocalPseudoPlatform(m.Platform) ? 1 : 0)
                .ThenByDescending(m => string.Equals(m.Status, "INSTALLED", System.StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(m => m.EffectivePlaytimeMinutes)
                .ThenByDescending(m => m.AddedToLibraryUtc ?? System.DateTime.MinValue)
                .ThenBy(m => m.Platform, System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Every member gets the same list instance, which lets Emit spot the parent by
            // checking reference equality with members[0].
            foreach (var g in ordered)
            {
                g.HistoryGroupMembers = ordered;
                g.IsHistoryTreeChild = false;
                g.RaiseHistoryGroupingChanged();
            }
        }
    }

    /// Emit a flattened / nested view: parents first, children only when their expander is on.
    public static System.Collections.ObjectModel.ObservableCollection<GameData> Emit(
        System.Collections.ObjectModel.ObservableCollection<GameData> rows)
    {
        var result = new System.Collections.ObjectModel.ObservableCollection<GameData>();
        if (rows == null) return result;

        foreach (var g in rows)
        {
            if (g == null) continue;

            if (!g.HasHistorySiblings)
            {
                result.Add(g);
                continue;
            }

            var members = g.HistoryGroupMembers;
            // Non-parent members are skipped here and come out only beneath their parent. A
            // collapsed group therefore shows just one row.
            if (members == null || members.Count == 0 || !ReferenceEquals(members[0], g))
            {
                // Only emit the first sorted member as parent; the others
                // are emitted beneath it.
                continue;
            }

            g.IsHistoryTreeChild = false;
            result.Add(g);
            if (!g.IsHistoryTreeExpanded) continue;

            // Sets IsHistoryTreeChild on each sibling for this emit pass, and StampGroups clears
            // it again on the next stamp.
            foreach (var child in g.HistorySiblings)
            {
                if (child == null) continue;
                child.IsHistoryTreeChild = true;
                result.Add(child);
            }
        }

        return result;
    }

    private static void StampSolo(GameData g)
    {
        if (g == null) return;
        // The new single-item list keeps HistoryGroupMembers non-null and has the row itself as
        // members[0].
        g.HistoryGroupMembers = new System.Collections.Generic.List<GameData> { g };
        g.IsHistoryTreeExpanded = false;
        g.IsHistoryTreeChild = false;
        g.RaiseHistoryGroupingChanged();
    }

    private static bool IsLocalPseudoPlatform(string platform) =>
        string.Equals(platform, "EvmeRen", System.StringComparison.OrdinalIgnoreCase);
}
