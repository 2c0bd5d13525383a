using System.Reflection;
using EvmeRenSetup;
using EvmeRenSetup.Services;
using Xunit;

namespace EvmeRen.Tests.Setup;

public class InstallServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("evmeren-install-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>The options the silent install builds from --dir, --no-desktop and --no-startup.</summary>
    private InstallService.Options SilentOptions(string dir) =>
        new() { InstallDir = dir, CreateDesktopShortcut = false, LaunchWithWindows = false };

    [OffWindowsFact]
    public void Install_PutsTheBundledProgramAndTheUninstallerInTheFolder()
    {
        string dir = Path.Combine(_root, "Programs", "EvmeRen");
        double last = 0;
        new InstallService().Install(SilentOptions(dir), (fraction, _) => last = fraction, CancellationToken.None);

        using Stream bundled = typeof(InstallService).Assembly.GetManifestResourceStream(InstallService.PayloadResource)!;
        using MemoryStream expected = new();
        bundled.CopyTo(expected);
        Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(dir, InstallConstants.MainExe)));
        Assert.Equal(File.ReadAllBytes(Environment.ProcessPath!), File.ReadAllBytes(Path.Combine(dir, InstallConstants.UninstallerName)));
        Assert.Equal(1, last);
    }

    [OffWindowsFact]
    public void Install_PrefersADownloadedProgram()
    {
        string downloaded = Path.Combine(_root, "download.exe");
        File.WriteAllText(downloaded, "newer build");
        var options = SilentOptions(Path.Combine(_root, "app"));
        options.PayloadFile = downloaded;

        new InstallService().Install(options, (_, _) => { }, CancellationToken.None);

        Assert.Equal("newer build", File.ReadAllText(Path.Combine(_root, "app", InstallConstants.MainExe)));
    }

    [OffWindowsFact]
    public void Install_FailuresGiveTheSilentExitCodes()
    {
        using CancellationTokenSource cancelled = new();
        cancelled.Cancel();
        var ex = Record.Exception(() => new InstallService().Install(SilentOptions(Path.Combine(_root, "a")), (_, _) => { }, cancelled.Token));
        Assert.Equal(InstallExitCodes.UserCancelled, InstallExitCodes.FromException(ex!));

        // A file where the install folder should go.
        string blocked = Path.Combine(_root, "blocked");
        File.WriteAllText(blocked, "");
        ex = Record.Exception(() => new InstallService().Install(SilentOptions(blocked), (_, _) => { }, CancellationToken.None));
        Assert.Equal(InstallExitCodes.FatalError, InstallExitCodes.FromException(ex!));
    }
}
