/*
 * Produces display text for challenge bindings: a progress label that gets a localized minutes
 * unit when the challenge counts minutes, and a destination string looked up as a localization
 * key. Both converters are one-way and share a static Instance for use from XAML.
 */
using System.Windows.Data;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels.Pages;

public sealed class ChallengeMeterLabelConverter : IValueConverter
{
    public static readonly ChallengeMeterLabelConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Anything that is not a DailyChallenge, null included, shows as an empty string.
        if (value is not DailyChallenge ch) return string.Empty;
        if (!ch.IsMinutesUnit) return ch.ProgressLabel;
        // The unit text comes from the localization key "min" and is joined to the label with one
        // space.
        string minUnit = LocalizationManager.Instance["min"];
        return $"{ch.ProgressLabel} {minUnit}";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => System.Windows.DependencyProperty.UnsetValue;
}

public sealed class ChallengeDestinationLabelConverter : IValueConverter
{
    public static readonly ChallengeDestinationLabelConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null, non-string or empty input yields null; otherwise the string itself is the lookup
        // key.
        if (value is not string dest || string.IsNullOrEmpty(dest)) return null;
        return LocalizationManager.Instance[dest];
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => System.Windows.DependencyProperty.UnsetValue;
}
