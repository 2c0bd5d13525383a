/*
 * Builds display text for keyboard shortcuts, such as "Ctrl + Shift + K", from WPF modifiers and a
 * key, or from Win32 hotkey modifier flags and a virtual-key code. Modifiers always appear in the
 * order Ctrl, Shift, Alt, Win, and an unset or unmappable key gives "—".
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace EvmeRen.Helpers.Input;

public static class KeyGestureText
{
    /// <summary>
    /// Bit values of the Win32 hotkey modifier flags used in DescribeWin32.
    /// </summary>
    private const int Win32Alt = 0x0001;
    private const int Win32Control = 0x0002;
    private const int Win32Shift = 0x0004;
    private const int Win32Win = 0x0008;

    public static string Describe(ModifierKeys mods, Key key)
    {
        if (key == Key.None) return "—";
        var parts = new List<string>(4);
        if ((mods & ModifierKeys.Control) != 0) parts.Add("Ctrl");
        if ((mods & ModifierKeys.Shift) != 0) parts.Add("Shift");
        if ((mods & ModifierKeys.Alt) != 0) parts.Add("Alt");
        if ((mods & ModifierKeys.Windows) != 0) parts.Add("Win");
        parts.Add(KeyName(key));
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Converts the flags to ModifierKeys and reuses Describe, so the output order is the same. For
    /// example, flags 3 with the K virtual key give "Ctrl + Alt + K".
    /// </summary>
    public static string DescribeWin32(int win32Mods, int vk)
    {
        ModifierKeys mods = ModifierKeys.None;
        if ((win32Mods & Win32Alt) != 0) mods |= ModifierKeys.Alt;
        if ((win32Mods & Win32Control) != 0) mods |= ModifierKeys.Control;
        if ((win32Mods & Win32Shift) != 0) mods |= ModifierKeys.Shift;
        if ((win32Mods & Win32Win) != 0) mods |= ModifierKeys.Windows;
        Key key;
        // A code with no WPF mapping, or one that throws, becomes Key.None and is shown as "—".
        try { key = KeyInterop.KeyFromVirtualKey(vk); }
        catch { key = Key.None; }
        return key == Key.None ? "—" : Describe(mods, key);
    }

    /// <summary>
    /// Digit and numpad keys become short labels, and OEM keys become the characters listed. Every
    /// other key falls back to its enum name, for example Key.F5 gives "F5".
    /// </summary>
    private static string KeyName(Key key) => key switch
    {
        Key.D0 => "0",
        Key.D1 => "1",
        Key.D2 => "2",
        Key.D3 => "3",
        Key.D4 => "4",
        Key.D5 => "5",
        Key.D6 => "6",
        Key.D7 => "7",
        Key.D8 => "8",
        Key.D9 => "9",
        Key.NumPad0 => "Num 0",
        Key.NumPad1 => "Num 1",
        Key.NumPad2 => "Num 2",
        Key.NumPad3 => "Num 3",
        Key.NumPad4 => "Num 4",
        Key.NumPad5 => "Num 5",
        Key.NumPad6 => "Num 6",
        Key.NumPad7 => "Num 7",
        Key.NumPad8 => "Num 8",
        Key.NumPad9 => "Num 9",
        Key.OemComma => ",",
        Key.OemPeriod => ".",
        Key.OemQuestion => "/",
        Key.OemPlus => "+",
        Key.OemMinus => "-",
        Key.OemSemicolon => ";",
        Key.OemQuotes => "'",
        Key.OemOpenBrackets => "[",
        Key.OemCloseBrackets => "]",
        Key.OemPipe or Key.OemBackslash => "\\",
        Key.OemTilde => "`",
        Key.Space => "Space",
        Key.Enter => "Enter",
        Key.Escape => "Esc",
        Key.Back => "Backspace",
        Key.Delete => "Del",
        Key.PageUp => "PgUp",
        Key.PageDown => "PgDn",
        _ => key.ToString(),
    };
}
