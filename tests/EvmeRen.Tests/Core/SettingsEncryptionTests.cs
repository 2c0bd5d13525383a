using System.Text;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using Xunit;

namespace EvmeRen.Tests.Core;

/// <summary>Settings stores on disk go through EncryptionService and refuse what it did not write.</summary>
public class SettingsEncryptionTests
{
    private static string StorePath(string fileName) => Path.Combine(SettingsService.GetDataFolderPath(), fileName);

    private static IsolatedSettingsStore FreshStore(string fileName)
    {
        var store = new IsolatedSettingsStore(fileName, Array.Empty<string>());
        store.ResetToDefaults();
        return store;
    }

    [Fact]
    public void Store_RoundTripsThroughAnEncryptedFile()
    {
        var store = FreshStore("TST1A.sysdat");
        store.Set("Theme", "Midnight");
        store.Set("Volume", 0.75);
        store.InvalidateCache();

        Assert.Equal("Midnight", store.Get<string>("Theme"));
        Assert.Equal(0.75, store.Get<double>("Volume"));
        string onDisk = File.ReadAllText(StorePath("TST1A.sysdat"));
        Assert.DoesNotContain("Midnight", onDisk);
        Assert.True(EncryptionService.IsStableLocalCiphertext(onDisk));
    }

    [Fact]
    public void Store_TamperedFileFallsBackToBackup_AndForeignFileIsRefused()
    {
        var store = FreshStore("TST1B.sysdat");
        store.Set("Theme", "Old");
        store.Set("Theme", "New"); // the first version is now the .bak
        string path = StorePath("TST1B.sysdat");
        string text = File.ReadAllText(path);
        char[] chars = text.ToCharArray();
        int i = chars.Length - 5;
        chars[i] = chars[i] == 'A' ? 'B' : 'A';
        File.WriteAllText(path, new string(chars));
        store.InvalidateCache();
        Assert.Equal("Old", store.Get<string>("Theme"));

        // A plain JSON file (not written by EncryptionService) with no usable backup is not read.
        File.WriteAllText(path, "{\"Theme\":\"Injected\"}");
        File.WriteAllText(path + ".bak", "{\"Theme\":\"Injected\"}");
        store.InvalidateCache();
        Assert.Equal("Default", store.Get("Theme", "Default"));
    }

    [Fact]
    public void Store_WithAListOfNumbers_KeepsItsOtherSettingsOnTheNextSet()
    {
        var store = FreshStore("TST1C.sysdat");
        File.WriteAllText(StorePath("TST1C.sysdat"),
            EncryptionService.EncryptString("{\"Theme\":\"Midnight\",\"Recent\":[3,7]}"));

        store.Set("Volume", 0.5);
        store.InvalidateCache();

        Assert.Equal("Midnight", store.Get<string>("Theme"));
        Assert.Equal(0.5, store.Get<double>("Volume"));
    }

    [Fact]
    public async Task SecureFile_FlagsTamperedAndForeignFiles()
    {
        string dir = Directory.CreateTempSubdirectory("evmeren-secure").FullName;
        string path = Path.Combine(dir, "data.sysdat");
        var secure = new SecureFileService();
        await secure.WriteSecure(path, new Dictionary<string, int> { ["runs"] = 3 });
        Assert.Equal(3, (await secure.ReadSecure<Dictionary<string, int>>(path))!["runs"]);
        Assert.False(secure.TamperDetected);

        byte[] bytes = File.ReadAllBytes(path);
        bytes[^3] = (byte)(bytes[^3] == (byte)'A' ? 'B' : 'A');
        File.WriteAllBytes(path, bytes);
        Assert.Null(await secure.ReadSecure(path));
        Assert.True(secure.TamperDetected);
        Assert.Equal(path, secure.TamperedFilePath);
        Assert.False(secure.VerifyFile(path));

        secure.ResetTamperDetection();
        File.WriteAllText(path, "{\"runs\":99}", Encoding.UTF8);
        Assert.Null(await secure.ReadSecure(path));
        Assert.True(secure.TamperDetected);
    }

    [Fact]
    public void Hmac_IsBoundToDataAndPurpose()
    {
        byte[] data = Encoding.UTF8.GetBytes("attempt-1|00:12:34.567");
        byte[] mac = EncryptionService.ComputeHmacSha256(data, "SPEEDRUN-PROVENANCE");

        Assert.True(EncryptionService.VerifyHmacSha256(data, mac, "SPEEDRUN-PROVENANCE"));
        Assert.False(EncryptionService.VerifyHmacSha256(data, mac, "OTHER"));
        Assert.False(EncryptionService.VerifyHmacSha256(Encoding.UTF8.GetBytes("attempt-1|00:12:34.566"), mac, "SPEEDRUN-PROVENANCE"));
        Assert.Equal(EncryptionService.DeriveStablePurposeKey("L6DB2"), EncryptionService.DeriveStablePurposeKey("L6DB2"));
        Assert.NotEqual(EncryptionService.DeriveStablePurposeKey("L6DB2"), EncryptionService.DeriveStablePurposeKey("ActionQueue"));
    }
}
