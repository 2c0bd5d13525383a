using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Prestige;

namespace EvmeRen.Controls;

/// <summary>
/// The prestige emblem: the tier art from the emblem key, with its band
/// and aura effects, sized by <see cref="Size"/>.
/// </summary>
public partial class PrestigeEmblemBadge : UserControl
{
    public static readonly DependencyProperty EmblemKeyProperty =
        DependencyProperty.Register(nameof(EmblemKey), typeof(string), typeof(PrestigeEmblemBadge),
            new PropertyMetadata("", OnVisualChanged));
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(PrestigeEmblemBadge),
            new PropertyMetadata(46d, OnVisualChanged));

    // ONE decode per emblem art, SHARED across every badge instance for the
    // process lifetime. BitmapCacheOption.OnLoad decodes up front.
    private static readonly Dictionary<int, BitmapImage> Cache = new();
    private static readonly object CacheLock = new();

    // Band painter memo on (tier, size, bitmap). Negative = not yet applied.
    private int _bandTier = -1;
    private double _bandSize = -1;
    private BitmapImage _bandBmp;
    // Aura memo: the overlays + breath transform only change when the
    // tier/size do. Negative = not yet applied.
    private int _auraTier = -1;
    private double _auraSize = -1;

    public string EmblemKey
    {
        get => (string)GetValue(EmblemKeyProperty);
        set => SetValue(EmblemKeyProperty, value);
    }
    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public PrestigeEmblemBadge()
    {
        InitializeComponent();
        ApplyVisual();
    }

    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PrestigeEmblemBadge b) b.ApplyVisual();
    }

    private void ApplyVisual()
    {
        // Property callbacks can fire before InitializeComponent assigns named parts.
        if (Art == null) return; // pre-InitializeComponent callback guard
        // non-positive sizes fall back to the default 46.
        var size = Size <= 0 ? 46d : Size;
        Width = size;
        Height = size;
        Art.Width = size;
        Art.Height = size;
        var tier = PrestigeEmblemVisual.TierFromKey(EmblemKey);
        // Tiers below 1 are shown as tier 1.
        var resolved = tier < 1 ? 1 : tier;
        var artTarget = ArtFor(resolved);
        Art.Source = artTarget;
        // Aura runs before the band; both skip work when their inputs are unchanged.
        ApplyAura(resolved, size);
        ApplyBand(resolved, size, artTarget);
    }

    // Band painter wrapper — delegates to the shared painter, memoized on
    // (tier, size, bitmap).
    private void ApplyBand(int tier, double sz, BitmapImage bmp)
    {
        if (ArtSpin == null || ArtSpinClip == null || Art == null) return;
        // Sizes within 0.01 count as equal; the bitmap is compared by reference, which holds
        // because Cache returns one shared instance.
        if (tier == _bandTier && Math.Abs(sz - _bandSize) < 0.01 && ReferenceEquals(bmp, _bandBmp)) return;
        _bandTier = tier;
        _bandSize = sz;
        _bandBmp = bmp;
        PrestigeBandPainter.Apply(tier, sz, bmp, Art, ArtSpinClip, ArtSpin, ArtSpin2Clip, ArtSpin2);
    }

    // Shared aura builder — populate + breath, memoized on (tier, size).
    private void ApplyAura(int tier, double sz)
    {
        if (AuraUnder == null || AuraOver == null || Root == null || Art == null) return;
        if (tier == _auraTier && Math.Abs(sz - _auraSize) < 0.01) return;
        _auraTier = tier;
        _auraSize = sz;
        PrestigeAuraBuilder.Populate(AuraUnder, AuraOver, tier, sz);
        var breath = PrestigeAuraBuilder.Breath(tier);
        // Without a breath transform, reset to identity so a previous tier's transform does not
        // linger.
        Root.RenderTransform = breath ?? Transform.Identity;
        // cache the art as a bitmap while the breath transform runs,
        // rasterized at 2x.
        Art.CacheMode = breath != null
            ? new BitmapCache { RenderAtScale = 2.0, SnapsToDevicePixels = false }
            : null;
    }

    private static BitmapImage ArtFor(int tier)
    {
        // Clamp to the 1-11 art range; prestige_07.png style names need two digits.
        var t = tier < 1 ? 1 : tier > 11 ? 11 : tier;
        lock (CacheLock)
        {
            if (Cache.TryGetValue(t, out var hit)) return hit;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(
                    $"pack://application:,,,/img/prestige/prestige_{t:00}.png", UriKind.Absolute);
                // OnLoad reads the file during EndInit, so the stream is not held open afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // Frozen bitmaps can be shared across instances and threads.
                bmp.Freeze();
                Cache[t] = bmp;
                return bmp;
            }
            catch
            {
                Cache[t] = null; // missing art leaves the Source empty
                return null;
            }
        }
    }
}
