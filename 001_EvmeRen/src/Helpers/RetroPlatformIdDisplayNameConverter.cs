using System;
using System.Globalization;
using System.Text;
using System.Windows.Data;
using EvmeRen.Helpers.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers;

/// <summary>
/// Maps an internal emu/scraper platform id to a short console label (the catalog's short code,
/// else its name). Unknown ids fall back to an upper-case/capitalised humanization so a platform
/// missing from the catalog never renders as a raw lowercase token.
/// </summary>
public sealed class RetroPlatformIdDisplayNameConverter : IValueConverter
{
    /// <summary>
    /// The thread-safe lazy catalog is used only when DI gives no catalog. It is built once and
    /// then reused.
    /// </summary>
    private static readonly Lazy<RetroPlatformCatalog> FallbackCatalog =
        new(() => new RetroPlatformCatalog(), true);

    public static string ToConsoleName(string? platformId)
    {
        if (string.IsNullOrWhiteSpace(platformId)) return string.Empty;
        var id = platformId.Trim();

        try
        {
            RetroPlatformCatalog? cat = null;
            try { cat = App.Services?.GetService<RetroPlatformCatalog>(); } catch { }
            cat ??= FallbackCatalog.Value;

            // The lookup tries the exact id first and then falls back to an alias.
            var p = cat.GetById(id) ?? cat.FindByAlias(id);
            if (p != null)
            {
                // The short code is preferred over the name, because chips have little room.
                var label = !string.IsNullOrWhiteSpace(p.ShortCode) ? p.ShortCode : p.Name;
                if (!string.IsNullOrWhiteSpace(label)) return RetroPlatformDisplayName.BrandCase(label);
            }
        }
        catch { /* best-effort */ }

        return Humanize(id);
    }

    /// <summary>Unknown-id fallback: short single tokens go upper case; longer ids get a space
    /// between a letter and a following digit and a capital at the start of each word.</summary>
    private static string Humanize(string id)
    {
        // Single words of up to six characters are upper-cased, so "gb" becomes "GB".
        if (id.IndexOf(' ') < 0 && id.Length <= 6) return id.ToUpperInvariant();

        var sb = new StringBuilder(id.Length + 2);
        for (int i = 0; i < id.Length; i++)
        {
            char c = id[i];
            if (i > 0 && char.IsDigit(c) && char.IsLetter(id[i - 1])) sb.Append(' ');
            // A character is capitalised when it comes first or right after a space. For example,
            // "mastersystem2" becomes "Mastersystem 2".
            sb.Append(i == 0 || sb[^1] == ' ' ? char.ToUpperInvariant(c) : c);
        }
        return sb.ToString();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => ToConsoleName(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
