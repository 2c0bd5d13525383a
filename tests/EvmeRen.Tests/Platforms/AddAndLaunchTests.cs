using System.Net;
using EvmeRen.Models;
using EvmeRen.Services.GameAdding.Search;
using EvmeRen.Services.Platform.Executables;
using Xunit;

namespace EvmeRen.Tests.Platforms;

/// <summary>Adding a game by search, and finding what to launch for an installed game.</summary>
public class AddAndLaunchTests
{
    [Fact]
    public async Task A_store_search_gives_addable_hits_and_the_picked_hit_its_details()
    {
        var store = new SteamStoreSearchService(new HttpClient(new FileHandler()));

        var hits = await store.SearchAsync("portal", CancellationToken.None);
        Assert.Equal(new[] { ("620", "Portal 2"), ("400", "Portal") }, hits.Select(h => (h.ExternalId, h.Name)));
        Assert.Equal(GameStorefront.Steam, hits[0].Storefront);
        Assert.Empty(await store.SearchAsync("  ", CancellationToken.None));

        var details = await store.FetchMetadataAsync("620", CancellationToken.None);
        Assert.Equal("Valve", details.Developer);
        Assert.Equal("Action, Adventure", details.Genre);
        Assert.Equal(new[] { "Single-player" }, details.Categories);
        Assert.Equal(new DateTime(2011, 4, 18), details.ReleaseDate);
        Assert.Null(await store.FetchMetadataAsync("400", CancellationToken.None));
    }

    [Fact]
    public async Task A_riot_game_launches_its_game_executable_not_the_launcher_shim()
    {
        string root = StoreLibraryTests.TempDir();
        try
        {
            string bin = Path.Combine(root, "ShooterGame", "Binaries", "Win64");
            Directory.CreateDirectory(bin);
            File.WriteAllBytes(Path.Combine(root, "VALORANT.exe"), new byte[16]);
            File.WriteAllBytes(Path.Combine(bin, "VALORANT-Win64-Shipping.exe"), new byte[16]);
            var game = new GameData { Name = "VALORANT", Platform = "Riot", RiotProductId = "valorant", Path = root };

            var resolved = await ExecutableResolverFactory.For(game).ResolveAsync(game);

            Assert.Equal(Path.Combine(bin, "VALORANT-Win64-Shipping.exe"), resolved.PrimaryPath);
            Assert.True(resolved.Confident);
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>Answers the store's search and details requests from the sample files; anything else is a 404.</summary>
    private sealed class FileHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string url = request.RequestUri!.ToString();
            string? file = url.Contains("/storesearch/") ? "steam-search.json"
                         : url.Contains("/appdetails?appids=620") ? "steam-appdetails.json" : null;
            var response = file == null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(File.ReadAllText(StoreLibraryTests.Sample(file))) };
            return Task.FromResult(response);
        }
    }
}
