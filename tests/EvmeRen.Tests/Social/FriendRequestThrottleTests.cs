using EvmeRen.Services.Core;
using EvmeRen.Services.Social;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Social;

/// <summary>
/// Friend requests: after one goes out every add button waits out the shared cooldown, the same
/// person can't be asked again for a day, and both survive a restart.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class FriendRequestThrottleTests
{
    [Fact]
    public void RecordedRequest_CoolsEveryButtonAndBlocksThatPairAcrossARestart()
    {
        using var data = new TempDataFolder();
        var files = new SecureFileService();
        var throttle = new FriendRequestThrottle(files);
        Assert.True(throttle.CanSend);
        Assert.True(throttle.CanSendTo("ABC123"));
        int changes = 0;
        throttle.Changed += () => changes++;

        throttle.RecordSent("abc123");

        Assert.True(changes > 0);
        Assert.True(throttle.IsCoolingDown);
        Assert.False(throttle.CanSend);
        Assert.False(throttle.CanSendTo("someone-else"));
        Assert.InRange(throttle.CooldownSecondsLeft, 29, 30);
        Assert.InRange(throttle.CooldownFraction, 0.9, 1.0);

        // The write is fire-and-forget; wait for the sealed file.
        var path = data.DataPath("friend_request_throttle.dat");
        SpinWait.SpinUntil(() => File.Exists(path), TimeSpan.FromSeconds(5));
        var restarted = new FriendRequestThrottle(files);
        Assert.True(restarted.IsCoolingDown);
        Assert.False(restarted.CanSendTo("ABC123"));
    }

    [Fact]
    public async Task ExpiredCooldowns_AllowSendingAgainButAYoungPairStaysBlocked()
    {
        using var data = new TempDataFolder();
        var files = new SecureFileService();
        var now = DateTime.UtcNow;
        await files.WriteSecure(data.DataPath("friend_request_throttle.dat"), new
        {
            LastSentUtc = now.AddMinutes(-5),
            Pairs = new Dictionary<string, DateTime>
            {
                ["0>old-friend"] = now.AddHours(-25),
                ["0>recent"] = now.AddHours(-2),
                // Another account on this machine has its own pairs.
                ["7>other-account"] = now.AddMinutes(-1),
            },
        });

        var throttle = new FriendRequestThrottle(files);
        Assert.True(throttle.CanSend);
        Assert.Equal(0, throttle.CooldownSecondsLeft);
        Assert.Equal(0, throttle.CooldownFraction);
        Assert.True(throttle.CanSendTo("OLD-FRIEND"));
        Assert.False(throttle.CanSendTo("recent"));
        Assert.True(throttle.CanSendTo("other-account"));
    }

    [Fact]
    public void UnreadableFile_StartsWithNoCooldown()
    {
        using var data = new TempDataFolder();
        File.WriteAllText(data.DataPath("friend_request_throttle.dat"), "not a sealed file");
        var throttle = new FriendRequestThrottle(new SecureFileService());
        Assert.True(throttle.CanSend);
        Assert.True(throttle.CanSendTo("anyone"));
    }
}
