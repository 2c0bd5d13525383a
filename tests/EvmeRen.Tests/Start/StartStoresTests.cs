using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Start;

/// <summary>What the start reads from the data folder: owed level-up cards, window-start preferences, a restart hand-off.</summary>
[Collection(DataFolderCollection.Name)]
public class StartStoresTests
{
    [Fact]
    public async Task OwedLevelUpCards_SurviveARestart_InOrder_AndAnEmptyQueueRemovesTheFile()
    {
        using var data = new TempDataFolder();
        await PendingLevelUpStore.SaveAsync(new List<PendingLevelUpCelebration>
        {
            new() { NewLevel = 12, CreditsAwarded = 50, GameScoreAwarded = 5 },
            new() { NewLevel = 13 },
        });
        Assert.True(File.Exists(data.DataPath("LV4QC.sysdat")));

        var owed = (await PendingLevelUpStore.LoadAsync())!;
        Assert.Equal(new[] { 12, 13 }, owed.Select(o => o.NewLevel));
        Assert.Equal(50, owed[0].CreditsAwarded);

        await PendingLevelUpStore.SaveAsync(new List<PendingLevelUpCelebration>());
        Assert.False(File.Exists(data.DataPath("LV4QC.sysdat")));
        Assert.Empty((await PendingLevelUpStore.LoadAsync())!);
    }

    [Fact]
    public void WindowStartPreferences_StartFromTheFirstRunValues_AndResetToThem()
    {
        using var data = new TempDataFolder();
        Assert.True(WindowStartupPreferences.ShowSystemTrayIcon);
        Assert.True(WindowStartupPreferences.LaunchWithWindows);
        Assert.False(WindowStartupPreferences.StartMinimizedToTaskicon);

        WindowStartupPreferences.StartMinimizedToTaskicon = true;
        WindowStartupPreferences.ShowSystemTrayIcon = false;
        Assert.True(WindowStartupPreferences.StartMinimizedToTaskicon);
        Assert.False(WindowStartupPreferences.ShowSystemTrayIcon);

        WindowStartupPreferences.ResetToDefaults();
        Assert.False(WindowStartupPreferences.StartMinimizedToTaskicon);
        Assert.True(WindowStartupPreferences.ShowSystemTrayIcon);
    }

    [Fact]
    public void RestartRequest_IsTakenInOnce_WithItsResumeMode()
    {
        using var data = new TempDataFolder();
        try
        {
            Assert.False(TabShutdownCoordinator.ConsumeRestart());

            File.WriteAllText(Path.Combine(SettingsService.GetGlobalDataFolderPath(), "restart_request.flag"), "Velopack");
            Assert.True(TabShutdownCoordinator.ConsumeRestart());
            Assert.True(TabShutdownCoordinator.RestartInProgress);
            Assert.Equal("Velopack", TabShutdownCoordinator.ConsumeResumeMode());
            Assert.Null(TabShutdownCoordinator.ConsumeResumeMode());
            Assert.False(TabShutdownCoordinator.ConsumeRestart());
        }
        finally { TabShutdownCoordinator.RestartInProgress = false; }
    }

    [Fact]
    public void InstallFolder_IsWritableOnlyWhenAFileCanBeMadeThere()
    {
        using var data = new TempDataFolder();
        Assert.True(UpdateInstallValidator.IsInstalledPathWritable(data.Root, out string none));
        Assert.Equal(string.Empty, none);
        Assert.Empty(Directory.GetFiles(data.Root, ".write_probe_*"));

        Assert.False(UpdateInstallValidator.IsInstalledPathWritable(Path.Combine(data.Root, "missing"), out string reason));
        Assert.NotEmpty(reason);
    }
}
