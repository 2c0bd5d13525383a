using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Screens;

/// <summary>The onboarding gates: the lock that holds a new user on onboarding, and the page tours (coach marks).</summary>
[Collection(DataFolderCollection.Name)]
public class OnboardingTests
{
    [Fact]
    public void OnboardingLock_HoldsANewUser_UntilTheFirstGameOrRom_AndStaysOpenAfterARestart()
    {
        using var data = new TempDataFolder();
        var gate = new OnboardingLockService();
        int changes = 0;
        gate.LockStateChanged += (_, _) => changes++;
        Assert.True(gate.IsLocked);

        gate.Reevaluate(libraryGameCount: 0, romCount: 0);
        Assert.True(gate.IsLocked);

        gate.Reevaluate(libraryGameCount: 0, romCount: 1);
        gate.Reevaluate(libraryGameCount: 3, romCount: 1);
        Assert.False(gate.IsLocked);
        Assert.Equal(1, changes);

        Assert.False(new OnboardingLockService().IsLocked);
    }

    [Fact]
    public void PageTours_AreRememberedPerPage_AndAReplayForgetsThem()
    {
        using var data = new TempDataFolder();
        string? replayed = "none";
        Action<string?> onReplay = k => replayed = k;
        CoachMarkStore.ReplayRequested += onReplay;
        try
        {
            Assert.False(CoachMarkStore.IsPageTourCompleted("career"));
            CoachMarkStore.MarkPageTourCompleted("career");
            CoachMarkStore.MarkPageTourCompleted("store");
            Assert.True(CoachMarkStore.IsPageTourCompleted("Career"));

            CoachMarkStore.RequestReplay("CAREER");
            Assert.Equal("CAREER", replayed);
            Assert.False(CoachMarkStore.IsPageTourCompleted("career"));
            Assert.True(CoachMarkStore.IsPageTourCompleted("store"));

            CoachMarkStore.MarkPageCelebrationShown("store");
            CoachMarkStore.RequestReplayAll();
            Assert.Null(replayed);
            Assert.False(CoachMarkStore.IsPageTourCompleted("store"));
            // A replay runs the tours again, not the page-unlock celebrations.
            Assert.True(CoachMarkStore.IsPageCelebrationShown("store"));
        }
        finally
        {
            CoachMarkStore.ReplayRequested -= onReplay;
        }
    }
}
