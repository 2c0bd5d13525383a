using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;
using EvmeRen.Services.Speedrun;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Speedrun;

/// <summary>The saved stream layouts the stream container and compositor are given.</summary>
[Collection(DataFolderCollection.Name)]
public class StreamLayoutTests
{
    [Fact]
    public async Task Stream_layouts_start_with_one_a_saved_one_becomes_active_and_the_last_one_stays()
    {
        using var data = new TempDataFolder();
        var store = new SpeedrunStreamLayoutStore(new SecureFileService());
        await store.EnsureLoadedAsync();
        var seed = Assert.Single(store.All);
        Assert.Equal("Layout 1", seed.Name);

        var edited = new SpeedrunStreamLayout { Id = seed.Id, ShowLeftSide = true, LeftWidth = 320 };
        var saved = await store.SaveAsAsync("  Race  ", edited);
        Assert.NotEqual(seed.Id, saved.Id);
        Assert.Equal(("Race", 320), (store.Active!.Name, store.Active.LeftWidth));
        Assert.Equal("Layout 1", store.All[0].Name);

        // Deleting the active layout falls back to the first; the last one is never deleted.
        await store.DeleteAsync(saved.Id);
        await store.DeleteAsync(seed.Id);
        Assert.Equal(seed.Id, Assert.Single(store.All).Id);
        Assert.Equal(seed.Id, store.Active!.Id);
        Assert.True(File.Exists(data.DataPath("SL9TX.sysdat")));
    }
}
