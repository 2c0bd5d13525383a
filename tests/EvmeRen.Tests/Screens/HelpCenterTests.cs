using EvmeRen.Helpers.Help;
using EvmeRen.Models.Help;
using EvmeRen.Services.Help;
using EvmeRen.ViewModels.Windows;
using Xunit;

namespace EvmeRen.Tests.Screens;

/// <summary>The Help Center over the help content the program ships: its lists, its reader and its search.</summary>
public class HelpCenterTests
{
    [Fact]
    public void HelpCenter_OpenedFromSettings_ListsTheSettingsArticles_SearchesThem_AndBacksOut()
    {
        using var vm = new HelpCenterViewModel();
        Assert.Equal(HelpCenterMode.Home, vm.Mode);
        Assert.Contains(vm.HomeRows, r => r.Id == "getting-started.intro");

        vm.OpenScoped("Settings");
        Assert.Equal(HelpCenterMode.Scoped, vm.Mode);
        // The context map's order, with the articles the content lacks left out.
        Assert.Equal(new[] { "settings.overview", "settings.general", "settings.language", "settings.theme", "settings.backup" },
            vm.HomeRows.Select(r => r.Id));

        vm.SearchQuery = "colour";
        Assert.True(vm.ShowResults);
        Assert.False(vm.ShowList);
        Assert.Equal("settings.theme", vm.SelectedResult?.Id);

        vm.OpenSelected();
        Assert.Equal(HelpCenterMode.Reader, vm.Mode);
        Assert.True(vm.ShowReader);
        Assert.Equal("Theme", vm.CurrentTitle);

        vm.GoBack();
        Assert.Equal(HelpCenterMode.Scoped, vm.Mode);
        vm.GoBack();
        Assert.Equal(HelpCenterMode.Home, vm.Mode);
        Assert.False(vm.CanGoBack);
    }

    [Fact]
    public void HelpCenter_OpensTheArticleAsked_AnUnknownArticleTheDefault_AndAnUnknownContextTheHomeList()
    {
        using var vm = new HelpCenterViewModel();
        // The article F1 opens on Home.
        vm.OpenArticle("feature.add-a-game");
        Assert.Equal("Adding games", vm.CurrentTitle);
        vm.OpenArticle("no.such.article");
        Assert.Equal(HelpPageMap.DefaultArticleId, vm.CurrentArticle?.Id);
        Assert.Contains(vm.Sections, s => s.Text == "What EvmeRen does");

        vm.OpenScoped("nowhere");
        Assert.Equal(HelpCenterMode.Home, vm.Mode);
        Assert.Equal(string.Empty, vm.ScopeTitle);

        vm.SearchQuery = "zzzz";
        Assert.True(vm.ShowNoResults);
    }

    [Fact]
    public void HelpSearch_RanksTitleOverKeywordOverBody_ThenByTitle()
    {
        var ids = HelpSearchService.Instance.Search("playtime").Select(r => r.ArticleId).ToList();
        // page.history has it as a keyword; the other two only in their text, in title order.
        Assert.Equal(new[] { "page.history", "feature.steam-privacy", "getting-started.intro" }, ids);

        var theme = HelpSearchService.Instance.Search("Thème");
        Assert.Equal("settings.theme", theme[0].ArticleId);
        Assert.Equal(100, theme[0].Score);
    }

    [Fact]
    public void HelpSearch_NeedsEveryWord_AndABlankQueryFindsNothing()
    {
        Assert.Equal(new[] { "settings.overview" }, HelpSearchService.Instance.Search("privacy backup").Select(r => r.ArticleId));
        Assert.Empty(HelpSearchService.Instance.Search("steam backup"));
        Assert.Empty(HelpSearchService.Instance.Search("   "));
    }

    [Fact]
    public void HelpMaps_PageKeysAndContexts_FallBackToTheirParentOrTheDefault()
    {
        Assert.Equal("page.career", HelpPageMap.Resolve("CareerProfile"));
        Assert.Equal(HelpPageMap.DefaultArticleId, HelpPageMap.Resolve("SomePageNobodyMapped"));
        Assert.Equal(HelpContextMap.Resolve("career"), HelpContextMap.Resolve("career.newtab"));
        Assert.Empty(HelpContextMap.Resolve(".theme"));
    }

    [Fact]
    public void HelpContent_ServerCopyReplacesArticlesById_AddsNewOnes_AndAnEmptyCopyIsIgnored()
    {
        var help = HelpContentService.Instance;
        string? remote = null;
        help.RemoteJsonProvider = _ => remote;
        try
        {
            remote = """
                {"articles": [
                  {"id": "settings.theme", "categoryId": "settings", "titleKey": "Colours and backgrounds"},
                  {"id": "howto.export", "categoryId": "features", "titleKey": "Export your library", "keywords": ["spreadsheet"]}
                ]}
                """;
            help.Reload();
            Assert.Equal("Colours and backgrounds", help.GetById("settings.theme")?.TitleKey);
            Assert.Equal("howto.export", Assert.Single(HelpSearchService.Instance.Search("spreadsheet")).ArticleId);
            Assert.NotNull(help.GetById("settings.backup"));

            remote = "{}";
            help.Reload();
            Assert.Equal("Theme", help.GetById("settings.theme")?.TitleKey);
            Assert.Null(help.GetById("howto.export"));
        }
        finally
        {
            help.RemoteJsonProvider = null;
            help.Reload();
        }
    }
}
