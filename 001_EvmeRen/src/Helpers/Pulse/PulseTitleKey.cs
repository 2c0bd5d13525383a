using System;
using System.Text;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// Canonical comparison key for a game or story title.
/// <para>
/// One matcher for every surface that needs to decide "is this the same
/// game/story". Punctuation, quotes, dashes and trademark symbols are dropped,
/// so "NO MAN'S SKY" and "NO MANS SKY" match even when feeds draw the
/// apostrophe differently.
/// </para>
/// </summary>
public static class PulseTitleKey
{
    /// <summary>
    /// Normalized key: lower-cased, symbols dropped, whitespace collapsed and
    /// trimmed. Returns empty string for null or whitespace-only input.
    /// </summary>
    public static string Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(raw.Length);
        // Starting as true drops leading whitespace; any single trailing space is trimmed at the
        // end.
        bool lastWasSpace = true;
        foreach (char c in raw)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasSpace)
                {
                    sb.Append(' ');
                    lastWasSpace = true;
                }
                continue;
            }

            switch (c)
            {
                case ':':
                case ',':
                case '!':
                case '?':
                case '.':
                case '-':
                case '–':
                case '—':
                case '’':
                case '‘':
                case '“':
                case '”':
                case '"':
                case '\'':
                case '®':
                case '©':
                case '™':
                    // Dropped symbols leave no space behind, so "Spider-Man" becomes "spiderman",
                    // not "spider man".
                    continue;
            }

            sb.Append(char.ToLowerInvariant(c));
            lastWasSpace = false;
        }

        return sb.ToString().Trim();
    }

    /// <summary>True when two titles normalize to the same key.</summary>
    public static bool SameTitle(string? a, string? b)
    {
        string ka = Normalize(a);
        // Two empty keys never match, so blank titles are never treated as the same game.
        return ka.Length > 0 && ka == Normalize(b);
    }
}
