using System;
using System.Collections.Generic;
using EvmeRen.Services.Platform;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The shared install-folder string-key convention — one definition for what counts as a game's containing
    /// folder, so every consumer gets the same normalisation and guards, and a change to the convention needs
    /// exactly one edit.
    /// </summary>
    public static class InstallFolderKey
    {
        // Extensions recognised as launchable game files. When a GameData.InstallPath points at one of these rather
        // than the folder (a stale / manual-add value), the containing folder is what we key on instead.
        private static readonly HashSet<string> LaunchableFileExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".lnk", ".bat", ".cmd", ".com", ".msi", ".url", ".appref-ms",
        };

        /// <summary>
        /// Normalise an install/game path to the string-key the install-folder tally compares against: full path,
        /// backslashes, no trailing separator, lower-cased. Returns <see cref="string.Empty"/> for an empty/blank/
        /// "N/A" input, a path whose normalised form is too short to be a meaningful key (&lt; 4 chars), or a shared
        /// multi-game library root.
        /// </summary>
        public static string For(string storedPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(storedPath)) return string.Empty;
                // Trimmed before the "N/A" check so padded placeholders are rejected too.
                var raw = storedPath.Trim();
                if (string.Equals(raw, "N/A", StringComparison.OrdinalIgnoreCase)) return string.Empty;

                string full;
                // An invalid path falls back to the raw text rather than rejecting the key
                // outright.
                try { full = System.IO.Path.GetFullPath(raw); } catch { full = raw; }

                // Folding happens before normalising so a path like "C:\Games\X\x.exe" and
                // "C:\Games\X" give the same key.
                string key = FoldFileToItsFolder(full);

                // Example: "D:/Games/Foo/" becomes "d:\games\foo".
                key = key.Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();
                // Reject empty AND too-trivial keys (e.g. "c:") — a short key would match far too many live paths.
                if (key.Length < 4) return string.Empty;
                // A shared library ROOT (C:\Games, C:\Program Files (x86)\Steam, ...) would key as MANY games'
                // containing folder — an over-broad key. Reject it the same as a too-trivial or blank key.
                // ProcessWatcherService.IsSharedMultiGameRoot is the single definition of the list.
                if (ProcessWatcherService.IsSharedMultiGameRoot(key)) return string.Empty;
                // Non-empty keys are always at least 4 characters, lower-case, backslash-separated
                // and without a trailing separator.
                return key;
            }
            catch { return string.Empty; }
        }

        // If the stored path is actually a launchable FILE (a stale / manual-add value, not a folder),
        // fold it to its containing folder before normalising.
        //
        // GetDirectoryName returns null for a root path (e.g. "C:\") — falling back to the unmodified
        // `full` keeps this null-safe.
        private static string FoldFileToItsFolder(string full)
        {
            try
            {
                string ext;
                try { ext = System.IO.Path.GetExtension(full) ?? string.Empty; } catch { ext = string.Empty; }
                // Only listed launcher extensions count as files; a folder named like "Foo.v2"
                // keeps its full path.
                bool isFilePath = ext.Length > 0 && LaunchableFileExtensions.Contains(ext);
                if (!isFilePath) return full;
                string? dir;
                try { dir = System.IO.Path.GetDirectoryName(full); } catch { dir = null; }
                // dir! is safe because the null-or-whitespace branch returns first.
                return string.IsNullOrWhiteSpace(dir) ? full : dir!;
            }
            catch { return full; }
        }
    }
}
