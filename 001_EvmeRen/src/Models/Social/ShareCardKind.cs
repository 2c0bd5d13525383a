/*
 * Nine share-card kinds and six share platforms, each enum numbered from 0 in declaration order.
 */
namespace EvmeRen.Models.Social
{
    public enum ShareCardKind
    {
        Achievement,
        LeaderboardRank,
        Profile,
        Session,
        RetroComplete,
        SpeedrunPb,
        YearInReview,
        GameAdded,
        NewsStory,
    }

    public enum SharePlatform
    {
        X,
        Reddit,
        Facebook,
        Instagram,
        TikTok,
        Discord,
    }
}
