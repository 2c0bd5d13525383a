/*
 * Builds display labels for hotkey bindings: modifier prefixes in a fixed order, then the WPF key
 * name for the virtual-key code.
 */
using System.Text;
using System.Windows.Input;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Helpers;

/// <summary>
/// Human-readable labels for bound VKs (WPF Key names are sufficient for these codes).
/// </summary>
public static class SpeedrunHotkeyText
{
    public static string Describe(SpeedrunHotkeyBinding? b)
    {
        if (b == null || b.Vk == 0) return "—";
        var sb = new StringBuilder();
        // Bit 2 is Ctrl, 4 is Shift, 1 is Alt. Prefixes always print in Ctrl, Shift, Alt order;
        // e.g. modifiers 6 with 0x61 gives "Ctrl+Shift+NumPad1".
        if ((b.Modifiers & 2) != 0) sb.Append("Ctrl+");
        if ((b.Modifiers & 4) != 0) sb.Append("Shift+");
        if ((b.Modifiers & 1) != 0) sb.Append("Alt+");
        sb.Append(KeyName(b.Vk));
        return sb.ToString();
    }

    public static string Describe(int modifiers, int vk)
    {
        return Describe(new SpeedrunHotkeyBinding { Modifiers = modifiers, Vk = vk });
    }

    private static string KeyName(int vk)
    {
        try
        {
            var k = KeyInterop.KeyFromVirtualKey(vk);
            // Codes with no WPF key, or that throw, print as "Key" plus the decimal number.
            return k == Key.None ? "Key" + vk : k.ToString();
        }
        catch
        {
            return "Key" + vk;
        }
    }
}
