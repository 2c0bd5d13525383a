using System.Text.Json;
using EvmeRen.Models;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Start;

/// <summary>An owed stipend survives on disk, once per id, until sign-out clears it.</summary>
[Collection(DataFolderCollection.Name)]
public class PendingStipendStoreTests
{
    [Fact]
    public async Task OwedStipend_IsStoredOncePerId_AndSignOutClearsIt()
    {
        using var data = new TempDataFolder();
        await PendingStipendStore.AddAsync("41");
        await PendingStipendStore.AddAsync("41");
        await PendingStipendStore.AddAsync("42");

        var path = data.DataPath("ST8PW.sysdat");
        var owed = JsonSerializer.Deserialize<List<PendingStipendCelebration>>(SecureFileService.ReadDecryptedWithBackup(path)!)!;
        Assert.Equal(new[] { "41", "42" }, owed.Select(o => o.Id));

        PendingStipendStore.ClearAll();
        Assert.False(File.Exists(path));
    }
}
