using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using EvmeRen.Models;
using EvmeRen.Models.Platform;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Helpers for the publisher / product / legal-copyright signature on a game's executable.
    /// The normalization strips copyright symbols, all-rights / droits-réservés boilerplate,
    /// 4-digit years, and trailing legal-form suffixes (Inc / LLC / LLP / Ltd / GmbH / Corp / …)
    /// so that two builds of the same publisher's game, or two games that share a publisher
    /// brand, can be compared on the product / company tokens rather than on raw strings.
    /// </summary>
    public static class ExeIdentitySignature
    {
        // Trailing legal-form tokens are dropped ONLY when they appear at the end of the token
        // list — never inside the body of a company name.
        private static readonly HashSet<string> LegalFormSuffixes = new HashSet<string>(StringComparer.Ordinal)
        {
            "inc", "incorporated", "llc", "llp", "ltd", "limited", "gmbh", "mbh",
            "corp", "corporation", "co", "company", "sa", "ag", "ab", "oy", "oyj",
            "as", "bv", "nv", "plc", "pty", "srl", "sarl", "kk", "kft", "spa",
            "pte", "lp", "ug", "aps", "sro", "doo", "zoo"
        };

        // Copyright / boilerplate tokens. Stripped wherever they appear inside the legal
        // copyright string (the "© 2014 " prefix, the " All Rights Reserved. " suffix,
        // accented "Réservés" French variants, …).
        private static readonly Regex CopyrightBoilerplate = new Regex(
            @"copyright|\(c\)|\(r\)|\(tm\)|©|®|™|all\s+rights\s+reserved|tous\s+droits\s+r[eé]serv[eé]s",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches a year or year range such as "2014" or "2014-2019", and "1998–05" with a
        /// two-digit end.
        /// </summary>
        private static readonly Regex YearTokens = new Regex(
            @"\b(19|20)\d{2}\s*(?:[-–—]\s*(19|20)?\d{2,4})?\b",
            RegexOptions.Compiled);

        /// <summary>
        /// Runs after lowercasing, so uppercase letters have already become lowercase and are kept;
        /// any accented letters are still split out as separators.
        /// </summary>
        private static readonly Regex NonAlphaNumeric = new Regex(
            @"[^a-z0-9]+",
            RegexOptions.Compiled);

        /// <summary>
        /// Reduces a string to a normalized comparison token suitable for matching against
        /// another normalized product / company / legal string. Lowercases, strips copyright
        /// boilerplate + years, splits on whitespace + punctuation, drops trailing legal-form
        /// suffixes, and joins the remaining tokens with single spaces.
        ///
        /// Examples:
        ///   "Stellaris"                        → "stellaris"
        ///   "Paradox Interactive"              → "paradox interactive"
        ///   "© 2014 Paradox Interactive. All Rights Reserved." → "paradox interactive"
        ///   "Bethesda Game Studios"            → "bethesda game studios"
        ///   "VALVE"                            → "valve"
        ///   "Valve"                            → "valve"
        ///   "Rockstar Games, Inc."             → "rockstar games"
        ///   "Stellaris Inc"                    → "stellaris"
        ///   "4-tap-dancing.com studios"        → "4 tap dancing com studios"
        ///   "Warhammer Inc"                    → "warhammer"
        /// </summary>
        public static string NormalizeForMatch(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            string s = value.ToLowerInvariant();
            s = CopyrightBoilerplate.Replace(s, " ");
            s = YearTokens.Replace(s, " ");
            s = NonAlphaNumeric.Replace(s, " ").Trim();
            // For example, a string made only of "© 2014" empties out here.
            if (s.Length == 0) return string.Empty;

            var tokens = new List<string>(s.Split(' ', StringSplitOptions.RemoveEmptyEntries));

            // Drop trailing legal-form suffixes, but never strip the LAST remaining token even
            // if it's a suffix (e.g. a bare "Inc" stays "inc").
            while (tokens.Count > 1 && LegalFormSuffixes.Contains(tokens[^1]))
            {
                tokens.RemoveAt(tokens.Count - 1);
            }

            var sb = new StringBuilder();
            for (int i = 0; i < tokens.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(tokens[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the VERSIONINFO of the executable at the given path. Returns an empty
        /// signature when the file can't be opened.
        /// </summary>
        public static ExeIdentity ReadFrom(string? exePath)
        {
            var id = new ExeIdentity();
            if (string.IsNullOrWhiteSpace(exePath)) return id;

            try
            {
                if (!File.Exists(exePath)) return id;
                // ExePath is set only when the file exists, so an empty ExePath marks an identity
                // that was never read.
                id.ExePath = exePath!;

                FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
                id.ProductName     = (info.ProductName     ?? string.Empty).Trim();
                id.CompanyName     = (info.CompanyName     ?? string.Empty).Trim();
                id.LegalCopyright  = (info.LegalCopyright  ?? string.Empty).Trim();
                id.FileDescription = (info.FileDescription ?? string.Empty).Trim();
            }
            catch
            {
                // The normalized fields stay unset when version info cannot be read.
                return id;
            }

            id.NormalizedProduct = NormalizeForMatch(id.ProductName);
            if (id.NormalizedProduct.Length == 0)
            {
                // The file description stands in when the executable declares no product name.
                id.NormalizedProduct = NormalizeForMatch(id.FileDescription);
            }
            id.NormalizedCompany = NormalizeForMatch(id.CompanyName);
            if (id.NormalizedCompany.Length == 0)
            {
                id.NormalizedCompany = NormalizeForMatch(id.LegalCopyright);
            }

            return id;
        }

        /// <summary>
        /// Captures a signature for a <see cref="GameData"/> row by reading the VERSIONINFO of
        /// the game's primary executable, then walking the rest of
        /// <see cref="GameData.ExecutablePaths"/> in order until one yields a populated
        /// signature. Falls back to the primary executable's result otherwise.
        /// </summary>
        public static ExeIdentity Capture(GameData? game)
        {
            if (game == null) return new ExeIdentity();

            try
            {
                string primary = game.PrimaryExecutablePath ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(primary) && File.Exists(primary))
                {
                    ExeIdentity fromPrimary = ReadFrom(primary);
                    if (fromPrimary.HasSignature) return fromPrimary;
                }

                if (game.ExecutablePaths != null)
                {
                    foreach (string candidate in game.ExecutablePaths)
                    {
                        if (string.IsNullOrWhiteSpace(candidate)) continue;
                        // Skip the primary path because we already tried it above.
                        if (string.Equals(candidate, primary, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!File.Exists(candidate)) continue;
                        ExeIdentity id = ReadFrom(candidate);
                        if (id.HasSignature) return id;
                    }
                }

                // No usable candidate. Fall back to whatever the primary path gave us so a thin
                // signature is still surfaced when one exists.
                return ReadFrom(primary);
            }
            catch
            {
                return new ExeIdentity();
            }
        }
    }
}
