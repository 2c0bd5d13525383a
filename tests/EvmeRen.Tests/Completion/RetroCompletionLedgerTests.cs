using EvmeRen.Services.Core;
using EvmeRen.Services.Retro;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Completion;

/// <summary>
/// The RetroAchievements sync's ledger of ROMs already completed from their progress: a ROM is
/// completed automatically once, across restarts.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class RetroCompletionLedgerTests
{
    [Fact]
    public async Task A_completed_rom_is_remembered_across_a_restart_and_nothing_is_known_before_loading()
    {
        using var data = new TempDataFolder();
        var ledger = new RetroCompletionLedger(new SecureFileService());
        await ledger.MarkCompletedAsync("rom-chrono");
        await ledger.MarkCompletedAsync("");
        Assert.True(ledger.IsCompleted("rom-chrono"));

        var restarted = new RetroCompletionLedger(new SecureFileService());
        Assert.False(restarted.IsCompleted("rom-chrono"));
        await restarted.EnsureLoadedAsync();
        Assert.True(restarted.IsCompleted("rom-chrono"));
        // Ids are kept as written.
        Assert.False(restarted.IsCompleted("ROM-CHRONO"));
        Assert.False(restarted.IsCompleted(""));
    }
}
