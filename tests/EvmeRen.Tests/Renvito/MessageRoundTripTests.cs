using Google.Protobuf;
using Google.Protobuf.Reflection;
using Renvito.Ownership;
using Renvito.UserSettings;
using Xunit;
using Catalog = Renvito.GameCatalogExtension;
using DownloadInstallState = Renvito.DownloadInstallState;

namespace EvmeRen.Tests.Renvito;

public class MessageRoundTripTests
{
    static T RoundTrip<T>(T message) where T : IMessage<T>, new()
        => new MessageParser<T>(() => new T()).ParseFrom(message.ToByteArray());

    [Fact]
    public void OwnedGames_KeepsNestedRepeatedAndEnumFields()
    {
        var game = new OwnedGame
        {
            ProductId = 635,
            CdKey = "AAAA-BBBB",
            PackageOwnershipState = OwnedGame.Types.PackageOwnershipState.Trial,
            StoreData = new StoreData { StoreRef = "ref-1", PromotionScore = 7 },
            UbiservicesDynamicConfig = new VallaraServicesDynamicConfig { GfnAppId = "gfn" },
        };
        game.StoreData.Associations.Add(new uint[] { 1, 2 });
        game.AvailableBranches.Add(new OwnedGame.Types.ProductBranch { BranchId = 3, BranchName = "beta" });
        var games = new OwnedGames();
        games.OwnedGames_.Add(game);

        var back = RoundTrip(games);

        Assert.Equal(games, back);
        var g = Assert.Single(back.OwnedGames_);
        Assert.Equal(OwnedGame.Types.PackageOwnershipState.Trial, g.PackageOwnershipState);
        Assert.Equal(new uint[] { 1, 2 }, g.StoreData.Associations);
        Assert.Equal("beta", Assert.Single(g.AvailableBranches).BranchName);
        Assert.Equal("gfn", g.UbiservicesDynamicConfig.GfnAppId);
    }

    [Fact]
    public void UserSettings_BuiltFromItsPieces_KeepsPresenceAndLists()
    {
        var settings = new UserSettings
        {
            ActivityStatus = "Away",
            RemindMeOfSteamLinking = false,
            FavouriteGames = new FavouriteGames(),
            GameLibrary = new GameLibrary { Style = GameLibraryStyle.GameLibraryStyle_List },
        };
        settings.FavouriteGames.Games.Add(new FavouriteGame { ProductId = 1 });
        settings.FavouriteGames.Games.Add(new FavouriteGame { ProductId = 2 });

        var back = RoundTrip(settings);

        Assert.Equal(settings, back);
        Assert.True(back.HasRemindMeOfSteamLinking);   // set to the default, still present
        Assert.False(back.HasDontUploadCrashReports);
        Assert.Equal(new uint[] { 1, 2 }, back.FavouriteGames.Games.Select(g => g.ProductId));
        Assert.Equal(GameLibraryStyle.GameLibraryStyle_List, back.GameLibrary.Style);
        Assert.Equal(GameLibraryThumbSize.GameLibraryThumbSize_Medium, back.GameLibrary.ThumbSize);
    }

    [Fact]
    public void Req_KeepsTheOneofCaseThatWasSetLast()
    {
        var req = new Catalog.Req { RequestId = 9, Initialize = new Catalog.InitializeReq { DoActivation = true } };
        req.CheckUser = new Catalog.CheckUserReq();

        var back = RoundTrip(req);

        Assert.Equal(Catalog.Req.RequestOneofCase.CheckUser, back.RequestCase);
        Assert.Null(back.Initialize);
        Assert.Equal(9u, back.RequestId);
    }

    [Fact]
    public void DownloadInstallState_KeepsFieldsItsPartsDoNotName()
    {
        // A license entry carrying a field (1: "en") that the License message does not define.
        byte[] license = { 0x0A, 0x02, (byte)'e', (byte)'n' };
        byte[] wire = new byte[] { 0x22, (byte)license.Length }.Concat(license).ToArray();

        var state = DownloadInstallState.DownloadInstallState.Parser.ParseFrom(wire);

        Assert.Single(state.Licenses);
        Assert.Equal(wire, state.ToByteArray());
    }
}
