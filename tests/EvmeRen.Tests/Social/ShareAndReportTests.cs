using EvmeRen.Models.Social;
using EvmeRen.Services.Social;
using Xunit;

namespace EvmeRen.Tests.Social;

/// <summary>Share a card: what the rendered card prints for a page's share content.</summary>
public class ShareCardTests
{
    [Fact]
    public void LeaderboardCard_PrintsBannerTitleStatsAndPlayer()
    {
        var content = new ShareContent
        {
            Kind = ShareCardKind.LeaderboardRank,
            Title = "  #4  ",
            Subtitle = "Friend board",
            PlayerName = "Nova",
            AccentColorHex = "#FFD54A",
        };
        content.Stats.Add(new ShareStatLine("GameScore", "12,400"));
        content.Stats.Add(new ShareStatLine("Percentile", "Top 3%"));

        var card = ShareCardText.From(content);

        Assert.Equal("LEADERBOARD RANK", card.Banner);
        Assert.Equal("#4", card.Title);
        Assert.Equal("Friend board", card.Subtitle);
        Assert.Equal(new[] { ("GAMESCORE", "12,400"), ("PERCENTILE", "Top 3%") }, card.Stats.Select(s => (s.Label, s.Value)));
        Assert.Equal("Nova  ·  EvmeRen", card.Footer);
        Assert.Equal("#FFD54A", card.AccentHex);
    }

    [Fact]
    public void Card_DropsBlankStatsKeepsFourShortensLongTitlesAndFallsBackOnABadAccent()
    {
        var content = new ShareContent { Kind = ShareCardKind.NewsStory, Title = new string('a', 120), AccentColorHex = "green", PlayerName = " " };
        content.Stats.Add(new ShareStatLine("GAME", " "));
        for (int i = 0; i < 6; i++) content.Stats.Add(new ShareStatLine("S" + i, "v" + i));

        var card = ShareCardText.From(content);

        Assert.Equal(ShareCardText.MaxTitleLength, card.Title.Length);
        Assert.EndsWith("…", card.Title);
        Assert.Equal(new[] { "S0", "S1", "S2", "S3" }, card.Stats.Select(s => s.Label));
        Assert.Equal("EvmeRen", card.Footer);
        Assert.Equal(ShareCardText.DefaultAccent, card.AccentHex);
    }
}

/// <summary>
/// Report: the gate every report surface reads, filled from the server, from accepted reports and
/// from the reporting-permission push.
/// </summary>
public class ReportGateTests
{
    [Fact]
    public void Gate_RemembersReportsByOffenderAndContentAndFollowsTheServer()
    {
        var gate = ReportGate.Instance;
        gate.Reset();
        int raised = 0;
        EventHandler h = (_, _) => raised++;
        gate.StateChanged += h;
        try
        {
            var dm = new ReportRequest { Kind = ReportTargetKind.DirectMessage, OffenderPublicId = "Troll01", ContentId = "42" };
            Assert.False(gate.HasReported(dm));
            gate.MarkReported(dm);
            Assert.True(gate.HasReported(ReportTargetKind.DirectMessage, "troll01", "42"));
            // The same offender's other message, or the same id as another kind, is still open.
            Assert.False(gate.HasReported(ReportTargetKind.DirectMessage, "troll01", "43"));
            Assert.False(gate.HasReported(ReportTargetKind.User, "troll01"));
            Assert.False(gate.HasReported(ReportTargetKind.User, null));

            gate.SetCanReport(false);
            Assert.False(gate.CanReport);

            gate.Apply(new ReportGateSnapshot
            {
                CanReport = true,
                Reported = { new ReportRequest { Kind = ReportTargetKind.RigPhoto, OffenderPublicId = "Pic", ContentUrl = "https://cdn/rig.webp" } },
            });
            Assert.True(gate.CanReport);
            Assert.True(gate.HasReported(ReportTargetKind.RigPhoto, "pic", null, "https://cdn/rig.webp"));
            Assert.False(gate.HasReported(dm));
            Assert.Equal(3, raised);

            gate.Reset();
            Assert.False(gate.HasReported(ReportTargetKind.RigPhoto, "pic", null, "https://cdn/rig.webp"));
        }
        finally
        {
            gate.StateChanged -= h;
            gate.Reset();
        }
    }
}
