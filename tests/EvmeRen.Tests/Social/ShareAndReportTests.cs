using EvmeRen.Helpers.Social;
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;
using EvmeRen.Tests.Services;
using EvmeRen.ViewModels.Social;
using Xunit;

namespace EvmeRen.Tests.Social;

/// <summary>
/// Share a card to a site: the dialog opens the site's compose page carrying the card's caption.
/// </summary>
public class SharePlatformTests
{
    [Fact]
    public void ComposePages_CarryTheEscapedCaptionWhereTheSiteTakesText()
    {
        const string caption = "I'm #4 on my friend board & climbing! playdeck.example";
        var escaped = Uri.EscapeDataString(caption);

        Assert.Equal("https://twitter.com/intent/tweet?text=" + escaped, SharePlatformUrlBuilder.BuildComposeUrl(SharePlatform.X, caption));
        Assert.Equal("https://www.reddit.com/submit?title=" + escaped, SharePlatformUrlBuilder.BuildComposeUrl(SharePlatform.Reddit, caption));
        Assert.EndsWith("&quote=" + escaped, SharePlatformUrlBuilder.BuildComposeUrl(SharePlatform.Facebook, caption));
        // Image-only sites open their upload page; the image goes by hand.
        Assert.Equal("https://www.instagram.com/", SharePlatformUrlBuilder.BuildComposeUrl(SharePlatform.Instagram, caption));
        Assert.Equal("https://www.tiktok.com/upload", SharePlatformUrlBuilder.BuildComposeUrl(SharePlatform.TikTok, caption));
        // Discord has no compose page; the card is posted through the program instead.
        Assert.Null(SharePlatformUrlBuilder.BuildComposeUrl(SharePlatform.Discord, caption));
        Assert.Equal("https://twitter.com/intent/tweet?text=", SharePlatformUrlBuilder.BuildComposeUrl(SharePlatform.X, null!));
    }
}

/// <summary>
/// The share card's caption: the page's caption text filled with its values, then the site.
/// </summary>
public class ShareCaptionTests
{
    [WindowsFact]
    public void Caption_FillsThePagesValuesAndEndsWithTheSite()
    {
        var card = new ShareContent { Title = "Rankings", CaptionKey = "I'm {0} on my {1} board!", CaptionArgs = new() { "#4", "friends" } };
        Assert.Equal("I'm #4 on my friends board! playdeck.example", new ShareDialogViewModel(card).Caption);

        // Too few values for the text: only the site is offered.
        var broken = new ShareContent { CaptionKey = "{0} and {1}", CaptionArgs = new() { "one" } };
        Assert.Equal("playdeck.example", new ShareDialogViewModel(broken).Caption);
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
