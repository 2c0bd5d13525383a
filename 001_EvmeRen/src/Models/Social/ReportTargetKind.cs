/*
 * Eight kinds of reportable target, numbered from User 0 to LeaderboardRow 7.
 */
namespace EvmeRen.Models.Social
{
    public enum ReportTargetKind
    {
        User,
        DirectMessage,
        RigPhoto,
        Avatar,
        ProfileBanner,
        ProfileBackground,
        ProfileText,
        LeaderboardRow,
    }
}
