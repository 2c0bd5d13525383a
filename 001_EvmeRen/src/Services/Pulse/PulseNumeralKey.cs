/*
 * Rewrites each space-separated word that is a well-formed Roman numeral from 1 to 30, optionally
 * followed by "s", into Arabic digits, and leaves every other word unchanged. Canonicalize splits
 * the text and rejoins it with single spaces. Each word is tried whole, then without a trailing
 * "s". The numeral check passes only lowercase roman letters, then a strict pattern, then a sum
 * and range check. Because of that, the input is expected to be lowercased already, and "IV" in
 * uppercase stays as it is.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace EvmeRen.Services.Pulse;

/// <summary>
/// Shared sequel-numeral canonicalization for Pulse matching:
/// maps standalone Roman numeral words (I–XXX, plus a trailing "s")
/// to their Arabic forms, so "Halo 3" ≡ "Halo III" and
/// "Black Ops 4" ≡ "Black Ops IV" share one key everywhere.
/// </summary>
public static class PulseNumeralKey
{
    private const int MaxSequelNumber = 30;

    public static string Canonicalize(string normalizedText)
    {
        if (string.IsNullOrEmpty(normalizedText))
            return string.Empty;

        // Runs of spaces collapse and edge spaces drop, so "halo  iii " becomes "halo 3".
        var words = normalizedText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return normalizedText;

        var sb = new StringBuilder(normalizedText.Length);
        for (var i = 0; i < words.Length; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(CanonicalizeWord(words[i]));
        }
        return sb.ToString();
    }

    private static string CanonicalizeWord(string word)
    {
        var roman = RomanToArabicOrZero(word);
        if (roman > 0)
            return roman.ToString(CultureInfo.InvariantCulture);

        // Trailing "s": "iiis" → "3s"
        if (word.Length > 1 && word[^1] == 's')
        {
            var romanPart = RomanToArabicOrZero(word[..^1]);
            if (romanPart > 0)
                return romanPart.ToString(CultureInfo.InvariantCulture) + "s";
        }

        return word;
    }

    private static int RomanToArabicOrZero(string word)
    {
        if (!IsRomanLettersOnly(word))
            return 0;

        var upper = word.ToUpperInvariant();
        // The pattern rejects non-canonical forms such as "IIII" or "VX", which the summing loop
        // below would otherwise score.
        if (!StrictRoman.IsMatch(upper))
            return 0;

        var total = 0;
        var i = 0;
        while (i < upper.Length)
        {
            var cur = RomanCharValue(upper[i]);
            var next = i + 1 < upper.Length ? RomanCharValue(upper[i + 1]) : 0;
            if (cur < next)
            {
                total += next - cur;
                i += 2;
            }
            else
            {
                total += cur;
                i++;
            }
        }

        // Zero means "not a sequel numeral". "xl" (40) and "mix" (M plus IX, 1009) pass the
        // pattern but stay words.
        return total is >= 1 and <= MaxSequelNumber ? total : 0;
    }

    private static bool IsRomanLettersOnly(string word)
    {
        if (word.Length == 0)
            return false;

        foreach (var c in word)
        {
            switch (c)
            {
                case 'i': case 'v': case 'x': case 'l': case 'c': case 'd': case 'm':
                    break;
                default:
                    return false;
            }
        }
        return true;
    }

    private static int RomanCharValue(char c) => c switch
    {
        'I' => 1,
        'V' => 5,
        'X' => 10,
        'L' => 50,
        'C' => 100,
        'D' => 500,
        'M' => 1000,
        _ => 0,
    };

    // Compiled once and reused for every word.
    private static readonly Regex StrictRoman = new(
        "^M{0,3}(CM|CD|D?C{0,3})(XC|XL|L?X{0,3})(IX|IV|V?I{0,3})$",
        RegexOptions.Compiled);
}
