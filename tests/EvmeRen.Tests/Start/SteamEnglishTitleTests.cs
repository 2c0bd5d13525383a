using EvmeRen.Helpers;
using Xunit;

namespace EvmeRen.Tests.Start;

/// <summary>The foreign-name heal: which Steam names count as another script, and a bad app id.</summary>
public class SteamEnglishTitleTests
{
    [Theory]
    [InlineData("Ведьмак 3", true)]
    [InlineData("ファイナルファンタジーXIV", true)]
    [InlineData("Pokémon Café Mix", false)]
    [InlineData("", false)]
    public void LooksForeign_OnlyLettersOutsideLatinCount(string name, bool expected)
        => Assert.Equal(expected, SteamEnglishTitleResolver.LooksForeign(name));

    [Fact]
    public async Task ResolveAsync_KeepsTheName_WhenTheAppIdIsNotANumber()
        => Assert.Equal("Ведьмак 3", await SteamEnglishTitleResolver.ResolveAsync("not-an-id", "Ведьмак 3"));
}
