/*
 * Computes the width or height a game's cover is shown at, keeping a fixed area while following
 * the box art's aspect. The aspect is measured from the resolved box image once per path and
 * clamped to 0.66–1.45. Without a box image it comes from the platform's box-art class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers.Retro;

public partial class RetroCoverAspectConverter : IMultiValueConverter
{
    private static readonly RetroPlatformCatalog _catalog = new();
    private static IConsoleArtResolver? _resolver;
    private static readonly Dictionary<string, double> _aspectCache = new();
    private static readonly object _lock = new();

    public const double MinAspect = 0.66;

    public const double MaxAspect = 1.45;

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Expects a double size, then the RetroGame, with a parameter such as "Width:0.72,1"; any
        // mismatch returns 0.
        if (values.Length < 2 || values[0] is not double size || values[1] is not RetroGame game ||
            parameter is not string spec) return 0d;

        var parts = spec.Split(':');
        if (parts.Length != 2) return 0d;

        var axis = parts[0];
        var shortEdge = parts[1].Split(',');
        if (shortEdge.Length != 2 || !double.TryParse(shortEdge[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var minWidth)
                                  || !double.TryParse(shortEdge[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var minHeight))
            return 0d;

        var areaBudget = minWidth * minHeight;
        var aspect = GetAspect(game);

        // Width × height stays equal to the area budget while width / height equals the aspect.
        // Example: "Width:1,1" with aspect 1.44 gives sqrt(1.44) = 1.2, so a size of 100 yields
        // 120; "Height:1,1" yields about 83.3.
        var width = Math.Sqrt(areaBudget * aspect);
        var height = Math.Sqrt(areaBudget / aspect);

        return axis switch
        {
            "Width" => width * size,
            "Height" => height * size,
            _ => 0d,
        };
    }

    public static double GetAspect(RetroGame game)
    {
        var bucket = BucketAspect(game);

        // If no resolver is available, box stays null and the bucket value is returned uncached.
        _resolver ??= App.Services.GetService<IConsoleArtResolver>();
        var box = _resolver?.ResolveBox(game);
        if (string.IsNullOrEmpty(box)) return bucket;

        lock (_lock)
        {
            if (_aspectCache.TryGetValue(box, out var cachedAspect)) return cachedAspect;
        }

        // The read happens outside the lock, so two threads may measure the same path at once;
        // both store the same value. A measured 2.0 is clamped to 1.45.
        var measured = ReadAspect(box) ?? bucket;
        measured = Math.Clamp(measured, MinAspect, MaxAspect);
        lock (_lock) { _aspectCache[box] = measured; }
        return measured;
    }

    private static double BucketAspect(RetroGame game)
    {
        var platform = string.IsNullOrEmpty(game.PlatformId) ? null : _catalog.GetById(game.PlatformId);
        // A game with no platform or an unknown one gets 0.72.
        return platform?.BoxArtAspectRatio switch
        {
            BoxArtAspectRatio.Landscape => 1.4,
            BoxArtAspectRatio.Square => 1.0,
            _ => 0.72,
        };
    }

    private static double? ReadAspect(string path)
    {
        try
        {
            // For local PNGs, ReadPngSize reads the size from the header without decoding; "pack:"
            // paths and other formats go through BitmapFrame with DelayCreation.
            if (!path.StartsWith("pack:", StringComparison.OrdinalIgnoreCase) &&
                path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && File.Exists(path) &&
                ReadPngSize(path) is var (headerWidth, headerHeight) && headerHeight > 0)
                return (double)headerWidth / headerHeight;

            var uri = new Uri(path, UriKind.RelativeOrAbsolute);
            return ImageDecodeGate.Run(() =>
            {
                var frame = BitmapFrame.Create(uri, BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None);
                return frame.PixelHeight > 0 ? (double)frame.PixelWidth / frame.PixelHeight : (double?)null;
            });
        }
        catch
        {

        }

        return null;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
