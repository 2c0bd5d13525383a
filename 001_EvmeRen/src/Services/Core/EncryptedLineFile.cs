using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using EvmeRen.Services.Security;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Helper for writing/reading line-based encrypted files.
    /// </summary>
    public static class EncryptedLineFile
    {
        /// <summary>Joins the entries with newlines and encrypts the whole text into the file.</summary>
        public static void WriteLines(string path, IEnumerable<string> lines)
        {
            // Lines are joined with a bare "\n"; an entry that itself holds a newline comes back
            // from ReadLines as several entries.
            var plain  = string.Join("\n", lines);
            var cipher = EncryptionService.EncryptString(plain);
            // Overwrites the whole file in place, not through an atomic write.
            File.WriteAllText(path, cipher);
        }

        /// <summary>Encrypts whole file content (use when each «line» is a multi-line JSON document).</summary>
        public static void WriteText(string path, string text)
        {
            var cipher = EncryptionService.EncryptString(text);
            File.WriteAllText(path, cipher);
        }

        /// <summary>Reads and decrypts lines written by <see cref="WriteLines"/>.</summary>
        public static string[] ReadLines(string path)
        {
            try
            {
                // A missing file, failed decryption or any exception all return an empty array, so
                // callers cannot tell them apart.
                if (!File.Exists(path)) return Array.Empty<string>();
                var cipher = File.ReadAllText(path);
                var plain  = EncryptionService.DecryptString(cipher);
                if (plain == null) return Array.Empty<string>();
                // CRLF is normalised first so files written with Windows line endings split
                // cleanly; an empty plaintext yields one empty entry.
                return plain.Replace("\r\n", "\n").Split('\n');
            }
            catch
            {
                return Array.Empty<string>();
            }
        }
    }
}
