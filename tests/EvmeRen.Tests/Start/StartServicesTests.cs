using EvmeRen.Helpers.Rcap;
using EvmeRen.Services.Core;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Start;

/// <summary>The start-up services App registers: the store lock, the first sync, the saved switches.</summary>
[Collection(DataFolderCollection.Name)]
public class StartServicesTests
{
    [Fact]
    public void StoreLock_FollowsTheFeatureBeforeItsDetail_AndIgnoresLetterCase()
    {
        try
        {
            Assert.False(RcapHashLock.IsLocked(RcapHashCategories.ResolveStaticLockFeature("Steam|570")));
            RcapHashLock.SetLocked(new[] { "steam" });
            Assert.True(RcapHashLock.IsLocked(RcapHashCategories.ResolveStaticLockFeature("Steam|570")));
            Assert.True(RcapHashLock.IsLocked(RcapHashCategories.ResolveStaticLockFeature(" STEAM:overlay")));
            Assert.False(RcapHashLock.IsLocked(RcapHashCategories.ResolveStaticLockFeature("epic|fortnite")));
            Assert.False(RcapHashLock.IsLocked(RcapHashCategories.ResolveStaticLockFeature("")));
        }
        finally
        {
            RcapHashLock.SetLocked(Array.Empty<string>());
        }
    }

    [Fact]
    public void FirstSync_IsSignalledOnceTheSyncStarts_SoTheSplashStopsWaiting()
    {
        var sync = new SyncService(new ServiceLocator());
        sync.StartSync();
        sync.StartSync();
        Assert.True(sync.IsRunning);
        Assert.True(SyncService.FirstSyncComplete.Wait(TimeSpan.Zero));
    }

    [Fact]
    public void SavedSwitches_ReadTheirDefaultUntilSaved_AndKeepTheRandomizeProfileChoice()
    {
        using var data = new TempDataFolder();
        var filters = new FilterSettings();
        Assert.True(filters.LoadSetting("PC manifest file automatic manual switch", defaultValue: true));
        Assert.False(filters.RandomizeProfile);

        filters.RandomizeProfile = true;
        SettingsService.InvalidateCache();
        Assert.True(new FilterSettings().RandomizeProfile);
    }
}
