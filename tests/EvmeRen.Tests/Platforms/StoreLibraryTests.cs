using System.Runtime.CompilerServices;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Battlenet;
using EvmeRen.Services.Platform.Riot;
using EvmeRen.Services.Platform.Steam;
using EvmeRen.Tests.Services;
using EvmeRen.ViewModels;
using Xunit;

namespace EvmeRen.Tests.Platforms;

/// <summary>Store accounts and their libraries, read from the stores' own files and answers.</summary>
[Collection(DataFolderCollection.Name)]
public class StoreLibraryTests
{
    [Fact]
    public void Connected_store_accounts_are_kept_encrypted_and_signed_back_in_at_the_next_start()
    {
        using var data = new TempDataFolder();
        var vm = new MultiPlatformAuthViewModel();
        vm.AddOrUpdateAccount("Steam", new PlatformCredentials { Platform = "Steam", UserId = "76561190000000001", AccessToken = "steam-token-one" });
        vm.AddOrUpdateAccount("Steam", new PlatformCredentials { Platform = "Steam", UserId = "76561190000000002" });
        vm.RiotCredentials = new PlatformCredentials { Platform = "Riot", AccountId = "riot-puuid" };
        PlatformCredentialStore.Save(vm);
        Assert.DoesNotContain("steam-token-one", File.ReadAllText(data.DataPath("PlatformAccounts.sysdat")));

        var next = new MultiPlatformAuthViewModel();
        PlatformCredentialStore.RestoreInto(next);
        Assert.True(next.IsSteamAuthenticated);
        Assert.Equal(new[] { "76561190000000001", "76561190000000002" }, next.GetAccounts("Steam").Select(c => c.UserId));
        Assert.Equal("steam-token-one", next.GetAccounts("Steam")[0].AccessToken);
        Assert.Equal("riot-puuid", next.RiotCredentials?.AccountId);
        Assert.False(next.IsEpicAuthenticated);

        PlatformCredentialStore.Remove("steam", "76561190000000001");
        Assert.Equal("76561190000000002", PlatformCredentialStore.TryLoad("Steam")?.UserId);
        PlatformCredentialStore.Remove("Riot");
        Assert.Null(PlatformCredentialStore.TryLoad("Riot"));
    }

    [Fact]
    public void Steam_libraries_on_this_pc_give_owned_games_with_names_and_playtime()
    {
        string root = TempDir();
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "steamapps"));
            File.Copy(Sample("appmanifest_400.acf"), Path.Combine(root, "steamapps", "appmanifest_400.acf"));
            string config = Path.Combine(root, "userdata", "12345", "config");
            Directory.CreateDirectory(config);
            File.Copy(Sample("localconfig.vdf"), Path.Combine(config, "localconfig.vdf"));

            var owned = new LocalSteamLibraryReader { LibraryRootsOverride = new[] { root } }.ReadOwnedGames();

            // Installed Portal keeps its manifest name; 620 is owned and played but not installed;
            // 228980 has no name and no playtime, so it is not a game of the account.
            Assert.Equal(new[] { (400, "Portal", 95), (620, "", 30) }, owned);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Battlenet_owned_games_count_a_title_owned_in_two_regions_once()
    {
        var owned = BattlenetGamesAndSubsClient.ParseOwned(File.ReadAllText(Sample("battlenet-games.json")));

        Assert.Equal(new[] { "World of Warcraft", "Overwatch 2" }, owned.Select(g => g.Name));
        Assert.Equal("wow", owned[0].ProductCode);
        Assert.Equal("pro", owned[1].ProductCode);
        Assert.Empty(BattlenetGamesAndSubsClient.ParseOwned("<html>sign in</html>"));
    }

    [Fact]
    public void The_riot_client_account_names_the_connected_account()
    {
        var account = RiotAccountIdentity.ParseUserInfo(
            "{\"acct\":{\"game_name\":\"Ember\",\"tag_line\":\"EUW\",\"created_at\":1500000000000},\"country\":\"fra\"}");

        Assert.Equal("Ember#EUW", account.DisplayName);
        Assert.Equal("FRA", account.CountryCode);
        Assert.Equal("July 14, 2017", account.MemberSince);
        Assert.False(RiotAccountIdentity.ParseUserInfo("{}").HasName);
    }

    internal static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "evmeren-platforms-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal static string Sample(string name, [CallerFilePath] string here = "")
        => Path.Combine(Path.GetDirectoryName(here)!, name);
}
