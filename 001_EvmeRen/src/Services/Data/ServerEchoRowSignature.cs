using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Services.Data
{
    /// <summary>Shared shape checks for synthetic echo rows that were
    /// pinned to the Library. Centralised so every caller agrees on
    /// what counts as "this row was injected by the echo path, not
    /// user data."
    ///
    /// Echo rows carry:
    ///   • Status='NOT INSTALLED', Action='INSTALL', Path='N/A'
    ///   • Genre, Developer, Publisher all literal 'N/A'
    ///   • Description 'No description available.'
    ///   • HeaderImagePath pointing at img/placeholder_wide.png</summary>
    public static class ServerEchoRowSignature
    {
        public const string PlaceholderStatus        = "NOT INSTALLED";
        public const string PlaceholderAction        = "INSTALL";
        public const string PlaceholderPath          = "N/A";
        public const string PlaceholderDescription   = "No description available.";
        public const string PlaceholderGenre         = "N/A";
        public const string PlaceholderDeveloper     = "N/A";
        public const string PlaceholderPublisher     = "N/A";
        public const string PlaceholderHeaderImage   = "pack://application:,,,/img/placeholder_wide.png";

        /// <summary>Platforms on which the placeholder signature is
        /// checked at all; rows of any other platform never match.</summary>
        private static readonly HashSet<string> SeedablePlatforms = new(StringComparer.OrdinalIgnoreCase)
        {
            "Steam", "Epic", "GOG", "Xbox", "EA", "Valdemex", "itch", "Battlenet", "PSN",
        };

        /// <summary>True iff the row is on a seedable platform and every
        /// install marker and metadata field holds its placeholder
        /// value.</summary>
        public static bool IsSeedPlaceholderRow(GameData? g)
        {
            if (g == null) return false;
            // Unlike the platform check, every field below must match exactly, including case,
            // with no trimming.
            if (string.IsNullOrWhiteSpace(g.Platform) || !SeedablePlatforms.Contains(g.Platform.Trim())) return false;
            // A single edited field, such as a real description in either description slot, makes
            // the row count as user data.
            return string.Equals(g.Status,                    PlaceholderStatus,      StringComparison.Ordinal)
                && string.Equals(g.Action,                    PlaceholderAction,      StringComparison.Ordinal)
                && string.Equals(g.Path,                      PlaceholderPath,        StringComparison.Ordinal)
                && string.Equals(g.Description,               PlaceholderDescription, StringComparison.Ordinal)
                && string.Equals(g.LongDescription,           PlaceholderDescription, StringComparison.Ordinal)
                && string.Equals(g.Genre,                     PlaceholderGenre,       StringComparison.Ordinal)
                && string.Equals(g.Developer,                 PlaceholderDeveloper,   StringComparison.Ordinal)
                && string.Equals(g.Publisher,                 PlaceholderPublisher,   StringComparison.Ordinal)
                && string.Equals(g.HeaderImagePath,           PlaceholderHeaderImage, StringComparison.Ordinal);
        }

        /// <summary>True iff the row carries the echo-identity flags
        /// (action / status / path) and an echo-prefixed AppId,
        /// regardless of what metadata was filled in afterwards.
        ///
        /// Intentionally does NOT gate on Name or Description.</summary>
        public static bool IsJunkEchoRow(GameData? g)
        {
            if (g == null) return false;
            if (string.IsNullOrWhiteSpace(g.Platform) || !SeedablePlatforms.Contains(g.Platform.Trim())) return false;
            // Only the install markers are checked here, so a row whose metadata was later
            // enriched is still recognised.
            if (!string.Equals(g.Status, PlaceholderStatus, StringComparison.Ordinal)) return false;
            if (!string.Equals(g.Action, PlaceholderAction, StringComparison.Ordinal)) return false;
            if (!string.Equals(g.Path,   PlaceholderPath,   StringComparison.Ordinal)) return false;
            return IsClientEchoAppId(g.AppId);
        }

        /// <summary>True iff the AppId has the form "prefix:..." with a
        /// known echo prefix (casing-tolerant).</summary>
        public static bool IsClientEchoAppId(string? appId)
        {
            if (string.IsNullOrWhiteSpace(appId)) return false;
            int colon = appId.IndexOf(':');
            // A missing colon or one at index 0 means no prefix, e.g. ":123" is rejected.
            if (colon <= 0) return false;
            // The prefix is trimmed and case-insensitive, so "Steam :1" matches the same as
            // "steam:1".
            string prefix = appId.Substring(0, colon).Trim();
            return ClientEchoIdPrefixes.Contains(prefix);
        }

        /// <summary>
        /// Wider than the platform list: prefixes like "manual" or "retro" can appear on a row of
        /// any seedable platform.
        /// </summary>
        private static readonly HashSet<string> ClientEchoIdPrefixes = new(StringComparer.OrdinalIgnoreCase)
        {
            "steam", "epic", "gog", "xbox", "xbox360", "ea", "valdemex",
            "itch", "battlenet", "riot", "psn", "evmeren",
            "generic", "manual", "retro",
        };

        /// <summary>v0.6.256 — true iff <paramref name="id"/> matches
        /// the generated-id format <c>SVL + 10 digits</c>
        /// (e.g. <c>SVL0001234567</c>).</summary>
        public static bool IsGeneratedRowId(string? id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            string s = id.Trim();
            // Three letters plus ten digits gives 13 characters; the "SVL" letters must be
            // uppercase.
            if (s.Length != 13) return false;
            if (s[0] != 'S' || s[1] != 'V' || s[2] != 'L') return false;
            // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
            for (int i = 3; i < s.Length; i++) if (!char.IsDigit(s[i])) return false;
            return true;
        }
    }
}
