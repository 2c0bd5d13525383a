using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Resources.Converters
{
    /// <summary>
    /// Maps a <see cref="PulseChipTone"/> to the matching compact
    /// metadata-tag Style. The <c>parameter</c> selects the text form
    /// ("Text") or the bordered chip form (any other value).
    /// Falls back to the generic base chip style when a tone has no
    /// matching style resource.
    /// </summary>
    public sealed class PulseChipStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The comparison ignores case, so "text" and "TEXT" also pick the text form. A null or
            // non-string parameter picks the chip form.
            var textForm = string.Equals(parameter as string, "Text", StringComparison.OrdinalIgnoreCase);
            string bare = value is PulseChipTone tone
                ? tone switch
                {
                    PulseChipTone.Green => "Green",
                    PulseChipTone.Red => "Red",
                    PulseChipTone.Gold => "Gold",
                    PulseChipTone.Teal => "Teal",
                    PulseChipTone.Violet => "Violet",
                    PulseChipTone.Blue => "Blue",
                    _ => string.Empty
                }
                : string.Empty;
            // Key examples: Gold with "Text" becomes "PulseChipGoldText", and Gold without it
            // becomes "PulseChipGold". An unknown tone or a non-tone value goes straight to the
            // base key.
            var styleKey = bare.Length == 0
                ? textForm ? "PulseChipText" : "PulseChipBase"
                : textForm ? "PulseChip" + bare + "Text" : "PulseChip" + bare;

            var style = Lookup(styleKey);
            if (style == null)
            {
                // Tone-specific style may not be defined — degrade
                // gracefully to the base chip rather than rendering nothing.
                style = Lookup(textForm ? "PulseChipText" : "PulseChipBase");
            }

            // This can still be null when even the base style is missing or no Application exists.
            // The setter then receives null.
            return style!;
        }

        /// <summary>
        /// Returns null for a missing Application, a missing key, a non-Style resource, or a
        /// throwing lookup, so callers can chain fallbacks.
        /// </summary>
        private static Style? Lookup(string key)
        {
            try
            {
                if (Application.Current is not { } app)
                    return null;
                return app.TryFindResource(key) as Style;
            }
            catch
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
