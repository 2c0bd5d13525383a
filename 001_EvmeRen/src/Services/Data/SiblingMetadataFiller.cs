using System;
using System.Collections.Generic;
using EvmeRen.Models;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Data
{
    /// <summary>Backfill utility that copies blank metadata from a sibling
    /// row to the target row across different platforms.
    ///
    /// Operating model:
    ///   1. Bucket every non-retro game by <see cref="GameTitleGroupKey.For"/>.
    ///   2. For every bucket of size ≥2, find per field the first row in
    ///      the bucket (excluding the target itself) that carries a
    ///      non-blank value for that field.
    ///   3. For every bucket member that has that field blank, copy the
    ///      value from that sibling.
    ///
    /// Idempotent: a second run with the same inputs is a no-op because
    /// every blank field has already been filled.
    ///
    /// Fields covered: Developer, Publisher, Genre, GameMode, GameModes,
    /// SupportsPlayingTogether, ControllerSupport, MetacriticScore,
    /// MetacriticUrl, ReleaseDate, ReleaseYear, LongDescription,
    /// Description.
    ///
    /// Does NOT cover: Status, Action, Path, InstallDate, LastPlayed,
    /// AppId, Name, Platform, HeaderImagePath, Rating. Those are
    /// row-specific (e.g. an installed row legitimately has
    /// Status='Installed' while another platform's row has Status='NOT INSTALLED').
    ///
    /// Accuracy contract — the sibling MUST be the same game, so rows are
    /// only grouped when <see cref="GameTitleGroupKey.For"/> yields the
    /// same key for their names.</summary>
    public static class SiblingMetadataFiller
    {
        /// <summary>Returns count of rows that had at least one field
        /// filled. Failsafe — never throws.</summary>
        public static int FillBlanksFromSiblings(IList<GameData>? games)
        {
            // Fewer than two rows can have no sibling, so nothing is done.
            if (games == null || games.Count < 2) return 0;
            var buckets = new Dictionary<string, List<GameData>>(StringComparer.Ordinal);
            foreach (var g in games)
            {
                // Retro rows and nameless rows are never sources or targets.
                if (g == null || g.IsRetro || string.IsNullOrWhiteSpace(g.Name)) continue;
                string key;
                // A failure to compute the key only drops that row from grouping.
                try { key = GameTitleGroupKey.For(g.Name); } catch { continue; }
                if (string.IsNullOrEmpty(key)) continue;
                if (!buckets.TryGetValue(key, out var bucket))
                {
                    bucket = new List<GameData>();
                    buckets[key] = bucket;
                }
                bucket.Add(g);
            }

            int filled = 0;
            foreach (var bucket in buckets.Values)
            {
                // Singletons have no sibling to copy from.
                if (bucket.Count < 2) continue;
                foreach (var target in bucket)
                {
                    // The count is of rows changed, not fields; a row filled in several fields
                    // counts once.
                    if (FillOneRow(target, bucket)) filled++;
                }
            }
            return filled;
        }

        private static bool FillOneRow(GameData target, List<GameData> bucket)
        {
            if (target == null) return false;
            bool touched = false;
            try
            {
                // String fields — first non-blank wins across the bucket.
                if (IsBlank(target.Developer))
                {
                    // The copied value is trimmed; "N/A" is treated as blank on both sides.
                    string src = FirstNonBlank(bucket, target, g => g.Developer);
                    if (!IsBlank(src)) { target.Developer = src; touched = true; }
                }
                if (IsBlank(target.Publisher))
                {
                    string src = FirstNonBlank(bucket, target, g => g.Publisher);
                    if (!IsBlank(src)) { target.Publisher = src; touched = true; }
                }
                if (IsBlank(target.Genre))
                {
                    string src = FirstNonBlank(bucket, target, g => g.Genre);
                    if (!IsBlank(src)) { target.Genre = src; touched = true; }
                }
                if (IsBlank(target.GameMode))
                {
                    string src = FirstNonBlank(bucket, target, g => g.GameMode);
                    if (!IsBlank(src)) { target.GameMode = src; touched = true; }
                }
                if (IsBlank(target.GameModes))
                {
                    string src = FirstNonBlank(bucket, target, g => g.GameModes);
                    if (!IsBlank(src)) { target.GameModes = src; touched = true; }
                }
                // Bool — first sibling with a true value wins (we
                // can't tell blank-from-false, so we only fill the
                // false→true direction, never the reverse).
                if (!target.SupportsPlayingTogether)
                {
                    foreach (var sib in bucket)
                    {
                        if (sib != null && !ReferenceEquals(sib, target) && sib.SupportsPlayingTogether)
                        {
                            target.SupportsPlayingTogether = true;
                            touched = true;
                            break;
                        }
                    }
                }
                // ControllerSupport — string ("Full controller support" etc).
                if (IsBlank(target.ControllerSupport))
                {
                    string src = FirstNonBlank(bucket, target, g => g.ControllerSupport);
                    if (!IsBlank(src)) { target.ControllerSupport = src; touched = true; }
                }
                // Metacritic — string score + URL.
                if (IsBlank(target.MetacriticScore))
                {
                    string src = FirstNonBlank(bucket, target, g => g.MetacriticScore);
                    if (!IsBlank(src)) { target.MetacriticScore = src; touched = true; }
                }
                if (IsBlank(target.MetacriticUrl))
                {
                    string src = FirstNonBlank(bucket, target, g => g.MetacriticUrl);
                    if (!IsBlank(src)) { target.MetacriticUrl = src; touched = true; }
                }
                // ReleaseDate — first non-blank, non-N/A value.
                if (IsBlankDate(target.ReleaseDate) || IsBlankYear(target.ReleaseYear))
                {
                    // Date and year are taken together from the first sibling that has either, so
                    // they stay consistent with one source.
                    foreach (var sib in bucket)
                    {
                        if (sib == null || ReferenceEquals(sib, target)) continue;
                        // A sibling with neither a usable date nor year is skipped rather than
                        // ending the search.
                        if (IsBlankDate(sib.ReleaseDate) && IsBlankYear(sib.ReleaseYear)) continue;
                        if (IsBlankDate(target.ReleaseDate) && !IsBlankDate(sib.ReleaseDate))
                        {
                            target.ReleaseDate = sib.ReleaseDate;
                            touched = true;
                        }
                        if (IsBlankYear(target.ReleaseYear) && !IsBlankYear(sib.ReleaseYear))
                        {
                            target.ReleaseYear = sib.ReleaseYear;
                            touched = true;
                        }
                        // If that sibling lacks one of the two, the target keeps that one blank
                        // even if a later sibling has it.
                        break;  // First useful sibling wins.
                    }
                }
                // Long / Short Description — first sibling with non-blank,
                // non-placeholder text wins.
                if (IsBlankDescription(target.LongDescription))
                {
                    string src = FirstNonBlankDescription(bucket, target, g => g.LongDescription);
                    // Description text is copied as-is, not trimmed, to keep its formatting.
                    if (!IsBlankDescription(src)) { target.LongDescription = src; touched = true; }
                }
                if (IsBlankDescription(target.Description))
                {
                    string src = FirstNonBlankDescription(bucket, target, g => g.Description);
                    if (!IsBlankDescription(src)) { target.Description = src; touched = true; }
                }
            }
            catch { /* swallow — the backfill is best-effort */ }
            return touched;
        }

        private static string FirstNonBlank(List<GameData> bucket, GameData target, Func<GameData, string?> pick)
        {
            foreach (var sib in bucket)
            {
                if (sib == null || ReferenceEquals(sib, target)) continue;
                string v;
                // A throwing selector skips that sibling only.
                try { v = pick(sib) ?? string.Empty; } catch { continue; }
                if (!IsBlank(v)) return v.Trim();
            }
            return string.Empty;
        }

        private static string FirstNonBlankDescription(List<GameData> bucket, GameData target, Func<GameData, string?> pick)
        {
            foreach (var sib in bucket)
            {
                if (sib == null || ReferenceEquals(sib, target)) continue;
                string v;
                try { v = pick(sib) ?? string.Empty; } catch { continue; }
                if (!IsBlankDescription(v)) return v;
            }
            return string.Empty;
        }

        private static bool IsBlank(string? value) =>
            string.IsNullOrWhiteSpace(value) ||
            string.Equals(value.Trim(), "N/A", StringComparison.OrdinalIgnoreCase);

        private static bool IsBlankDate(string? value) => IsBlank(value);

        private static bool IsBlankYear(string? value)
        {
            if (IsBlank(value)) return true;
            // A year parsing outside 1000–2999, e.g. "0" or "3000", counts as blank; non-numeric
            // text counts as present.
            return int.TryParse(value!.Trim(), out int y) && (y < 1000 || y >= 3000);
        }

        private static bool IsBlankDescription(string? value)
        {
            if (IsBlank(value)) return true;
            // If the placeholder check throws, the text is treated as real so nothing gets
            // overwritten.
            try { return InstalledGamesMetadataEnricher.IsBlankOrPlaceholderDescription(value); }
            catch { return false; }
        }
    }
}
