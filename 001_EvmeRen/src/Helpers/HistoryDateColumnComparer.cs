using System.Collections;
using System.ComponentModel;
using EvmeRen.Models;

namespace EvmeRen.Helpers;

/// <summary>
/// IComparer for the History grid's date columns (DateInstalled, DeletedOn, ReleaseDate,
/// LastPlayedUtcResolved, AddedToLibraryUtc): compares parsed instants, never the text, so
/// "12/01/2023" sorts after "02/05/2023". Rows with no date sort first ascending.
/// </summary>
internal sealed class HistoryDateColumnComparer : IComparer
{
    private readonly string _path;
    private readonly ListSortDirection _direction;
    private readonly Dictionary<GameData, DateTime> _cache = new();

    public HistoryDateColumnComparer(string path, ListSortDirection direction)
    {
        _path = path;
        _direction = direction;
    }

    public int Compare(object? x, object? y)
    {
        var cmp = Resolve(x as GameData).CompareTo(Resolve(y as GameData));
        return _direction == ListSortDirection.Ascending ? cmp : -cmp;
    }

    private DateTime Resolve(GameData? g)
    {
        if (g is null) return DateTime.MinValue;
        if (_cache.TryGetValue(g, out var cached)) return cached;
        var v = Extract(g) ?? DateTime.MinValue;
        _cache[g] = v;
        return v;
    }

    private DateTime? Extract(GameData g) => _path switch
    {
        nameof(GameData.DateInstalled) => DateDisplayHelper.ParseLoose(g.DateInstalled),
        nameof(GameData.DeletedOn) => DateDisplayHelper.ParseLoose(g.DeletedOn),
        nameof(GameData.ReleaseDate) => DateDisplayHelper.ParseLoose(g.ReleaseDate),
        nameof(GameData.LastPlayedUtcResolved) => g.LastPlayedUtcResolved,
        nameof(GameData.AddedToLibraryUtc) => g.AddedToLibraryUtc,
        _ => null
    };
}
