using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;
using EvmeRen.Services.Speedrun;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Speedrun;

/// <summary>
/// The recording settings every recorder starts from, kept in their file. A store that finds its
/// file on disk publishes it through the sync bridge, which needs App, so the file is read back here.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class RecordingSettingsTests
{
    [Fact]
    public async Task Recording_settings_are_kept_within_bounds_and_read_back()
    {
        using var data = new TempDataFolder();
        var secure = new SecureFileService();
        await new SpeedrunRecordingStore(secure).SaveAsync(new RecordingConfig
        {
            Engine = RecordingEngine.Ffmpeg, Fps = 240, RetentionDays = 0, RegionWidth = -5, StorageRoot = "runs"
        });

        var c = await secure.ReadSecure<RecordingConfig>(data.DataPath("SP7RC.sysdat"));
        Assert.NotNull(c);
        Assert.Equal((RecordingEngine.Ffmpeg, 120, 1, 0, "runs"), (c.Engine, c.Fps, c.RetentionDays, c.RegionWidth, c.StorageRoot));
    }
}
