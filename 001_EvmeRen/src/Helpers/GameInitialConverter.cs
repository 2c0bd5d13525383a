using System.Globalization;
using System.Windows.Data;

namespace EvmeRen.Helpers;

/// <summary>
/// First letter of a name, upper-cased, for the avatar's acronym label. Empty or null
/// input falls back to "?" so a game with no title still renders something sensible
/// instead of a blank circle.
/// </summary>
public sealed class GameInitialConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var name = (value as string)?.Trim();
        return string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
