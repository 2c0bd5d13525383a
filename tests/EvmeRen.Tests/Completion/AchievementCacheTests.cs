using System.Runtime.CompilerServices;
using EvmeRen.Models;
using EvmeRen.Services.Achievements;
using EvmeRen.Services.Security;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Completion;

/// <summary>
/// The achievement strip's tile cache: one encrypted file of every game's last achievement list,
/// read once and written back after Put.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class AchievementCacheTests
{
    [Fact]
    public void The_cached_lists_are_read_from_the_encrypted_file_merged_with_new_ones_and_written_back()
    {
        using var data = new TempDataFolder();
        File.WriteAllText(data.DataPath("V6TQZ.sysdat"), EncryptionService.EncryptString(ReadSample()));

        var steam = AchievementTileCacheStore.TryGet("STEAM:620");
        Assert.NotNull(steam);
        Assert.Equal(2, steam.Entries.Count);
        Assert.True(steam.Entries[0].IsEarned);
        Assert.Equal(new DateTime(2024, 5, 1, 18, 30, 0, DateTimeKind.Utc), steam.Entries[0].UnlockedAt!.Value.ToUniversalTime());
        Assert.True(steam.Entries[1].IsHidden);
        // A list without entries is not kept.
        Assert.Null(AchievementTileCacheStore.TryGet("gog:1207658924"));

        // A new list is merged into the loaded ones; an empty one is refused.
        var xbox = new GameAchievementSet
        {
            Platform = "Xbox", EarnedCount = 0, TotalCount = 1,
            Entries = { new GameAchievementEntry { Id = "1", Name = "First Blood" } },
        };
        AchievementTileCacheStore.Put("xbox:9NBLGGH4R315", xbox, scheduleFlush: false);
        AchievementTileCacheStore.Put("psn:NPWR00001", GameAchievementSet.Empty("PSN", GameAchievementStatus.Private), scheduleFlush: false);
        AchievementTileCacheStore.Flush();

        var written = EncryptionService.DecryptString(File.ReadAllText(data.DataPath("V6TQZ.sysdat")));
        Assert.Contains("ACH_WAKE_UP", written);
        Assert.Contains("First Blood", written);
        Assert.DoesNotContain("NPWR00001", written);
        Assert.Same(xbox, AchievementTileCacheStore.TryGet("xbox:9NBLGGH4R315"));

        // A refetched list keeps the icon already downloaded for the same achievement, unless the
        // merge is strict.
        var remote = "https://cdn.example/ach_wake_up.jpg";
        AchievementTileCacheStore.Put("steam:620", Refetched(remote), scheduleFlush: false);
        Assert.Equal("data/img/Portal/achievements/ACH_WAKE_UP_e.png", AchievementTileCacheStore.TryGet("steam:620").Entries[0].EarnedIconUrl);
        AchievementTileCacheStore.Put("steam:620", Refetched(remote), scheduleFlush: false, strictMerge: true);
        Assert.Equal(remote, AchievementTileCacheStore.TryGet("steam:620").Entries[0].EarnedIconUrl);
    }

    private static GameAchievementSet Refetched(string iconUrl) => new()
    {
        Platform = "Steam", EarnedCount = 1, TotalCount = 1,
        Entries = { new GameAchievementEntry { Id = "ACH_WAKE_UP", Name = "Wake Up", IsEarned = true, EarnedIconUrl = iconUrl } },
    };

    private static string ReadSample([CallerFilePath] string here = "")
        => File.ReadAllText(Path.Combine(Path.GetDirectoryName(here)!, "achievement-cache.json"));
}
