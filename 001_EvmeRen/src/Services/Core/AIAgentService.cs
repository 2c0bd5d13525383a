using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Search-term variations for finding a game in the stores when its library name doesn't
    /// match a store title as is. Built locally from the name: the name itself, the name without
    /// trademark glyphs and bracketed tags, without edition / version suffixes, the part before a
    /// subtitle separator, and the name with roman numerals written as digits. No assistant
    /// service is configured (the program creates it without a key), so no request leaves the
    /// machine.
    /// </summary>
    public class AIAgentService
    {
        private static readonly Regex EditionSuffix = new Regex(
            @"\s*[-:–]?\s*\b(game of the year|goty|definitive|deluxe|complete|ultimate|gold|premium|enhanced|remastered|anniversary|director'?s cut|special|standard|collector'?s)\b.*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly (string Roman, string Digit)[] Numerals =
        {
            (" VIII", " 8"), (" VII", " 7"), (" VI", " 6"), (" IV", " 4"), (" IX", " 9"), (" III", " 3"), (" II", " 2"), (" V", " 5"), (" X", " 10"),
        };

        private readonly string? _apiKey;

        public AIAgentService(string? apiKey)
        {
            _apiKey = apiKey;
        }

        public Task<List<string>> GenerateSearchTermsWithAI(string gameName)
        {
            var terms = new List<string>();
            void Add(string? s)
            {
                string t = Regex.Replace(s ?? string.Empty, @"\s+", " ").Trim(' ', '-', ':', '–');
                if (t.Length >= 2 && !terms.Contains(t, StringComparer.OrdinalIgnoreCase)) terms.Add(t);
            }

            Add(gameName);
            string clean = Helpers.UtilityHelpers.CleanGameName(gameName ?? string.Empty);
            Add(clean);
            Add(EditionSuffix.Replace(clean, string.Empty));
            int sep = clean.IndexOfAny(new[] { ':', '–' });
            if (sep > 1) Add(clean.Substring(0, sep));
            int dash = clean.IndexOf(" - ", StringComparison.Ordinal);
            if (dash > 1) Add(clean.Substring(0, dash));
            string digits = " " + clean + " ";
            foreach (var (roman, digit) in Numerals)
                digits = Regex.Replace(digits, Regex.Escape(roman) + @"(?=[\s:])", digit);
            Add(digits);
            return Task.FromResult(terms);
        }
    }
}
