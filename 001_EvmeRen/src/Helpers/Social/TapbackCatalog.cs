using EvmeRen.Helpers.Localization;
using System.Collections.Generic;
using System.Globalization;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// P2P tapbacks: one emoji per message. <see cref="Quick"/> is the compact
/// six-value quick-react palette.
/// </summary>
public static class TapbackCatalog
{
    /// <summary>
    /// The U+FE0F suffix forces emoji presentation, so these compare unequal to the bare symbols.
    /// </summary>
    public const string Heart = "❤\uFE0F";
    public const string ThumbsUp = "👍";
    public const string ThumbsDown = "👎";
    public const string Haha = "😂";
    public const string Exclamation = "‼\uFE0F";
    public const string Question = "❓";

    /// <summary>Length cap (UTF-16 units) per tapback item.</summary>
    public const int MaxEmojiLength = 16;

    /// <summary>
    /// Whether <paramref name="emoji"/> is a valid single tapback value: not blank,
    /// at most <see cref="MaxEmojiLength"/> chars, and exactly one text element.
    /// </summary>
    public static bool IsValidReaction(string? emoji)
    {
        if (string.IsNullOrWhiteSpace(emoji)) return false;
        // The length cap applies before grapheme counting and bounds the enumeration.
        if (emoji.Length > MaxEmojiLength) return false;
        // Exactly one text element (grapheme).
        var it = StringInfo.GetTextElementEnumerator(emoji);
        int n = 0;
        // Stops at the second element; a joined multi-codepoint emoji still counts as one.
        while (it.MoveNext()) { n++; if (n > 1) return false; }
        return n == 1;
    }

    /// <summary>
    /// Compact palette for callers that only want the base six.
    /// </summary>
    public static IReadOnlyList<string> Quick { get; } = new[]
    {
        Heart, ThumbsUp, ThumbsDown, Haha, Exclamation, Question,
    };
}
