using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using PlatformMarkImage = EvmeRen.Helpers.Imaging.PlatformMarkImage;

namespace EvmeRen.Helpers;

/// <summary>
/// Platform name/code to primary <see cref="ImageSource"/> for card chips (Steam, Epic).
/// Returns null for unknown platforms (hide chip).
/// </summary>
public sealed class PlatformLogoPackConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var raw = value as string ?? string.Empty;
        var logoKey = EvmeRen.Helpers.Achievements.AchievementIconMapper.ResolvePcPlatformChipLogo(raw);
        // The cast makes both branches object, so a missed lookup returns null and the chip is
        // hidden.
        return PlatformMarkImage.Resolve(logoKey) ?? (object?)null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
