using EvmeRen.Models.Career;
using EvmeRen.Services.Career;
using Xunit;

namespace EvmeRen.Tests.Career;

[Collection(TrophySnapshotCollection.Name)]
public class TrophyEarnTests
{
    private static TrophyEarnSnapshot With(int level = 1, long? rank = null, double playtimeHours = 0) =>
        TrophyEarnSnapshot.Empty with { Level = level, BestGlobalRank = rank, PlaytimeHours = playtimeHours };

    [Fact]
    public void Trophies_are_earned_as_the_profile_grows_and_counted_in_the_tally()
    {
        try
        {
            TrophyObjectEarnEvaluator.SetSnapshot(null);
            var (earnedAtStart, total) = TrophyObjectEarnEvaluator.Tally();
            Assert.Equal(TrophyEarnRules.All.Count, total);

            TrophyObjectEarnEvaluator.SetSnapshot(new TrophyEarnSnapshot(int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue,
                int.MaxValue, double.MaxValue, double.MaxValue, long.MaxValue, long.MaxValue, long.MaxValue, long.MaxValue,
                int.MaxValue, long.MaxValue, BestGlobalRank: 1));
            var (earnedAtTop, _) = TrophyObjectEarnEvaluator.Tally();
            Assert.True(earnedAtTop > earnedAtStart);
            // Only the rules whose metric nobody measures stay out of reach.
            Assert.Equal(total - TrophyEarnRules.UntrackedCount, earnedAtTop);
            Assert.True(TrophyObjectEarnEvaluator.IsEarned("Trinket.ChampionshipCup"));
        }
        finally { TrophyObjectEarnEvaluator.SetSnapshot(null); }
    }

    [Fact]
    public void Rank_rules_are_met_from_below_and_never_without_a_rank()
    {
        try
        {
            var top10 = new TrophyEarnCondition(TrophyEarnMetric.GlobalRankAtMost, 10);
            TrophyObjectEarnEvaluator.SetSnapshot(With(rank: 7));
            Assert.True(TrophyObjectEarnEvaluator.Meets(top10));
            TrophyObjectEarnEvaluator.SetSnapshot(With(rank: 11));
            Assert.False(TrophyObjectEarnEvaluator.Meets(top10));
            TrophyObjectEarnEvaluator.SetSnapshot(With(rank: null));
            Assert.False(TrophyObjectEarnEvaluator.Meets(top10));

            var level25 = new TrophyEarnCondition(TrophyEarnMetric.Level, 25);
            TrophyObjectEarnEvaluator.SetSnapshot(With(level: 25));
            Assert.True(TrophyObjectEarnEvaluator.Meets(level25));
            TrophyObjectEarnEvaluator.SetSnapshot(With(level: 24));
            Assert.False(TrophyObjectEarnEvaluator.Meets(level25));
            Assert.False(TrophyObjectEarnEvaluator.Meets(TrophyEarnCondition.NotTracked));
        }
        finally { TrophyObjectEarnEvaluator.SetSnapshot(null); }
    }

    [Fact]
    public void Rules_are_found_by_art_key_with_one_trinket_prefix_and_exact_case()
    {
        Assert.NotNull(TrophyEarnRules.For("ChampionshipCup"));
        Assert.Same(TrophyEarnRules.For("ChampionshipCup"), TrophyEarnRules.For("Trinket.ChampionshipCup"));
        Assert.Null(TrophyEarnRules.For("trinket.ChampionshipCup"));
        Assert.Null(TrophyEarnRules.For("championshipcup"));
        Assert.Null(TrophyEarnRules.For("  "));
        Assert.Null(TrophyEarnRules.For("Trinket."));
    }
}

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class TrophySnapshotCollection
{
    public const string Name = "trophy snapshot";
}
