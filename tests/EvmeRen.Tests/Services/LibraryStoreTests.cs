using System.Collections.ObjectModel;
using System.Text.Json;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Security;
using Xunit;

namespace EvmeRen.Tests.Services;

/// <summary>The library file R4GM5.sysdat: saved encrypted into the active account's folder and read back.</summary>
[Collection(DataFolderCollection.Name)]
public class LibraryStoreTests
{
    // Decrypt the file's text, then deserialize: how DataLoadService.ParseGamesFile reads it.
    private static List<T>? Load<T>(string path)
        => JsonSerializer.Deserialize<List<T>>(EncryptionService.DecryptStableLocal(File.ReadAllText(path))!);

    private record Row(string Name, string Platform);

    private static List<Row> Rows(params string[] names) => names.Select(n => new Row(n, "GOG")).ToList();

    // GameData's image members are WPF types, so serializing it needs WPF.
    [WindowsFact]
    public async Task Library_RoundTripsThroughTheAccountsEncryptedFile()
    {
        using var data = new TempDataFolder();
        SettingsService.SetCurrentAccount(42);
        string path = data.DataPath("R4GM5.sysdat");
        Assert.Contains(Path.Combine("Users", SettingsService.GetAccountFolderCode(42)), path);

        await SettingsService.SaveHistoricalGamesAsync(new ObservableCollection<GameData>
        {
            new GameData { ID = "id0", Name = "Halo", Platform = "Xbox", AppId = "100" },
            new GameData { ID = "id1", Name = "Portal 2", Platform = "Steam", AppId = "620" },
        });

        Assert.DoesNotContain("Portal 2", File.ReadAllText(path));
        // Read back as the main window loads it at start.
        var loaded = DataLoadService.ParseGamesFile(path)!;
        Assert.Equal(new[] { "Halo", "Portal 2" }, loaded.Select(g => g.Name));
        Assert.Equal(new[] { "Xbox", "Steam" }, loaded.Select(g => g.Platform));
        Assert.Equal("620", loaded[1].AppId);
        // A torn primary file falls back to the .bak copy of the previous save.
        await SettingsService.SaveHistoricalGamesAsync(new ObservableCollection<GameData> { new GameData { ID = "id2", Name = "Myst", Platform = "GOG" } });
        File.WriteAllText(path, "");
        Assert.Equal(new[] { "Halo", "Portal 2" }, DataLoadService.ParseGamesFile(path)!.Select(g => g.Name));
        // Signed out, the global folder holds no library of that account.
        SettingsService.SetCurrentAccount(null);
        Assert.False(File.Exists(data.DataPath("R4GM5.sysdat")));
    }

    [Fact]
    public async Task SnapshotWriter_KeepsTheLastGoodCopy_SkipsUnchangedWrites_AndHonoursTheHalt()
    {
        using var data = new TempDataFolder();
        string path = data.DataPath("R4GM5.sysdat");

        await EncryptedSnapshotWriter.WriteAsync(Rows("Doom"), path);
        await EncryptedSnapshotWriter.WriteAsync(Rows("Doom", "Quake"), path);
        Assert.DoesNotContain("Quake", File.ReadAllText(path));
        Assert.Equal(2, Load<Row>(path)!.Count);
        Assert.Single(Load<Row>(path + ".bak")!);
        Assert.False(File.Exists(path + ".tmp"));

        // The same content again leaves the file alone; a deleted file is written again.
        string text = File.ReadAllText(path);
        await EncryptedSnapshotWriter.WriteAsync(Rows("Doom", "Quake"), path);
        Assert.Equal(text, File.ReadAllText(path));
        File.Delete(path);
        await EncryptedSnapshotWriter.WriteAsync(Rows("Doom", "Quake"), path);
        Assert.Equal(2, Load<Row>(path)!.Count);

        // While at-rest writes are halted (sign-out, wipe) nothing reaches the disk.
        EncryptionService.AtRestWritesHalted = true;
        try { await EncryptedSnapshotWriter.WriteAsync(Rows("Hexen"), path); }
        finally { EncryptionService.AtRestWritesHalted = false; }
        Assert.Equal(2, Load<Row>(path)!.Count);
    }
}
