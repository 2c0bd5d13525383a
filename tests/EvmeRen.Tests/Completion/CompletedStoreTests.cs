using EvmeRen.Models;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Core;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Completion;

/// <summary>Marking games complete: the completions file, its dedupe rule and removal.</summary>
[Collection(DataFolderCollection.Name)]
public class CompletedStoreTests
{
    [WindowsFact] // AddAsync hands the completion to App.Services, a WPF class
    public async Task A_completion_is_kept_once_survives_a_restart_and_can_be_removed()
    {
        using var data = new TempDataFolder();
        var service = new CompletedGameService(new SecureFileService());
        var chrono = new CompletedGame { GameTitle = "Chrono Trigger", System = "SNES", SourceGameId = "rom-1",
            ReleaseDate = new DateTime(1995, 3, 11), CompletedDate = new DateTime(2023, 2, 10) };

        Assert.True(await service.AddAsync(chrono, awardEconomy: false));
        Assert.Equal(28, chrono.YearsLate);
        // Same source id, any case: the same game, refused.
        Assert.False(await service.AddAsync(new CompletedGame { GameTitle = "Chrono", SourceGameId = "ROM-1" }, awardEconomy: false));
        // Without a source id the key is title and system.
        Assert.True(await service.AddAsync(new CompletedGame { GameTitle = "Hades", System = "PC" }, awardEconomy: false, saveNow: false));
        Assert.True(await service.IsAlreadyCompletedAsync(new CompletedGame { GameTitle = "HADES", System = "pc" }));
        await service.PersistQuietlyAsync();

        var restarted = new CompletedGameService(new SecureFileService());
        var all = await restarted.GetAllAsync();
        Assert.Equal(2, all.Count);
        Assert.True(restarted.IsAlreadyCompleted("rom-1"));

        Assert.True(await restarted.RemoveBySourceGameIdAsync("rom-1"));
        Assert.Single(await new CompletedGameService(new SecureFileService()).GetAllAsync());
    }
}
