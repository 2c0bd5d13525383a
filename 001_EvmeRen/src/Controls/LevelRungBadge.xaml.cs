using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace EvmeRen.Controls;

/// <summary>
/// One rung of the path, drawn as the level's art (img/levels/level_NN.png)
/// instead of a bare number. Levels outside 1..55 are clamped to that range.
/// </summary>
public partial class LevelRungBadge : UserControl
{
    /// <summary>
    /// Defaults to 1; changing Level or Size redraws the badge at once.
    /// </summary>
    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.Register(nameof(Level), typeof(int), typeof(LevelRungBadge),
            new PropertyMetadata(1, OnVisualChanged));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(LevelRungBadge),
            new PropertyMetadata(30.0, OnVisualChanged));

    // Decoding once per level keeps repeated repaints of many badges cheap.
    private static readonly Dictionary<int, BitmapImage?> Cache = new();
    private static readonly object CacheLock = new();

    public LevelRungBadge()
    {
        InitializeComponent();
        ApplyVisual();
    }

    public int Level
    {
        get => (int)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is LevelRungBadge badge) badge.ApplyVisual();
    }

    private void ApplyVisual()
    {
        // Art can be null when a property default fires before InitializeComponent has built the
        // tree.
        if (Art is null) return;

        // The whole widget tracks the same size as the art so the row keeps
        // one vertical centre.
        double size = Size <= 0 ? 30 : Size;
        Width = size;
        Height = size;
        Art.Width = size;
        Art.Height = size;

        Art.Source = ArtFor(Level);
    }

    private static BitmapImage? ArtFor(int level)
    {
        // Example: level 0 shows level_01 and level 80 shows level_55; level 7 loads
        // "level_07.png", since the number is padded to two digits.
        int clamped = level < 1 ? 1 : level > 55 ? 55 : level;

        lock (CacheLock)
        {
            if (Cache.TryGetValue(clamped, out BitmapImage? cached)) return cached;

            try
            {
                BitmapImage image = new();
                image.BeginInit();
                image.UriSource = new System.Uri(
                    $"pack://application:,,,/img/levels/level_{clamped:00}.png",
                    System.UriKind.Absolute);
                // OnLoad reads the file in full at EndInit, and Freeze makes the image usable from
                // any thread sharing the cache.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                Cache[clamped] = image;
                return image;
            }
            catch
            {
                // A failed decode is cached as null, so a missing level is tried only once and
                // shows no art from then on.
                Cache[clamped] = null;
                return null;
            }
        }
    }
}
