/*
 * Marks each game in a collection either as a standalone entry or as a member of a title group, so
 * several entries with the same title key show as one primary with secondaries. When grouping is
 * off, every game is stamped solo. Otherwise games are bucketed by the ordinal key from
 * GameTitleGroupKey.For, and each bucket of two or more is ranked to pick its primary. Every
 * stamped game gets RaiseGroupingChanged so bound views refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Services.Data;

public static class GameGroupingService
{
    public static void RebuildGroups(ObservableCollection<GameData> games, bool grouped)
    {
        if (games == null) return;
        if (!grouped)
        {
            foreach (var g in games) StampSolo(g);
            return;
        }
        var buckets = new Dictionary<string, List<GameData>>(StringComparer.Ordinal);
        var solo = new List<GameData>();
        foreach (var g in games)
        {
            if (g == null) continue;
            // Retro games and unnamed games never join a group; they are stamped solo after the
            // scan, along with games whose key comes back empty.
            if (g.IsRetro || string.IsNullOrWhiteSpace(g.Name))
            {
                solo.Add(g);
                continue;
            }
            var key = GameTitleGroupKey.For(g.Name);
            if (string.IsNullOrEmpty(key))
            {
                solo.Add(g);
                continue;
            }
            if (!buckets.TryGetValue(key, out var list))
            {
                list = new List<GameData>();
                buckets[key] = list;
            }
            list.Add(g);
        }
        foreach (var g in solo) StampSolo(g);
        foreach (var bucket in buckets.Values)
        {
            // A one-member bucket is treated exactly like an ungrouped game.
            if (bucket.Count == 1)
            {
                StampSolo(bucket[0]);
                continue;
            }
            // Primary choice: store entries before the local "EvmeRen" entry, then installed
            // ones, then most playtime, newest added, and name as the final tie-break.
            var ordered = bucket
                .OrderBy(m => IsLocalPseudoPlatform(m.Platform) ? 1 : 0)
                .ThenByDescending(m => string.Equals(m.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(m => m.EffectivePlaytimeMinutes)
                .ThenByDescending(m => m.DateAddedUtc ?? DateTime.MinValue)
                .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // All members of a bucket share the same ordered list as GroupMembers, and its first
            // entry is the primary; for example, a bucket of three gives each member a count of 3,
            // with one primary and two secondaries.
            for (var i = 0; i < ordered.Count; i++)
            {
                var g = ordered[i];
                g.IsGroupPrimary = i == 0;
                g.IsGroupSecondary = i != 0;
                g.GroupMemberCount = ordered.Count;
                g.GroupMembers = ordered;
                g.RaiseGroupingChanged();
            }
        }
    }

    /// <summary>
    /// Resets a game to a group of one that contains only itself; null entries are skipped.
    /// </summary>
    private static void StampSolo(GameData g)
    {
        if (g == null) return;
        g.IsGroupPrimary = true;
        g.IsGroupSecondary = false;
        g.GroupMemberCount = 1;
        g.GroupMembers = new List<GameData> { g };
        g.RaiseGroupingChanged();
    }

    private static bool IsLocalPseudoPlatform(string platform)
        => string.Equals(platform, "EvmeRen", StringComparison.OrdinalIgnoreCase);
}
