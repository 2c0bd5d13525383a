using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Economy;

[Collection(DataFolderCollection.Name)]
public class GameEarningsTests
{
    [Fact]
    public async Task Earnings_add_up_per_game_persist_and_follow_a_game_to_its_new_id()
    {
        using var data = new TempDataFolder();
        var earnings = new GameEarningsService(new SecureFileService());
        var changed = new List<string>();
        earnings.EarningsChanged += (_, id) => changed.Add(id);

        await earnings.AddAsync("steam:440", 30, 2, 500, heldCr: 10);
        await earnings.AddAsync("STEAM:440", 5, 0, 20);
        await earnings.AddAsync("steam:440", -100, -1, -1);      // never subtracts
        Assert.Equal((35L, 2L, 520L), earnings.GetEarnings("steam:440"));
        Assert.Equal(10, earnings.GetHeldCr("steam:440"));
        Assert.Equal((0L, 0L, 0L), earnings.GetEarnings("steam:570"));

        var restarted = new GameEarningsService(new SecureFileService());
        Assert.Equal((0L, 0L, 0L), restarted.GetEarnings("steam:440"));   // nothing until loaded
        await restarted.LoadAsync();
        Assert.Equal((35L, 2L, 520L), restarted.GetEarnings("steam:440"));

        await restarted.AddAsync("epic:SVL0000000001", 1, 1, 1);
        await restarted.ReKeyAsync("steam:440", "epic:SVL0000000001");
        Assert.Equal((36L, 3L, 521L), restarted.GetEarnings("epic:SVL0000000001"));
        Assert.Equal((0L, 0L, 0L), restarted.GetEarnings("steam:440"));
        Assert.Equal(10, restarted.GetHeldCr("epic:SVL0000000001"));
        Assert.Equal(3, changed.Count);
    }

    [Fact]
    public void Internal_ids_follow_each_stores_identity()
    {
        Assert.Equal("steam:440", InternalIdHelper.ComputeInternalId(new GameData { ID = "SVL0000000001", AppId = " 440 ", Platform = "Steam" }));
        Assert.Equal("epic:SVL0000000002", InternalIdHelper.ComputeInternalId(new GameData { ID = "SVL0000000002", AppId = "fn", Platform = "Epic" }));
        Assert.Equal("xbox:Foo.Bar_abc", InternalIdHelper.ComputeInternalId(new GameData { ID = "SVL0000000003", AppId = "9N", Platform = "Xbox", PackageFamilyName = "Foo.Bar_abc" }));
        Assert.Equal("xbox:9N", InternalIdHelper.ComputeInternalId(new GameData { ID = "SVL0000000003", AppId = "9N", Platform = "Xbox" }));
        Assert.Equal("retro:abc", InternalIdHelper.ComputeInternalId(new GameData { ID = "retro:abc", IsRetro = true, Platform = "SNES" }));
        Assert.Equal("battlenet:wow", InternalIdHelper.ComputeInternalId(new GameData { ID = "SVL0000000004", AppId = "wow", Platform = "Battle.net" }));
        Assert.Equal(string.Empty, InternalIdHelper.ComputeInternalId(new GameData { Name = "Loose game" }));
        Assert.Equal(string.Empty, InternalIdHelper.ComputeInternalId(null));
    }
}
