using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// Persistence for the Pulse section-filter pills.
/// <para>
/// Default state is everything ON: an empty off-token list means no filtering.
/// Toggling a pill adds its token to the off list.
/// </para>
/// </summary>
public static class PulseSectionFilterStore
{
    /// <summary>
    /// These keys name stored settings, so renaming one loses users' saved filter choices.
    /// </summary>
    private const string SettingKey = "PulseSectionFiltersOff";
    private const string SoloSettingKey = "PulseSectionFilterSolo";
    private const string PreSoloOffSettingKey = "PulseSectionFilterPreSoloOff";

    /// <summary>Token set for "show only this section". Empty/missing means no solo.</summary>
    public static string GetSoloToken()
    {
        try
        {
            // Any read failure counts as no solo section, so a broken setting shows every section.
            string? value = SettingsService.GetSetting(SoloSettingKey, string.Empty);
            return value ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public static void SetSoloToken(string? token)
    {
        try
        {
            SettingsService.SetSetting(SoloSettingKey, token ?? string.Empty);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Remembers which sections were toggled off right before a solo section was
    /// chosen, so leaving the solo view can put them back exactly as they were.
    /// </summary>
    public static HashSet<string> GetPreSoloOffTokens()
    {
        try
        {
            List<string>? value = SettingsService.GetSetting<List<string>>(PreSoloOffSettingKey, new List<string>());
            // Token comparison ignores case, so "News" and "news" mean the same pill.
            return new HashSet<string>(value ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static void SetPreSoloOffTokens(IEnumerable<string> tokens)
    {
        try
        {
            // Blank and case-insensitive duplicate tokens are dropped, so the stored list stays
            // one entry per section.
            List<string> arr = (tokens ?? Enumerable.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            SettingsService.SetSetting(PreSoloOffSettingKey, arr);
        }
        catch
        {
        }
    }

    public static HashSet<string> GetOffTokens()
    {
        try
        {
            List<string>? value = SettingsService.GetSetting<List<string>>(SettingKey, new List<string>());
            return new HashSet<string>(value ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Write failures are swallowed; the change then lives only until the next read.
    /// </summary>
    public static void SetOffTokens(IEnumerable<string> offTokens)
    {
        try
        {
            List<string> arr = (offTokens ?? Enumerable.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            SettingsService.SetSetting(SettingKey, arr);
        }
        catch
        {
        }
    }
}
