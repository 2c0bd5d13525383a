namespace EvmeRen.Models.Social;

/// <summary>
/// One tab of the emoji picker: its key, rail icon, localized name and its emoji in catalog order.
/// </summary>
public class EmojiCategory
{
    public string Key { get; set; } = "";
    public string Icon { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public IReadOnlyList<EmojiEntry> Emoji { get; set; } = Array.Empty<EmojiEntry>();
}
