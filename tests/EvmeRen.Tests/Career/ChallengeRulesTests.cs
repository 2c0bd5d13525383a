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
}
