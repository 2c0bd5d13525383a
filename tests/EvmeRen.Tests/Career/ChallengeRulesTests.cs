using EvmeRen.Models;
using EvmeRen.Services.Career;
using Xunit;

namespace EvmeRen.Tests.Career;

public class ChallengeRulesTests
{
    [Fact]
    public void A_challenge_is_gated_by_its_own_key_first_then_by_its_activity()
    {
        Assert.Equal("speedrun_page_unlocked", ChallengeGating.RequiredEntitlementFor(ActivityType.SpeedrunRunCompleted));
        Assert.Null(ChallengeGating.RequiredEntitlementFor(ActivityType.AppOpened));

        var own = new Challenge { RequiredActivity = ActivityType.SpeedrunRunCompleted, RequiredEntitlementKey = "journal_page_unlocked" };
        Assert.Equal("journal_page_unlocked", ChallengeGating.EffectiveKey(own));
        var blank = new Challenge { RequiredActivity = ActivityType.GameMarkedComplete, RequiredEntitlementKey = "" };
        Assert.Equal("completed_page_unlocked", ChallengeGating.EffectiveKey(blank));
    }

    [Fact]
    public void The_permanent_catalog_holds_every_family_once_with_unique_keys_and_rewards_rising_by_tier()
    {
        var all = PermanentChallengeCatalog.All;
        Assert.Same(all, PermanentChallengeCatalog.All);
        Assert.Equal(all.Count, PermanentChallengeCatalog.Count);
        Assert.Equal(all.Count, all.Select(c => c.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.All(all, c => Assert.True(c.RequiredCount > 0, c.Key));

        string[] tiers = { "normal", "hard", "legendary", "confidential" };
        for (int i = 1; i < tiers.Length; i++)
        {
            var lower = all.Where(c => c.Tier == tiers[i - 1]).Max(c => c.RewardXp);
            var higher = all.Where(c => c.Tier == tiers[i]).Min(c => c.RewardXp);
            Assert.True(higher > lower, $"{tiers[i]} should pay more than {tiers[i - 1]}");
        }
        Assert.All(all.Where(c => c.Tier == "confidential"), c => Assert.True(c.IsConfidential, c.Key));
    }

    [Fact]
    public void Each_day_draws_the_same_three_challenges_paid_by_difficulty_and_a_holiday_takes_the_hard_ones_place()
    {
        int year = DateTime.Now.Year;
        var day = ChallengeCatalogGenerator.GetChallengesForDate(new DateTime(year, 8, 20, 18, 30, 0));
        var again = ChallengeCatalogGenerator.GetChallengesForDate(new DateTime(year, 8, 20));
        Assert.Equal(day.Select(c => (c.Id, c.Title)), again.Select(c => (c.Id, c.Title)));
        Assert.Equal(new[] { ChallengeDifficulty.Easy, ChallengeDifficulty.Medium, ChallengeDifficulty.Hard }, day.Select(c => c.Difficulty));
        Assert.True(day[0].LevelXPReward < day[1].LevelXPReward && day[1].LevelXPReward < day[2].LevelXPReward);
        Assert.All(day, c => Assert.True(c.RequiredCount > 0 && !c.IsHolidaySpecial, c.Id));

        var christmas = ChallengeCatalogGenerator.GetChallengesForDate(new DateTime(year, 12, 25));
        Assert.Equal(3, christmas.Count);
        Assert.Equal(("Christmas", $"{year}-12-25-H"), (christmas[0].HolidayName, christmas[0].Id));
        Assert.Equal(new[] { ChallengeDifficulty.Easy, ChallengeDifficulty.Medium }, christmas.Skip(1).Select(c => c.Difficulty));
    }
}
