/*
 * Holds one snapshot of a download's progress and derives speed and status strings for display.
 * StatusText picks, in order: an override while not complete, success or error text once complete,
 * a starting message at zero percent, then the percent with speed when known. Texts pass through
 * LocalizationManager.Tr.
 */
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Models.Video
{
    public sealed class VideoDownloadProgress
    {
        public double Percent { get; init; }
        public double BytesPerSecond { get; init; }
        public TimeSpan? Eta { get; init; }
        public bool IsComplete { get; init; }
        public string? FilePath { get; init; }
        public string? ErrorMessage { get; init; }

        public string SpeedText
        {
            get
            {
                // Zero or negative speed gives empty text, so StatusText drops its "at" part.
                if (BytesPerSecond <= 0) return string.Empty;

                double bytes = BytesPerSecond;
                // 2,621,440 B/s shows "2.5 MB/s"; 300 B/s rounds to 0 KB and is raised to "1
                // KB/s".
                return bytes >= 1024 * 1024
                    ? $"{bytes / (1024 * 1024):0.0} MB/s"
                    : $"{Math.Max(1L, (long)Math.Round(bytes / 1024))} KB/s";
            }
        }

        public string? StatusOverride { get; init; }

        public string StatusText
        {
            get
            {
                // The override is ignored once IsComplete is set.
                if (!string.IsNullOrEmpty(StatusOverride) && !IsComplete) return StatusOverride;
                if (IsComplete)
                {
                    // A completed snapshot carrying ErrorMessage reports that error instead of
                    // success.
                    return string.IsNullOrEmpty(ErrorMessage)
                        ? LocalizationManager.Tr("Download complete")
                        : ErrorMessage;
                }
                if (Percent <= 0) return LocalizationManager.Tr("Starting download...");
                string speedText = SpeedText;
                return string.IsNullOrEmpty(speedText)
                    ? string.Format(LocalizationManager.Tr("Downloading - {0}%"), (int)Percent)
                    : string.Format(LocalizationManager.Tr("Downloading - {0}% at {1}"), (int)Percent, speedText);
            }
        }
    }
}
