using EvmeRen.Services.Retro;
using EvmeRen.Models.Retro;
using Xunit;

namespace EvmeRen.Tests.Retro;

/// <summary>Importing a folder: the scanner walks it and the detector names each file's console.</summary>
public class RomImportTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("evmeren-roms").FullName;
    private readonly PlatformDetector _detector = new(new RetroPlatformCatalog());

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Rom(string relative, int bytes = 1024)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    private Task<IReadOnlyList<RomScanResult>> ScanAsync(bool ignoreSubfolders = false)
        => new RomScannerService().ScanAsync(new[] { _root }, ignoreSubfolders, _detector, null, CancellationToken.None);

    private static string Top(RomScanResult r) => r.Candidates[0].PlatformId;

    [Fact]
    public async Task ScanningAFolder_DetectsEachConsole_AndSkipsFilesThatAreNoRoms()
    {
        Rom("Super Mario Bros. (USA).nes");
        Rom("Chrono Trigger (Japan).sfc");
        Rom("Handhelds/Metroid Fusion (Europe).gba");
        Rom("readme.txt");
        Rom("cover.png");

        var results = (await ScanAsync()).OrderBy(r => r.FilePath).ToList();

        Assert.Equal(3, results.Count);
        var byName = results.ToDictionary(r => Path.GetFileName(r.FilePath));
        Assert.Equal("nes", Top(byName["Super Mario Bros. (USA).nes"]));
        Assert.Equal("snes", Top(byName["Chrono Trigger (Japan).sfc"]));
        Assert.Equal("gba", Top(byName["Metroid Fusion (Europe).gba"]));
        Assert.Equal("Super Mario Bros.", byName["Super Mario Bros. (USA).nes"].CleanTitle);
        Assert.Equal(RegionCode.USA, byName["Super Mario Bros. (USA).nes"].Region);
        Assert.Equal(RegionCode.Japan, byName["Chrono Trigger (Japan).sfc"].Region);
        Assert.Equal(1024, byName["Chrono Trigger (Japan).sfc"].FileSizeBytes);
    }

    [Fact]
    public async Task IgnoringSubfolders_ScansTheTopFolderOnly()
    {
        Rom("Tetris.gb");
        Rom("More/Pokemon Red.gb");

        var results = await ScanAsync(ignoreSubfolders: true);

        Assert.Equal("Tetris.gb", Path.GetFileName(Assert.Single(results).FilePath));
    }

    [Fact]
    public void ASharedExtension_IsSettledByFileSizeAndFolderName()
    {
        // A .bin is listed by many consoles: a cartridge-sized one is an Atari 2600 ROM, a large
        // one in a "Sega Genesis" folder is a Genesis ROM.
        var small = _detector.Detect(Rom("Pitfall.bin", 4 * 1024));
        var large = _detector.Detect(Rom("Sega Genesis/Sonic.bin", 512 * 1024));

        Assert.Equal("atari2600", small[0].PlatformId);
        Assert.Equal("genesis", large[0].PlatformId);
        Assert.DoesNotContain(large, c => c.PlatformId == "atari2600" && c.Confidence > 0.1);
    }

    [Fact]
    public void AnUnknownExtension_HasNoCandidate()
    {
        Assert.Empty(_detector.Detect(Rom("notes.xyz")));
        Assert.Empty(_detector.Detect(Rom("noextension")));
    }

    [Fact]
    public void MultiDiscGames_AreGroupedPerRelease()
    {
        var groups = EvmeRen.Helpers.RomNameParser.GroupMultiDiscFiles(new[]
        {
            "Final Fantasy VII (USA) (Disc 1).cue", "Final Fantasy VII (USA) (Disc 2).cue",
            "Final Fantasy VII (Europe) (Disc 1).cue", "Final Fantasy VII (Europe) (Disc 2).cue",
        });

        Assert.Equal(2, groups.Count);
        Assert.All(groups, g => Assert.Equal(2, g.Count));
    }
}
