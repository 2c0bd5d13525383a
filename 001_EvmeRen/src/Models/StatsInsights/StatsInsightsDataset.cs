/*
 * Plain init-only classes that carry stats-insights rows for display: nearly unlocked entries in
 * raw and preformatted form, newest added games, online friends and recent messages. String fields
 * default to empty or a placeholder, so bindings never receive null for them. Friend and message
 * rows derive an unread badge from UnreadCount, capping its text at "99+". Nothing here computes
 * or formats values; whoever builds a row fills every field.
 */
using System.Windows;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Models.StatsInsights;

/// <summary>
/// Raw numbers; ProgressPercent is stored rather than derived from Current and Target, so the
/// producer keeps the three consistent.
/// </summary>
public sealed class AlmostUnlockedInfo
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public long Current { get; init; }
    public long Target { get; init; }
    public int ProgressPercent { get; init; }
    public long CrValue { get; init; }
}

/// <summary>
/// Display counterpart whose CrText and ProgressText arrive already formatted.
/// </summary>
public sealed class AlmostUnlockedRow
{
    public int ProgressPercent { get; init; }
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string CrText { get; init; } = string.Empty;
    public string ProgressText { get; init; } = string.Empty;
}

public sealed class NewestAddedItem
{
    public GameData Game { get; init; } = new();
    public string Title { get; init; } = string.Empty;
    public string? CoverPath { get; init; }
    public string AddedDisplay { get; init; } = string.Empty;
    public string ReleaseDate { get; init; } = string.Empty;
    public string ReleasedDisplay { get; init; } = string.Empty;
    /// <summary>
    /// "?" stands in when no initial is given; the cover fallback stays hidden unless the producer
    /// sets it Visible.
    /// </summary>
    public string Initial { get; init; } = "?";
    public Visibility CoverFallbackVisibility { get; init; } = Visibility.Collapsed;
}

public sealed class OnlineFriendRow
{
    public string PublicId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    /// <summary>
    /// Presence defaults to "online", while the Transparent brush draws no indicator until a brush
    /// is set.
    /// </summary>
    public string Presence { get; init; } = "online";
    public Brush PresenceBrush { get; init; } = Brushes.Transparent;
    public string? AvatarPath { get; init; }
    public int UnreadCount { get; init; }
    public bool HasUnread => UnreadCount > 0;
    /// <summary>
    /// A count of 5 shows "5" and any count from 100 up shows "99+".
    /// </summary>
    public string UnreadText => UnreadCount > 99 ? "99+" : UnreadCount.ToString();
    /// <summary>
    /// Level starts at 1 rather than 0 when not set.
    /// </summary>
    public int Level { get; init; } = 1;
    public bool IsPro { get; init; }
    public bool IsFounder { get; init; }
    public bool IsAdmin { get; init; }
    public bool IsModerator { get; init; }
    public int Prestige { get; init; }
}

public sealed class RecentMessageRow
{
    public string PublicId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Preview { get; init; } = string.Empty;
    public string WhenText { get; init; } = string.Empty;
    public int UnreadCount { get; init; }
    public bool HasUnread => UnreadCount > 0;
    /// <summary>
    /// Same badge rule as friend rows: 150 unread shows "99+".
    /// </summary>
    public string UnreadText => UnreadCount > 99 ? "99+" : UnreadCount.ToString();
    public int Level { get; init; } = 1;
    public bool IsPro { get; init; }
    public bool IsFounder { get; init; }
    public bool IsAdmin { get; init; }
    public bool IsModerator { get; init; }
    public int Prestige { get; init; }
}
