using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// A parsed search box query shared by every list filter. The query is folded (lower case,
    /// accents removed) and split at whitespace into terms; a record matches when every term is
    /// found in at least one of its fields, in any order and across fields. An empty or blank
    /// query has no terms and <see cref="IsEmpty"/>; callers then skip filtering.
    /// </summary>
    public sealed class SearchTerms
    {
        public static readonly SearchTerms Empty = new SearchTerms(Array.Empty<string>(), string.Empty);

        private readonly string[] _tokens;

        private SearchTerms(string[] tokens, string wholeKey)
        {
            _tokens = tokens;
            WholeKey = wholeKey;
        }

        /// <summary>The folded terms, in the order typed.</summary>
        public IReadOnlyList<string> Tokens => _tokens;

        public int Count => _tokens.Length;

        public bool IsEmpty => _tokens.Length == 0;

        /// <summary>The folded query as one phrase, its terms joined by single spaces.</summary>
        public string WholeKey { get; }

        public static SearchTerms Parse(string? query)
        {
            string folded = Fold(query);
            string[] tokens = folded.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) return Empty;
            return new SearchTerms(tokens, string.Join(" ", tokens));
        }

        /// <summary>
        /// The comparable form of a text: lower case (invariant), accents and other combining
        /// marks removed, so "Pokémon" and "POKEMON" fold alike. Null gives "".
        /// </summary>
        public static string Fold(string? text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            string decomposed = text.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(decomposed.Length);
            foreach (char c in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>True when every term appears in at least one of the given fields (nulls are skipped).</summary>
        public bool Matches(string? field1, string? field2 = null, string? field3 = null, string? field4 = null,
            string? field5 = null, string? field6 = null, string? field7 = null, string? field8 = null)
        {
            if (IsEmpty) return true;
            var state = Begin();
            return state.Add(field1) || state.Add(field2) || state.Add(field3) || state.Add(field4)
                || state.Add(field5) || state.Add(field6) || state.Add(field7) || state.Add(field8);
        }

        /// <summary>True when every term appears in at least one of the values.</summary>
        public bool MatchesAny(IEnumerable<string>? values)
        {
            if (IsEmpty) return true;
            var state = Begin();
            state.AddRange(values);
            return state.Matched;
        }

        /// <summary>True when the folded text starts with the whole query.</summary>
        public bool IsPrefixOf(string? text)
            => !IsEmpty && Fold(text).StartsWith(WholeKey, StringComparison.Ordinal);

        /// <summary>True when the folded text contains the whole query as one phrase.</summary>
        public bool ContainsWhole(string? text)
            => !IsEmpty && Fold(text).Contains(WholeKey, StringComparison.Ordinal);

        /// <summary>Starts a field-by-field match: feed fields with Add until it reports all terms found.</summary>
        public MatchState Begin() => new MatchState(_tokens);

        /// <summary>Which terms have been found so far among the fields added.</summary>
        public sealed class MatchState
        {
            private readonly string[] _tokens;
            private readonly bool[] _found;
            private int _remaining;

            internal MatchState(string[] tokens)
            {
                _tokens = tokens;
                _found = new bool[tokens.Length];
                _remaining = tokens.Length;
            }

            public bool Matched => _remaining == 0;

            /// <summary>Looks for the missing terms in one field; returns <see cref="Matched"/>.</summary>
            public bool Add(string? field)
            {
                if (_remaining == 0 || string.IsNullOrEmpty(field)) return Matched;
                string folded = Fold(field);
                for (int i = 0; i < _tokens.Length; i++)
                {
                    if (_found[i] || !folded.Contains(_tokens[i], StringComparison.Ordinal)) continue;
                    _found[i] = true;
                    _remaining--;
                }
                return Matched;
            }

            public bool AddRange(IEnumerable<string>? fields)
            {
                if (fields == null) return Matched;
                foreach (var f in fields)
                {
                    if (Add(f)) break;
                }
                return Matched;
            }
        }
    }
}
