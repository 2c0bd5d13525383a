namespace EvmeRen.Services.EasterEggs;

/// <summary>
/// Static catalog entry for a hidden event. Immutable.
/// </summary>
/// <param name="Key">Stable internal identifier for the event.</param>
/// <param name="Token">Opaque token that resolves to Key.</param>
/// <param name="Name">Display name of the event.</param>
/// <param name="Description">Short player-facing hint (used when not Confidential).</param>
/// <param name="Icon">Emoji or short glyph shown with the event.</param>
/// <param name="Cr">CR credited on first claim.</param>
/// <param name="Gs">GS credited on first claim.</param>
/// <param name="Xp">XP credited on first claim.</param>
/// <param name="Confidential">True = the event's details stay hidden.</param>
/// <param name="Style">Which claim modal layout to render.</param>
/// <param name="ModalTitle">Modal heading text.</param>
/// <param name="ModalBody">Modal body paragraph.</param>
/// <param name="ModalDismiss">Dismiss-button label.</param>
/// <param name="TriggerKind">Trigger origin, e.g. "builtin", "file", or "mod".</param>
/// <param name="MapHint">
/// Hint text for a hidden event; empty string = fully locked.
/// </param>
public sealed record EasterEggDef(
    string Key,
    string Token,
    string Name,
    string Description,
    string Icon,
    long Cr,
    long Gs,
    long Xp,
    bool Confidential,
    EggModalStyle Style,
    string codeLabel,
    string modalFlavor,
    string modalAction,
    string trigger,
    string hunt)
{
    // The catalog names these by their parts (code label, flavour, action, trigger, hunt hint).
    public string ModalTitle { get; init; } = codeLabel;
    public string ModalBody { get; init; } = modalFlavor;
    public string ModalDismiss { get; init; } = modalAction;
    public string TriggerKind { get; init; } = trigger;
    public string MapHint { get; init; } = hunt;
}
