using System;
using System.Text.Json;
using System.Windows;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    /// <summary>The main window's restore-down rectangle (device-independent units) and whether it was maximized.</summary>
    public sealed class MainWindowPlacement
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool IsMaximized { get; set; }
    }

    /// <summary>
    /// Remembers where the main window was across launches, in the settings file. A saved
    /// placement is only used again when its title bar still lies on an attached display.
    /// </summary>
    public static class MainWindowPlacementStore
    {
        private const string SettingKey = "MainWindowPlacement";
        // The part of the window near its top-left that must stay reachable to drag it.
        private const double MinVisibleWidth = 120;
        private const double MinVisibleHeight = 40;

        public static MainWindowPlacement? Load()
        {
            try
            {
                var json = SettingsService.GetSetting<string>(SettingKey, "");
                if (string.IsNullOrWhiteSpace(json)) return null;
                var p = JsonSerializer.Deserialize<MainWindowPlacement>(json);
                if (p == null || !IsUsable(p)) return null;
                return p;
            }
            catch { return null; }
        }

        public static void Save(MainWindowPlacement placement)
        {
            if (placement == null || !IsUsable(placement)) return;
            try { SettingsService.SetSetting(SettingKey, JsonSerializer.Serialize(placement)); } catch { }
        }

        public static void ResetToDefaults()
        {
            try { SettingsService.SetSetting(SettingKey, ""); } catch { }
        }

        /// <summary>True when the top strip of the saved rectangle overlaps the virtual desktop enough to grab it.</summary>
        public static bool IsOnAnAttachedDisplay(MainWindowPlacement placement)
        {
            if (placement == null || !IsUsable(placement)) return false;
            try
            {
                var desktop = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                       SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
                var titleStrip = new Rect(placement.Left, placement.Top, placement.Width, Math.Min(placement.Height, MinVisibleHeight));
                var overlap = Rect.Intersect(desktop, titleStrip);
                return !overlap.IsEmpty && overlap.Width >= Math.Min(MinVisibleWidth, placement.Width) && overlap.Height >= 1;
            }
            catch { return false; }
        }

        private static bool IsUsable(MainWindowPlacement p)
            => IsFinite(p.Left) && IsFinite(p.Top) && IsFinite(p.Width) && IsFinite(p.Height) && p.Width >= 200 && p.Height >= 150;

        private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    }
}
