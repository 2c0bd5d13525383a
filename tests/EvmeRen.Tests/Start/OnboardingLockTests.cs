using EvmeRen.Services.Core;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Start;

/// <summary>The first-run onboarding lock: held until the library has its first game or ROM, then released for good.</summary>
[Collection(DataFolderCollection.Name)]
public class OnboardingLockTests
{
    [Fact]
    public void FirstRun_IsLockedUntilTheFirstGame_AndStaysOpenOnTheNextStart()
    {
        using var data = new TempDataFolder();
        var firstRun = new OnboardingLockService();
        int changes = 0;
        firstRun.LockStateChanged += (_, _) => changes++;
        Assert.True(firstRun.IsLocked);

        firstRun.Reevaluate(libraryGameCount: 0, romCount: 0);
        Assert.True(firstRun.IsLocked);

        firstRun.Reevaluate(libraryGameCount: 0, romCount: 1);
        firstRun.Reevaluate(libraryGameCount: 3, romCount: 0);
        Assert.False(firstRun.IsLocked);
        Assert.Equal(1, changes);

        // The next start reads the completed flag from the settings file.
        Assert.False(new OnboardingLockService().IsLocked);
    }
}
