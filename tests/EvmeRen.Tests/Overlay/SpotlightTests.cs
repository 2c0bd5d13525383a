using System.Runtime.CompilerServices;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Social;
using Xunit;

namespace EvmeRen.Tests.Overlay;

/// <summary>
/// The Spotlight page's library: capture folders (a copy of Data/Captures, laid out like a
/// Videos folder holding the Game Bar and NVIDIA folders) scanned into one album per game.
/// </summary>
public sealed class SpotlightTests : IDisposable
{
    private readonly string _videos = Path.Combine(Path.GetTempPath(), "OverlaySpotlight-" + Guid.NewGuid().ToString("N"));

    private static string DataDir([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "Data", "Captures");

    public SpotlightTests()
    {
        var source = DataDir();
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(_videos, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        Stamp("NVIDIA/Elden Ring/clip1.mp4", "2024-05-01");
        Stamp("NVIDIA/Elden Ring/shot1.png", "2024-05-03");
        Stamp("NVIDIA/Hades/Screenshots/shot2.jpg", "2024-04-01");
        Stamp("Captures/Celeste 2024-03-01 21-14-55.png", "2024-03-01");
        Stamp("Captures/Celeste 2024-03-02 10-00-00.mp4", "2024-05-02");
        Stamp("Road Trip/trip.mp4", "2024-01-01");
    }

    public void Dispose()
    {
        try { Directory.Delete(_videos, true); } catch { }
    }

    private string PathOf(string rel) => Path.Combine(_videos, rel.Replace('/', Path.DirectorySeparatorChar));

    private void Stamp(string rel, string date) => File.SetLastWriteTime(PathOf(rel), DateTime.Parse(date));

    /// <summary>The roots the discovery service reports for this layout.</summary>
    private List<DiscoveredCapturePath> Roots() => new()
    {
        new() { Path = _videos, Source = "Videos Folder", ShallowScan = true },
        new() { Path = PathOf("NVIDIA"), Source = "GeForce Experience" },
        new() { Path = PathOf("Captures"), Source = "Windows Game Bar" },
    };

    [Fact]
    public async Task Scan_groups_captures_into_albums_newest_first()
    {
        var spotlight = new SpotlightService();
        await spotlight.ScanAsync(Roots());

        Assert.True(spotlight.IsReady);
        var albums = await spotlight.GetAlbumsByGameAsync();
        // Game folder under a tool root, generic "Screenshots" skipped, Game Bar file names,
        // a per-game folder of the Videos root; album with the newest capture first.
        Assert.Equal(new[] { "Elden Ring", "Celeste", "Hades", "Road Trip" }, albums.Select(a => a.GameName));
        Assert.Equal(new[] { "shot1.png", "clip1.mp4" }, albums[0].Items.Select(i => Path.GetFileName(i.FilePath)));
        Assert.Equal((1, 1), (albums[1].ScreenshotCount, albums[1].VideoCount));

        var all = await spotlight.GetAllMediaAsync();
        Assert.Equal(new[] { "shot1.png", "Celeste 2024-03-02 10-00-00.mp4", "clip1.mp4", "shot2.jpg", "Celeste 2024-03-01 21-14-55.png", "trip.mp4" },
            all.Select(i => Path.GetFileName(i.FilePath)));
        // Files reached through both the Videos root and a tool root keep the tool's source.
        Assert.All(all.Where(i => i.GameName == "Celeste"), i => Assert.Equal("Windows Game Bar", i.Source));

        var insight = await spotlight.GetStorageInsightAsync();
        Assert.Equal((6, 4, 6L, 3, 3), (insight.TotalCaptures, insight.TotalGames, insight.TotalSizeBytes, insight.ScreenshotCount, insight.VideoCount));
    }

    [Fact]
    public async Task A_rescan_reports_what_came_and_went_but_the_first_scan_does_not()
    {
        var spotlight = new SpotlightService();
        var added = new List<string>();
        var removed = new List<string>();
        int completed = 0;
        spotlight.MediaAdded += (_, item) => added.Add(Path.GetFileName(item.FilePath));
        spotlight.MediaRemoved += (_, path) => removed.Add(Path.GetFileName(path));
        spotlight.ScanCompleted += (_, _) => completed++;

        await spotlight.ScanAsync(Roots());
        Assert.Empty(added);

        File.Delete(PathOf("NVIDIA/Hades/Screenshots/shot2.jpg"));
        File.WriteAllText(PathOf("NVIDIA/Hades/shot3.png"), "x");
        await spotlight.ScanAsync(Roots());

        Assert.Equal(new[] { "shot3.png" }, added);
        Assert.Equal(new[] { "shot2.jpg" }, removed);
        Assert.Equal(2, completed);
        Assert.Contains(await spotlight.GetAlbumsByGameAsync(), a => a.GameName == "Hades" && a.ItemCount == 1);
    }

    [Fact]
    public async Task Missing_roots_give_an_empty_library()
    {
        var spotlight = new SpotlightService();
        await spotlight.ScanAsync(new[] { new DiscoveredCapturePath { Path = PathOf("gone"), Source = "OBS Studio" } });

        Assert.True(spotlight.IsReady);
        Assert.Empty(await spotlight.GetAllMediaAsync());
        Assert.Equal(0, (await spotlight.GetStorageInsightAsync()).TotalGames);
    }
}
