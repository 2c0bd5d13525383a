/*
 * Scores how alike two strings are from 0 to 1, using Levenshtein edit distance over copies that
 * are lowercased and stripped of everything but letters, digits and spaces. IsStrongMatch turns
 * that score into a yes or no against a threshold.
 */
namespace EvmeRen.Helpers
{
    public static class FuzzyMatch
    {
        public static double Similarity(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0;
            a = Normalize(a);
            b = Normalize(b);
            // Names that differ only in case or punctuation normalize to the same text and score
            // 1.0 without computing a distance.
            if (a == b) return 1.0;
            int dist = LevenshteinDistance(a, b);
            int maxLen = Math.Max(a.Length, b.Length);
            if (maxLen == 0) return 1.0;
            // Example: "halo" against "hall" is one substitution over a longer length of 4, giving
            // 0.75, which misses the default 0.8 threshold.
            return 1.0 - ((double)dist / maxLen);
        }

        public static bool IsStrongMatch(string a, string b, double threshold = 0.8)
        {
            return Similarity(a, b) >= threshold;
        }

        private static string Normalize(string input)
        {
            var sb = new System.Text.StringBuilder(input.Length);
            var lower = input.ToLowerInvariant();
            foreach (var c in lower)
            {
                if (char.IsLetterOrDigit(c) || c == ' ')
                    sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        private static int LevenshteinDistance(string s, string t)
        {
            int n = s.Length;
            int m = t.Length;
            if (n == 0) return m;
            if (m == 0) return n;

            // Only two rows of the edit-distance table are kept, so memory grows with the second
            // string's length, not with both lengths.
            var prev = new int[m + 1];
            var curr = new int[m + 1];
            for (int j = 0; j <= m; j++) prev[j] = j;

            for (int i = 1; i <= n; i++)
            {
                curr[0] = i;
                for (int j = 1; j <= m; j++)
                {
                    int cost = s[i - 1] == t[j - 1] ? 0 : 1;
                    curr[j] = Math.Min(
                        Math.Min(curr[j - 1] + 1, prev[j] + 1),
                        prev[j - 1] + cost);
                }
                // The swap leaves the row just finished in prev, so after the last pass the
                // distance is read from prev[m], not curr.
                var tmp = prev; prev = curr; curr = tmp;
            }
            return prev[m];
        }
    }
}
