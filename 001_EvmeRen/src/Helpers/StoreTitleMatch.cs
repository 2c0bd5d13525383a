using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Whether two names plausibly name the same game (a folder name against a store title, a
    /// launcher name against a store search hit): equal once reduced to letters and digits, one a
    /// prefix of the other at a word boundary, or sharing most of their significant words.
    /// </summary>
    public static class StoreTitleMatch
    {
        private static readonly HashSet<string> Noise = new(StringComparer.OrdinalIgnoreCase)
        {
            "the", "a", "an", "of", "and", "edition", "game", "goty", "definitive", "deluxe", "complete", "remastered",
        };

        public static bool IsPlausibleSameTitle(string? a, string? b)
        {
            string ca = Compact(a), cb = Compact(b);
            if (ca.Length == 0 || cb.Length == 0) return false;
            if (ca == cb) return true;
            if (Math.Min(ca.Length, cb.Length) >= 4 && (ca.StartsWith(cb, StringComparison.Ordinal) || cb.StartsWith(ca, StringComparison.Ordinal)))
                return true;
            var wa = Words(a);
            var wb = Words(b);
            if (wa.Count == 0 || wb.Count == 0) return false;
            int shared = wa.Count(w => wb.Contains(w));
            return shared * 3 >= Math.Max(wa.Count, wb.Count) * 2;
        }

        private static HashSet<string> Words(string? s)
            => Regex.Split((s ?? string.Empty).ToLowerInvariant(), @"[^\p{L}\p{N}]+")
                .Where(w => w.Length > 0 && !Noise.Contains(w))
                .ToHashSet(StringComparer.Ordinal);

        private static string Compact(string? s)
            => new string((s ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }
}
