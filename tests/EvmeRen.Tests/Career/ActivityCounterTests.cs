using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Career;

[Collection(DataFolderCollection.Name)]
public class ActivityCounterTests
{
    [Fact]
    public async Task Counters_keep_totals_and_settings_across_a_restart_but_not_the_session()
    {
        using var data = new TempDataFolder();
        var counters = new LocalActivityCounterService(new SecureFileService());
        await counters.EnsureLoadedAsync();
        Assert.True(counters.IsLoaded);

        await counters.IncrementAsync("GamesUninstalled", 2);
        await counters.IncrementAsync("GamesUninstalled");
        await counters.IncrementDailyAsync("BacklogGamesCompletedToday");
        counters.IncrementSession("ThemesChangedThisSession");
        await counters.AddDistinctSettingAsync("theme");
        await counters.AddDistinctSettingAsync("theme");
        await counters.AddDistinctSettingAsync("language");
        counters.RecordGameAddedForBurst();
        counters.RecordGameAddedForBurst();

        Assert.Equal(3, counters.Get("GamesUninstalled"));
        Assert.Equal(1, counters.GetDaily("BacklogGamesCompletedToday"));
        Assert.Equal(1, counters.GetSession("ThemesChangedThisSession"));
        Assert.Equal(2, counters.DistinctSettingsChanged);
        Assert.Equal(2, counters.GamesAddedInLast5Minutes);
        Assert.Equal(0, counters.Get("NeverCounted"));

        var restarted = new LocalActivityCounterService(new SecureFileService());
        await restarted.EnsureLoadedAsync();
        Assert.Equal(3, restarted.Get("GamesUninstalled"));
        Assert.Equal(1, restarted.GetDaily("BacklogGamesCompletedToday"));
        Assert.Equal(2, restarted.DistinctSettingsChanged);
        Assert.Equal(0, restarted.GetSession("ThemesChangedThisSession"));
        Assert.Equal(0, restarted.GamesAddedInLast5Minutes);
    }
}
