/*
 * Eleven small enums for how a profile looks and who sees it: background, panels, embeds, links,
 * density, chart, corners, banner, badge size and privacy.
 */
namespace EvmeRen.Models.Profile
{
    public enum ProfileBackgroundMode { Default, Solid, Gradient, Image }
    public enum ProfilePanelKind { Identity, Battlestation, Mastery, HallOfFame, Spotlight, Activity, Links, Embeds }
    /// <summary>
    /// Unknown is 0, so an embed kind left at its default value reads as Unknown and not as
    /// YouTube.
    /// </summary>
    public enum ProfileEmbedKind { Unknown, YouTube, Twitch }
    public enum ProfileEmbedTarget { Video, Clip, Channel }
    public enum ProfileLinkKind { Website, YouTube, Twitch, Twitter, Discord, Steam, GitHub, Kick, TikTok, Instagram }
    public enum ProfileDensity { Compact, Comfortable }
    public enum ProfileChartStyle { Donut, Bars, Off }
    public enum ProfileCornerStyle { Cut, Rounded, Square }
    public enum ProfileBannerStyle { None, AccentWash, GameArt }
    public enum ProfileBadgeSize { Small, Medium, Large }
    public enum ProfilePrivacy { Everyone, FriendsOnly, Hidden }
}
