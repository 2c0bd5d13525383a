using EvmeRen.Helpers;
using Xunit;

namespace EvmeRen.Tests.Career;

public class CareerXpTests
{
    [Fact]
    public void Xp_earned_climbs_levels_up_to_55_at_the_band_then_at_a_steady_cost()
    {
        const long band = 500_000;
        Assert.Equal(0, CareerXpHelper.XpForLevelInBand(1, band));
        Assert.Equal(0, CareerXpHelper.XpForLevelInBand(-3, band));
        Assert.Equal(band, CareerXpHelper.XpForLevelInBand(55, band));

        long previous = 0, previousStep = 0;
        for (int level = 2; level <= 55; level++)
        {
            long xp = CareerXpHelper.XpForLevelInBand(level, band);
            Assert.True(xp - previous > previousStep, $"level {level} should cost more than the one before");
            previousStep = xp - previous;
            previous = xp;
        }
        long lastStep = previousStep;
        for (int level = 56; level <= 80; level++)
        {
            long xp = CareerXpHelper.XpForLevelInBand(level, band);
            Assert.Equal(lastStep, xp - previous);
            previous = xp;
        }
    }

    [Fact]
    public void A_missing_band_falls_back_to_the_default_and_a_bigger_band_scales_every_level()
    {
        Assert.Equal(CareerXpHelper.XpForLevel(30), CareerXpHelper.XpForLevelInBand(30, 0));
        Assert.Equal(CareerXpHelper.XpForLevel(30), CareerXpHelper.XpForLevelInBand(30, -1));
        Assert.Equal(CareerXpHelper.DefaultXpTo55, CareerXpHelper.XpTo55(3));
        Assert.InRange(CareerXpHelper.XpForLevelInBand(30, 1_000_000) - 2 * CareerXpHelper.XpForLevelInBand(30, 500_000), -1, 1);
    }

    [Fact]
    public void Prestige_starts_at_level_56_and_every_tier_has_its_first_level()
    {
        Assert.Equal(0, CareerXpHelper.PrestigeForLevel(1));
        Assert.Equal(0, CareerXpHelper.PrestigeForLevel(55));
        Assert.Equal(1, CareerXpHelper.PrestigeForLevel(56));
        Assert.Equal(1, CareerXpHelper.PrestigeForLevel(56 + CareerXpHelper.LevelsPerPrestige - 1));
        Assert.Equal(2, CareerXpHelper.PrestigeForLevel(56 + CareerXpHelper.LevelsPerPrestige));
        Assert.Equal(1, CareerXpHelper.LevelForPrestige(0));
        for (int tier = 1; tier <= 11; tier++)
        {
            int first = CareerXpHelper.LevelForPrestige(tier);
            Assert.Equal(tier, CareerXpHelper.PrestigeForLevel(first));
            Assert.Equal(tier - 1, CareerXpHelper.PrestigeForLevel(first - 1));
        }
    }
}
