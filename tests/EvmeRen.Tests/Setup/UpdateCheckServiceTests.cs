using EvmeRenSetup.Services;
using Xunit;

namespace EvmeRen.Tests.Setup;

public class UpdateCheckServiceTests
{
    [Fact]
    public void IsNewer_ComparesVersionsAsNumbers()
    {
        Assert.True(UpdateCheckService.IsNewer("1.10", "1.9"));
        Assert.True(UpdateCheckService.IsNewer("v1.7.2", "1.7.1.9"));
        // Missing parts count as zero, so these are the same version.
        Assert.False(UpdateCheckService.IsNewer("1.5", "1.5.0.0"));
        Assert.False(UpdateCheckService.IsNewer("1.4", "1.5"));
        Assert.False(UpdateCheckService.IsNewer(null, "1.0"));
        Assert.False(UpdateCheckService.IsNewer("2.0", ""));
        // The bundled version is read from the setup's own resource.
        Assert.True(UpdateCheckService.IsNewer("99.0", UpdateCheckService.BundledVersion));
    }
}
