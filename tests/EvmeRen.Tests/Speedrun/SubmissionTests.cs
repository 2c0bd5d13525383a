using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using EvmeRen.Services.Speedrun;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Speedrun;

/// <summary>
/// A finished run assembled and submitted as App joins the submission service, to speedrun.com
/// through the stored key (served by a local server the client is pointed at). The program's own
/// board target reaches App, so its test runs on Windows only.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class SubmissionTests
{
    [Fact]
    public async Task A_finished_run_is_submitted_with_the_stored_key_and_its_mapping_kept()
    {
        using var data = new TempDataFolder();
        using var server = new LeaderboardClientTests.FileServer(new() { ["/runs"] = "srcom-submit.json" });
        var secure = new SecureFileService();
        var store = new SpeedrunSubmissionStore(secure);
        var srcom = new SpeedrunComClient(server.Root);
        var service = new SpeedrunSubmissionService(srcom, store, new SpeedrunSubmissionAssembler(store),
            new SpeedrunComSubmissionTarget(srcom, store),
            new EvmeRenBoardSubmissionTarget(new SpeedrunBoardClient(new ServerAuthBridge())),
            new YouTubeUploadTarget(new SpeedrunStreamStore(secure)), new SpeedrunDataStore(secure));
        await store.SetSpeedrunComAsync("key", "runner");
        await store.SetMappedGameAsync("game", "g1");

        var target = new SpeedrunTarget { Id = "game", Kind = SpeedrunTargetKind.Pc, Title = "Test Platformer", PlatformKey = " Steam " };
        var category = new SpeedrunCategory { Id = "any", TargetId = "game", Name = "Any%", SpeedrunComCategoryId = "c1" };
        var attempt = new SpeedrunAttempt
        {
            Id = "a1", Completed = true, SegmentTimesMs = new long[] { 30_000, 83_456 }, FinalRtaMs = 83_456,
            RetimedRtaMs = 83_000, GoldSplitOrders = new[] { 1 }
        };

        // The category has no speedrun.com game yet: the target's mapping fills it; a retime wins.
        var package = await service.AssembleAsync(attempt, target, category);
        Assert.Equal(("g1", 83_000L, "steam", 1), (package.SpeedrunComGameId, package.FinalRtaMs, package.ScopePlatform, package.GoldCount));

        var recorded = await service.SubmitAsync(package, category, toSpeedrunCom: true, toEvmeRen: false, discovery: null);
        var site = Assert.Single(recorded);
        Assert.Equal((SpeedrunSubmissionStatus.Submitted, "run9", "https://www.speedrun.com/tp/run/run9"),
            (site.Status, site.ExternalRunId, site.ExternalUrl));
        Assert.Equal("g1", category.SpeedrunComGameId);
        Assert.Equal("run9", Assert.Single(service.GetForTarget("game")).ExternalRunId);
    }

    [Fact]
    public async Task A_stored_key_survives_a_first_read_while_another_program_holds_the_file()
    {
        using var data = new TempDataFolder();
        var secure = new SecureFileService();
        await new SpeedrunSubmissionStore(secure).SetSpeedrunComAsync("key", "runner");
        var store = new SpeedrunSubmissionStore(secure);

        using (new FileStream(data.DataPath("SPASB.sysdat"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            await Assert.ThrowsAsync<IOException>(() => store.SetMappedGameAsync("game", "g1"));
        await store.SetMappedGameAsync("game", "g1");

        Assert.Equal(("key", "g1"), (store.SpeedrunComApiKey, store.GetMappedGame("game")));
    }

    [WindowsFact]
    public async Task A_flagged_run_is_refused_by_the_program_board()
    {
        var board = new EvmeRenBoardSubmissionTarget(new SpeedrunBoardClient(new ServerAuthBridge()));
        var result = await board.SubmitAsync(new SubmissionPackage { IsIntegrityFlagged = true, FlagReason = "debugger" });
        Assert.Equal((false, SpeedrunSubmissionStatus.Rejected, "debugger"), (result.Ok, result.Status, result.Error));
    }
}
