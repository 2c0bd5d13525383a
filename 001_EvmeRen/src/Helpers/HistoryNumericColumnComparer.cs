using System.Collections;
using System.ComponentModel;
using EvmeRen.Models;

namespace EvmeRen.Helpers;

/// <summary>
/// IComparer for the History grid's numeric-parse columns (GamePrice, PersonalRating,
/// MetacriticScore, EffectivePlaytimeMinutes, HistoryGroupCount). A plain sort on a
/// text column compares the raw string lexicographically — "9" outranks "10" because
/// '9' > '1' — so this comparer parses the cell text into a number instead.
/// Values are memoized per-instance because a sort calls Compare many times for the same row.
/// </summary>
internal sealed class HistoryNumericColumnComparer : IComparer
{
    private readonly string _path;
    private readonly ListSortDirection _direction;
    /// <summary>
    /// Cache is keyed by row object and never cleared, so a new comparer is needed after values
    /// change or the direction flips.
    /// </summary>
    private readonly Dictionary<GameData, double> _cache = new();

    public HistoryNumericColumnComparer(string path, ListSortDirection direction)
    {
        _path = path;
        _direction = direction;
    }

    public int Compare(object? x, object? y)
    {
        var vx = Resolve(x as GameData);
        var vy = Resolve(y as GameData);
        // Unparseable and null values map to double.MinValue, so they sort first ascending and
        // last descending.
        var cmp = vx.CompareTo(vy);
        // Negating the result reverses order; CompareTo returns -1, 0 or 1 here, so negation
        // cannot overflow.
        return _direction == ListSortDirection.Ascending ? cmp : -cmp;
    }

    private double Resolve(GameData? g)
    {
        if (g is null) return double.MinValue;
        if (_cache.TryGetValue(g, out var cached)) return cached;
        double v = Extract(g);
        _cache[g] = v;
        return v;
    }

    private double Extract(GameData? g)
    {
        if (g is null) return double.MinValue;
        switch (_path)
        {
            case nameof(GameData.GamePrice):
                return PriceParser.TryParse(g.GamePrice, out var price) ? price : double.MinValue;
            case nameof(GameData.PersonalRating):
                return RatingParser.TryParse(g.PersonalRating, out var rating) ? rating : double.MinValue;
            case nameof(GameData.MetacriticScore):
                // Invariant culture keeps "7.5" from being read as 75 under comma-decimal locales.
                return double.TryParse(g.MetacriticScore, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var mc) ? mc : double.MinValue;
            case nameof(GameData.EffectivePlaytimeMinutes):
                return g.EffectivePlaytimeMinutes;
            case nameof(GameData.HistoryGroupCount):
                return g.HistoryGroupCount;
            // Unknown paths make every row equal, leaving order to the sort itself.
            default:
                return double.MinValue;
        }
    }
}
