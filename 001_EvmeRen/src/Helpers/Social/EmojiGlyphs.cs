/*
 * Classifies and splits text by text element (grapheme cluster) from StringInfo, so that
 * multi-code-point emoji stay in one piece. ContainsEmoji and Split both defer to IsEmojiElement,
 * which checks only the first code point of an element against a fixed set of Unicode ranges.
 * Split keeps the original order and groups adjacent plain text into one segment.
 */
using System.Globalization;
using System.Text;

namespace EvmeRen.Helpers.Social;

public static class EmojiGlyphs
{
    /// <summary>
    /// Immutable pair of a text run and whether that run is a single emoji element.
    /// </summary>
    public readonly struct Segment
    {
        public Segment(string text, bool isEmoji)
        {
            Text = text;
            IsEmoji = isEmoji;
        }

        public string Text { get; }
        public bool IsEmoji { get; }
    }

    public static bool ContainsEmoji(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        // Stops at the first element classified as emoji.
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            if (enumerator.Current is string element && IsEmojiElement(element))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Split text into consecutive emoji / non-emoji runs (emoji grouped per cluster).
    /// </summary>
    public static List<Segment> Split(string? text)
    {
        var segments = new List<Segment>();
        if (string.IsNullOrEmpty(text)) return segments;

        var buffer = new StringBuilder();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            // Skips any element that is not a string or is empty.
            if (enumerator.Current is not string element || string.IsNullOrEmpty(element))
                continue;
            if (IsEmojiElement(element))
            {
                // Pending plain text is flushed before the emoji to keep the original order, and
                // each emoji element becomes its own segment. For example "hi😀😀!" yields "hi",
                // "😀", "😀", "!".
                if (buffer.Length > 0)
                {
                    segments.Add(new Segment(buffer.ToString(), false));
                    buffer.Clear();
                }
                segments.Add(new Segment(element, true));
            }
            else
            {
                buffer.Append(element);
            }
        }

        // Flushes plain text that follows the last emoji.
        if (buffer.Length > 0)
            segments.Add(new Segment(buffer.ToString(), false));

        return segments;
    }

    public static bool IsEmojiElement(string element)
    {
        if (string.IsNullOrEmpty(element)) return false;
        int codepoint;
        try
        {
            // ConvertToUtf32 throws ArgumentException on an unpaired surrogate, and such an
            // element counts as not emoji. Only this first code point is tested, so an element
            // that begins with an ASCII digit, such as a keycap sequence, falls through to false.
            codepoint = char.ConvertToUtf32(element, 0);
        }
        catch (ArgumentException)
        {
            return false;
        }
        // Symbols & pictographs / emoticons / transport / supplemental
        if (codepoint is >= 0x1F000 and <= 0x1FAFF) return true;
        // Misc symbols, dingbats
        if (codepoint is >= 0x2600 and <= 0x27BF) return true;
        // Misc symbols and arrows
        if (codepoint is >= 0x2B00 and <= 0x2BFF) return true;
        // Curved arrows
        if (codepoint is 0x2934 or 0x2935) return true;
        // Wave dash through part alternation mark
        if (codepoint is >= 0x3030 and <= 0x303D) return true;
        // Circled ideographs
        if (codepoint is >= 0x3297 and <= 0x3299) return true;
        // Double exclamation / exclamation question
        if (codepoint is 0x203C or 0x2049) return true;
        // Any first code point outside the ranges above, including ASCII letters and digits,
        // counts as plain text.
        return false;
    }
}
