using EvmeRenSetup;
using EvmeRenSetup.Services;
using Xunit;

namespace EvmeRen.Tests.Setup;

[CollectionDefinition(nameof(UninstallServiceTests), DisableParallelization = true)]
public class UninstallCollection { }

/// <summary>
/// Points the per-user data folder and the temp folder at a temporary one, so the wipe touches
/// nothing real; off Windows the registry steps and the scheduled folder removal do nothing.
/// </summary>
[Collection(nameof(UninstallServiceTests))]
public class UninstallServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("evmeren-uninstall-").FullName;
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _tmp = Environment.GetEnvironmentVariable("TMPDIR");

    public UninstallServiceTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        Environment.SetEnvironmentVariable("TMPDIR", _root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("TMPDIR", _tmp);
        Directory.Delete(_root, recursive: true);
    }

    [OffWindowsFact]
    public void WipeEverything_RemovesOrKeepsTheDataAsChosen()
    {
        Assert.StartsWith(_root, InstallConstants.LegacyDataDir);
        string saved = Path.Combine(InstallConstants.LegacyDataDir, "library.db");
        Directory.CreateDirectory(InstallConstants.LegacyDataDir);
        File.WriteAllText(saved, "games");

        var kept = new UninstallService().WipeEverything(new UninstallOptions { KeepData = true, KeepSettings = true });
        Assert.True(File.Exists(saved));
        Assert.Equal(2, kept.Kept.Count);

        var removed = new UninstallService().WipeEverything(new UninstallOptions());
        Assert.False(Directory.Exists(InstallConstants.LegacyDataDir));
        Assert.Empty(removed.Kept);
        Assert.Contains("Uninstall_Item_RemovedSettings", removed.Removed);
        Assert.Contains("Uninstall_Item_App", removed.Removed);
    }
}
