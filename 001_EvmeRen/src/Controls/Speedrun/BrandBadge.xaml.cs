using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Controls.Speedrun;

/// <summary>
/// Platform brand badge — one place for the provenance glyphs shown across
/// MyStats leaderboard rows, friend-expand scores, and other chips that need
/// to communicate provenance without spelling it out.
///
/// Set Brand to "twitch" / "youtube" / "obs" / "speedrun.com" / "evmeren"
/// (case-insensitive) and the corresponding glyph + brand color render. Unknown
/// values fall back to the Twitch disc so the layout doesn't shift.
/// </summary>
public partial class BrandBadge : UserControl
{
    public static readonly DependencyProperty BrandProperty =
        DependencyProperty.Register(nameof(Brand), typeof(string), typeof(BrandBadge),
            new PropertyMetadata("twitch", OnBrandChanged));

    public BrandBadge()
    {
        InitializeComponent();
        Apply(Brand);
    }

    public string Brand
    {
        get => (string)GetValue(BrandProperty);
        set => SetValue(BrandProperty, value);
    }

    private static void OnBrandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BrandBadge b) b.Apply((string)e.NewValue);
    }

    private void Apply(string? brand)
    {
        // Null is treated as empty, which falls through to the Twitch disc.
        string key = (brand ?? string.Empty).ToLowerInvariant();
        bool isSrc = key is "speedrun.com" or "speedruncom" or "src";
        bool isYt  = key is "youtube" or "yt";
        bool isGs  = key is "evmeren" or "gs";
        bool isDisc = !isSrc && !isYt && !isGs;

        SrcImg.Visibility = isSrc ? Visibility.Visible : Visibility.Collapsed;
        YtBox.Visibility  = isYt  ? Visibility.Visible : Visibility.Collapsed;
        GsImg.Visibility  = isGs  ? Visibility.Visible : Visibility.Collapsed;
        Disc.Visibility   = isDisc ? Visibility.Visible : Visibility.Collapsed;

        // Only the disc variant has text and background to set; image brands stop here.
        if (!isDisc) return;

        // OBS shares the disc with Twitch and differs only in colour and label, so every
        // unrecognised key renders as TW.
        bool isObs = key is "obs";
        string bg = isObs ? "#302E31" : "#9146FF";
        string txt = isObs ? "OBS" : "TW";
        try { Disc.Background = (Brush)new BrushConverter().ConvertFromString(bg)!; } catch { }
        Mark.Text = txt;
        // The three-letter label gets a smaller font to fit the same disc.
        Mark.FontSize = txt.Length >= 3 ? 9 : 11;
    }
}
