using System;
using System.Collections.Generic;
using System.Text;
using EvmeRen.Services.Pulse;

namespace EvmeRen.Helpers.Pulse
{
    /// <summary>
    /// A lenient base-game match for PULSE ownership checks, used by
    /// <see cref="PulseOwnershipResolver"/> only after AppId and exact-title matching have missed,
    /// and only against the local library/history the caller already has. Deliberately narrow:
    /// there is no AppId hydration, no fuzzy/edit-distance scoring, and no fallback guessing here.
    /// <para>
    /// <b>Tokenization reuses the shared normalizer <see cref="PulseTitleKey.Normalize"/></b>, so
    /// any change to how titles are folded belongs there — not duplicated per consumer.
    /// </para>
    /// </summary>
    public static class PulseOwnershipMatch
    {
        /// <summary>
        /// Words that commonly decorate a product's *specific* edition without changing the
        /// underlying base game — trailing edition / store / platform descriptors (e.g.
        /// "Pac-Man 256 - Nightmare Edition", "Pac-Man Championship Edition DX"). They are only
        /// removed from the end of a title (see <see cref="TrimTrailingDecoration"/>), so no word
        /// in the middle of the game's name is ever dropped.
        /// </summary>
        private static readonly HashSet<string> DecorationWords = new HashSet<string>(StringComparer.Ordinal)
        {
            // Edition / printing / generation descriptors that decorate a product's specific
            // edition without changing the underlying base game.
            "the", "of", "a", "an", "and", "for", "edition", "definitive", "game", "year", "goty",
            "ultimate", "remastered", "remaster", "deluxe", "enhanced", "anniversary", "redux",
            "complete", "collection", "hd", "special", "gold", "platinum", "premium", "standard",
            "legendary", "extended", "essential", "classic", "uncut", "unrated", "reloaded",
            "revival",
            "steam", "pc", "windows", "xbox", "playstation", "psn", "ps1", "ps2", "ps3", "ps4", "ps5",
            "switch", "nintendo", "epic", "gog", "renvito", "valdemex", "ea", "origin", "battlenet",
            "itch", "riot",
        };

        /// <summary>
        /// Convenience overload that tokenizes both titles itself before comparing. Prefer the
        /// token-set overload below when comparing one title against many others, so the shared
        /// title is tokenized only once.
        /// </summary>
        public static bool SameBaseGame(string? a, string? b)
            => SameBaseGame(CoreTokens(a), CoreTokens(b));

        /// <summary>
        /// True when the two base-game token sets are identical and non-empty — e.g. {"bruma"} vs.
        /// {"bruma"} for "Legacy: Bruma" vs. "Legacy: Bruma(Steam)". Empty sets never match (a title
        /// with no tokenizable core can't be "the same base game" as anything) and ordinal set
        /// equality is the only matching rule — no substring or edit-distance fallback.
        /// </summary>
        public static bool SameBaseGame(HashSet<string> a, HashSet<string> b)
            => a.Count > 0 && b.Count > 0 && a.SetEquals(b);

        /// <summary>
        /// Reduces a title to its distinctive base-game words: parentheticals removed, then
        /// <see cref="PulseTitleKey.Normalize"/>, then the shared numeral canonicalization
        /// <see cref="PulseNumeralKey.Canonicalize"/>, then the words in
        /// <see cref="DecorationWords"/> that only *trail* are dropped (see
        /// <see cref="TrimTrailingDecoration"/>).
        /// </summary>
        /// <remarks>
        /// <b>The parenthetical-drop is unconditional.</b> The exact-title match in
        /// <see cref="PulseOwnershipResolver.Resolve"/> is tried before this fallback ever runs, so a
        /// parenthetical that is part of the game's own name has already had its chance there.
        /// </remarks>
        public static HashSet<string> CoreTokens(string? title)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(title)) return result;

            // Parentheticals go first so their words never reach normalization or the trailing
            // trim, e.g. "Bruma(Steam)" leaves just "bruma".
            var stripped = RemoveParentheticals(title!);
            var normalized = PulseTitleKey.Normalize(stripped);
            // Numerals are canonicalized after normalization, so differing numeral spellings of
            // the same sequel should fold to one token.
            var canonical = PulseNumeralKey.Canonicalize(normalized);

            // Kept as a list, not yet a set, because the trim needs word order to find the end.
            var words = new List<string>(canonical.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            // Only the tail is trimmed: "pac man 256 nightmare edition" loses "edition" but keeps
            // "nightmare"; a title made only of decoration words becomes empty and never matches.
            TrimTrailingDecoration(words);
            // Duplicates collapse here, so "Bruma Bruma" and "Bruma" give the same set.
            foreach (var w in words) result.Add(w);
            return result;
        }

        /// <summary>
        /// Removes every parenthesis and everything inside parentheses in a single linear pass,
        /// e.g. "bruma(Steam)" → "bruma". A stray closing paren never drives the depth counter
        /// negative; text after an unclosed opening paren is dropped.
        /// </summary>
        private static string RemoveParentheticals(string title)
        {
            // Fast path: with no opening paren the title is returned unchanged, so a stray ")"
            // alone survives.
            if (title.IndexOf('(') < 0) return title;
            var sb = new StringBuilder(title.Length);
            var depth = 0;
            foreach (var ch in title)
            {
                if (ch == '(') { depth++; continue; }
                // A closing paren at depth zero is dropped but leaves depth at zero, so later text
                // is still kept.
                if (ch == ')') { if (depth > 0) depth--; continue; }
                if (depth == 0) sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Strips trailing <see cref="DecorationWords"/> suffix tokens (Edition, Definitive,
        /// Game, Steam, PC, etc.) without ever dropping a word in the middle: this only ever
        /// removes from the end of the word list, and only while the last word is one of the
        /// known decoration words. It never needs to know what the base game is, only that a run
        /// of trailing descriptor words isn't part of it.
        /// </summary>
        private static void TrimTrailingDecoration(List<string> words)
        {
            // Stops at the first non-decoration word from the end, so a leading "The" is kept.
            while (words.Count > 0 && DecorationWords.Contains(words[words.Count - 1]))
                words.RemoveAt(words.Count - 1);
        }
    }
}
