using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using PlatformMarkImage = EvmeRen.Helpers.Imaging.PlatformMarkImage;

namespace EvmeRen.Helpers;

/// <summary>
/// Platform key/source → card mark <see cref="ImageSource"/> (null on miss). Keys resolve through <see cref="PlatformMarkImage"/>.
/// </summary>
public sealed class PlatformMarkImageConverter : IValueConverter
{
    /// <summary>
    /// A shared instance, for code that needs this converter without declaring it as a XAML
    /// resource.
    /// </summary>
    public static readonly PlatformMarkImageConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => PlatformMarkImage.Resolve(value as string) is ImageSource src ? (object)src : null!;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
