using EvmeRen.Models.Playtime;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Career;

[Collection(DataFolderCollection.Name)]
public class PlaytimeTests
{
    [Fact]
    public async Task A_session_is_tracked_live_then_closed_without_counting_its_time_twice()
    {
        using var data = new TempDataFolder();
        var service = new GamePlaytimeService(new SecureFileService());
        var started = DateTime.UtcNow.AddMinutes(-30);
        GamePlaytimeRecord? raised = null;
        service.PlaytimeUpdated += (_, r) => raised = r;

        await service.RecordLaunchAsync("g1", started);
        await service.AccrueLiveDeltaAsync("g1", 1200, 1000, started, "game.exe", "steam");
        // The session ran 1800 s; 1200 s were already accrued live, so only the 600 s tail is added.
        await service.AppendCompletedSessionAsync(
            new GamePlaySession { GameId = "g1", StartedUtc = started, EndedUtc = started.AddSeconds(1800), TotalSeconds = 1800, ActiveSeconds = 1500 },
            600, 500);

        var record = service.GetRecord("g1")!;
        Assert.Same(record, raised);
        Assert.Equal(1800, record.TotalSeconds);
        Assert.Equal(1500, record.ActiveSeconds);
        Assert.Equal(1, record.LaunchCount);
        Assert.Equal(1800, record.BestSessionSeconds);
        Assert.Equal(started, record.FirstPlayedUtc);

        // A restart reads the same totals back from the encrypted file.
        var restarted = new GamePlaytimeService(new SecureFileService());
        var loaded = await restarted.LoadAsync();
        Assert.Equal(1800, loaded.Records["g1"].TotalSeconds);
        Assert.Single(loaded.Sessions);
        Assert.False(string.IsNullOrEmpty(loaded.Sessions[0].Id));
    }

    [Fact]
    public async Task Rekeying_merges_two_records_and_bad_input_changes_nothing()
    {
        using var data = new TempDataFolder();
        var service = new GamePlaytimeService(new SecureFileService());
        var early = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        await service.AppendCompletedSessionAsync(new GamePlaySession { GameId = "old", StartedUtc = early, EndedUtc = early.AddHours(2), TotalSeconds = 7200 }, 7200, 7000);
        await service.AppendCompletedSessionAsync(new GamePlaySession { GameId = "new", StartedUtc = early.AddDays(5), EndedUtc = early.AddDays(5).AddHours(1), TotalSeconds = 3600 }, 3600, 3000);

        await service.AccrueLiveDeltaAsync("new", 0, 50, early, null, null);
        await service.AccrueLiveDeltaAsync("", 100, 50, early, null, null);
        await service.ReKeyAsync("old", "old");
        await service.ReKeyAsync("old", "new");

        Assert.Null(service.GetRecord("old"));
        var merged = service.GetRecord("new")!;
        Assert.Equal(10800, merged.TotalSeconds);
        Assert.Equal(10000, merged.ActiveSeconds);
        Assert.Equal(7200, merged.BestSessionSeconds);
        Assert.Equal(early, merged.FirstPlayedUtc);
        Assert.All(service.GetAllSessions(), s => Assert.Equal("new", s.GameId));
        Assert.Equal(10800, service.GetTotalTrackedSeconds());

        await service.RemoveRecordAsync("new");
        Assert.Empty(service.GetAllRecords());
        Assert.Empty(service.GetAllSessions());
    }

    [Fact]
    public async Task A_reward_file_that_cannot_be_read_is_kept_and_the_call_stops()
    {
        using var data = new TempDataFolder();
        var service = new PlaytimeRewardService(new SecureFileService());
        await service.SaveAsync(new PlaytimeRewardData { LifetimeMinutesByGame = { ["g1"] = 600 } });

        // Another handle holds the file, so the read fails for a moment.
        using (new FileStream(data.DataPath("PT7VK.sysdat"), FileMode.Open, FileAccess.Read, FileShare.None))
            await Assert.ThrowsAsync<IOException>(() => service.StartSessionAsync("g2"));

        var loaded = await service.LoadAsync();
        Assert.Equal(600, loaded.LifetimeMinutesByGame["g1"]);
        Assert.Empty(loaded.OpenSessions);
    }

    [Fact]
    public async Task Sessions_started_at_the_same_time_are_all_kept()
    {
        using var data = new TempDataFolder();
        var service = new PlaytimeRewardService(new SecureFileService());

        await Task.WhenAll(Enumerable.Range(0, 8).Select(i => service.StartSessionAsync("g" + i)));

        Assert.Equal(8, (await service.LoadAsync()).OpenSessions.Count);
    }
}
