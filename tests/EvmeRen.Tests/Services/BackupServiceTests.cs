using System.Text;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Security;
using Xunit;

namespace EvmeRen.Tests.Services;

/// <summary>
/// A backup of the data folder: made, previewed, restored, and refused when it is not intact.
/// Create and restore report progress through WPF's dispatcher, so they run only on Windows.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class BackupServiceTests
{
    private static readonly Action<string, int> NoProgress = (_, _) => { };

    // Library rows carry only the fields the backup preview reads, so no GameData (and its WPF
    // image members) is serialized here.
    private record Row(string ID, string Name, string Platform);

    private static Task SaveLibrary(TempDataFolder data, params string[] platforms)
        => EncryptedSnapshotWriter.WriteAsync(platforms.Select((p, i) => new Row("g" + i, "Game " + i, p)).ToList(), data.DataPath("R4GM5.sysdat"));

    private static int LibraryCount(TempDataFolder data)
        => JsonSerializer.Deserialize<List<Row>>(EncryptionService.DecryptStableLocal(File.ReadAllText(data.DataPath("R4GM5.sysdat")))!)!.Count;

    private static void WriteWallet(TempDataFolder data, long balance)
        => File.WriteAllText(data.DataPath("wallet.sysdat"), EncryptionService.EncryptString("{\"Balance\":" + balance + "}"));

    [WindowsFact]
    public async Task Backup_RestoresTheLibraryAndSettings_ButNotServerOwnedFiles()
    {
        using var data = new TempDataFolder();
        SettingsService.SetCurrentAccount(7); // the library and settings live in the account's folder
        await SaveLibrary(data, "Steam", "Xbox", "Steam");
        SettingsService.SetSetting("SelectedTheme", "Midnight");
        WriteWallet(data, 500);
        string backup = Path.Combine(data.Root, "library.svsl");

        Assert.True(await BackupService.CreateBackupAsync(backup, NoProgress));
        Assert.Equal(3, BackupService.ReadBackupInfo(backup)!.Version);

        await SaveLibrary(data, "GOG");
        SettingsService.SetSetting("SelectedTheme", "Day");
        WriteWallet(data, 1);
        Assert.True(await BackupService.RestoreFromBackupAsync(backup, NoProgress));

        Assert.Equal(3, LibraryCount(data));
        Assert.Equal("Midnight", SettingsService.GetSetting<string>("SelectedTheme"));
        Assert.Contains("\"Balance\":1", EncryptionService.DecryptString(File.ReadAllText(data.DataPath("wallet.sysdat"))));

        var preview = (await BackupService.PreviewBackupAsync(backup))!;
        Assert.Equal(3, preview.TotalGames);
        Assert.Equal(2, preview.GamesByPlatform["Steam"]);
        Assert.Equal(500, preview.WalletBalance);
    }

    [WindowsFact]
    public async Task DamagedBackup_IsRefusedAndLeavesTheDataFolderAlone()
    {
        using var data = new TempDataFolder();
        await SaveLibrary(data, "Steam", "Xbox");
        string backup = Path.Combine(data.Root, "library.svsl");
        Assert.True(await BackupService.CreateBackupAsync(backup, NoProgress));
        byte[] bytes = File.ReadAllBytes(backup);
        bytes[^20] ^= 0x5A;
        File.WriteAllBytes(backup, bytes);
        await SaveLibrary(data, "GOG");

        Assert.False(await BackupService.RestoreFromBackupAsync(backup, NoProgress));
        Assert.Null(await BackupService.PreviewBackupAsync(backup));
        Assert.Equal(1, LibraryCount(data));
    }

    [Fact]
    public async Task AFileThatIsNotABackup_IsNotRead()
    {
        using var data = new TempDataFolder();
        string notBackup = Path.Combine(data.Root, "notes.svsl");
        File.WriteAllBytes(notBackup, Encoding.ASCII.GetBytes("ZIPS" + new string('x', 200)));
        string tooShort = Path.Combine(data.Root, "short.svsl");
        File.WriteAllBytes(tooShort, Encoding.ASCII.GetBytes("SVSL"));

        Assert.Null(BackupService.ReadBackupInfo(notBackup));
        Assert.Null(BackupService.ReadBackupInfo(tooShort));
        Assert.Null(await BackupService.PreviewBackupAsync(notBackup));
    }
}
