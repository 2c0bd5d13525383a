using Xunit;

namespace EvmeRen.Tests.Services;

/// <summary>For code that loads WPF (progress on the dispatcher, GameData's image members), which runs only on Windows.</summary>
public sealed class WindowsFactAttribute : FactAttribute
{
    public WindowsFactAttribute()
    {
        if (!OperatingSystem.IsWindows()) Skip = "Loads WPF, which runs only on Windows.";
    }
}
