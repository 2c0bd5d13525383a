/*
 * The user's own rank, GapToNext and percentile, together with the play-together entries, feed
 * items and leaderboard rows for one hub view.
 */
namespace EvmeRen.Models.Social;

public class SocialHubSnapshot
{
    public int SelfRank { get; set; }
    public long GapToNext { get; set; }
    public double SelfPercentile { get; set; }
    public List<PlayTogetherEntry> PlayTogether { get; set; } = new();
    public List<SocialFeedItem> Feed { get; set; } = new();
    public List<FriendBoardRow> Board { get; set; } = new();
}
