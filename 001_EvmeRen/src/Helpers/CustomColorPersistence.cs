using System.Collections.Generic;
using System.Windows.Media;

using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Thin pass-through to ThemeSettings; only the background colour save adds change reporting.
    /// </summary>
    public static class CustomColorPersistence
    {
        public static List<Color> LoadColors()
        {
            return ThemeSettings.LoadCustomColors();
        }

        public static void SaveColors(List<Color> colors)
        {
            ThemeSettings.SaveCustomColors(colors);
        }

        public static List<List<Color>> LoadGradients()
        {
            return ThemeSettings.LoadCustomGradients();
        }

        public static void SaveGradients(List<List<Color>> gradients)
        {
            ThemeSettings.SaveCustomGradients(gradients);
        }

        public static void SaveSelectedBackgroundColor(Color color)
        {
            // Only report a real ARGB change, so idempotent re-saves of the
            // same colour do not clutter the settings history.
            bool changed;
            // If the current colour cannot be loaded, the save is treated as a change, so a report
            // may be sent for an unchanged colour.
            try { changed = ThemeSettings.LoadSelectedSolidColor() != color; }
            catch { changed = true; }

            // The save itself is not guarded; an exception here skips both reports and reaches the
            // caller.
            ThemeSettings.SaveSelectedSolidColor(color);

            if (changed)
            {
                // Settings-change report + activity ledger entry for the
                // apply action.
                try { EvmeRen.Services.Career.SettingsChangeReporter.Report("SelectedSolidColor"); }
                catch { /* never let a sync write break a colour save */ }
                // The ledger tag uses Color.ToString, which gives the #AARRGGBB form.
                try { EvmeRen.Services
                    .Server.ActivityEvents.RecordBackgroundApplied("color:" + color.ToString()); }
                catch { /* never let a ledger write fail the apply action */ }
            }
        }
    }
}
