using System.Text;

namespace EvmeRen.Helpers;

/// <summary>
/// Punctuation- and case-insensitive key for matching the same game across different sources,
/// which rarely spell a title the same way ("and" versus an ampersand, a dash that became a space).
/// An exact comparison misses those and puts the same game on a list twice.
///
/// This is a KEY, not a test of whether two names mean the same thing; callers weigh a key match
/// against stronger identifiers.
/// </summary>
public static class GameMatchKey
{
    /// <summary>Letters and digits only, ampersand spelled out and everything else dropped.</summary>
    public static string Loose(string name)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            var sb = new StringBuilder(name.Length + 4);
            foreach (char c in name)
            {
                if (c == '&') { sb.Append("and"); continue; }
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
        catch { return string.Empty; }
    }
}
