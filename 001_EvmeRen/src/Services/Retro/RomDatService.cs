/*
 * Loads ROM catalogue files from one directory and answers hash lookups against them. Every
 * top-level .dat and .xml file is read and sent by content to an XML or a ClrMamePro text parser,
 * and each rom entry becomes a DatMatch added to the index for each hash it has. ConfigureLazy
 * only records the directory; the first HasDats or Match call loads it under the lock, and
 * ReloadFromConfiguredDir rebuilds on demand. Match tries SHA-1, then MD5, then CRC32 and returns
 * the first entry stored under the first hash that hits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro
{
    /// <summary>
    /// Indexes catalogue entries by CRC32, MD5 and SHA-1, with lowercase keys compared
    /// case-insensitively; dictionaries are filled and looked up under the load lock.
    /// </summary>
    public class RomDatService
    {
        /// <summary>
        /// Values are lists because several entries, across files or within one, can share a hash.
        /// </summary>
        private readonly Dictionary<string, List<DatMatch>> _crcIndex = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<DatMatch>> _md5Index = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<DatMatch>> _sha1Index = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set once a load attempt finishes, even when the directory is missing or no file parsed;
        /// ConfigureLazy clears it.
        /// </summary>
        private bool _loaded;
        private string? _lazyDir;
        private readonly object _loadLock = new();

        /// <summary>
        /// True only once a load has indexed at least one hash.
        /// </summary>
        public bool HasDats {
            get {
                EnsureLoaded();
                lock (_loadLock) return _loaded && (_crcIndex.Count > 0 || _md5Index.Count > 0 || _sha1Index.Count > 0);
            }
        }

        public void ConfigureLazy(string datDirectory)
        {
            // The next access reloads from the new directory; the old indexes remain until that
            // reload clears them.
            lock (_loadLock) { _lazyDir = datDirectory; _loaded = false; }
        }

        private void EnsureLoaded()
        {
            // Unlocked fast path, rechecked under the lock so concurrent first callers load only
            // once.
            if (_loaded) return;
            lock (_loadLock)
            {
                if (_loaded) return;
                if (_lazyDir != null) LoadDatsFromDirectory(_lazyDir);
                else _loaded = true;
            }
        }

        /// <summary>
        /// Clears all three indexes first, so a missing directory leaves an empty but loaded
        /// service; a file that throws while parsing is skipped.
        /// </summary>
        public void LoadDatsFromDirectory(string datDirectory)
        {
            _crcIndex.Clear();
            _md5Index.Clear();
            _sha1Index.Clear();
            if (!Directory.Exists(datDirectory)) { _loaded = true; return; }
            // .dat files are listed before .xml files, and since Match returns the first stored
            // entry, this order decides which entry wins for a shared hash.
            var files = Directory.GetFiles(datDirectory, "*.dat", SearchOption.TopDirectoryOnly)
                .Concat(Directory.GetFiles(datDirectory, "*.xml", SearchOption.TopDirectoryOnly));
            foreach (var file in files)
            {
                try { ParseDatFile(file); }
                catch { }
            }
            _loaded = true;
        }

        /// <summary>
        /// Holds the lock through the whole rebuild so Match waits instead of reading half-filled
        /// indexes; does nothing without a configured directory.
        /// </summary>
        public void ReloadFromConfiguredDir()
        {
            lock (_loadLock)
            {
                if (_lazyDir != null) LoadDatsFromDirectory(_lazyDir);
            }
        }

        public DatMatch? Match(string? crc32 = null, string? md5 = null, string? sha1 = null)
        {
            EnsureLoaded();
            if (!_loaded) return null;
            lock (_loadLock)
            {
                // A SHA-1 hit wins even if MD5 or CRC32 would point elsewhere. Keys compare
                // ignoring case, so "1A2B3C4D" finds an entry stored as "1a2b3c4d".
                if (!string.IsNullOrEmpty(sha1) && _sha1Index.TryGetValue(sha1, out var bySha1)) return bySha1[0];
                if (!string.IsNullOrEmpty(md5) && _md5Index.TryGetValue(md5, out var byMd5)) return byMd5[0];
                if (!string.IsNullOrEmpty(crc32) && _crcIndex.TryGetValue(crc32, out var byCrc)) return byCrc[0];
                return null;
            }
        }

        private void ParseDatFile(string path)
        {
            try
            {
                var text = File.ReadAllText(path);
                var datName = Path.GetFileNameWithoutExtension(path);
                // Format is chosen by content, not extension: text whose first non-whitespace
                // character is '<' is parsed as XML.
                if (text.TrimStart().StartsWith("<", StringComparison.Ordinal))
                    ParseXmlDat(text, datName);
                else
                    ParseClrMameProDat(text, datName);
            }
            catch { }
        }

        private void ParseXmlDat(string text, string datNameFallback)
        {
            var doc = XDocument.Parse(text);
            var root = doc.Root;
            if (root == null) return;
            var datName = root.Element("header")?.Element("name")?.Value ?? datNameFallback;
            // Both game and machine elements are read; an unnamed one is skipped, and each rom
            // child becomes a DatMatch even without hashes, which IndexMatch then leaves
            // unindexed.
            var games = root.Elements("game").Concat(root.Elements("machine"));
            foreach (var game in games)
            {
                var title = game.Attribute("name")?.Value ?? string.Empty;
                if (string.IsNullOrEmpty(title)) continue;
                foreach (var rom in game.Elements("rom"))
                {
                    var m = new DatMatch
                    {
                        DatName = datName,
                        CanonicalTitle = title,
                        Crc32 = NormalizeHash(rom.Attribute("crc")?.Value),
                        Md5 = NormalizeHash(rom.Attribute("md5")?.Value),
                        Sha1 = NormalizeHash(rom.Attribute("sha1")?.Value),
                    };
                    IndexMatch(m);
                }
            }
        }

        // ClrMamePro game blocks are brace-delimited, e.g.
        //   game (
        //     name "Game Title (Region)"
        //     rom ( name "Game.bin" size 1 crc 1A2B3C4D md5 ... sha1 ... )
        //   )
        // The block is walked line by line, using the regexes only to pull out the values.
        private static readonly Regex _cmpCrc = new(@"\bcrc\s+([0-9A-Fa-f]+)", RegexOptions.Compiled);
        private static readonly Regex _cmpMd5 = new(@"\bmd5\s+([0-9A-Fa-f]+)", RegexOptions.Compiled);
        private static readonly Regex _cmpSha1 = new(@"\bsha1\s+([0-9A-Fa-f]+)", RegexOptions.Compiled);
        /// <summary>
        /// Captures the first quoted value after name; used only on lines beginning with name.
        /// </summary>
        private static readonly Regex _cmpName = new(@"name\s+""([^""]*)""", RegexOptions.Compiled);

        private void ParseClrMameProDat(string text, string datNameFallback)
        {
            var currentTitle = string.Empty;
            var datName = datNameFallback;
            var seenHeaderName = false;
            // The file's first name line sets the catalogue name and also the current title; a
            // game line clears the title, a later name line sets it, and each rom line is indexed
            // under it.
            var lines = text.Split('\n');
            foreach (var rawLine in lines)
            {
                // Trim also removes the carriage return left by splitting CRLF text on '\n'.
                var line = rawLine.Trim();
                if (line.Length == 0) continue;

                if (line.StartsWith("game (", StringComparison.Ordinal) ||
                    line.StartsWith("game(", StringComparison.Ordinal) ||
                    line.Equals("game", StringComparison.Ordinal))
                {
                    currentTitle = string.Empty;
                    continue;
                }

                // Rom lines are checked before name lines, so the quoted file name inside a rom
                // line never replaces the title; rom lines seen with no title are skipped.
                if (line.StartsWith("rom", StringComparison.Ordinal))
                {
                    if (string.IsNullOrEmpty(currentTitle)) continue;
                    var crcM = _cmpCrc.Match(line);
                    var md5M = _cmpMd5.Match(line);
                    var sha1M = _cmpSha1.Match(line);
                    var m = new DatMatch
                    {
                        DatName = datName,
                        CanonicalTitle = currentTitle,
                        Crc32 = NormalizeHash(crcM.Success ? crcM.Groups[1].Value : null),
                        Md5 = NormalizeHash(md5M.Success ? md5M.Groups[1].Value : null),
                        Sha1 = NormalizeHash(sha1M.Success ? sha1M.Groups[1].Value : null),
                    };
                    IndexMatch(m);
                    continue;
                }

                if (line.StartsWith("name ", StringComparison.Ordinal) ||
                    line.StartsWith("name\t", StringComparison.Ordinal))
                {
                    var nameM = _cmpName.Match(line);
                    if (!nameM.Success) continue;
                    if (!seenHeaderName)
                    {
                        datName = nameM.Groups[1].Value;
                        seenHeaderName = true;
                    }
                    currentTitle = nameM.Groups[1].Value;
                }
            }
        }

        private void IndexMatch(DatMatch match)
        {
            if (!string.IsNullOrEmpty(match.Crc32)) AddToIndex(_crcIndex, match.Crc32, match);
            if (!string.IsNullOrEmpty(match.Md5)) AddToIndex(_md5Index, match.Md5, match);
            if (!string.IsNullOrEmpty(match.Sha1)) AddToIndex(_sha1Index, match.Sha1, match);
        }

        /// <summary>
        /// Blank becomes null so IndexMatch skips it; otherwise trimmed and lowercased, so " 1A2B "
        /// becomes "1a2b".
        /// </summary>
        private static string? NormalizeHash(string? hash)
        {
            if (string.IsNullOrWhiteSpace(hash)) return null;
            return hash.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Appends rather than replaces, so each list keeps load order and Match's [0] is the first
        /// entry loaded for that hash.
        /// </summary>
        private static void AddToIndex(Dictionary<string, List<DatMatch>> index, string key, DatMatch match)
        {
            if (!index.TryGetValue(key, out var list))
            {
                list = new List<DatMatch>();
                index[key] = list;
            }
            list.Add(match);
        }
    }
}
