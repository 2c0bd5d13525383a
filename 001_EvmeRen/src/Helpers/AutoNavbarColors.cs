/*
 * Picks navbar, top-chrome, page and "Rig" brush colours according to how light the main window's
 * background is, and writes them into the application resources. BackgroundLuminance reads the
 * main view model's background brush, or samples its wallpaper image with a one-entry cache.
 * WantsDarkInk turns that luminance into a dark-or-light choice, and Apply pushes the matching
 * palette through MainWindow's navbar setters and the SetBrush helpers. AttachToMainViewModel
 * subscribes once to the view model, so that background changes call Apply again. Everything is
 * gated by a stored on/off preference, which IsEnabled resolves.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using EvmeRen.Services.Core;
using EvmeRen.ViewModels;

namespace EvmeRen.Helpers;

public static class AutoNavbarColors
{
    /// <summary>
    /// Preference key holding "1" or "0"; the other three keys are checked by FirstRunDefault to
    /// detect colours the user set by hand.
    /// </summary>
    public const string SettingKey = "AutoManageTextColor";
    public const string NavTextKey = "NavbarButtonTextColor";
    public const string NavHoverTextKey = "NavbarButtonHoverColor";
    public const string NavHoverBgKey = "NavbarButtonHoverBgColor";

    private const string NavTextDefault = "#9CA3AA";
    private const string NavHoverTextDefault = "#FFFFFF";
    private const string NavHoverBgDefault = "#000000";

    /// <summary>
    /// Any stored value other than exactly "0" counts as on, so "1" and "yes" both enable. A blank
    /// or missing value falls back to FirstRunDefault, and a failing preference read yields true.
    /// </summary>
    public static bool IsEnabled
    {
        get
        {
            try
            {
                string? stored = ThemeColorPreferences.Get(SettingKey, null);
                if (string.IsNullOrWhiteSpace(stored))
                    return FirstRunDefault();
                return !string.Equals(stored, "0", StringComparison.Ordinal);
            }
            catch { return true; }
        }
    }

    public static void SetEnabled(bool on)
    {
        try { ThemeColorPreferences.Set(SettingKey, on ? "1" : "0"); }
        catch { }
    }

    /// <summary>
    /// Turns automatic colouring off on first run when any of the three navbar colours already
    /// holds a custom value. If reading a preference throws, it still reports true.
    /// </summary>
    private static bool FirstRunDefault()
    {
        try
        {
            if (HasCustomValue(NavTextKey, NavTextDefault))   return false;
            if (HasCustomValue(NavHoverTextKey, NavHoverTextDefault)) return false;
            if (HasCustomValue(NavHoverBgKey, NavHoverBgDefault))   return false;
        }
        catch { }
        return true;
    }

    /// <summary>
    /// A value counts as custom only when it is non-blank and differs from the shipped default
    /// ignoring case, so a stored "#9ca3aa" for the text key is not custom.
    /// </summary>
    private static bool HasCustomValue(string key, string shippedDefault)
    {
        string? v = ThemeColorPreferences.Get(key, null);
        return !string.IsNullOrWhiteSpace(v)
            && !string.Equals(v, shippedDefault, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// DarkBg* colours are used when the background is dark (light ink); LightBg* colours are used
    /// when it is light (dark ink).
    /// </summary>
    private static readonly Color DarkBgText  = Color.FromRgb(0x9C, 0xA3, 0xAA);
    private static readonly Color DarkBgHoverText  = Color.FromRgb(255, 255, 255);
    private static readonly Color DarkBgHoverFill  = Color.FromRgb(0, 0, 0);

    private static readonly Color LightBgText = Color.FromRgb(0x55, 0x59, 0x5E);
    private static readonly Color LightBgHoverText = Color.FromRgb(255, 255, 255);
    private static readonly Color LightBgHoverFill = Color.FromRgb(35, 39, 43);

    private static readonly Color DarkBgChromeInk   = Color.FromRgb(255, 255, 255);
    private static readonly Color DarkBgChromeMuted = Color.FromRgb(0x9C, 0xA3, 0xAA);
    private static readonly Color LightBgChromeInk   = Color.FromRgb(0x1A, 0x1D, 0x21);
    private static readonly Color LightBgChromeMuted = Color.FromRgb(0x55, 0x59, 0x5E);
    private static readonly Color DarkBgChromeAccent  = Color.FromRgb(201, 168, 76);
    private static readonly Color LightBgChromeAccent = Color.FromRgb(107,  84, 16);

    private static readonly Color DarkBgPressedFill = Color.FromRgb(13, 13, 13);
    private static readonly Color DarkBgActiveFill  = Color.FromRgb(13, 13, 13);
    private static readonly Color LightBgPressedFill = Color.FromRgb(0x14, 0x17, 0x1A);
    private static readonly Color LightBgActiveFill  = Color.FromRgb(0xDD, 0xE1, 0xE5);

    private static readonly Color DarkPageInk   = Color.FromRgb(0xDD, 0xDD, 0xDD);
    private static readonly Color DarkPageMuted = Color.FromRgb(0x8A, 0x8A, 0x8A);
    private static readonly Color DarkPageDim   = Color.FromRgb(0x77, 0x77, 0x77);
    private static readonly Color LightPageInk   = Color.FromRgb(0x1A, 0x1D, 0x21);
    private static readonly Color LightPageMuted = Color.FromRgb(0x4A, 0x4F, 0x55);
    private static readonly Color LightPageDim   = Color.FromRgb(0x6A, 0x70, 0x76);

    /// <summary>
    /// Single-entry cache of the last sampled wallpaper. A null luminance is cached too, so an
    /// image that fails to sample is not read again until the path changes.
    /// </summary>
    private static string? _sampledWallpaperPath;
    private static double? _sampledWallpaperLuminance;

    /// <summary>
    /// View model currently subscribed by AttachToMainViewModel, kept so it can be unsubscribed
    /// when a different instance appears.
    /// </summary>
    private static System.ComponentModel.INotifyPropertyChanged? _watched;

    /// <summary>
    /// Returns a luminance for the current background, or null when none can be determined or
    /// anything throws. A solid brush wins. A gradient is averaged over its stops without
    /// weighting: two stops of 0.2 and 0.6 give 0.4. Other brush types, and gradients with no
    /// stops, fall through to the wallpaper.
    /// </summary>
    public static double? BackgroundLuminance()
    {
        try
        {
            MainWindow? main = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
            MainViewModel? vm = main?.ViewModel;

            if (vm?.SolidColorBackground is Brush bg)
            {
                if (bg is SolidColorBrush scb)
                    return HeroContrast.RelativeLuminance(scb.Color);

                if (bg is GradientBrush grad && grad.GradientStops.Count > 0)
                {
                    double sum = 0;
                    foreach (GradientStop stop in grad.GradientStops)
                        sum += HeroContrast.RelativeLuminance(stop.Color);
                    return sum / grad.GradientStops.Count;
                }
            }

            string? wallPath = vm?.BackgroundImagePath;
            if (!string.IsNullOrWhiteSpace(wallPath)
                && EvmeRen.Services.Core.ThemeSettings.IsValidImagePath(wallPath))
            {
                // Path comparison ignores case, so the same file named with different casing
                // reuses the cached value instead of sampling again.
                if (string.Equals(wallPath, _sampledWallpaperPath, StringComparison.OrdinalIgnoreCase))
                    return _sampledWallpaperLuminance;

                double? lum = null;
                double[]? lums = HeroContrast.SampleImage(wallPath);
                // Averages every sampled value; a null or empty sample result leaves lum null, and
                // that null is still cached below.
                if (lums is { Length: > 0 })
                {
                    double sum = 0;
                    foreach (double v in lums) sum += v;
                    lum = sum / lums.Length;
                }
                _sampledWallpaperPath = wallPath;
                _sampledWallpaperLuminance = lum;
                return lum;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// An unknown background is treated as luminance 0.0. Each palette's text colour is scored
    /// against the background by HeroContrast.ContrastRatio, and dark ink is chosen only when
    /// LightBgText scores strictly higher; a tie keeps light ink.
    /// </summary>
    private static bool WantsDarkInk()
    {
        double bg = BackgroundLuminance() ?? 0.0;
        double cDark  = HeroContrast.ContrastRatio(bg, HeroContrast.RelativeLuminance(LightBgText));
        double cLight = HeroContrast.ContrastRatio(bg, HeroContrast.RelativeLuminance(DarkBgText));
        return cDark > cLight;
    }

    /// <summary>
    /// Replaces the application-level resource with a new frozen brush, so DynamicResource users
    /// repaint. Freezing makes the brush immutable and usable across threads. This does nothing
    /// when there is no running Application.
    /// </summary>
    private static void SetBrush(string key, Color color)
    {
        ResourceDictionary? res = Application.Current?.Resources;
        if (res is null) return;
        SolidColorBrush brush = new(color);
        brush.Freeze();
        res[key] = brush;
    }

    /// <summary>
    /// Copies an existing brush resource under another key. If the source is missing or not a
    /// Brush, the target keeps its previous value.
    /// </summary>
    private static void SetBrushFrom(string key, string sourceKey)
    {
        ResourceDictionary? res = Application.Current?.Resources;
        if (res is null) return;
        if (res[sourceKey] is Brush b) res[key] = b;
    }

    /// <summary>
    /// Like SetBrushFrom, but copies any non-null resource, as needed for the logo source and
    /// outline resources, which are not brushes.
    /// </summary>
    private static void SetResourceFrom(string key, string sourceKey)
    {
        ResourceDictionary? res = Application.Current?.Resources;
        if (res is null) return;
        object? src = res[sourceKey];
        if (src is not null) res[key] = src;
    }

    /// <summary>
    /// Does nothing while disabled. The single catch means an exception part-way leaves the
    /// resources already set in their new state and the later ones unchanged.
    /// </summary>
    public static void Apply()
    {
        if (!IsEnabled) return;
        try
        {
            bool darkInk = WantsDarkInk();

            // Navbar colours go through MainWindow's static setters rather than SetBrush, so any
            // side effects those setters have happen as well.
            MainWindow.ApplyNavbarTextColor(darkInk ? LightBgText : DarkBgText);
            MainWindow.ApplyNavbarHoverTextColor(darkInk ? LightBgHoverText : DarkBgHoverText);
            MainWindow.ApplyNavbarHoverBackgroundColor(darkInk ? LightBgHoverFill : DarkBgHoverFill);

            SetBrush("PressedBackground",  darkInk ? LightBgPressedFill : DarkBgPressedFill);
            SetBrush("ActiveBackground",   darkInk ? LightBgActiveFill  : DarkBgActiveFill);
            SetBrush("NavbarButtonActiveTextBrush", darkInk ? LightBgChromeInk : Color.FromRgb(255, 255, 255));

            SetBrush("TopChromeInkBrush",   darkInk ? LightBgChromeInk   : DarkBgChromeInk);
            SetBrush("TopChromeMutedBrush", darkInk ? LightBgChromeMuted : DarkBgChromeMuted);
            SetBrush("TopChromeAccentBrush",darkInk ? LightBgChromeAccent: DarkBgChromeAccent);
            SetBrushFrom("TopChromeHoverInkBrush",
                darkInk ? "TopChromeHoverMetalDarkBrush" : "GsMetalGoldTextBrush");
            SetBrushFrom("TopChromeWordmarkBrush",
                darkInk ? "GsWordmarkChromeDarkBrush" : "GsWordmarkChromeLightBrush");
            SetResourceFrom("TopChromeLogoSource",
                darkInk ? "TopChromeLogoDark" : "TopChromeLogoLight");

            SetBrush("PageInkBrush",  darkInk ? LightPageInk   : DarkPageInk);
            SetBrush("PageMutedBrush",darkInk ? LightPageMuted : DarkPageMuted);
            SetBrush("PageDimBrush",  darkInk ? LightPageDim   : DarkPageDim);

            SetBrushFrom("AdaptiveGsMetalBrush",
                darkInk ? "GsMetalGoldDarkBrush"   : "GsMetalGoldTextBrush");
            SetBrushFrom("AdaptiveCrMetalBrush",
                darkInk ? "CrMetalGreenDarkBrush"  : "CrMetalGreenTextBrush");
            SetBrushFrom("AdaptiveXpMetalBrush",
                darkInk ? "XpMetalTealDarkBrush"   : "XpMetalBlueTextBrush");
            SetBrushFrom("AdaptiveSilverBrush",
                darkInk ? "MetallicSilverDarkBrush": "MetallicSilverBrush");
            SetResourceFrom("AccountBarInkOutline",
                darkInk ? "AccountBarInkOutlineLight" : "AccountBarInkOutlineDark");
            // darkInk is passed as ApplyMyRig's light parameter, so true selects the first colour
            // of each pair there.
            ApplyMyRig(darkInk);
        }
        catch { }
    }

    /// <summary>
    /// The first colour of each pair is the dark-ink palette for light backgrounds, and the second
    /// is for dark backgrounds. Two of the keys copy existing brush resources instead.
    /// </summary>
    private static void ApplyMyRig(bool light)
    {
        SetBrush("RigBpAccentBrush", light
            ? Color.FromRgb( 11, 110, 125)
            : Color.FromRgb( 79, 214, 232));
        SetBrush("RigBpTitleBrush", light
            ? Color.FromRgb( 11,  26,  30)
            : Color.FromRgb(255, 255, 255));
        SetBrush("RigBpNumBrush", light
            ? Color.FromRgb( 22,  41,  46)
            : Color.FromRgb(232, 244, 246));
        SetBrush("RigBpBodyBrush", light
            ? Color.FromRgb( 34,  51,  58)
            : Color.FromRgb(220, 232, 234));
        SetBrush("RigBpKeyBrush", light
            ? Color.FromRgb( 76,  90,  95)
            : Color.FromRgb(110, 124, 128));
        SetBrush("RigBpLetterBrush", light
            ? Color.FromRgb( 69,  83,  87)
            : Color.FromRgb(138, 150, 152));
        SetBrush("RigBpFaintBrush", light
            ? Color.FromRgb( 94, 108, 112)
            : Color.FromRgb( 74,  88,  92));
        SetBrush("RigBpRuleBrush", light
            ? Color.FromRgb(184, 198, 202)
            : Color.FromRgb( 27,  42,  46));
        SetBrush("RigBpHairlineBrush", light
            ? Color.FromRgb(207, 218, 221)
            : Color.FromRgb( 20,  31,  34));
        SetBrush("RigBpTrackBrush", light
            ? Color.FromRgb(211, 222, 225)
            : Color.FromRgb( 21,  32,  35));
        SetBrush("RigExGoldBrush", light
            ? LightBgChromeAccent
            : Color.FromRgb(201, 168,  76));
        SetBrush("RigExTitleBrush", light
            ? Color.FromRgb( 20,  23,  26)
            : Color.FromRgb(255, 255, 255));
        SetBrush("RigExValBrush", light
            ? Color.FromRgb( 26,  29,  33)
            : Color.FromRgb(244, 244, 244));
        SetBrush("RigExModelBrush", light
            ? Color.FromRgb( 26,  29,  33)
            : Color.FromRgb(240, 240, 240));
        SetBrush("RigExNameBrush", light
            ? Color.FromRgb( 31,  34,  38)
            : Color.FromRgb(222, 222, 222));
        SetBrush("RigExKeyBrush", light
            ? Color.FromRgb( 74,  79,  85)
            : Color.FromRgb(124, 124, 124));
        SetBrush("RigExSubBrush", light
            ? Color.FromRgb( 74,  79,  85)
            : Color.FromRgb(138, 138, 138));
        SetBrush("RigExKindBrush", light
            ? Color.FromRgb( 85,  91,  97)
            : Color.FromRgb(110, 110, 110));
        SetBrush("RigExFaintBrush", light
            ? Color.FromRgb( 94, 100, 106)
            : Color.FromRgb( 94,  94,  94));
        SetBrush("RigExDotBrush", light
            ? Color.FromRgb(154, 160, 166)
            : Color.FromRgb( 74,  74,  74));
        SetBrush("RigExRuleBrush", light
            ? Color.FromRgb(198, 203, 208)
            : Color.FromRgb( 33,  33,  33));
        SetBrush("RigExHairlineBrush", light
            ? Color.FromRgb(212, 217, 221)
            : Color.FromRgb( 27,  27,  27));
        SetBrush("RigExTrackBrush", light
            ? Color.FromRgb(212, 217, 221)
            : Color.FromRgb( 30,  30,  30));
        SetBrush("RigHostTealBrush", light
            ? Color.FromRgb( 11, 127, 118)
            : Color.FromRgb( 46, 196, 182));
        SetBrush("RigHostMutedBrush", light
            ? Color.FromRgb( 74,  79,  85)
            : Color.FromRgb(106, 106, 106));
        SetBrush("RigHostLabelBrush", light
            ? Color.FromRgb( 85,  89,  94)
            : Color.FromRgb(108, 108, 108));
        SetBrush("RigHostFootBrush", light
            ? Color.FromRgb( 94, 100, 106)
            : Color.FromRgb( 86,  86,  86));
        SetBrush("RigHostDotBrush", light
            ? Color.FromRgb(154, 160, 166)
            : Color.FromRgb( 56,  56,  56));
        SetBrushFrom("RigHostWordmarkBrush", light
            ? "RigWordmarkChromeDarkBrush" : "RigWordmarkChromeLightBrush");
        SetBrushFrom("RigHostDividerInkBrush", light
            ? "RigHostDividerDarkBrush" : "RigHostDividerBrush");
    }

    /// <summary>
    /// Needs the MainWindow and its ViewModel to exist already; otherwise it returns without
    /// subscribing. Calling it again for the same instance is a no-op. For a new instance, the old
    /// handler is removed first, so there is never more than one subscription.
    /// </summary>
    public static void AttachToMainViewModel()
    {
        try
        {
            MainWindow? main = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
            INotifyPropertyChanged? vm = main?.ViewModel;
            if (vm is null) return;

            if (_watched is not null && ReferenceEquals(_watched, vm)) return;

            if (_watched is not null)
                _watched.PropertyChanged -= OnMainViewModelChanged;

            _watched = vm;
            _watched.PropertyChanged += OnMainViewModelChanged;
        }
        catch { }
    }

    /// <summary>
    /// A null or empty property name means every property changed, so it triggers Apply just as a
    /// change to either background property does.
    /// </summary>
    private static void OnMainViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!IsEnabled) return;
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName == nameof(MainViewModel.SolidColorBackground)
            || e.PropertyName == nameof(MainViewModel.BackgroundImagePath))
        {
            Apply();
        }
    }
}
