/*
 * Describes one selectable video quality and builds its display label from height, frame rate and
 * optional size: Height 2160, Fps 60 and 1,610,612,736 bytes give "4K 60fps - 1.5 GB".
 */
namespace EvmeRen.Models.Video
{
    public sealed class VideoQualityOption
    {
        public required string FormatSelector { get; init; }
        public required int Height { get; init; }
        public required int Fps { get; init; }
        public long? SizeBytes { get; init; }

        public string Label
        {
            get
            {
                // Only exactly 2160 and 1440 get names; 1080 becomes "1080p".
                string tier = Height switch
                {
                    2160 => "4K",
                    1440 => "2K",
                    _ => $"{Height}p"
                };
                var label = $"{tier} {Fps}fps";
                // A missing or zero size leaves the label without a size.
                if (SizeBytes.HasValue && SizeBytes.Value > 0)
                    label += " - " + FormatSize(SizeBytes.Value);
                return label;
            }
        }

        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024)
                return $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
            // Below one GB the size is in whole MB, at least 1: 512,000 bytes rounds to 0 and
            // shows "1 MB".
            return $"{Math.Max(1L, (long)Math.Round(bytes / (1024.0 * 1024)))} MB";
        }
    }
}
