/*
 * Captures an attached file's path, name, size and media kind once at construction, with a size
 * label ready for display.
 */
using System.IO;

namespace EvmeRen.Models.Feedback
{
    /// <summary>Immutable description of a screenshot or recording attached to a report.</summary>
    public sealed class BugAttachment
    {
        public BugAttachment(string fullPath, long sizeBytes, bool isImage, bool isVideo)
        {
            FullPath   = fullPath ?? string.Empty;
            // A null or empty path gives an empty FileName without calling Path.GetFileName.
            FileName   = string.IsNullOrEmpty(fullPath) ? string.Empty : Path.GetFileName(fullPath);
            SizeBytes  = sizeBytes;
            IsImage    = isImage;
            IsVideo    = isVideo;
            SizeText   = FormatSize(sizeBytes);
        }

        public string FullPath   { get; }
        public string FileName   { get; }
        public long   SizeBytes  { get; }
        public bool   IsImage    { get; }
        public bool   IsVideo    { get; }
        public string SizeText   { get; }

        /// <summary>
        /// Under 1024 gives raw bytes ("800 B"). Under 1 MiB gives whole kilobytes, so 3000 becomes
        /// "3 KB". Larger sizes get one optional decimal, so 5,500,000 becomes "5.2 MB". The
        /// current culture picks the decimal separator.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024)               return bytes + " B";
            if (bytes < 1024 * 1024)        return string.Format("{0:0} KB", bytes / 1024.0);
            return string.Format("{0:0.#} MB", bytes / 1024.0 / 1024.0);
        }
    }
}
