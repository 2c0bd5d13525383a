using System.Globalization;
using EvmeRen.Helpers;
using Xunit;

namespace EvmeRen.Tests.Core;

public class HelperRulesTests
{
    [Fact]
    public void MoneyAndScores_ReadStoredTextLeniently()
    {
        var saved = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
            Assert.True(MoneyText.TryParse("$1,299.99", out var price));
            Assert.Equal(1299.99m, price);
            Assert.True(MoneyText.TryParseToCents("19.995", out var cents));
            Assert.Equal(20.00m, cents);
            Assert.False(MoneyText.TryParse("Free", out _));
            Assert.Equal("Free", MoneyText.FormatPriceString("Free"));
            Assert.Equal("$5.00", MoneyText.FormatPriceString("5"));
        }
        finally { CultureInfo.CurrentCulture = saved; }

        Assert.True(MetacriticScore.IsKnown(" 85 "));
        Assert.False(MetacriticScore.IsKnown("N/A"));
        Assert.False(MetacriticScore.IsKnown("0"));
        Assert.True(StaffRole.IsStaff("Moderator"));
        Assert.False(StaffRole.IsAdmin("user"));
    }
}
