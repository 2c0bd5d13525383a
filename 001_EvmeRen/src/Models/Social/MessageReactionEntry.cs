/*
 * One emoji reaction, its count, and whether it is the user's own.
 */
namespace EvmeRen.Models.Social;

public class MessageReactionEntry
{
    public string Emoji { get; set; } = "";
    public int Count { get; set; }
    public bool Mine { get; set; }
    /// <summary>
    /// Blank for a count of 1 or less; 3 shows "3", formatted for the current culture.
    /// </summary>
    public string CountText => Count > 1 ? Count.ToString(System.Globalization.CultureInfo.CurrentCulture) : "";
}
