using System;

namespace EvmeRen.Helpers;

/// <summary>
/// Local settings of the stats and insights panel: the tab that was open last.
/// </summary>
public static class StatsInsightsPreferences
{
    private const string KeySelectedTab = "StatsInsights.SelectedTab";
    private const string DefaultTab = "Totals";

    private static readonly IsolatedSettingsStore _store = new("SI4TB.sysdat", KeySelectedTab);

    /// <summary>The last tab chosen; a missing or blank value reads back as "Totals".</summary>
    public static string SelectedTab
    {
        get
        {
            var v = _store.Get<string>(KeySelectedTab, DefaultTab);
            return string.IsNullOrWhiteSpace(v) ? DefaultTab : v;
        }
        set => _store.Set(KeySelectedTab, string.IsNullOrWhiteSpace(value) ? DefaultTab : value);
    }

    public static void ResetToDefaults() => _store.ResetToDefaults();
}
