using EvmeRenSetup;
using Xunit;

namespace EvmeRen.Tests.Setup;

public class InstallExitCodesTests
{
    [Fact]
    public void FromException_MapsWrappedFailuresToTheirCodes()
    {
        Assert.Equal(InstallExitCodes.UserCancelled,
            InstallExitCodes.FromException(new InvalidOperationException("x", new OperationCanceledException())));
        Assert.Equal(InstallExitCodes.AccessDenied, InstallExitCodes.FromException(new UnauthorizedAccessException()));
        Assert.Equal(InstallExitCodes.DiskFull,
            InstallExitCodes.FromException(new IOException("full", unchecked((int)0x80070070))));
        Assert.Equal(InstallExitCodes.FatalError, InstallExitCodes.FromException(new IOException("other")));
    }
}
