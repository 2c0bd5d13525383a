using System.Text;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.Helpers;

/// <summary>
/// The icon and display name of an activity type, for the overlay's recent-activity rows: the name
/// is the type's own name in words ("GameLaunched" reads "Game launched"), the icon an emoji by kind.
/// </summary>
public static class CareerActivityFormatter
{
    public static string GetActivityTypeIcon(ActivityType type) => type switch
    {
        ActivityType.AchievementUnlocked or ActivityType.GameHundredPercented => "🏆",
        ActivityType.GameMarkedComplete or ActivityType.GameCompletedHistory or ActivityType.BacklogItemCompleted => "✅",
        ActivityType.LevelUp or ActivityType.LifetimeMilestone or ActivityType.GamePlaytimeMilestone => "⭐",
        ActivityType.ChallengeCompleted or ActivityType.ChallengeProgressUpdated => "🎯",
        ActivityType.StorePurchase or ActivityType.DailyRewardClaimed or ActivityType.RolloverBankPayout
            or ActivityType.WeeklyActiveBonus or ActivityType.MonthlyActiveBonus or ActivityType.QuarterlyActiveBonus
            or ActivityType.WeekendBonusClaim or ActivityType.MorningClaim or ActivityType.EveningClaim => "💰",
        ActivityType.LeaderboardTopTen or ActivityType.LeaderboardTopThree or ActivityType.LeaderboardFirstPlace => "🥇",
        ActivityType.ScreenshotCaptured or ActivityType.ScreenshotFavorited or ActivityType.CaptureTagged => "📷",
        ActivityType.SpeedrunRunCompleted => "⏱",
        ActivityType.PlatformConnected => "🔗",
        ActivityType.FriendInviteAccepted or ActivityType.SocialInteraction => "👥",
        ActivityType.JournalEntryCreated or ActivityType.JournalEntryWritten or ActivityType.GameReviewWritten
            or ActivityType.StickyNoteCreated => "📝",
        _ when type.ToString().StartsWith("Game", System.StringComparison.Ordinal) => "🎮",
        _ => "•",
    };

    public static string FormatActivityTypeName(ActivityType type)
    {
        string name = type.ToString();
        var sb = new StringBuilder(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            bool wordStart = i > 0 && (char.IsUpper(c) && !char.IsUpper(name[i - 1]) || char.IsDigit(c) && !char.IsDigit(name[i - 1]));
            if (wordStart) sb.Append(' ');
            sb.Append(i == 0 ? c : wordStart && char.IsUpper(c) ? char.ToLowerInvariant(c) : c);
        }
        return LocalizationManager.Tr(sb.ToString());
    }
}
