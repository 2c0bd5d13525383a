using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using Xunit;

namespace EvmeRen.Tests.Services;

/// <summary>The settings file QK3VN.sysdat and the per-account data folders.</summary>
[Collection(DataFolderCollection.Name)]
public class SettingsServiceTests
{
    [Fact]
    public void Settings_AreSavedEncrypted_MergedKeyByKey_AndSeededOnFirstWrite()
    {
        using var data = new TempDataFolder();
        SettingsService.SetSetting("SelectedTheme", "Midnight");
        SettingsService.SetSetting("UiScale", 1.25);

        Assert.Equal("Midnight", SettingsService.GetSetting<string>("SelectedTheme"));
        Assert.Equal(1.25, SettingsService.GetSetting<double>("UiScale"));
        // Numbers come back as double only; an int read gets the default.
        Assert.Equal(7, SettingsService.GetSetting("UiScale", 7));
        // The first write seeded the defaults the app expects to find.
        Assert.True(SettingsService.GetSetting("ShowSystemTrayIcon", false));
        string onDisk = File.ReadAllText(data.DataPath("QK3VN.sysdat"));
        Assert.True(EncryptionService.IsStableLocalCiphertext(onDisk));
        Assert.DoesNotContain("Midnight", onDisk);
    }

    [Fact]
    public void Save_IsAbortedWhenTheFileCannotBeDecrypted_KeepingTheOriginal()
    {
        using var data = new TempDataFolder();
        string path = data.DataPath("QK3VN.sysdat");
        File.WriteAllText(path, "{\"SelectedTheme\":\"Injected\"}");

        SettingsService.SetSetting("SelectedTheme", "Midnight");

        Assert.Equal("{\"SelectedTheme\":\"Injected\"}", File.ReadAllText(path));
        Assert.True(File.Exists(path + ".corrupt.bak"));
        Assert.Equal("none", SettingsService.GetSetting("SelectedTheme", "none"));
    }

    [Fact]
    public void EachAccount_HasItsOwnFolderAndSettings()
    {
        using var data = new TempDataFolder();
        string global = SettingsService.GetDataFolderPath();
        SettingsService.SetSetting("SelectedTheme", "Global");

        SettingsService.SetCurrentAccount(42);
        string code = SettingsService.GetAccountFolderCode(42);
        Assert.Matches("^[0-9A-F]{16}$", code);
        Assert.Equal(code, SettingsService.GetAccountFolderCode(42));
        Assert.NotEqual(code, SettingsService.GetAccountFolderCode(43));
        Assert.Equal(Path.Combine(global, "Users", code), SettingsService.GetDataFolderPath());
        Assert.Equal("none", SettingsService.GetSetting("SelectedTheme", "none"));
        SettingsService.SetSetting("SelectedTheme", "Account");

        SettingsService.SetCurrentAccount(null);
        Assert.Equal(global, SettingsService.GetDataFolderPath());
        Assert.Equal("Global", SettingsService.GetSetting<string>("SelectedTheme"));
    }

    [Fact]
    public async Task CareerStats_ThatCannotBeReadAtStart_AreKeptByTheNextSave()
    {
        using var data = new TempDataFolder();
        string path = data.DataPath("TJ4FS.sysdat");
        File.WriteAllText(path, "saved stats");
        var stats = new EvmeRen.ViewModels.CareerStats();

        // Another program holds the file while the stats load, then lets go before the next save.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            await SettingsService.LoadCareerStatsAsync(stats, path, s => EncryptionService.DecryptString(s)!);
        await EvmeRen.Services.Career.CareerStatsService.SaveCareerStatsAsync(stats, path);

        Assert.Equal("saved stats", File.ReadAllText(path));
    }
}
