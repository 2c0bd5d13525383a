using System.Runtime.CompilerServices;
using System.Text.Json;
using EvmeRen.Helpers.Messaging;
using EvmeRen.Models.Messaging;
using Xunit;

namespace EvmeRen.Tests.Social;

/// <summary>
/// The team inbox: each stored message's subject and body are read as admin or referral notices
/// when they are one, and kept as their own text otherwise.
/// </summary>
public class MessageEnvelopeTests
{
    private static List<SystemMessage> Inbox([CallerFilePath] string here = "")
    {
        var json = File.ReadAllText(Path.Combine(Path.GetDirectoryName(here)!, "Data", "system-messages.json"));
        return JsonSerializer.Deserialize<List<SystemMessage>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    [Fact]
    public void InboxFile_EachBodyIsReadAsItsNoticeOrLeftAsText()
    {
        var inbox = Inbox();
        Assert.Equal(7, inbox.Count);

        Assert.True(AdminMessageEnvelope.TryParse(inbox[0].Body, out var credit));
        Assert.Equal("admin_cr_add", credit.T);
        Assert.Equal(("Mara", "moderator", 1500L, "Tournament prize"), (credit.AdminName, credit.AdminPill, credit.Value, credit.Reason));
        // An offset time is moved to UTC.
        Assert.Equal(new DateTime(2025, 3, 1, 16, 30, 0, DateTimeKind.Utc), credit.WhenUtc);
        Assert.True(AdminMessageEnvelope.TryParse(inbox[0].Subject, out var creditSubject));
        Assert.Equal("admin_cr_subj", creditSubject.T);

        Assert.True(ReferralMessageEnvelope.TryParse(inbox[2].Body, out var reward));
        Assert.Equal(("Lena", "lena_plays", 500L, 20L, 250L, 2500L), (reward.RefereeName, reward.RefereeUsername, reward.Cr, reward.Gs, reward.Xp, reward.CrTotal));
        Assert.False(AdminMessageEnvelope.TryParse(inbox[2].Body, out _));

        // HTML, an unknown notice kind and a cut-off body are all ordinary messages.
        foreach (var plain in new[] { inbox[4], inbox[5], inbox[6] })
        {
            Assert.False(AdminMessageEnvelope.TryParse(plain.Body, out var a));
            Assert.False(a.IsAdminAction);
            Assert.False(ReferralMessageEnvelope.TryParse(plain.Body, out var r));
            Assert.False(r.IsReferral);
        }
    }

    [Fact]
    public void AdminNotice_FractionalAmountAndEmptyCustomDurationReadAsAbsent()
    {
        Assert.True(AdminMessageEnvelope.TryParse(Inbox()[1].Body, out var pro));
        Assert.Equal(0, pro.Value);
        Assert.Null(pro.DurationCustom);
        Assert.Equal("custom", pro.DurationLabel);
        Assert.Equal("", pro.Reason);
    }

    [Fact]
    public void AdminBody_SplitsAroundOnePillWithTheAmountAsItsOwnSegment()
    {
        Assert.True(AdminMessageEnvelope.TryParse(Inbox()[0].Body, out var credit));
        var segments = AdminMessageLocalizer.SplitBodySegments(credit);
        Assert.Single(segments, s => s.IsPill);
        Assert.DoesNotContain(segments, s => s.Text.Contains('\u0001'));
    }

    [Fact]
    public void ReferralReward_BodyNamesTheFriendAndPaintsEachCurrency()
    {
        var inbox = Inbox();
        Assert.True(ReferralMessageEnvelope.TryParse(inbox[2].Body, out var reward));
        var body = ReferralMessageLocalizer.BuildBody(reward);
        Assert.StartsWith("Lena (@lena_plays) signed up with your invite", body);
        Assert.Contains("2,500 / 10,000 CR", body);

        var segments = ReferralMessageLocalizer.BuildRewardSegments(reward);
        Assert.Equal(new[] { "500 CR", "2,500 / 10,000 CR" }, segments.Where(s => s.IsCr).Select(s => s.Text));
        Assert.Equal("20 GS", Assert.Single(segments, s => s.IsGs).Text);
        Assert.Equal("250 XP", Assert.Single(segments, s => s.IsXp).Text);

        // Other referral kinds have no coloured segments and a plain body.
        Assert.True(ReferralMessageEnvelope.TryParse(inbox[3].Body, out var granted));
        Assert.Empty(ReferralMessageLocalizer.BuildRewardSegments(granted));
        Assert.Contains("Tom", ReferralMessageLocalizer.BuildBody(granted));
    }
}
