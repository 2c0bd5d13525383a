using System.Linq;
using System.Text.RegularExpressions;
using EvmeRen.Models.Retro;

namespace EvmeRen.Helpers.Retro;

/// <summary>
/// Decides whether a retro title is the console's Signature Game — its official
/// flagship — so the Library UI can badge it distinctly from store covers.
///
/// The match is deliberately conservative: a wrong match puts Signature Game
/// art on an unrelated title.
/// </summary>
public static class SignatureGameMatcher
{
    /// <summary>True if the console fact's Signature Game is this library title.</summary>
    public static bool IsSignature(RetroGame game)
    {
        // Returns false for a null game, a missing platform, no factbook entry or a blank
        // flagship, so titles lacking data are never badged.
        if (game == null || string.IsNullOrWhiteSpace(game.PlatformId))
            return false;
        if (!ConsoleFactbook.TryGet(game.PlatformId, out var fact) || fact == null)
            return false;
        if (string.IsNullOrWhiteSpace(fact.FlagshipTitle))
            return false;
        return TitleMatches(fact.FlagshipTitle, game.Title);
    }

    /// <summary>
    /// True if <paramref name="title"/> is the flagship up to ignorable
    /// qualifiers — a parenthesised tag, sub-title punctuation, a " - ..."
    /// suffix, articles and words like "version" / "edition" — but NOT
    /// guesswork: the words must agree far enough that the match is trustworthy.
    /// </summary>
    public static bool TitleMatches(string flagship, string title)
    {
        var f = Norm(flagship);
        var t = Norm(title);
        if (f.Length == 0 || t.Length == 0)
            return false;
        if (f == t)
            return true;

        // Also compares the titles with their " - ..." subtitles removed, e.g. "Sonic the Hedgehog
        // - Mega Play" against "Sonic the Hedgehog".
        var fMain = MainTitle(flagship);
        var tMain = MainTitle(title);
        if (fMain == t || f == tMain || (fMain.Length > 0 && fMain == tMain))
            return true;

        var fTokens = Tokens(flagship);
        var tTokens = Tokens(title);
        if (fTokens.Count == 0 || tTokens.Count == 0)
            return false;
        if (fTokens.SetEquals(tTokens))
            return true;

        // Symmetric difference: a number or numeral on only one side blocks the match, e.g. "FIFA
        // 98" against "FIFA 96" differs in both 96 and 98.
        var diff = new System.Collections.Generic.HashSet<string>(fTokens, System.StringComparer.OrdinalIgnoreCase);
        diff.SymmetricExceptWith(tTokens);
        if (diff.Any(IsNumberToken))
            return false;

        // The title's words must all appear in the flagship; the flagship may have extra words,
        // but the title may not.
        if (!tTokens.IsSubsetOf(fTokens))
            return false;

        var extra = new System.Collections.Generic.HashSet<string>(fTokens, System.StringComparer.OrdinalIgnoreCase);
        extra.ExceptWith(tTokens);

        // The title may leave out at most two of the flagship's words.
        if (extra.Count > 2)
            return false;

        // Never match a title that drops the flagship's leading word.
        var firstFlagshipWord = Norm(flagship).Split(' ', System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // e.g. flagship "Super Mario World" against title "Mario World" leaves out "super", the
        // leading word, so the match fails.
        if (!string.IsNullOrEmpty(firstFlagshipWord) && extra.Contains(firstFlagshipWord))
            return false;

        // A single short word is far too broad to match on.
        if (tTokens.Count == 1 && System.Linq.Enumerable.First(tTokens).Length < 5)
            return false;

        return true;
    }

    /// <summary>
    /// Cuts at the first '(' only when it is not the first character; a title that starts with '('
    /// keeps its text, and the parentheses become spaces.
    /// </summary>
    private static string Norm(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return string.Empty;
        s = s.ToLowerInvariant();
        var p = s.IndexOf('(');
        if (p > 0)
            s = s[..p];
        // Non-ASCII letters become spaces too, so accented titles split into separate words.
        s = Regex.Replace(s, @"[^a-z0-9 ]", " ");
        return Regex.Replace(s, @"\s+", " ").Trim();
    }

    private static string MainTitle(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return string.Empty;
        var x = s.ToLowerInvariant();
        var p = x.IndexOf('(');
        if (p > 0)
            x = x[..p];
        var dash = x.IndexOf(" - ", System.StringComparison.Ordinal);
        if (dash > 0)
            x = x[..dash];
        return Norm(x);
    }

    /// <summary>
    /// Sets drop repeated words and ignore order, so "Ninja Gaiden Gaiden" and "Gaiden Ninja" give
    /// the same tokens.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> Tokens(string s) =>
        new(
            Norm(s).Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Where(w => !Stop.Contains(w)),
            System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Single letters such as "i", "v" and "x" count as numerals, so a title that differs only by
    /// one of them never matches.
    /// </summary>
    private static bool IsNumberToken(string w) =>
        (w.Length > 0 && w.All(char.IsDigit)) || Roman.Contains(w);

    // Non-discriminative noise. Deliberately small and conservative.
    private static readonly System.Collections.Generic.HashSet<string> Stop =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "the", "a", "an", "of", "and", "version", "edition"
        };

    // Roman numerals count as sequel numbers too: "FIFA 98" must not match
    // "FIFA 96", nor "Part II" match "Part III".
    private static readonly System.Collections.Generic.HashSet<string> Roman =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "i", "ii", "iii", "iv", "v", "vi", "vii", "viii", "ix", "x", "xi", "xii"
        };
}
