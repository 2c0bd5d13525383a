using Xunit;

namespace EvmeRen.Tests.Setup;

/// <summary>
/// Install and uninstall write the real registry, shortcuts and install folder on Windows, so
/// these tests run only elsewhere, where those steps are skipped or fail harmlessly.
/// </summary>
public sealed class OffWindowsFactAttribute : FactAttribute
{
    public OffWindowsFactAttribute()
    {
        if (OperatingSystem.IsWindows()) Skip = "Would change this Windows account's install.";
    }
}
