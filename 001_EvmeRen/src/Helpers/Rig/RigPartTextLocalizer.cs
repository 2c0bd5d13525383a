/*
 * Translates the English count phrases in part descriptions, such as "(2 drives)", "(3 of 4
 * slots)" or a bare "2 displays", through LocalizationManager and leaves the rest of the text
 * untouched. Localize runs four regex rewrites, each built from a translated format pattern. Both
 * Localize and Format fall back to English or to the input instead of throwing. The class also
 * serves as a pass-through converter for bindings.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers.Rig;

public sealed class RigPartTextLocalizer : IValueConverter
{
    public static readonly RigPartTextLocalizer Instance = new();

    private static readonly Regex DrivesRx = new(@"\((\d+) drives?\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SlotsRx = new(@"\((\d+) of (\d+) slots\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex DisplaysRx = new(@"\((\d+) displays\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex DisplaysOnlyRx = new(@"^(\d+) displays$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string Localize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return value ?? string.Empty;
        try
        {
            var r = value;
            // The whole-string form runs before the parenthesized ones; it is anchored, so text
            // with anything around the count is left to the later patterns.
            r = DisplaysOnlyRx.Replace(r, m => Format("{0} displays", m.Groups[1].Value));
            r = DisplaysRx.Replace(r, m => "(" + Format("{0} displays", m.Groups[1].Value) + ")");
            r = SlotsRx.Replace(r, m => "(" + Format("{0} of {1} slots", m.Groups[1].Value, m.Groups[2].Value) + ")");
            r = DrivesRx.Replace(r, m =>
            {
                var n = m.Groups[1].Value;
                // A count of exactly 1 uses the fixed "1 drive" string to get the singular form.
                return "(" + (n == "1" ? Tr("1 drive") : Format("{0} drives", n)) + ")";
            });
            return r;
        }
        catch { return value; }
    }

    // Never throws, never returns null.
    private static string Tr(string english)
    {
        try { return LocalizationManager.Instance[english] ?? english; }
        catch { return english; }
    }

    private static string Format(string englishPattern, params string[] args)
    {
        var pattern = Tr(englishPattern);
        // A translation with broken placeholders throws here, so the English pattern with
        // invariant culture is tried next and then the bare pattern.
        try { return string.Format(CultureInfo.CurrentCulture, pattern, args); }
        catch
        {
            try { return string.Format(CultureInfo.InvariantCulture, englishPattern, args); }
            catch { return englishPattern; }
        }
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string s ? Localize(s) : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value;
}
