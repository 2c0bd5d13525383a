using System;
using System.Windows;
using System.Windows.Media;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// Process-wide light/dark theme for Pulse. Swaps the seven Pulse*Brush resources in
/// Application.Resources, so every dynamically bound Pulse color flips at once.
/// </summary>
public static class PulseThemeManager
{
    public const string InkKey = "PulseInkBrush";
    public const string InkDimKey = "PulseInkDimBrush";
    public const string SurfaceKey = "PulseSurfaceBrush";
    public const string SurfaceAltKey = "PulseSurfaceAltBrush";
    public const string HairlineKey = "PulseHairlineBrush";
    public const string AccentKey = "PulseAccentBrush";
    public const string OnAccentKey = "PulseOnAccentBrush";

    /// <summary>
    /// Updated before the resources swap, so IsLight reports the chosen mode even if that swap
    /// fails.
    /// </summary>
    private static bool _isLight;

    /// <summary>True when the light palette is active.</summary>
    public static bool IsLight => _isLight;

    /// <summary>Raised after every swap so code holding brush references can re-read them.</summary>
    public static event EventHandler? Changed;

    /// <summary>Apply the persisted choice at startup without saving it again.</summary>
    public static void Initialize()
    {
        bool light = false;
        try
        {
            // A failed settings read starts in dark mode.
            light = EvmeRen.Services.Core.SettingsService.GetPulsePageLightMode();
        }
        catch
        {
        }
        // Does not save: the value came from settings already.
        Apply(light, persist: false);
    }

    /// <summary>Flip between light and dark and persist the choice.</summary>
    public static void Toggle()
    {
        Apply(!_isLight, persist: true);
    }

    public static void Apply(bool light, bool persist)
    {
        _isLight = light;
        try
        {
            ResourceDictionary? res = Application.Current?.Resources;
            // With no running Application, no brushes change, and the choice is not saved and
            // Changed is not raised either.
            if (res == null)
            {
                return;
            }
            if (light)
            {
                // Paper and ink. The green accent stays the same in both modes.
                Set(res, SurfaceKey, Rgb(0xF7, 0xF7, 0xF5));
                Set(res, SurfaceAltKey, Rgb(0xFF, 0xFF, 0xFF));
                Set(res, InkKey, Rgb(0x14, 0x14, 0x16));
                Set(res, InkDimKey, Rgb(0x5A, 0x5E, 0x66));
                Set(res, HairlineKey, Rgb(0xE2, 0xE2, 0xDE));
            }
            else
            {
                Set(res, SurfaceKey, Rgb(0x05, 0x05, 0x05));
                Set(res, SurfaceAltKey, Rgb(0x05, 0x05, 0x05));
                Set(res, InkKey, Rgb(0xFF, 0xFF, 0xFF));
                Set(res, InkDimKey, Rgb(0x9A, 0x9A, 0x9A));
                Set(res, HairlineKey, Rgb(0x1A, 0x1A, 0x1A));
            }
            // Accent and on-accent are set in both branches, so every switch writes all seven
            // keys.
            Set(res, AccentKey, MetalGreen());
            Set(res, OnAccentKey, Rgb(0xFF, 0xFF, 0xFF));
        }
        catch
        {
        }
        if (persist)
        {
            try
            {
                EvmeRen.Services.Core.SettingsService.SetPulsePageLightMode(light);
            }
            catch
            {
            }
        }
        try
        {
            // Listeners always run on every Apply, even when the mode did not change.
            Changed?.Invoke(null, EventArgs.Empty);
        }
        catch
        {
        }
    }

    private static void Set(ResourceDictionary res, string key, Brush brush)
    {
        res[key] = brush;
    }

    private static SolidColorBrush Rgb(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen brushes can be shared across threads and cost less to render.
        brush.Freeze();
        return brush;
    }

    /// <summary>Metallic green accent shared by both modes.</summary>
    private static Brush MetalGreen()
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x69, 0xF0, 0xAE), 0.0));
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x00, 0xE0, 0x60), 0.5));
        // Two stops at 0.5 make a hard edge in the middle rather than a smooth blend, giving the
        // metallic band.
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x00, 0xA3, 0x44), 0.5));
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x0A, 0x7A, 0x34), 1.0));
        brush.Freeze();
        return brush;
    }
}
