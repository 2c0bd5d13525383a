/*
 * Builds a grouping key from a game name: after GOGGameAdder.NormalizeGameName runs, only letters
 * and digits are kept, all lowercased, and '&' becomes "and". Blank input, or a name that
 * normalizes to empty, gives an empty key.
 */
using System;
using System.Text;
using EvmeRen.Services.GameAdding;

namespace EvmeRen.Services.Data;

public static class GameTitleGroupKey
{
    public static string For(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;
        var s = GOGGameAdder.NormalizeGameName(name);
        if (string.IsNullOrEmpty(s))
            return string.Empty;
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (char.IsLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
            else if (c == '&')
                sb.Append("and");
        }

        return sb.ToString();
    }
}
