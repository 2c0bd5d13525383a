using EvmeRen.Models;
using EvmeRen.Services.Career;

namespace EvmeRen.Helpers;

/// <summary>
/// Library/tile totals:
/// - LAUNCHES = each row's own launches; rows sharing a title group (ignoring
///   platform) all show the sum of the group's launches.
/// - ACHIEVEMENTS = within a title group, the larger of the best single row's
///   earned count and the number of distinct earned achievement names.
/// </summary>
public sealed class GameTitleTotals
{
    private readonly Dictionary<GameData, int> _launches;
    private readonly Dictionary<GameData, int> _achievements;

    private GameTitleTotals(Dictionary<GameData, int> launches, Dictionary<GameData, int> achievements)
    {
        _launches = launches;
        _achievements = achievements;
    }

    /// <summary>
    /// Rows outside the built set fall back to their own LaunchCount, with negatives counted as 0.
    /// </summary>
    public int LaunchesFor(GameData? game)
        => game is null ? 0
            : (_launches.TryGetValue(game, out var v) ? v : Math.Max(0, game.LaunchCount));

    public int AchievementsFor(GameData? game)
        => game is null ? 0
            : (_achievements.TryGetValue(game, out var v) ? v : Math.Max(0, game.UnlockedAchievements));

    /// <summary>
    /// Launch total for one row: the larger of the row's own recorded launches
    /// (retro play count, or the playtime ledger record for its internal id)
    /// and its cached LaunchCount. Negative values count as 0.
    /// </summary>
    public static int ResolveLaunches(GameData? game,
        GamePlaytimeService? playtime = null,
        EvmeRen.Services.Retro.IRomLibraryService? roms = null)
    {
        if (game is null) return 0;

        int server = 0;
        try
        {
            // RETRO: the ROM library's play count is the launch ledger.
            if (game.IsRetro && !string.IsNullOrEmpty(game.RetroId))
            {
                // Services are looked up only when the caller passed none, so Build can resolve
                // them once for every row.
                roms ??= App.Services?.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
                var rom = roms?.Games?.FirstOrDefault(r => r != null
                    && string.Equals(r.Id, game.RetroId, StringComparison.Ordinal));
                server = rom?.PlayCount ?? 0;
            }
            else
            {
                playtime ??= App.Services?.GetService<GamePlaytimeService>();

                // Own row only: the record for this game's exact internal id.
                string internalId = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(game);
                if (!string.IsNullOrEmpty(internalId))
                    server = playtime?.GetRecord(internalId)?.LaunchCount ?? 0;
            }
        }
        catch { server = 0; }

        int cached = game.LaunchCount;
        return Math.Max(server < 0 ? 0 : server, cached < 0 ? 0 : cached);
    }

    public static GameTitleTotals Build(IEnumerable<GameData>? games)
    {
        // Keys compare by reference, so two equal-looking rows keep separate totals.
        var launches = new Dictionary<GameData, int>(ReferenceEqualityComparer.Instance);
        var achievements = new Dictionary<GameData, int>(ReferenceEqualityComparer.Instance);

        if (games == null)
            return new GameTitleTotals(launches, achievements);

        try
        {
            var playtime = App.Services?.GetService<GamePlaytimeService>();
            var roms = App.Services?.GetService<EvmeRen.Services.Retro.IRomLibraryService>();

            var all = new List<GameData>();
            var ownLaunches = new Dictionary<GameData, int>(ReferenceEqualityComparer.Instance);
            var ownAchievements = new Dictionary<GameData, int>(ReferenceEqualityComparer.Instance);
            var byKey = new Dictionary<string, List<GameData>>(StringComparer.Ordinal);

            foreach (var g in games)
            {
                if (g == null) continue;
                all.Add(g);

                int own = ResolveLaunches(g, playtime, roms);
                int ach = g.UnlockedAchievements > 0 ? g.UnlockedAchievements : 0;

                ownLaunches[g] = own;
                ownAchievements[g] = ach;

                // Retro rows and unnamed rows are never grouped and keep their own values.
                if (g.IsRetro || string.IsNullOrWhiteSpace(g.Name)) continue;
                var key = EvmeRen.Services.Data.GameTitleGroupKey.For(g.Name);
                if (string.IsNullOrEmpty(key)) continue;
                if (!byKey.TryGetValue(key, out var list))
                {
                    list = new List<GameData>();
                    byKey[key] = list;
                }
                list.Add(g);
            }

            // Default: each row's own values.
            foreach (var g in all)
            {
                launches[g] = ownLaunches.TryGetValue(g, out var l) ? l : 0;
                achievements[g] = ownAchievements.TryGetValue(g, out var a) ? a : 0;
            }

            // Title groups: every member gets the group's combined launches and
            // de-duplicated achievements.
            foreach (var group in byKey.Values)
            {
                // A group of one keeps its own values set above.
                if (group.Count < 2) continue;

                // Example: three rows with 2, 0 and 5 launches all show 7.
                int groupLaunches = 0;
                foreach (var m in group)
                    groupLaunches += ownLaunches.TryGetValue(m, out var l) ? l : 0;

                int groupAch = CountUniqueEarnedAchievements(group, ownAchievements);

                foreach (var m in group)
                {
                    // Groups overwrite the per-row defaults, so this loop must run after the
                    // defaults are filled.
                    launches[m] = groupLaunches;
                    achievements[m] = groupAch;
                }
            }
        }
        catch
        {
            // Keep per-game fallbacks; never fail the caller.
        }

        return new GameTitleTotals(launches, achievements);
    }

    /// <summary>
    /// The larger of any one row's earned count and the number of distinct
    /// earned achievement names across the rows. Falls back to the row maximum
    /// when an earning row has no cached achievement entries.
    /// </summary>
    private static int CountUniqueEarnedAchievements(List<GameData> bucket,
        Dictionary<GameData, int> ownAchievements)
    {
        int maxEarned = 0;
        foreach (var g in bucket)
        {
            int own = ownAchievements.TryGetValue(g, out var v) ? v : 0;
            if (own > maxEarned) maxEarned = own;
        }

        try
        {
            var earnedNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var g in bucket)
            {
                int own = ownAchievements.TryGetValue(g, out var v) ? v : 0;
                if (own <= 0) continue;

                // Cache key is platform plus app id, e.g. "Steam:123".
                var set = EvmeRen.Services.Achievements.AchievementTileCacheStore.TryGet(g.Platform + ":" + g.AppId);
                IReadOnlyList<GameAchievementEntry>? entries = set?.Entries;
                // One earning row without cached entries makes the name count incomplete, so only
                // the row maximum is used.
                if (entries is null || entries.Count == 0) return maxEarned;

                foreach (var e in entries)
                {
                    if (e is null || !e.IsEarned) continue;
                    string norm = NormalizeAchievementName(e.Name);
                    if (norm.Length > 0) earnedNames.Add(norm);
                }
            }
            // Example: rows with 10 and 12 earned, 15 distinct names, gives 15; with only 9 names
            // it gives 12.
            return Math.Max(earnedNames.Count, maxEarned);
        }
        catch { return maxEarned; }
    }

    private static string NormalizeAchievementName(string? name)
    {
        // Only letters and digits are kept, lowercased, so "Boss-Slayer!" and "boss slayer" count
        // as one achievement.
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (char c in name)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }
}
