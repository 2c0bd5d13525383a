using EvmeRen.Models;
using EvmeRen.Services.Data;
using EvmeRen.Services.GameAdding;
using EvmeRen.ViewModels;
using Xunit;

namespace EvmeRen.Tests.Services;

/// <summary>The connected accounts stamped onto the library's rows.</summary>
[Collection(DataFolderCollection.Name)]
public class AccountTagBackfillTests
{
    [Fact]
    public void Rows_of_another_id_with_no_name_keep_their_id_and_playtime()
    {
        using var data = new TempDataFolder();
        var auth = new MultiPlatformAuthViewModel();
        auth.AddOrUpdateAccount("Steam", new PlatformCredentials { Platform = "Steam", UserId = "76561190000000001", ProfileName = "ada" });
        var fresh = new GameData { Name = "Portal", Platform = "Steam" };
        var other = new GameData { Name = "Portal 2", Platform = "Steam", SteamAccountId = "76561190000000002",
                                   PlaytimeByAccount = new Dictionary<string, double> { ["id:76561190000000002"] = 90 } };

        AccountTagBackfill.Apply(auth, new[] { fresh, other });

        Assert.Equal("76561190000000001", fresh.SteamAccountId);
        Assert.Equal("ada", fresh.PlatformUsername);
        Assert.Equal("76561190000000002", other.SteamAccountId);
        Assert.Equal(90, other.PlaytimeByAccount["id:76561190000000002"]);
    }
}
