/*
 * Holds aggregate capture counts and a byte total, and turns them into display strings: a size in
 * KB, MB or GB and a localized summary.
 */
namespace EvmeRen.Services.Social;

public class SpotlightStorageInsight
{
    public int TotalCaptures { get; set; }
    public int TotalGames { get; set; }
    public long TotalSizeBytes { get; set; }
    public int ScreenshotCount { get; set; }
    public int VideoCount { get; set; }

    public string FormattedSize
    {
        get
        {
            // Thresholds are powers of 1024, so 1,610,612,736 bytes gives "1.5 GB", and anything
            // under 1 MB, even 0 bytes, falls through to KB.
            if (TotalSizeBytes >= 1024L * 1024 * 1024) return $"{TotalSizeBytes / (1024d * 1024 * 1024):F1} GB";
            if (TotalSizeBytes >= 1024L * 1024) return $"{TotalSizeBytes / (1024d * 1024):F1} MB";
            return $"{TotalSizeBytes / 1024d:F1} KB";
        }
    }

    public string Summary => string.Format(Helpers.Localization.LocalizationManager.Tr("{0} captures across {1} games"), TotalCaptures, TotalGames);
}
