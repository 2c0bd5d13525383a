namespace EvmeRen.ViewModels.Overlay;

/// <summary>
/// A chip offering to restore a hidden overlay section: Key is passed to ShowSectionCommand,
/// Display is the chip's label.
/// </summary>
public sealed record OverlaySectionChip(string Key, string Display);
