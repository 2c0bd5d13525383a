/*
 * Turns a modifier bit mask and a virtual-key code into text such as "Ctrl+Shift+K". The
 * parameterless overload reads the current shortcut from OverlayPreferences.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace EvmeRen.Helpers
{
    public static class OverlayShortcutText
    {
        /// <summary>
        /// These bit values match OverlayPreferences' flags; Alt is defined only here.
        /// </summary>
        private const int ModAlt = 0x0001;
        private const int ModControl = 0x0002;
        private const int ModShift = 0x0004;

        public static string Format() =>
            Format(OverlayPreferences.ShortcutModifiers, OverlayPreferences.ShortcutVk);

        public static string Format(int modifiers, int vk)
        {
            var parts = new List<string>(4);
            // Names are always added in the order Ctrl, Shift, Alt, whatever the bit order; for
            // example, modifiers 6 gives "Ctrl+Shift+" followed by the key.
            if ((modifiers & ModControl) != 0) parts.Add("Ctrl");
            if ((modifiers & ModShift) != 0) parts.Add("Shift");
            if ((modifiers & ModAlt) != 0) parts.Add("Alt");

            string keyName;
            try
            {
                var key = KeyInterop.KeyFromVirtualKey(vk);
                // When WPF has no Key for the code, or the conversion throws, the code is shown as
                // a character cast.
                keyName = key != Key.None ? key.ToString() : ((char)vk).ToString();
            }
            catch
            {
                keyName = ((char)vk).ToString();
            }
            parts.Add(keyName);

            return string.Join("+", parts);
        }
    }
}
