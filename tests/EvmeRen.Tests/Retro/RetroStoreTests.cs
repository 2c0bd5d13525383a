using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;
using EvmeRen.Services.Retro;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Retro;

/// <summary>The retro library's files: the encrypted library snapshot, the removed-ROM blocklist and the watched folders.</summary>
[Collection(DataFolderCollection.Name)]
public class RetroStoreTests
{
    [Fact]
    public async Task TheLibrarySnapshot_RoundTripsEncrypted_WithoutItsTransientState()
    {
        using var data = new TempDataFolder();
        var path = data.DataPath("RL5MK.sysdat");
        var game = new RetroGame
        {
            Title = "Secret of Mana", PlatformId = "snes", RomPath = @"C:\Roms\Secret of Mana (USA).sfc",
            Region = RegionCode.USA, Genres = { "RPG" }, CustomTags = { "co-op" }, PlaylistIds = { "p1" },
            IsFavorite = true, PersonalRating = 4, TotalPlaytimeMinutes = 95.5, LastPlayed = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc),
            RetroAchievementsGameId = 1234, RaCompatible = true, Box3DAngle = 30,
            Media = { BoxFront = @"C:\Images\box.png", Screenshots = { "s1.png" }, SourceByType = { [MediaType.BoxFront] = "screenscraper" } },
            IsBulkSelected = true, GroupLabel = "RPG",
        };
        var emulator = new EmulatorConfig { Name = "RetroArch", ExecutablePath = @"C:\RA\retroarch.exe", DefaultCoresByPlatform = { ["snes"] = "snes9x" } };
        var snapshot = new RetroLibrarySnapshot
        {
            Games = { game }, Emulators = { emulator },
            Playlists = { new RetroPlaylist { Id = "p1", Name = "Co-op night", GameIds = { game.Id } } },
            Settings = { ViewMode = RetroViewMode.Coverflow, ScrapeConcurrency = 5 },
        };

        var files = new SecureFileService();
        await files.WriteSecure(path, snapshot);
        Assert.DoesNotContain("Secret of Mana", File.ReadAllText(path));
        var loaded = (await files.ReadSecure<RetroLibrarySnapshot>(path))!;

        var g = Assert.Single(loaded.Games);
        Assert.Equal((game.Id, game.Title, game.RomPath, RegionCode.USA), (g.Id, g.Title, g.RomPath, g.Region));
        Assert.Equal(new[] { "RPG" }, g.Genres);
        Assert.Equal(new[] { "co-op" }, g.CustomTags);
        Assert.True(g.IsFavorite);
        Assert.Equal(4, g.PersonalRating);
        Assert.Equal(95.5, g.TotalPlaytimeMinutes);
        Assert.Equal(game.LastPlayed, g.LastPlayed);
        Assert.Equal((1234, true, 30d), (g.RetroAchievementsGameId, g.RaCompatible, g.Box3DAngle));
        Assert.Equal(@"C:\Images\box.png", g.Media.BoxFront);
        Assert.True(g.HasBox);
        Assert.Equal("screenscraper", g.Media.SourceByType[MediaType.BoxFront]);
        // Selection and grouping belong to the page, not to the file.
        Assert.False(g.IsBulkSelected);
        Assert.Null(g.GroupLabel);
        Assert.Equal("snes9x", Assert.Single(loaded.Emulators).DefaultCoresByPlatform["snes"]);
        Assert.Equal(new[] { game.Id }, Assert.Single(loaded.Playlists).GameIds);
        Assert.Equal((RetroViewMode.Coverflow, 5), (loaded.Settings.ViewMode, loaded.Settings.ScrapeConcurrency));
    }

    [Fact]
    public async Task Playlists_AreWrittenToTheLibraryFile_AndADeletedOneLeavesIt()
    {
        using var data = new TempDataFolder();
        var file = Path.Combine(RetroPaths.GetBasePath(), "RL5MK.sysdat");
        var library = new RomLibraryService(new SecureFileService(), new RetroPlatformCatalog());
        await library.LoadAsync();
        var coop = new RetroPlaylist { Name = "Co-op night", GameIds = { "g1", "g2" } };
        await library.AddOrUpdatePlaylistAsync(coop);
        await library.AddOrUpdatePlaylistAsync(new RetroPlaylist { Name = "Shmups" });
        coop.Name = "Couch co-op";
        await library.AddOrUpdatePlaylistAsync(coop);
        await library.FlushAsync();

        var saved = (await new SecureFileService().ReadSecure<RetroLibrarySnapshot>(file))!;
        Assert.Equal(new[] { "Couch co-op", "Shmups" }, saved.Playlists.Select(p => p.Name));
        Assert.Equal(new[] { "g1", "g2" }, saved.Playlists[0].GameIds);

        await library.DeletePlaylistAsync(coop.Id);
        await library.FlushAsync();
        saved = (await new SecureFileService().ReadSecure<RetroLibrarySnapshot>(file))!;
        Assert.Equal("Shmups", Assert.Single(saved.Playlists).Name);
    }

    [Fact]
    public async Task ADamagedLibraryFile_IsReadFromItsBackup_AndNotReplacedByAnEmptyLibrary()
    {
        using var data = new TempDataFolder();
        var file = Path.Combine(RetroPaths.GetBasePath(), "RL5MK.sysdat");
        Directory.CreateDirectory(RetroPaths.GetBasePath());
        await new SecureFileService().WriteSecure(file + ".bak", new RetroLibrarySnapshot { Games = { new RetroGame { Title = "Contra", PlatformId = "nes" } } });
        File.WriteAllText(file, "cut short");

        var library = new RomLibraryService(new SecureFileService(), new RetroPlatformCatalog());
        await library.AddOrUpdateEmulatorAsync(new EmulatorConfig { Name = "RetroArch" });

        var saved = (await new SecureFileService().ReadSecure<RetroLibrarySnapshot>(file))!;
        Assert.Equal("Contra", Assert.Single(saved.Games).Title);
    }

    [Fact]
    public async Task ARemovedRom_StaysBlocklistedAfterARestart_ByPathAndByHash()
    {
        using var data = new TempDataFolder();
        var contra = new RetroGame { Title = "Contra", RomPath = @"C:\Roms\Contra (USA).nes", Crc32 = "AB12CD34", Md5 = null };
        await RemovedRomBlocklist.BlockAsync(new RemovedRomService(new SecureFileService()), contra);

        var afterRestart = new RemovedRomService(new SecureFileService());
        await afterRestart.EnsureLoadedAsync();
        Assert.True(afterRestart.Contains(@"c:\roms\contra (usa).nes"));
        // Moved or renamed, the file is still known by its hash.
        Assert.True(afterRestart.ContainsHash("ab12cd34"));
        Assert.False(afterRestart.Contains(@"C:\Roms\Gradius (USA).nes"));

        // Importing the ROM again on purpose takes it off the list.
        await RemovedRomBlocklist.UnblockAsync(afterRestart, contra);
        var third = new RemovedRomService(new SecureFileService());
        Assert.False(third.Contains(contra.RomPath));
        Assert.False(third.ContainsHash("AB12CD34"));
    }

    [Fact]
    public void WatchedFolders_AreKeptOncePerFolder()
    {
        using var data = new TempDataFolder();
        var store = new WatchedFolderStore();
        store.Add(new WatchedFolderRecord { FolderPath = @"D:\Roms\SNES", PlatformId = "snes" });
        store.Add(new WatchedFolderRecord { FolderPath = @"d:\roms\snes", PlatformId = null });
        store.Add(new WatchedFolderRecord { FolderPath = @"D:\Roms\GBA", PlatformId = "gba" });
        store.Remove(@"D:\ROMS\GBA");

        var record = Assert.Single(new WatchedFolderStore().Load());
        Assert.Equal(@"d:\roms\snes", record.FolderPath);
        Assert.Null(record.PlatformId);
    }
}
