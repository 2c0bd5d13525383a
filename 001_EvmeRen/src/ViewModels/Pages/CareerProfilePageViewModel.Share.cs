using EvmeRen.Commands;
using EvmeRen.Helpers.Social;
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// Share-card commands for the career profile.
/// Kept in their own partial so the main view model stays focused on
/// tabs / sync / themes, and so sharing can be reasoned about on its own.
/// </summary>
public sealed partial class CareerProfilePageViewModel
{
    private void InitShareCommands()
    {
        ShareRankCommand = new RelayCommand(_ => ShareRank());
        ShareProfileCommand = new RelayCommand(_ => ShareProfile());
    }

    /// <summary>
    /// Share the player's leaderboard rank, with the score and, when known,
    /// the percentile.
    /// </summary>
    private void ShareRank()
    {
        // The resolver picks the avatar for the rank card; ShareProfile below picks its own, local
        // path first, then AvatarPath.
        var avatar = ShareAvatarResolver.ResolveSelfAvatar(LocalAvatarPath, AvatarPath);
        // A blank display name is passed as null so the card gets no name at all rather than an
        // empty one.
        var name = string.IsNullOrWhiteSpace(DisplayName) ? null : DisplayName;

        var content = new ShareContent
        {
            Kind = ShareCardKind.LeaderboardRank,
            Title = LeaderboardRankPill,
            Subtitle = L("Share_Subtitle_LeaderboardRank"),
            ImagePath = avatar,
            PlayerName = name,
            AccentColorHex = "#00C853",
            CaptionKey = "Share_Caption_LeaderboardRank",
        };
        // Caption arguments are positional: the rank pill first, then the score label, in the
        // order the caption key expects.
        content.CaptionArgs.Add(LeaderboardRankPill);
        content.CaptionArgs.Add(L("CareerLeaderboardsTab_LeaderboardScore"));

        content.Stats.Add(new ShareStatLine(
            L("CareerLeaderboardsTab_LeaderboardScore"),
            LeaderboardScore.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)));
        // The percentile line is added only when a percentile is known, so the card never shows an
        // empty value.
        if (YourPercentile is not null)
        {
            content.Stats.Add(new ShareStatLine(
                L("CareerLeaderboardsTab_Percentile"), YourPercentileDisplay));
        }

        // If the share service is not registered the request is dropped silently.
        App.Services?.GetService<ShareService>()?.RequestShare(content);
    }

    /// <summary>
    /// Share the player's profile: name, level, GameScore, CR and rank.
    /// </summary>
    private void ShareProfile()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Prefer the local avatar file, fall back to AvatarPath, and send null when both are
        // blank.
        var avatar = !string.IsNullOrWhiteSpace(LocalAvatarPath) ? LocalAvatarPath
                   : string.IsNullOrWhiteSpace(AvatarPath) ? null : AvatarPath;

        var content = new ShareContent
        {
            Kind = ShareCardKind.Profile,
            Title = DisplayName,
            Subtitle = L("Share_Subtitle_Profile"),
            ImagePath = avatar,
            AccentColorHex = "#00C853",
            CaptionKey = "Share_Caption_Profile",
        };
        // Caption arguments are positional: level first, then GameScore with group separators,
        // e.g. 12345 becomes "12,345" in en-US.
        content.CaptionArgs.Add(Level.ToString(culture));
        content.CaptionArgs.Add(Gs.ToString("N0", culture));

        content.Stats.Add(new ShareStatLine(L("CareerProfilePage_Level"), Level.ToString(culture)));
        // The "CR" label is passed as is, not through L.
        content.Stats.Add(new ShareStatLine("CR", Cr.ToString("N0", culture)));
        content.Stats.Add(new ShareStatLine(L("CareerProfilePage_GameScore"), Gs.ToString("N0", culture)));
        content.Stats.Add(new ShareStatLine(L("RankingsPage_Rank"), LeaderboardRankPill));

        App.Services?.GetService<ShareService>()?.RequestShare(content);
    }
}
