using Microsoft.Win32;

namespace EvmeRen.Helpers.Win32;

/// <summary>
/// Turns Windows' fullscreen optimizations off for one program, the per-user compatibility flag
/// the Properties > Compatibility tab sets, so an emulator's borderless fullscreen is not promoted
/// to a flip-model window that overlays cannot draw over.
/// </summary>
public static class FullscreenOptimizations
{
    private const string LayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const string Flag = "DISABLEDXMAXIMIZEDWINDOWEDMODE";

    public static void Disable(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return;
        using var key = Registry.CurrentUser.CreateSubKey(LayersKey);
        var current = key.GetValue(exePath) as string ?? string.Empty;
        if (current.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(Flag, StringComparer.OrdinalIgnoreCase)) return;
        // "~" marks a flag set by the user rather than by the compatibility database.
        var value = string.IsNullOrEmpty(current) ? "~ " + Flag : current.TrimEnd() + " " + Flag;
        key.SetValue(exePath, value, RegistryValueKind.String);
    }
}
