using System.Collections.Generic;
using EvmeRen.Models;

namespace EvmeRen.Helpers;

/// <summary>
/// Keeps personal ratings in sync across every entry showing the same game,
/// matched by app id, or by name on a compatible platform.
/// </summary>
public static class GameRatingMirror
{
    /// <summary>
    /// Copies an already-normalized personal-rating string onto game twins.
    /// The source object is skipped because callers usually update it before
    /// mirroring.
    /// </summary>
    public static bool ApplyToTwins(string rating, GameData source, IEnumerable<GameData>? games)
    {
        if (source == null)
            return false;
        return ApplyToCollection(rating ?? string.Empty, source, games);
    }

    /// <summary>
    /// Returns true only when at least one twin's rating actually changed.
    /// </summary>
    private static bool ApplyToCollection(string rating, GameData source, IEnumerable<GameData>? collection)
    {
        if (collection == null)
            return false;

        bool changedAny = false;
        foreach (var twin in collection)
        {
            if (twin == null || ReferenceEquals(twin, source))
                continue;
            if (!IsSameGame(twin, source))
                continue;
            // A null twin rating counts as empty, so clearing an already-empty rating reports no
            // change.
            if (!string.Equals(twin.PersonalRating ?? string.Empty, rating, System.StringComparison.Ordinal))
            {
                twin.PersonalRating = rating;
                changedAny = true;
            }
        }
        return changedAny;
    }

    private static bool IsSameGame(GameData twin, GameData source)
    {
        // Either an app id match or a name match with compatible platforms is enough; an empty
        // source id or name never matches on that field.
        bool sameAppId = !string.IsNullOrEmpty(source.AppId) && string.Equals(twin.AppId, source.AppId, System.StringComparison.OrdinalIgnoreCase);
        bool sameName = !string.IsNullOrEmpty(source.Name) && string.Equals(twin.Name, source.Name, System.StringComparison.OrdinalIgnoreCase)
            && PlatformCompatible(twin.Platform, source.Platform);
        return sameAppId || sameName;
    }

    /// <summary>
    /// A blank platform on either side matches any platform.
    /// </summary>
    private static bool PlatformCompatible(string? a, string? b)
        => string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b) || string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>0-10+ personal rating → Completed Games completion-page slider.</summary>
    public static double? ToCompletedRating(string personalRating)
        => LibraryGameToCompletedMapper.ParseRating(personalRating);

    /// <summary>Completed Games completion-page slider → stored personal rating.</summary>
    public static string ToPersonalRating(double? rating)
        => rating.HasValue && rating.Value > 0
            ? rating.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;

    /// <summary>
    /// Maps a stored personal rating (string) to a whole star value. A missing,
    /// non-numeric, zero, or negative rating means 0 (no stars); the result is
    /// rounded and capped at 10.
    /// </summary>
    public static int ToStarValue(string? personalRating)
    {
        if (string.IsNullOrWhiteSpace(personalRating))
            return 0;

        if (!double.TryParse(personalRating, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double r))
            return 0;

        if (r <= 0)
            return 0;

        // Halves round up, e.g. 7.5 gives 8; 12 is clamped to 10.
        int stars = (int)System.Math.Round(r, System.MidpointRounding.AwayFromZero);
        return System.Math.Clamp(stars, 0, 10);
    }
}
