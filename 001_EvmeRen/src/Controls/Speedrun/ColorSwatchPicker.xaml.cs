/*
 * Keeps a hex colour string and three 0–255 channel values in step, so a palette click, a typed
 * hex and a channel change all end up in the single SelectedHex value. Hex changes are parsed and
 * pushed into R, G and B, and channel changes are formatted back into a #RRGGBB string. The shared
 * _syncing flag stops each direction from re-triggering the other. Palette clicks set SelectedHex
 * and uncheck the popup toggle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvmeRen.Controls.Speedrun;

/// <summary>
/// Accent-color picker that stores its value as a hex string in
/// <see cref="SelectedHex"/>.
///
/// Palette semantics: when the user picks a palette color, SelectedHex
/// contains that palette's hex value verbatim (single source of truth);
/// the channel sliders are just a derived view of the same value.
/// </summary>
public partial class ColorSwatchPicker : UserControl
{
    /// <summary>
    /// Thirty-two swatch values, bound as the palette's items; each swatch's Tag is expected to
    /// carry one of these strings.
    /// </summary>
    public static readonly string[] Palette = new[]
    {
        // Reds / pinks
        "#FF5252", "#FF1744", "#E91E63", "#FF80AB",
        // Orange / amber
        "#FF8A65", "#FF9800", "#FFC107", "#FFD54F",
        // Greens
        "#00C853", "#69F0AE", "#4CAF50", "#B2FF59",
        // Cyans
        "#00E5FF", "#18FFFF", "#1DE9B6", "#26C6DA",
        // Blues
        "#2196F3", "#4F8CFF", "#536DFE", "#3D5AFE",
        // Violets / magentas
        "#7C4DFF", "#B388FF", "#E040FB", "#AA00FF",
        // Greys / monochrome
        "#FFFFFF", "#E0E0E0", "#BDBDBD", "#9E9E9E", "#616161", "#303030", "#121212", "#000000",
    };

    /// <summary>
    /// Binds two-way by default, so a parent binding receives the picker's value without declaring
    /// Mode=TwoWay.
    /// </summary>
    public static readonly DependencyProperty SelectedHexProperty =
        DependencyProperty.Register(nameof(SelectedHex), typeof(string), typeof(ColorSwatchPicker),
            new FrameworkPropertyMetadata("#FFFFFF", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedHexChanged));

    public static readonly DependencyProperty RProperty =
        DependencyProperty.Register(nameof(R), typeof(double), typeof(ColorSwatchPicker),
            new PropertyMetadata(255.0, OnChannelChanged));
    public static readonly DependencyProperty GProperty =
        DependencyProperty.Register(nameof(G), typeof(double), typeof(ColorSwatchPicker),
            new PropertyMetadata(255.0, OnChannelChanged));
    public static readonly DependencyProperty BProperty =
        DependencyProperty.Register(nameof(B), typeof(double), typeof(ColorSwatchPicker),
            new PropertyMetadata(255.0, OnChannelChanged));

    /// <summary>
    /// True while one side is writing the other, so a change made by the sync itself is ignored by
    /// the opposite callback.
    /// </summary>
    private bool _syncing;

    public ColorSwatchPicker()
    {
        InitializeComponent();
        PaletteHost.ItemsSource = Palette;
    }

    public string SelectedHex
    {
        get => (string)GetValue(SelectedHexProperty);
        set => SetValue(SelectedHexProperty, value);
    }
    public double R { get => (double)GetValue(RProperty); set => SetValue(RProperty, value); }
    public double G { get => (double)GetValue(GProperty); set => SetValue(GProperty, value); }
    public double B { get => (double)GetValue(BProperty); set => SetValue(BProperty, value); }

    private static void OnSelectedHexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (ColorSwatchPicker)d;
        // Without the guard, setting R below would fire OnChannelChanged and rebuild the hex from
        // the new R and the stale G and B, replacing the palette string.
        if (self._syncing) return;
        if (TryParse(e.NewValue as string, out byte r, out byte g, out byte b))
        {
            self._syncing = true;
            // Only the channels are updated; SelectedHex keeps the exact text it was given, so
            // "#80FF0000" stays as written while the channels become 255, 0, 0.
            self.R = r; self.G = g; self.B = b;
            self._syncing = false;
        }
    }

    private static void OnChannelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (ColorSwatchPicker)d;
        if (self._syncing) return;
        self._syncing = true;
        // Fractions are truncated by the byte cast, so R 255, G 138.9, B 101 becomes "#FF8A65".
        self.SelectedHex = "#"
            + ((byte)self.R).ToString("X2")
            + ((byte)self.G).ToString("X2")
            + ((byte)self.B).ToString("X2");
        self._syncing = false;
    }

    private void PaletteSwatch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string hex)
        {
            // Goes through OnSelectedHexChanged, so the channels follow the chosen swatch.
            SelectedHex = hex;
            ToggleBtn.IsChecked = false;
        }
    }

    private void SwatchPopup_Closed(object sender, EventArgs e)
    {
        // Clears the toggle when the popup closes, so the toggle and the popup agree on the next
        // click.
        if (ToggleBtn.IsChecked == true) ToggleBtn.IsChecked = false;
    }

    private static bool TryParse(string? hex, out byte r, out byte g, out byte b)
    {
        // On any failure the channels are zeroed here but never applied, because the caller only
        // assigns them when this returns true.
        r = g = b = 0;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        try
        {
            // ColorConverter also accepts named colours such as "Red" and ARGB hex; anything that
            // throws or yields a non-Color counts as unparseable.
            var c = ColorConverter.ConvertFromString(hex);
            if (c is Color col) { r = col.R; g = col.G; b = col.B; return true; }
        }
        catch { }
        return false;
    }
}
