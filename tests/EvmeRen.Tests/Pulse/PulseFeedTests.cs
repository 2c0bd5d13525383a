using System.Text.Json;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;
using Xunit;

namespace EvmeRen.Tests.Pulse;

public class PulseFeedTests
{
    private static PulseFeedSnapshot Feed() =>
        JsonSerializer.Deserialize<PulseFeedSnapshot>(PulseTestData.Read("feed.json"), PulseTestData.ServerJson)!;

    private static long[] Ids(IEnumerable<PulseWireStory> stories) => stories.Select(s => s.Id).ToArray();

    [Fact]
    public void Feed_parses_and_rotation_keeps_the_six_newest_pinned_and_turns_the_rest()
    {
        var feed = Feed();
        Assert.True(feed.Ok);
        Assert.True(feed.Targeted);
        Assert.Equal(new[] { "hades ii" }, feed.Hero!.GameTags);
        Assert.Equal(4, feed.Hero.ReadMinutes);
        Assert.Equal(499, feed.Deals[0].SalePriceCents);
        Assert.Equal(2999, feed.FreeGames[0].WorthCents);
        Assert.Equal(new DateTime(2025, 3, 11, 0, 0, 0, DateTimeKind.Utc), feed.Coupons[0].EndsUtc!.Value.ToUniversalTime());

        var rotated = PulseStoryRotation.Rotate(feed, deepPool: null, offset: 1)!;

        // Story 10 has no link and is dropped; story 1 sits in both Top and Latest and counts once.
        Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6, 8, 9, 7 }, Ids(rotated.Latest));
        Assert.Equal(Ids(rotated.Latest), Ids(rotated.Top));
        Assert.NotSame(rotated.Latest, rotated.Top);
        // Everything but the story lists is carried over as it came.
        Assert.Same(feed.Deals, rotated.Deals);
        Assert.Same(feed.Hero, rotated.Hero);
    }

    [Theory]
    [InlineData(-1, new long[] { 9, 7, 8 })]
    [InlineData(3, new long[] { 7, 8, 9 })]
    [InlineData(5, new long[] { 9, 7, 8 })]
    public void Refresh_offsets_wrap_around_the_rotating_tail(int offset, long[] tail)
    {
        var rotated = PulseStoryRotation.Rotate(Feed(), null, offset)!;
        Assert.Equal(tail, Ids(rotated.Latest.Skip(PulseStoryRotation.PinnedFresh)));
    }

    [Fact]
    public void Rotation_leaves_a_short_feed_as_it_is_and_adds_the_deep_pool_once()
    {
        var small = new PulseFeedSnapshot
        {
            Latest = Enumerable.Range(1, 7).Select(i => new PulseWireStory { Id = i, Link = "https://x/" + i }).ToList(),
        };
        Assert.Same(small, PulseStoryRotation.Rotate(small, null, 3));

        var deep = new[]
        {
            new PulseWireStory { Id = 7, Link = "https://x/7", PublishedUtc = DateTime.UtcNow },
            new PulseWireStory { Id = 50, Link = "https://x/50", PublishedUtc = DateTime.UtcNow.AddDays(-9) },
        };
        var merged = PulseStoryRotation.Rotate(small, deep, 0)!;
        Assert.Equal(8, merged.Latest.Count);
        Assert.Single(merged.Latest, s => s.Id == 7);
    }
}
