/*
 * Holds the settings for one emulator choice, built-in or custom, and shows it in lists by its
 * DisplayName.
 */
using EvmeRen.Helpers;
using EvmeRen.Models.Retro;

namespace EvmeRen.Helpers.Retro
{
    /// <summary>Single selectable emulator built-in or custom.</summary>
    public class EmulatorPreset
    {
        public string Key { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public EmulatorType Type { get; set; } = EmulatorType.Standalone;
        public string DefaultArgs { get; set; } = "\"{rom}\"";
        public string[] ExeNames { get; set; } = System.Array.Empty<string>();
        public bool IsCustom { get; set; }

        /// <summary>
        /// Returns DisplayName so that controls showing the object as text display the name instead
        /// of the type name.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
