using EvmeRen.Models;
using EvmeRen.Models.Retro;

namespace EvmeRen.ViewModels.Stream;

/// <summary>
/// One row in the stream overlay's results list. Represents either a PC game (<see cref="Game"/>)
/// or a Retro ROM (<see cref="Rom"/>).
/// </summary>
public sealed class StreamSearchResult
{
    public string Title { get; init; } = string.Empty;

    public string SubLabel { get; init; } = string.Empty;

    public GameData? Game { get; init; }

    public RetroGame? Rom { get; init; }

    /// <summary>The underlying stream-list item.</summary>
    public StreamRomItem? RomItem { get; init; }

    /// <summary>
    /// Both Rom and Game may be set or both null; IsRom and IsPc are checked independently, not as
    /// a pair.
    /// </summary>
    public bool IsRom => Rom != null;

    public bool IsPc => Game != null;
}
