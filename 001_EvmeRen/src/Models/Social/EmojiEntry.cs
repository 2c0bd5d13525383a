/*
 * An emoji glyph paired with one keywords string.
 */
namespace EvmeRen.Models.Social;

public class EmojiEntry
{
    public string Glyph { get; set; } = "";
    public string Keywords { get; set; } = "";
}
