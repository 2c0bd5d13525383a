using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;
using EvmeRen.Services.Retro;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Retro;

/// <summary>Fetching media: the scrape queue asks the first source, falls back, and fills only what the game lacks.</summary>
[Collection(DataFolderCollection.Name)]
public class RetroMediaTests
{
    /// <summary>A media source answering from a table of titles.</summary>
    private sealed class TableSource(Dictionary<string, RetroMediaSet> table) : IRetroMediaSource
    {
        public string Id => "table";
        public bool RequiresAuth => false;
        public bool IsAvailable => true;
        public Task<RetroMediaSet> FetchMediaAsync(RetroGame game, RetroPlatform platform)
            => Task.FromResult(table.TryGetValue(game.Title, out var set) ? set : new RetroMediaSet());
        public Task<IReadOnlyList<MediaCandidate>> SearchAsync(RetroGame game, CancellationToken ct) => throw new NotSupportedException();
        public Task<string> DownloadAsync(MediaCandidate candidate, MediaType type, string destPath, CancellationToken ct) => throw new NotSupportedException();
    }

    [Fact]
    public async Task TheFirstSourcesBox_Wins_ElseTheFallbacks_AndTheGamesOwnArtStays()
    {
        using var data = new TempDataFolder();
        var contra = new RetroGame { Title = "Contra", PlatformId = "nes" };
        var gradius = new RetroGame { Title = "Gradius", PlatformId = "nes", Media = { BoxFront = "mine.png" } };
        var (library, recorded) = RetroTestLibrary.Create(contra, gradius);
        var primary = new TableSource(new()
        {
            ["Contra"] = new RetroMediaSet { Fanart = "p-fanart.png" },
            ["Gradius"] = new RetroMediaSet { BoxFront = "p-box.png", ClearLogo = "p-logo.png" },
        });
        var fallback = new TableSource(new() { ["Contra"] = new RetroMediaSet { BoxFront = "f-box.png" } });
        var queue = new MediaScrapeQueue(library, primary, fallback, null!, null, new RetroPlatformCatalog(), new SecureFileService());

        foreach (var id in new[] { contra.Id, gradius.Id, "gone" })
            queue.Enqueue(new ScrapeJob { GameId = id, ScrapeMetadata = false });
        for (int i = 0; queue.IsBusy && i < 250; i++) await Task.Delay(40);

        Assert.False(queue.IsBusy);
        // A first answer without a box is dropped for the fallback's.
        Assert.Equal(("f-box.png", null), (contra.Media.BoxFront, contra.Media.Fanart));
        Assert.Equal(("mine.png", "p-logo.png"), (gradius.Media.BoxFront, gradius.Media.ClearLogo));
        Assert.Equal(ScrapeStatus.Complete, contra.ScrapeStatus);
        Assert.Contains(contra, recorded.Updated);
    }
}
