using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Services.Career;

/// <summary>
/// ARMORY_SET_* achievement identity. The ids stay STABLE FOREVER - they are the server
/// grant_achievement keys, profile projection keys, local cache keys and wall dedupe keys.
/// Adding a new tier = appending one row here; no renames, no migrations.
/// </summary>
public sealed record ArmorySetAchievementDef(
    string SetId,    // ArmoryItems set id
    string Key,      // stable achievement key (server + profile + cache)
    string Name,
    string Description,
    string Icon);    // closed-set fallback glyph - display falls back to it

/// <summary>
/// Order matters: Keys and BuildAchievements both follow the order of All, so new tiers go at the
/// end.
/// </summary>
public static class ArmorySetAchievementDefinitions
{
    /// <summary>All earned ARMORY_SET_* achievements (the lock tiers).</summary>
    public static readonly IReadOnlyList<ArmorySetAchievementDef> All = new List<ArmorySetAchievementDef>
    {
        new("armory.loadout", "ARMORY_SET_LOADOUT",
            "Combat Ready", "You hung every piece of the fighting load on the board.", "🔒"),
        new("armory.optics", "ARMORY_SET_OPTICS",
            "Dialed In", "Every optic and attachment is behind the glass.", "🔒"),
        new("armory.protection", "ARMORY_SET_PROTECTION",
            "Hard Target", "Every piece of protective gear is accounted for.", "🔒"),
        new("armory.closequarters", "ARMORY_SET_CLOSE_QUARTERS",
            "Room Clearer", "Every close-quarters tool is on the rack.", "🔒"),
        new("armory.insignia", "ARMORY_SET_INSIGNIA",
            "Full Honors", "Every insignia and honor is mounted and polished.", "🔒"),
        new("armory.quartermaster", "ARMORY_SET_QUARTERMASTER",
            "The Quartermaster's Favorite", "You cleared the Quartermaster's shelf.", "🔒"),
        new("armory.requisition", "ARMORY_SET_REQUISITION",
            "Every Form Signed", "The whole requisition came through.", "🔒"),
    };

    /// <summary>Grant keys, in catalog order.</summary>
    public static IReadOnlyList<string> Keys { get; } = All.Select(d => d.Key).ToList();

    /// <summary>Achievement key for an armory set id; null when the set has no badge.</summary>
    public static string KeyForSetId(string setId)
    {
        // Null, empty or blank set ids are answered with null, the same as an unknown set.
        if (string.IsNullOrWhiteSpace(setId)) return null;
        foreach (var d in All)
            if (string.Equals(d.SetId, setId, StringComparison.Ordinal)) return d.Key;
        return null;
    }

    /// <summary>
    /// The armory set tiers as hidden achievements for the unlocked-wall feed
    /// (AchievementTrackingService._definitions). They award no points, score or credits.
    /// </summary>
    public static List<Achievement> BuildAchievements()
    {
        // The list is rebuilt on every call, so callers can modify it without touching the
        // catalog.
        var list = new List<Achievement>(All.Count);
        foreach (var d in All)
        {
            // The Id is the stable grant key, so the wall's dedupe by id lines up with the server
            // and cache keys.
            list.Add(new Achievement
            {
                Id = d.Key,
                Name = d.Name,
                Description = d.Description,
                Icon = d.Icon,
                Rarity = AchievementRarity.Legendary,
                Tier = AchievementTier.Platinum,
                PointsAwarded = 0,
                GameScoreAwarded = 0,
                WalletCreditsAwarded = 0,
                IsHidden = true,
                Category = "Hidden",
            });
        }
        return list;
    }
}
