using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace EvmeRen.Helpers
{
    public static class ArchivePeek
    {
        private static readonly string[] KnownRomExtensions =
        {
            ".nes", ".fds", ".unf", ".sfc", ".smc", ".gba", ".gbc", ".gb", ".n64",
            ".z64", ".v64", ".nds", ".3ds", ".md", ".gen", ".smd", ".gg", ".sms",
            ".32x", ".pce", ".sgx", ".a26", ".a78", ".lnx", ".jag", ".col", ".int",
            ".vec", ".bin", ".iso", ".cue", ".chd", ".gdi", ".img", ".mdf", ".ccd",
            ".gcm", ".rvz", ".wbfs", ".wad", ".cia", ".pbp", ".cso", ".dsk", ".cas",
            ".tap", ".tzx", ".adf", ".d64", ".t64", ".prg", ".crt", ".rom", ".psx",
            ".nsp", ".xci", ".rpx"
        };

        public static IReadOnlyList<string> GetInnerExtensions(string archivePath)
        {
            string ext = Path.GetExtension(archivePath).ToLowerInvariant();
            if (ext == ".zip")
                return PeekZip(archivePath);
            if (ext == ".7z" || ext == ".rar")
                // No managed 7z/rar peek; fall back to a binary string
                // scan of the archive's head/tail for known ROM extension
                // strings.
                return PeekBinaryForExtensions(archivePath);
            return System.Array.Empty<string>();
        }

        public static bool IsArchive(string filePath)
        {
            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            return ext == ".zip" || ext == ".7z" || ext == ".rar";
        }

        // Arcade ROM sets are commonly distributed as plain .zip, which
        // extension routing alone would misfile as a normal game.
        public static bool IsArcadeShapedZip(string archivePath)
        {
            try
            {
                using var zip = ZipFile.OpenRead(archivePath);
                // Needs at least 3 entries in total because of the final check.
                if (zip.Entries.Count < 2) return false;

                // True if every entry has one of these extensions or none.
                bool allShortGameChipLikeNames = zip.Entries.All(e =>
                {
                    string name = e.FullName;
                    string ext2 = Path.GetExtension(name).ToLowerInvariant();
                    return ext2 is ".bin" or ".rom" or ".a" or ".o" or "";
                });

                // Every entry must be under 8 MB (8 * 1024 * 1024 bytes).
                bool hasFewLargeFiles = zip.Entries.All(e => e.Length < 8 * 1024 * 1024);

                return allShortGameChipLikeNames && hasFewLargeFiles && zip.Entries.Count >= 3;
            }
            catch
            {
                return false;
            }
        }

        // Reads the archive's entry table without extracting it (ZipArchive
        // over a file stream only parses the central directory on open).
        private static IReadOnlyList<string> PeekZip(string zipPath)
        {
            var found = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                using var zip = ZipFile.OpenRead(zipPath);
                foreach (var entry in zip.Entries)
                {
                    // Directory entries have an empty Name and are skipped.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    string ext = Path.GetExtension(entry.Name).ToLowerInvariant();
                    if (!string.IsNullOrEmpty(ext)) found.Add(ext);
                }
            }
            catch { }
            // Extensions come back lower-case with the leading dot, e.g. ".nes"; an unreadable zip
            // gives an empty list.
            return found.ToList();
        }

        // Reads only the head and tail 1 MB regions of the file (no full
        // read) and scans them for known ROM extension strings. A targeted
        // region scan instead of reading the whole archive keeps this cheap
        // on large archives while still catching the common case where the
        // inner file's name appears in the local file header / central
        // directory.
        private static IReadOnlyList<string> PeekBinaryForExtensions(string archivePath)
        {
            var found = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                using var fs = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                long fileLength = fs.Length;

                // First region covers at most 1 MB (1048576 bytes); smaller files are scanned
                // whole here.
                ScanRegion(fs, 0, (int)System.Math.Min(1048576, fileLength), found);
                if (fileLength > 1048576)
                {
                    // Tail start is never below 1 MB, so regions don't overlap: a 1.5 MB file
                    // scans 0..1 MB then the last 0.5 MB.
                    long tailOffset = System.Math.Max(1048576, fileLength - 1048576);
                    ScanRegion(fs, tailOffset, (int)(fileLength - tailOffset), found);
                }
            }
            catch { }
            return found.ToList();
        }

        private static void ScanRegion(FileStream fs, long offset, int count, HashSet<string> found)
        {
            if (count <= 0) return;
            fs.Seek(offset, SeekOrigin.Begin);
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                // Read may return fewer bytes than asked, so it loops until the region is full or
                // end of file.
                int r = fs.Read(buffer, read, count - read);
                if (r == 0) break;
                read += r;
            }
            if (read <= 0) return;

            // Bytes are decoded as UTF-8 only to search for ASCII extension text; invalid bytes
            // become replacement characters and don't stop the scan.
            string asText = Encoding.UTF8.GetString(buffer, 0, read);
            foreach (var known in KnownRomExtensions)
            {
                // Plain substring match, so ".gb" also hits inside ".gba" or ".gbc" text.
                if (asText.Contains(known, System.StringComparison.OrdinalIgnoreCase))
                    found.Add(known);
            }
        }
    }
}
