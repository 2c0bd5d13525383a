using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Career;

/// <summary>
/// Earning XP into levels, and a challenge's progress. The leveling service and a challenge's
/// completion look their peers up through App.Services, so those tests run on Windows only.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class LevelAndChallengeTests
{
    [WindowsFact]
    public async Task Xp_earned_raises_one_level_up_per_level_gained_and_never_twice()
    {
        using var data = new TempDataFolder();
        var leveling = new LevelingService(new SecureFileService(), new GameScoreService(new L6DB2Cache()));
        var ups = new List<(int Old, int New)>();
        leveling.LeveledUp += (_, e) => ups.Add((e.OldLevel, e.NewLevel));

        await leveling.UpdateCurrentXP(CareerXpHelper.XpForLevelInBand(4, 500_000) + 1);
        Assert.Equal(new[] { (1, 2), (1, 3), (1, 4) }, ups);
        var (level, xp, next, progress, gained) = await leveling.GetLevelStats();
        Assert.Equal((4, 3), (level, gained));
        Assert.Equal(CareerXpHelper.XpForLevelInBand(5, 500_000), next);
        Assert.Equal(1, progress);

        // The same total again, or less, levels nobody up.
        await leveling.UpdateCurrentXP(xp);
        await leveling.UpdateCurrentXP(10);
        Assert.Equal(3, ups.Count);
        Assert.Equal(1, leveling.ComputeLevel(-5));
    }

    private static PermanentChallenge Ladder() =>
        PermanentChallengeCatalog.All.First(c => c.RequiredCount >= 3);

    [Fact]
    public async Task A_challenge_counter_rises_is_never_lowered_and_is_kept()
    {
        using var data = new TempDataFolder();
        var challenge = Ladder();
        var service = new PermanentChallengeService(new SecureFileService());
        int changes = 0;
        service.ProgressChanged += () => changes++;

        await service.SetProgressAsync(challenge.Key, challenge.RequiredCount - 1);
        await service.SetProgressAsync(challenge.Key, 1);
        await service.SetProgressAsync(challenge.Key, -1);
        await service.SetProgressAsync("no-such-challenge", 5);
        await service.AdvanceAsync(challenge.RequiredActivity, null, 0);
        Assert.Equal(1, changes);

        var restarted = new PermanentChallengeService(new SecureFileService());
        Assert.Equal(challenge.RequiredCount - 1, await restarted.GetProgressAsync(challenge.Key));
        Assert.False(await restarted.IsCompletedAsync(challenge.Key));
        Assert.Equal(0, await restarted.GetProgressAsync("no-such-challenge"));
    }

    [WindowsFact]
    public async Task A_challenge_reached_without_the_server_stays_claimable_at_its_target()
    {
        using var data = new TempDataFolder();
        var challenge = Ladder();
        var service = new PermanentChallengeService(new SecureFileService());
        int completed = 0;
        service.Completed += (_, _) => completed++;

        await service.AdvanceAsync(challenge.RequiredActivity, null, challenge.RequiredCount + 5);
        Assert.Equal(challenge.RequiredCount, await service.GetProgressAsync(challenge.Key));
        Assert.False(await service.IsCompletedAsync(challenge.Key));
        Assert.Equal(0, await service.GetCompletedCountAsync());
        Assert.Equal(0, completed);
    }
}
