using System.Globalization;
using System.Text;

namespace EvmeRen.Helpers;

/// <summary>
/// Money shown and typed in the UI. Amounts format as currency of the active app culture (the
/// culture follows the chosen language); typed or stored price strings ("$19.99", "19,99 €",
/// "1,299.00") are read leniently, with the current culture first and then the invariant one.
/// </summary>
public static class MoneyText
{
    public static string Symbol => CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;

    public static string Format(decimal amount) => amount.ToString("C2", CultureInfo.CurrentCulture);

    /// <summary>A stored price string shown as currency; text that is not a price ("Free", "N/A") shows as it is.</summary>
    public static string FormatPriceString(string? raw)
        => TryParse(raw, out var value) ? Format(value) : raw ?? string.Empty;

    public static bool TryParse(string? raw, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // Keep digits, separators and a leading minus; currency symbols, codes and spaces go.
        var sb = new StringBuilder(raw.Length);
        foreach (char c in raw.Trim())
        {
            if (char.IsDigit(c) || c == '.' || c == ',' || (c == '-' && sb.Length == 0)) sb.Append(c);
        }
        string s = sb.ToString();
        if (s.Length == 0 || s == "-") return false;
        const NumberStyles styles = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;
        return decimal.TryParse(s, styles, CultureInfo.CurrentCulture, out value)
            || decimal.TryParse(s, styles, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>Like <see cref="TryParse"/>, rounded to whole cents (half away from zero).</summary>
    public static bool TryParseToCents(string? raw, out decimal value)
    {
        if (!TryParse(raw, out value)) return false;
        value = Math.Round(value, 2, MidpointRounding.AwayFromZero);
        return true;
    }
}
