using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// Single row describing one linked platform account exposed for display,
/// with its provider-side library stats when known.
/// </summary>
public sealed record PlatformAccountRow(
    string PlatformKey,
    string ProviderUserId,
    string ProviderUsername,
    string ProviderAvatarUrl,
    int? GamesOwned,
    double? HoursPlayed,
    bool IsPrimary)
{
    /// <summary>
    /// Looks up the localized format on every read, so the text follows a language switch when the
    /// binding is refreshed.
    /// </summary>
    private static string L(string s) => LocalizationManager.Instance[s];

    /// <summary>"84 games  ·  1,234h" inline string. Empty when stats unknown.</summary>
    public string OwnedInline
    {
        get
        {
            var parts = new System.Collections.Generic.List<string>(2);
            // A null count or hours value drops only that part, so the line can show games alone,
            // hours alone, or neither; with both null the join yields an empty string.
            if (GamesOwned is int g) parts.Add(string.Format(L("{0} games"), g.ToString("N0")));
            // F0 rounds to whole hours and adds no group separators, so 1234.6 reads as "1235h"
            // while N0 would render 1234 games as "1,234".
            if (HoursPlayed is double h) parts.Add(string.Format(L("{0}h"), h.ToString("F0")));
            return string.Join("  ·  ", parts);
        }
    }
}

/// <summary>
/// One entry on the activity feed.
/// </summary>
/// <param name="CreatedUtc">Timestamp of the entry (UTC).</param>
/// <param name="Title">Headline of the entry.</param>
/// <param name="Subtitle">Secondary line.</param>
/// <param name="Type">Coarse classifier of the entry.</param>
/// <param name="Amount">Signed amount of the entry.</param>
/// <param name="Reason">Free-form reason, if present.</param>
/// <param name="Description">Description of the entry, if present.</param>
public sealed record ActivityEntry(
    System.DateTime              CreatedUtc,
    string                       Title,
    string                       Subtitle,
    string                       Type,
    long                         Amount,
    string?                      Reason,
    string?                      Description)
{
    /// <summary>Upper-cased label for the type chip.</summary>
    public string TypeLabel => (Type ?? string.Empty).ToUpperInvariant();
}
