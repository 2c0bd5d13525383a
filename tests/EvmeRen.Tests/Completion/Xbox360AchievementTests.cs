using System.Runtime.CompilerServices;
using EvmeRen.Services.Platform.Xbox;
using Xunit;

namespace EvmeRen.Tests.Completion;

/// <summary>Xbox 360 achievement lists and title history read from the legacy contract's bodies.</summary>
public class Xbox360AchievementTests
{
    [Fact]
    public void A_legacy_list_maps_earned_state_icons_and_unlock_times()
    {
        var result = Xbox360AchievementListClient.Parse(ReadSample(), "1297287449");

        Assert.Equal(Xbox360AchievementListClient.FetchStatus.Ok, result.Status);
        var earned = result.Entries[0];
        Assert.Equal("1", earned.Id);
        Assert.True(earned.IsEarned);
        Assert.Equal(new DateTime(2011, 6, 2, 20, 15, 0, DateTimeKind.Utc), earned.UnlockedAt!.Value.ToUniversalTime());
        // The icon is built from the title id and the image id, both in hex.
        Assert.Equal("https://image-ssl.xboxlive.com/global/t.4d530919/ach/0/21", earned.EarnedIconUrl);
        var locked = result.Entries[1];
        Assert.False(locked.IsEarned);
        Assert.True(locked.IsHidden);
        Assert.Null(locked.UnlockedAt);
        Assert.Equal("Keep playing to unlock", locked.Description);
        Assert.Equal(string.Empty, locked.EarnedIconUrl);
    }

    [Fact]
    public void An_empty_list_is_none_and_a_broken_body_is_an_error()
    {
        Assert.Equal(Xbox360AchievementListClient.FetchStatus.None, Xbox360AchievementListClient.Parse("{\"achievements\":[]}", "1").Status);
        Assert.Equal(Xbox360AchievementListClient.FetchStatus.Error, Xbox360AchievementListClient.Parse("{ not json", "1").Status);
        Assert.Empty(Xbox360AchievementListClient.Parse("", "1").Entries);
    }

    [Fact]
    public void The_history_keeps_only_xbox_360_titles_with_their_earned_counts()
    {
        var titles = Xbox360HistoryClient.ParseTitles("""
            { "titles": [
              { "titleId": 1297287449, "name": "Halo 3", "platform": "Xbox360", "earnedAchievements": 12, "currentGamerscore": 250, "maxGamerscore": 1000 },
              { "titleId": 219630713, "name": "Forza Horizon", "platform": "Durango", "earnedAchievements": 3 } ] }
            """);

        var halo = Assert.Single(titles);
        Assert.Equal("1297287449", halo.TitleId);
        Assert.True(halo.IsXbox360);
        Assert.Equal(12, halo.UnlockedAchievementCount);
        Assert.Equal(1000, halo.TotalGamerscore);
        // The legacy history has no achievement total; the sync backfills it per game.
        Assert.Equal(0, halo.TotalAchievementCount);
    }

    private static string ReadSample([CallerFilePath] string here = "")
        => File.ReadAllText(Path.Combine(Path.GetDirectoryName(here)!, "xbox360-achievements.json"));
}
