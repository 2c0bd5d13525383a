/*
 * Turns a hardware name into an image for the UI. A catalog hit from RigBrandCatalog loads a
 * bundled PNG through Load, which memoizes every result under one lock, including null for a
 * missing or broken file. Without a usable bundled image, Unpackaged derives a brand key from the
 * raw name and returns cached box art from BrandLogoClient if there is any. Otherwise it asks that
 * client to fetch art in the background and returns a rendered text wordmark for now. The
 * converter classes expose these lookups to one-way WPF bindings.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvmeRen.Helpers.Rig;

public static class RigBrandLogo
{
    private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    public static ImageSource? For(string? hardwareName)
    {
        var brand = RigBrandCatalog.Match(hardwareName);
        if (brand != null)
        {
            // Bundled files follow the pattern File + "logo.png", so the nvidia entry loads
            // "nvidialogo.png".
            var bundled = Load(brand.File + "logo.png");
            if (bundled != null) return bundled;
        }

        return Unpackaged(hardwareName);
    }

    public static ImageSource? ForWide(string? hardwareName)
    {
        var brand = RigBrandCatalog.Match(hardwareName);
        if (brand != null)
        {
            // For seagate this tries "seagatewidelogo.png" first, then "seagatelogo.png", then the
            // unpackaged path.
            if (!string.IsNullOrEmpty(brand.Wide))
            {
                var wide = Load(brand.Wide + "widelogo.png");
                if (wide != null) return wide;
            }

            var narrow = Load(brand.File + "logo.png");
            if (narrow != null) return narrow;
        }

        return Unpackaged(hardwareName);
    }

    /// <summary>
    /// Only checks whether a brand can be identified and loads nothing, so it can be true while For
    /// still returns null.
    /// </summary>
    public static bool HasAny(string? hardwareName) =>
        RigBrandCatalog.Match(hardwareName) != null
        || RigBrandNameExtractor.Key(hardwareName) != null;

    private static ImageSource? Unpackaged(string? hardwareName)
    {
        var key = RigBrandNameExtractor.Key(hardwareName);
        if (key == null) return null;

        var boxArt = Services.Server.BrandLogoClient.TryGetCached(key);
        if (boxArt != null) return boxArt;

        var name = RigBrandNameExtractor.Extract(hardwareName);
        // Requested on every cache miss; the wordmark returned here stands in until art is cached.
        Services.Server.BrandLogoClient.RequestInBackground(key, name);
        return RigBrandWordmark.For(name);
    }

    private static ImageSource? Load(string file)
    {
        lock (Gate)
        {
            // A cached null means an earlier load failed, and it is returned without retrying.
            if (Cache.TryGetValue(file, out var cached))
                return cached;

            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.UriSource = new Uri("pack://application:,,,/img/" + file, UriKind.Absolute);
                // Decoding straight to 420 px wide bounds memory for large source images; the
                // height follows the aspect ratio.
                img.DecodePixelWidth = 420;
                // OnLoad reads the whole image at EndInit so the resource stream is not kept, and
                // Freeze below makes the image usable from any thread.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                img.EndInit();
                img.Freeze();
                Cache[file] = img;
                return img;
            }
            catch
            {
                // Any failure, such as a missing resource, caches null so the same file is not
                // tried again.
                Cache[file] = null;
                return null;
            }
        }
    }
}

/// <summary>
/// One-way only: ConvertBack returns Binding.DoNothing on every converter here.
/// </summary>
public sealed class RigBrandLogoConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => RigBrandLogo.For(value as string);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public sealed class RigHasBrandLogoConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => RigBrandLogo.For(value as string) != null ? Visibility.Visible : Visibility.Collapsed;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public sealed class RigNoBrandLogoConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => RigBrandLogo.For(value as string) == null ? Visibility.Visible : Visibility.Collapsed;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public sealed class RigDriveBrandLogoConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => RigBrandLogo.ForWide(value as string);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Hidden rather than Collapsed keeps the logo's layout slot when no image exists.
/// </summary>
public sealed class RigHasDriveBrandLogoConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => RigBrandLogo.ForWide(value as string) != null ? Visibility.Visible : Visibility.Hidden;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public sealed class RigHasWideBrandLogoConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => RigBrandLogo.ForWide(value as string) != null ? Visibility.Visible : Visibility.Collapsed;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
