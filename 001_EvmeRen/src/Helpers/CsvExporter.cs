/*
 * Builds a header line and then one line per row in memory, with cells joined by commas and
 * escaped as needed, and writes the whole text to the file in one call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Small CSV writer for data exports. Formats rows for Excel and
    /// spreadsheet-compatible consumers.
    /// </summary>
    public static class CsvExporter
    {
        public static void WriteRows(string path, IEnumerable<string> headers, IEnumerable<IEnumerable<string>> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine(JoinRow(headers));
            foreach (var row in rows)
                sb.AppendLine(JoinRow(row));

            // The encoder emits a UTF-8 byte order mark, which spreadsheet programs such as Excel
            // use to read the file as UTF-8.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }

        private static string JoinRow(IEnumerable<string> cells)
        {
            bool first = true;
            var sb = new StringBuilder();
            foreach (string cell in cells)
            {
                if (!first) sb.Append(',');
                sb.Append(Escape(cell));
                first = false;
            }
            return sb.ToString();
        }

        private static string Escape(string s)
        {
            // Null and empty cells both become an empty field.
            if (string.IsNullOrEmpty(s)) return "";
            bool mustQuote = s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0;
            if (!mustQuote) return s;
            // Embedded quotes are doubled before the cell is wrapped, so a"b,c becomes "a""b,c".
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}
