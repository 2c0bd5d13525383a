using EvmeRen.Helpers.SaveBackup;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Models.SaveBackup;
using EvmeRen.Services.Data.SaveBackup;
using EvmeRen.Services.Platform;
using Xunit;

namespace EvmeRen.Tests.Platforms;

/// <summary>Adding games from a folder, and backing a game's saves up and restoring them.</summary>
public class SavesAndFoldersTests
{
    [Fact]
    public async Task A_games_folder_scan_finds_store_marked_games_and_skips_empty_and_opaque_folders()
    {
        string root = StoreLibraryTests.TempDir();
        try
        {
            string witcher = Path.Combine(root, "The Witcher");
            Directory.CreateDirectory(Path.Combine(witcher, "bin"));
            File.WriteAllText(Path.Combine(witcher, "goggame-1207658924.info"), "{}");
            File.WriteAllBytes(Path.Combine(witcher, "bin", "witcher.exe"), new byte[64]);
            Directory.CreateDirectory(Path.Combine(root, "Empty"));
            string opaque = Path.Combine(root, "0123456789abcdef0123456789abcdef");
            Directory.CreateDirectory(opaque);
            File.WriteAllText(Path.Combine(opaque, "blob.bin"), "x");

            var found = await new InstalledGamesDriveScanner().ClassifyRootsAsync(new[] { root });

            var game = Assert.Single(found);
            Assert.Equal(GamesFolderMarker.Gog, game.Marker);
            Assert.Equal(1207658924, game.GogGameId);
            Assert.True(game.IsConfirmedGame);
            Assert.EndsWith("witcher.exe", game.BestExePath);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void A_save_backup_restores_the_saved_files_and_keeps_a_safety_copy_of_the_live_ones()
    {
        string live = StoreLibraryTests.TempDir();
        var game = new GameData { Name = "Platforms Backup Test " + Guid.NewGuid().ToString("N"), Platform = "Steam" };
        try
        {
            File.WriteAllText(Path.Combine(live, "save1.dat"), "level 3");
            Directory.CreateDirectory(Path.Combine(live, "slots"));
            File.WriteAllText(Path.Combine(live, "slots", "a.sav"), "slot a");
            var files = new[] { "save1.dat", Path.Combine("slots", "a.sav") }.Select(rel =>
            {
                var info = new FileInfo(Path.Combine(live, rel));
                return new ResolvedSaveFile { AbsolutePath = info.FullName, RelativePath = rel, Length = info.Length, LastWriteUtc = info.LastWriteTimeUtc };
            }).ToList();
            var set = new ResolvedSaveSet
            {
                RootPath = live,
                Files = files,
                Locations = { new ResolvedSaveLocation { OriginalAbsolutePath = live, Kind = "folder", Files = files } },
            };

            var snapshot = new SaveSnapshotWriter().WriteSnapshotMulti(game, set, new DateTime(2026, 1, 2, 3, 4, 5));
            Assert.NotNull(snapshot);
            Assert.Equal(2, snapshot!.FileCount);
            Assert.Equal(SaveSnapshotWriter.ComputeSignature(files), SaveSnapshotWriter.ComputeSignature(files.AsEnumerable().Reverse()));

            File.WriteAllText(Path.Combine(live, "save1.dat"), "level 9");
            var result = new SaveRestoreService().RestoreMulti(game, snapshot.FolderPath, new DateTime(2026, 1, 3));

            Assert.Equal("ok", result.Status);
            Assert.Equal(2, result.FilesRestored);
            Assert.Equal("level 3", File.ReadAllText(Path.Combine(live, "save1.dat")));
            Assert.Equal("level 9", File.ReadAllText(Path.Combine(result.PreRestoreSnapshotPath!, "loc1", "save1.dat")));
            Assert.Equal("error", new SaveRestoreService().RestoreMulti(game, Path.Combine(live, "missing"), DateTime.Now).Status);
        }
        finally
        {
            Directory.Delete(live, true);
            try { Directory.Delete(SavedGamesPaths.GetGameFolder(game), true); } catch { }
        }
    }
}
