using System.Globalization;

namespace EvmeRen.Helpers;

/// <summary>Metacritic scores as stored on a game: text of a whole number from 1 to 100; blank, "N/A" or 0 mean unknown.</summary>
public static class MetacriticScore
{
    public static int? Parse(string? text)
        => int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int score)
           && score >= 1 && score <= 100 ? score : null;

    public static bool IsKnown(string? text) => Parse(text).HasValue;
}
