/*
 * Resolves a theme brush for a speedrun delta state by mapping the enum value to a resource key
 * and looking that key up in the application's resources on each conversion.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Resources.Converters;

/// <summary>Maps a <see cref="SpeedrunDeltaKind"/> to the corresponding delta brush.</summary>
public sealed class DeltaToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values that are not a delta kind, and kinds without a case, use the neutral brush key.
        var key = value is SpeedrunDeltaKind kind ? kind switch
        {
            SpeedrunDeltaKind.AheadGaining => "DeltaAheadGainBrush",
            SpeedrunDeltaKind.AheadLosing => "DeltaAheadLoseBrush",
            SpeedrunDeltaKind.BehindGaining => "DeltaBehindGainBrush",
            SpeedrunDeltaKind.BehindLosing => "DeltaBehindLoseBrush",
            SpeedrunDeltaKind.Gold => "SpeedrunGoldBrush",
            _ => "DeltaNeutralBrush",
        } : "DeltaNeutralBrush";

        // Gray is used when there is no running application or the key does not resolve to a
        // brush; reverse conversion throws.
        return Application.Current?.TryFindResource(key) is Brush brush ? brush : Brushes.Gray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
