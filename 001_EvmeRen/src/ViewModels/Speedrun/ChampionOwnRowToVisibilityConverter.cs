/*
 * Hides a row when its bound public id matches the signed-in user's id and shows every other row;
 * IsSignedInUser also works as a plain static check.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.Speedrun;

public sealed class ChampionOwnRowToVisibilityConverter : IValueConverter
{
    public static readonly ChampionOwnRowToVisibilityConverter Instance = new();

    public static bool IsSignedInUser(string? publicId)
    {
        if (string.IsNullOrWhiteSpace(publicId)) return false;
        try
        {
            // Several cases all yield false and leave the row visible: a blank id, a missing
            // service or cache, no current account, or any exception. The match is exact and
            // case-sensitive.
            var me = App.Services?.GetService<L6DB2Cache>()?.Current?.PublicId;
            return !string.IsNullOrEmpty(me) && string.Equals(me, publicId, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => IsSignedInUser(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
