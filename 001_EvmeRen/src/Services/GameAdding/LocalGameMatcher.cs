using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Matching rules for upgrading a locally-added library row with a real store package.
    /// </summary>
    public static class LocalGameMatcher
    {
        /// <summary>
        /// Finds the locally-added row (platform "EvmeRen") that an incoming real-store row upgrades:
        /// first a row already tagged with the incoming platform and app id, then a row whose install
        /// folder or executable path is the same as, or contains / is contained in, the incoming one,
        /// then the single row whose normalized name equals the incoming one. Null when the incoming row
        /// isn't a real store package, or when nothing (or more than one row by name) matches.
        /// </summary>
        public static GameData? FindLocalUpgradeTarget(IEnumerable<GameData>? library, GameData? incomingPlatformGame)
        {
            if (library is null || incomingPlatformGame is null) return null;
            // Only real store packages can upgrade a local row.
            if (!LocalGameUpgradeService.IsRealStore(incomingPlatformGame.Platform)) return null;
            // Local rows are those whose platform is exactly "EvmeRen", ignoring case. The value
            // is not trimmed here, unlike in LibraryMatchIndex.
            var localRows = library.Where(g => g is not null && string.Equals(g.Platform, "EvmeRen", StringComparison.OrdinalIgnoreCase)).ToList();
            if (localRows.Count == 0) return null;
            string incomingPlatform = (incomingPlatformGame.Platform ?? string.Empty).Trim();
            // ID wins over AppId when both are set.
            var incomingAppId = !string.IsNullOrWhiteSpace(incomingPlatformGame.ID) ? incomingPlatformGame.ID.Trim() : (incomingPlatformGame.AppId ?? string.Empty).Trim();
            // A local row already tagged with this platform and app id.
            if (!string.IsNullOrWhiteSpace(incomingAppId))
            {
                foreach (var candidate in localRows)
                {
                    // A local row that was tagged with the platform and app id it is suspected to
                    // be outranks any path or name evidence.
                    if (string.Equals((candidate.LocalSuspectedPlatform ?? string.Empty).Trim(), incomingPlatform, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(candidate.LocalSuspectedAppId)
                        && string.Equals(candidate.LocalSuspectedAppId.Trim(), incomingAppId, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }
            // Path match: install folder or executable path, either one containing the other.
            var packetContentPaths = new[]
            {
                incomingPlatformGame.Path,
                incomingPlatformGame.PrimaryExecutablePath
            }.Where(p => !string.IsNullOrWhiteSpace(p)).Select(NormalizePath).Where(p => p.Length > 0).ToArray();
            if (packetContentPaths.Length > 0)
            {
                foreach (var candidate in localRows)
                {
                    foreach (var candidatePath in new[] { candidate.Path, candidate.PrimaryExecutablePath })
                    {
                        if (string.IsNullOrWhiteSpace(candidatePath)) continue;
                        var localPath = NormalizePath(candidatePath);
                        if (localPath.Length == 0) continue;
                        // The first local row in library order with any related path wins, even if
                        // a later row is a closer match.
                        if (packetContentPaths.Any(ip => PathsRelated(ip, localPath))) return candidate;
                    }
                }
            }
            string incNorm = GOGGameAdder.NormalizeGameName(incomingPlatformGame.Name ?? string.Empty);
            if (string.IsNullOrWhiteSpace(incNorm)) return null;
            var nameOnly = localRows.Where(g => string.Equals(GOGGameAdder.NormalizeGameName(g.Name ?? string.Empty), incNorm, StringComparison.Ordinal)).ToList();
            // A title shared by two or more local rows is ambiguous, so no upgrade target is
            // chosen.
            return nameOnly.Count == 1 ? nameOnly[0] : null;
        }

        // Whole-path relation only — no substring, no filename, no publisher logic.
        private static bool PathsRelated(string a, string b)
        {
            if (a.Length == 0 || b.Length == 0) return false;
            if (a == b) return true;
            var sep = System.IO.Path.DirectorySeparatorChar;
            // The separator is appended so that a folder named Game does not count as related to
            // one named Game2.
            return a.StartsWith(b + sep, StringComparison.Ordinal) || b.StartsWith(a + sep, StringComparison.Ordinal);
        }

        private static string NormalizePath(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return string.Empty;
            try
            {
                var n = System.IO.Path.GetFullPath(p);
                // Lowercased and stripped of trailing separators, so paths that differ only by
                // case or a final slash compare equal.
                return n.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar).TrimEnd(System.IO.Path.DirectorySeparatorChar).ToLowerInvariant();
            }
            catch { return p.Trim().Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar).TrimEnd(System.IO.Path.DirectorySeparatorChar).ToLowerInvariant(); }
        }
    }
}
