/*
 * Defines sticky note data: a preset colour table, a contrast helper, the note, its checklist
 * entries and a container for all notes. A note's background resolves to a non-empty
 * CustomColorHex, then to the first preset whose Name equals ColorPresetName exactly, then to
 * "#FFF9C4". GetPresets builds a new list on every call, so each lookup rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace EvmeRen.Models
{
    public class StickyNoteColor
    {
        public string Name { get; set; } = string.Empty;
        public string HexColor { get; set; } = "#FFF9C4";

        /// <summary>
        /// Presets are looked up by Name. Classic Yellow and Pastel Yellow share one hex, so a hex
        /// value alone cannot tell them apart.
        /// </summary>
        public static List<StickyNoteColor> GetPresets() => new List<StickyNoteColor>
        {
            new StickyNoteColor { Name = "Classic Yellow", HexColor = "#FFF9C4" },
            new StickyNoteColor { Name = "Canary", HexColor = "#FFF176" },
            new StickyNoteColor { Name = "Orange", HexColor = "#FFB74D" },
            new StickyNoteColor { Name = "Coral", HexColor = "#FF8A80" },
            new StickyNoteColor { Name = "Pink", HexColor = "#F48FB1" },
            new StickyNoteColor { Name = "Neon Pink", HexColor = "#FF4081" },
            new StickyNoteColor { Name = "Neon Green", HexColor = "#69F0AE" },
            new StickyNoteColor { Name = "Neon Orange", HexColor = "#FFAB40" },
            new StickyNoteColor { Name = "Mint", HexColor = "#A5D6A7" },
            new StickyNoteColor { Name = "Sky Blue", HexColor = "#81D4FA" },
            new StickyNoteColor { Name = "Periwinkle", HexColor = "#9FA8DA" },
            new StickyNoteColor { Name = "Lavender", HexColor = "#CE93D8" },
            new StickyNoteColor { Name = "Pastel Yellow", HexColor = "#FFF9C4" },
            new StickyNoteColor { Name = "Pastel Pink", HexColor = "#F8BBD0" },
            new StickyNoteColor { Name = "Pastel Blue", HexColor = "#B3E5FC" },
            new StickyNoteColor { Name = "Pastel Green", HexColor = "#C8E6C9" },
            new StickyNoteColor { Name = "Lime", HexColor = "#C6FF00" },
            new StickyNoteColor { Name = "Cherry", HexColor = "#EF5350" },
            new StickyNoteColor { Name = "Teal", HexColor = "#4DB6AC" },
            new StickyNoteColor { Name = "Grey", HexColor = "#BDBDBD" },
            new StickyNoteColor { Name = "White", HexColor = "#FAFAFA" },
            new StickyNoteColor { Name = "Dark", HexColor = "#424242" },
            new StickyNoteColor { Name = "Black", HexColor = "#000000" },
        };

        // Returns a readable text colour (#222 or #F5F5F5) for any background hex string.
        public static string ContrastTextHex(string bgHex)
        {
            // Any failure is caught and gives the dark text colour. This covers null input, fewer
            // than six digits after the leading '#' characters, and characters that are not hex
            // digits.
            try
            {
                // TrimStart removes every leading '#', and only the next six digits are read, in
                // fixed pairs taken by position.
                bgHex = bgHex.TrimStart('#');
                byte r = Convert.ToByte(bgHex.Substring(0, 2), 16);
                byte g = Convert.ToByte(bgHex.Substring(2, 2), 16);
                byte b = Convert.ToByte(bgHex.Substring(4, 2), 16);
                // Converts an 8-bit channel to linear light: small values are divided by 12.92,
                // and larger ones follow the 2.4 power curve.
                static double Lin(double c) { c /= 255.0; return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }
                // The weights add up to 1, so a grey's luminance equals its own linear level. For
                // example, #424242 gives 66/255 = 0.259 per channel, which linearises to about
                // 0.055.
                double lum = 0.2126 * Lin(r) + 0.7152 * Lin(g) + 0.0722 * Lin(b);
                // Example: #FFF9C4 gives a luminance of about 0.93, which yields "#222222". The
                // default Dark preset #424242 gives 0.055, which yields "#F5F5F5".
                return lum > 0.45 ? "#222222" : "#F5F5F5";
            }
            catch { return "#222222"; }
        }
    }

    public class StickyNote
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Title { get; set; } = string.Empty;
        public string ContentRtf { get; set; } = string.Empty;
        public string GameName { get; set; } = string.Empty;
        public StickyNoteType Type { get; set; } = StickyNoteType.Text;
        public string ColorPresetName { get; set; } = "Dark";
        public string CustomColorHex { get; set; } = string.Empty;
        public string TextColorHex { get; set; } = string.Empty;   // empty = auto via StickyNoteColor.ContrastTextHex
        public PaperStyle Paper { get; set; } = PaperStyle.Blank;
        public string FontFamily { get; set; } = "Segoe UI";
        public double FontScale { get; set; } = 1.0;
        public double Opacity { get; set; } = 1.0;
        public double TiltDegrees { get; set; } = 0;
        public string ImagePath { get; set; } = string.Empty;
        public double ImageOpacity { get; set; } = 1.0;
        public bool ImageAsBackground { get; set; } = false;
        public double X { get; set; } = 200;
        public double Y { get; set; } = 200;
        public double Width { get; set; } = 220;
        public double Height { get; set; } = 200;
        public bool IsOpen { get; set; } = false;
        public bool IsPinned { get; set; } = false;
        public bool IsGhost { get; set; } = false;
        public bool IsFavorite { get; set; } = false;
        public List<string> Tags { get; set; } = new();
        public List<ChecklistItem> Checklist { get; set; } = new();
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;

        // Resolved colours
        public string EffectiveColorHex =>
            !string.IsNullOrEmpty(CustomColorHex) ? CustomColorHex
            : StickyNoteColor.GetPresets().Find(c => c.Name == ColorPresetName)?.HexColor ?? "#FFF9C4";
        /// <summary>
        /// Both colours are worked out on each read and never stored. Changing CustomColorHex or
        /// ColorPresetName therefore changes the text colour too, unless TextColorHex is set.
        /// </summary>
        public string EffectiveTextColorHex =>
            !string.IsNullOrEmpty(TextColorHex) ? TextColorHex
            : StickyNoteColor.ContrastTextHex(EffectiveColorHex);
    }

    public class ChecklistItem
    {
        public string Text { get; set; } = string.Empty;
        public bool IsDone { get; set; } = false;
    }

    /// <summary>
    /// Holds the whole note collection with its own modification time, separate from each note's
    /// ModifiedUtc; nothing in these classes updates either time.
    /// </summary>
    public class StickyNoteData
    {
        public List<StickyNote> Notes { get; set; } = new List<StickyNote>();
        public DateTime LastModifiedAt { get; set; } = DateTime.UtcNow;
    }
}
