using EvmeRen.Helpers;
using Xunit;

namespace EvmeRen.Tests.Core;

/// <summary>The one search rule every list filter shares.</summary>
public class SearchTermsTests
{
    [Fact]
    public void EveryTermMustAppear_InAnyField_IgnoringCaseAndAccents()
    {
        var terms = SearchTerms.Parse("  pokemon  RED ");
        Assert.Equal(new[] { "pokemon", "red" }, terms.Tokens);
        Assert.True(terms.Matches("Pokémon", "Red Version"));
        Assert.False(terms.Matches("Pokémon Blue", "Game Boy"));

        var state = terms.Begin();
        Assert.False(state.Add("Pokémon Blue"));
        Assert.True(state.Add("red"));

        Assert.True(SearchTerms.Parse("   ").IsEmpty);
        Assert.True(SearchTerms.Parse(null).Matches(null));
    }

    [Fact]
    public void WholePhraseRules_RankPrefixBeforeContains()
    {
        var terms = SearchTerms.Parse("Hollow Kni");
        Assert.True(terms.IsPrefixOf("Hollow Knight: Silksong"));
        Assert.False(terms.IsPrefixOf("The Hollow Knight"));
        Assert.True(terms.ContainsWhole("The HOLLOW knight"));
        Assert.False(terms.ContainsWhole("Knight Hollow"));
        Assert.True(terms.Matches("Knight Hollow"));
    }
}
