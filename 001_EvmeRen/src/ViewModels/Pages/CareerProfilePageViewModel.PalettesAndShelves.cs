/*
 * Supplies the chart colours, achievement-shelf helpers and small display rows for the career
 * profile page view model. The SkiaSharp colours serve the chart series, while the WPF `Color`
 * constants for trophies and rooms are internal, so other code in the assembly can share them.
 * AddGroup filters, orders and groups achievement tiles, pushing them into both a flat list and a
 * grouped list. The slot item classes are immutable rows for the level, prestige and master
 * strips. EmblemPickerItem is the only one that raises change notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.Themes;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System.Globalization;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Services;
using EvmeRen.Services.Core;
using EvmeRen.Services.Profile;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.Pages;

public sealed partial class CareerProfilePageViewModel : INotifyPropertyChanged, IDisposable
{
    private static readonly SKColor BacklogAccent = new(63, 191, 111);   // Backlog-done green
    private static readonly SKColor BacklogTrack  = new(42, 42, 42);     // Backlog unfilled track

    /// <summary>
    /// EarnedPalette and SpentPalette hold nine colours each, one set for earned series and one for
    /// spent series; both end on the same two greys (124,124,124 and 85,85,85).
    /// </summary>
    private static readonly SKColor[] EarnedPalette =
    {
        new(63, 191, 111), new(255, 215, 0), new(255, 140, 66), new(94, 200, 139),
        new(201, 168, 39), new(124, 124, 124), new(46, 158, 89), new(181, 181, 107), new(85, 85, 85),
    };
    private static readonly SKColor[] SpentPalette =
    {
        new(228, 91, 91), new(255, 140, 66), new(200, 74, 74), new(168, 58, 58),
        new(232, 138, 106), new(124, 124, 124), new(138, 46, 46), new(208, 106, 90), new(85, 85, 85),
    };

    /// <summary>
    /// These are WPF media colours rather than SKColor. TrophyCyan and RoomObservatoryAccent share
    /// one RGB value, as do TrophyPink and RoomArcadeAccent.
    /// </summary>
    internal static readonly Color TrophyIce = Color.FromRgb(191, 224, 255);
    internal static readonly Color TrophySteel = Color.FromRgb(201, 212, 232);
    internal static readonly Color TrophyGreen = Color.FromRgb(0, 200, 83);
    internal static readonly Color TrophyPink = Color.FromRgb(254, 1, 154);
    internal static readonly Color TrophyBlue = Color.FromRgb(90, 168, 255);
    internal static readonly Color TrophyViolet = Color.FromRgb(176, 106, 255);
    internal static readonly Color TrophyCyan = Color.FromRgb(34, 229, 229);
    internal static readonly Color TrophyAmber = Color.FromRgb(255, 184, 77);
    internal static readonly Color TrophyRed = Color.FromRgb(255, 59, 48);
    internal static readonly Color TrophyBronze = Color.FromRgb(192, 138, 90);

    internal static readonly Color RoomArmoryAccent = Color.FromRgb(143, 160, 90);
    internal static readonly Color RoomVeteransAccent = Color.FromRgb(169, 113, 74);
    internal static readonly Color RoomBlacksiteAccent = Color.FromRgb(74, 127, 255);
    internal static readonly Color RoomKeepAccent = Color.FromRgb(194, 69, 60);
    internal static readonly Color RoomObservatoryAccent = Color.FromRgb(34, 229, 229);
    internal static readonly Color RoomArcadeAccent = Color.FromRgb(254, 1, 154);

    // Live achievement filter (All / Unlocked / Claimable / Locked), applied to tiles in the UI only.
    private bool PassesAchievementFilter(AchievementTile t) => _achievementFilter switch
    {
        "Unlocked" => t.State == "claimed" || t.State == "claimable",
        "Claimable" => t.IsPendingClaim,
        "Locked" => t.State == "locked",
        _ => true,
    };

    // Order a shelf: trophies waiting for the player come first, then what they own
    // (newest first), then what is still out there. Locked trophies keep the curated
    // authored order - they carry none of the player's own history to sort by.
    internal static IEnumerable<AchievementTile> OrderForShelf(IEnumerable<AchievementTile> src) =>
        src.OrderBy(t => t.IsPendingClaim ? 0 : t.IsLocked ? 2 : 1)
           .ThenByDescending(t => t.UnlockedUtc ?? DateTime.MinValue);

    /// <summary>
    /// Tiles that pass both the live filter and the search are appended to the flat Achievements
    /// list. A group entry is added only when at least one tile survives, so an empty or fully
    /// filtered list adds nothing.
    /// </summary>
    private void AddGroup(string title, List<AchievementTile> items)
    {
        // OrderForShelf ranks pending claims 0, owned tiles 1 and locked tiles 2, then sorts by
        // newest unlock. LINQ ordering is stable, so locked tiles whose UnlockedUtc is null tie at
        // DateTime.MinValue and keep their input order.
        var shown = OrderForShelf(items.Where(t => PassesAchievementFilter(t) && MatchesAchievementSearch(t))).ToList();
        // The progress count uses every item, not just the shown ones. For example, 10 items with
        // 4 claimed or claimable under the "Locked" filter still show "4 / 10" above the 6 locked
        // tiles.
        var unlocked = items.Count(t => t.State == "claimed" || t.State == "claimable");
        var prog = items.Count > 0 ? $"{unlocked} / {items.Count}" : "";
        foreach (var t in shown) Achievements.Add(t);
        if (shown.Count > 0) AchievementGroups.Add(new AchievementGroup(title, prog, shown));
    }

    /// <summary>
    /// L and LString both pass the key straight to LocalizationManager.Tr and return the same
    /// result.
    /// </summary>
    internal static string L(string key) => LocalizationManager.Tr(key);

    internal static string LString(string key) => LocalizationManager.Tr(key);

    /// <summary>
    /// A plain display row for a removed entry; both strings default to empty when not set.
    /// </summary>
    public sealed class NonGameRemovalRow
    {
        public string Title { get; init; } = "";
        public string RemovedOn { get; init; } = "";
    }
}

/// <summary>
/// One slot in the master icon strip, holding either a prestige slot or a level slot, chosen by
/// IsPrestige.
/// </summary>
public sealed class MasterIconSlotItem
{
    public bool IsPrestige { get; }
    public int Index { get; }
    public string DisplayName { get; }
    public string TierLine { get; }
    public bool IsEarned { get; }
    public string StatusText { get; }
    public string ToolTipText { get; }
    /// <summary>
    /// Unearned slots dim to 0.22, the same as the prestige strip.
    /// </summary>
    public double SlotOpacity => IsEarned ? 1.0 : 0.22;
    /// <summary>
    /// Prestige slots always badge at level 1; level slots use their Index as the level.
    /// </summary>
    public int LevelForBadge => IsPrestige ? 1 : Index;
    /// <summary>
    /// For a prestige slot, Index 3 gives "prestige_emblem_3", and any index at or above
    /// PrestigeEmblemVisual.MasterTier gives "prestige_emblem_master". Level slots get an empty
    /// key.
    /// </summary>
    public string EmblemKeyForBadge => IsPrestige
        ? Index >= PrestigeEmblemVisual.MasterTier ? "prestige_emblem_master"
            : "prestige_emblem_" + Index
        : string.Empty;
    public MasterIconSlotItem(
        bool isPrestige, int index, string displayName, string tierLine,
        bool isEarned, string statusText, string toolTipText)
    {
        IsPrestige = isPrestige;
        Index = index;
        DisplayName = displayName;
        TierLine = tierLine;
        IsEarned = isEarned;
        StatusText = statusText;
        ToolTipText = toolTipText;
    }
}

/// <summary>
/// One slot in the level-track strip. Unlocked slots read at full brightness;
/// locked slots are dimmed.
/// </summary>
public sealed class LevelSlotItem
{
    public int Level { get; }

    public bool IsUnlocked { get; }

    public string DisplayName { get; }

    public string ToolTipText { get; }

    /// <summary>
    /// Locked level slots dim to 0.2, slightly further than the 0.22 used by the prestige and
    /// master strips.
    /// </summary>
    public double SlotOpacity => IsUnlocked ? 1.0 : 0.2;

    public LevelSlotItem(int level, bool isUnlocked, string displayName, string toolTipText)
    {
        Level = level;
        IsUnlocked = isUnlocked;
        DisplayName = displayName;
        ToolTipText = toolTipText;
    }
}

/// <summary>
/// One slot in the prestige-tier strip. Unlocked slots read at full brightness;
/// locked slots are dimmed, same as the level strip. Tier 11 and above is labelled
/// as the Master slot.
/// </summary>
public sealed class PrestigeSlotItem
{
    public int Tier { get; }

    /// <summary>Emblem key for the slot at this tier.</summary>
    public string EmblemKey { get; }

    public bool IsUnlocked { get; }

    public string DisplayName { get; }

    public string ToolTipText { get; }

    /// <summary>
    /// Defaults to false through the constructor's optional isCurrent parameter.
    /// </summary>
    public bool IsCurrent { get; }

    public double SlotOpacity => IsUnlocked ? 1.0 : 0.22;

    /// <summary>
    /// The "M" threshold is the master emblem cutoff, the same as in MasterIconSlotItem. Lower
    /// tiers are formatted in the current culture.
    /// </summary>
    public string TierLabel => Tier >= PrestigeEmblemVisual.MasterTier ? "M" : Tier.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// EmblemKey is stored as passed in. Unlike MasterIconSlotItem, it is not derived from the
    /// tier.
    /// </summary>
    public PrestigeSlotItem(int tier, string emblemKey, bool isUnlocked, string displayName, string toolTipText, bool isCurrent = false)
    {
        Tier = tier;
        EmblemKey = emblemKey;
        IsUnlocked = isUnlocked;
        DisplayName = displayName;
        ToolTipText = toolTipText;
        IsCurrent = isCurrent;
    }
}

/// <summary>
/// A row in the emblem picker. Key and DisplayName are fixed, and only IsEquipped can change after
/// construction.
/// </summary>
public sealed class EmblemPickerItem : INotifyPropertyChanged
{
    private bool _isEquipped;

    public string Key { get; }
    public string DisplayName { get; }
    public bool IsEquipped
    {
        get => _isEquipped;
        // PropertyChanged fires only when the value actually changes, so setting the current value
        // again raises no notification.
        set { if (_isEquipped != value) { _isEquipped = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEquipped))); } }
    }

    public EmblemPickerItem(string key, string displayName, bool isEquipped)
    {
        Key = key;
        DisplayName = displayName;
        // The constructor writes the backing field directly, so the initial state raises no
        // PropertyChanged event.
        _isEquipped = isEquipped;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
