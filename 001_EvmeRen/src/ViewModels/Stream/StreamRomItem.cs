using EvmeRen.Models.Retro;

namespace EvmeRen.ViewModels.Stream;

/// <summary>
/// One element in the flattened, console-grouped ROM list shown inside the stream overlay.
/// Either a non-interactive console header (<see cref="IsHeader"/>) or a playable ROM entry.
/// </summary>
public sealed class StreamRomItem
{
    /// <summary>The console name, populated on header items only.</summary>
    public string ConsoleName { get; init; } = string.Empty;

    /// <summary>
    /// Set on ROM items only; null on headers, so Title falls back to an empty string when a ROM
    /// entry has none.
    /// </summary>
    public RetroGame? Rom { get; init; }

    public bool IsHeader { get; init; }

    /// <summary>
    /// Always the inverse of IsHeader; exists so XAML can bind a ROM-only template without a
    /// converter.
    /// </summary>
    public bool IsRom => !IsHeader;

    /// <summary>Display label: the game title, or the console name for a header.</summary>
    public string Title => !IsHeader ? (Rom?.Title ?? string.Empty) : ConsoleName;

    /// <summary>True when this entry is a launchable ROM (not a header, not missing).</summary>
    public bool IsPlayable => !IsHeader && Rom is { IsMissing: false }
        && !string.IsNullOrEmpty(Rom.RomPath) && System.IO.File.Exists(Rom.RomPath);
}
