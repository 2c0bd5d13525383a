/*
 * Defines the mutable data classes for the retro game library: ROM scan results, user settings,
 * play sessions, library queries, watched folders, reconcile results, save-state details,
 * metadata, scrape jobs and progress, import options, DAT matches, a ScreenScraper sign-in session
 * and smart playlist rules. Most classes only carry properties with defaults, so a new instance is
 * usable before anything is assigned. A few add read-only computed values for display, such as
 * sizes, slots, percentages and rule labels. RomReconcileResult groups RomReconcileItem rows under
 * one kind, and SmartPlaylistRule turns its enum values into readable text.
 */
namespace EvmeRen.Models.Retro;

using EvmeRen.Services;
using System;
using System.Collections.Generic;

public class RomScanResult
{
    public string FilePath { get; set; } = string.Empty;
    public string CleanTitle { get; set; } = string.Empty;
    public RegionCode Region { get; set; } = RegionCode.Unknown;
    public bool IsArchive { get; set; }
    public long FileSizeBytes { get; set; }
    /// <summary>
    /// Starts as an empty list, so a fresh result can be enumerated without a null check until
    /// someone assigns null.
    /// </summary>
    public List<DetectionCandidate> Candidates { get; set; } = new();
}

public class RetroSettings
{
    // Folder paths
    public string? RetroBasePath { get; set; }
    public string? LastSelectedPlatformId { get; set; }
    public string? LastSelectedShelf { get; set; }

    // View & Appearance
    public RetroViewMode ViewMode { get; set; } = RetroViewMode.Grid;
    public double ViewScale { get; set; } = 1.0;
    public SortField SortField { get; set; } = SortField.Title;
    public bool SortAscending { get; set; } = true;
    public string? DefaultGroupBy { get; set; }
    public FileHandling DefaultFileHandling { get; set; } = FileHandling.InPlace;

    // Media & Artwork
    public bool FanartBackgroundEnabled { get; set; } = true;
    /// <summary>
    /// FanartOpacity is initialised from this constant, so a new settings object starts at 0.55,
    /// shown as 55% on the slider.
    /// </summary>
    public const double DefaultFanartOpacity = 0.55;
    public const double LegacyDefaultFanartOpacity = 0.3;
    /// <summary>Fanart wash behind the library (0–1, maps to the UI "Fanart Opacity" slider). Default 55%.</summary>
    public double FanartOpacity { get; set; } = DefaultFanartOpacity;
    public bool AutoplayVideoOnHover { get; set; } = true;
    /// <summary>
    /// The value is in milliseconds, so 1500 is a 1.5 second delay.
    /// </summary>
    public int AutoplayVideoDelayMs { get; set; } = 1500;
    public int ThumbnailQuality { get; set; } = 85;

    // Scraping
    public bool ScrapeOnImport { get; set; } = true;
    public int ScrapeConcurrency { get; set; } = 3;
    /// <summary>
    /// Each settings instance gets its own list from these initialisers, so changing one instance's
    /// list does not alter another's.
    /// </summary>
    public List<string> RegionPreferenceOrder { get; set; } = new() { "USA", "Europe", "Japan", "World" };
    public List<string> LanguagePreferenceOrder { get; set; } = new() { "en", "ja", "fr", "de", "es" };

    // Default media & scrape sources (new games)
    public List<string> DefaultMediaTypes { get; set; } = new() { "BoxFront", "ClearLogo", "Fanart", "VideoSnap" };
    public List<string> DefaultSourceOrder { get; set; } = new() { "screenscraper", "FreeArt" };

    // Emulator & Core Settings
    public bool RetroArchAutoUpdateCores { get; set; }
    public bool RetroArchAutoUpdateAutoconfig { get; set; }
    public string JoypadDriver { get; set; } = "xinput";

    // Import & Library Hygiene
    public bool AutoImportFolderWatch { get; set; }
    public bool IgnoreSubfolders { get; set; }
    public bool UseFolderNamesAsTitles { get; set; }
    public bool DetectPdfsAsManuals { get; set; } = true;
    public bool CombineMultiDisc { get; set; } = true;
    public int MediaLimitPerType { get; set; } = 1;
}

public class PlaySession
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and each new session gets a fresh value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string GameId { get; set; } = string.Empty;
    public string GameTitle { get; set; } = string.Empty;
    public string PlatformId { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    /// <summary>
    /// Nothing in this class derives this from StartTime and EndTime, so whoever sets the times
    /// must also set the duration.
    /// </summary>
    public double DurationMinutes { get; set; }
    public string? EmulatorId { get; set; }
    public string? CoreUsed { get; set; }
}

public class LibraryQuery
{
    public string? SearchText { get; set; }
    public string? PlatformId { get; set; }
    public string? Shelf { get; set; }
    public List<string>? Filters { get; set; }
    public string? GroupBy { get; set; }
    public SortField SortField { get; set; } = SortField.Title;
    public bool SortAscending { get; set; } = true;
    public bool FavoritesOnly { get; set; }
    public int? MinRating { get; set; }
    public bool RecentlyAddedOnly { get; set; }
    public bool RecentlyPlayedOnly { get; set; }
    /// <summary>
    /// The explicit false is the same as the default for a bool.
    /// </summary>
    public bool ShowOnlyHidden { get; set; } = false;
}

public class WatchedFolder
{
    public string Path { get; set; } = string.Empty;
    public string? PlatformId { get; set; }
    public bool Recursive { get; set; } = true;
    public bool AutoImport { get; set; }
    public DateTime? LastScanTime { get; set; }
}

/// <summary>One reconciled library row, plus the old path/name it had before.</summary>
public class RomReconcileItem
{
    public RetroGame Game { get; set; } = new();
    public string? PreviousPath { get; set; }
    public string? PreviousName { get; set; }
}

public class RomReconcileResult
{
    public RomReconcileKind Kind { get; set; }
    /// <summary>
    /// Defaults to an empty list so instances made with the parameterless constructor can be
    /// enumerated at once.
    /// </summary>
    public IReadOnlyList<RomReconcileItem> Items { get; set; } = new List<RomReconcileItem>();

    /// <summary>
    /// Lets a serializer or an object initializer create an instance without arguments.
    /// </summary>
    public RomReconcileResult() { }
    /// <summary>
    /// Stores the given list reference as it is, without copying it.
    /// </summary>
    public RomReconcileResult(RomReconcileKind kind, IReadOnlyList<RomReconcileItem> items)
    {
        Kind = kind;
        Items = items;
    }
}

public class SaveStateInfo
{
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public DateTime LastModified { get; set; }
    public long FileSizeBytes { get; set; }
    /// <summary>
    /// -1 means no numbered slot, and DisplaySlot shows "Auto" for any negative value.
    /// </summary>
    public int SlotNumber { get; set; } = -1;
    public string? ThumbnailPath { get; set; }
    public string EmulatorType { get; set; } = string.Empty;

    public string DisplaySlot => SlotNumber >= 0 ? $"Slot {SlotNumber}" : "Auto";
    /// <summary>
    /// The unit is chosen by threshold: 512 gives "512 B", 1024 gives "1.0 KB", 1536 gives "1.5
    /// KB", and 5242880 gives "5.0 MB". F1 formatting uses the current culture's decimal separator.
    /// </summary>
    public string DisplaySize => FileSizeBytes < 1024 ? $"{FileSizeBytes} B" : 
                                 FileSizeBytes < 1024 * 1024 ? $"{FileSizeBytes / 1024.0:F1} KB" : 
                                 $"{FileSizeBytes / (1024.0 * 1024.0):F1} MB";
    /// <summary>
    /// Formats the stored value as it is, with no time zone conversion, and uses a 24-hour clock.
    /// </summary>
    public string DisplayTime => LastModified.ToString("yyyy-MM-dd HH:mm:ss");
}

public class GameMetadata
{
    public string? Developer { get; set; }
    public string? Publisher { get; set; }
    public string? ReleaseDate { get; set; }
    public List<string> Genres { get; set; } = new();
    public int MaxPlayers { get; set; }
    public string? Description { get; set; }
    public double? CommunityRating { get; set; }
    public string? EsrbRating { get; set; }
    public string? Source { get; set; }
}

public class ScrapeJob
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string GameId { get; set; } = string.Empty;
    public string GameTitle { get; set; } = string.Empty;
    public string PlatformId { get; set; } = string.Empty;
    public bool ScrapeMedia { get; set; } = true;
    public bool ScrapeMetadata { get; set; } = true;
    public bool ForceRescrape { get; set; }
    public ScrapeJobStatus Status { get; set; } = ScrapeJobStatus.Pending;
    /// <summary>
    /// Set from the UTC clock when the object is constructed, not when the job starts.
    /// </summary>
    public DateTime QueuedAt { get; set; } = DateTime.UtcNow;
    public string? ErrorMessage { get; set; }
}

public class ScrapeProgress
{
    public int TotalJobs { get; set; }
    public int CompletedJobs { get; set; }
    public int FailedJobs { get; set; }
    public string? CurrentGameTitle { get; set; }
    public string? CurrentAction { get; set; }
    public bool IsBusy { get; set; }
    /// <summary>
    /// Completed jobs over total jobs, for example 3 of 8 gives 37.5. Failed jobs do not count
    /// toward it, and a total of zero returns 0 instead of the NaN that 0.0/0 would give.
    /// </summary>
    public double PercentComplete => TotalJobs > 0 ? (double)CompletedJobs / TotalJobs * 100.0 : 0.0;
}

public class ImportOptions
{
    public FileHandling FileHandling { get; set; } = FileHandling.InPlace;
    public bool ScrapeMedia { get; set; } = true;
    public bool ScrapeMetadata { get; set; } = true;
    public string? PreferredMediaSourceId { get; set; }
    public bool EnableFolderWatch { get; set; }
    public bool CombineMultiDisc { get; set; } = true;
    public bool LimitOnePerType { get; set; } = true;

    // Per-game guard for the auto-scrape path.
    public bool PlatformLocked { get; set; }
}


public class DatMatch
{
    public string DatName { get; set; } = string.Empty;
    public string CanonicalTitle { get; set; } = string.Empty;
    public string PlatformId { get; set; } = string.Empty;
    public string? Crc32 { get; set; }
    public string? Md5 { get; set; }
    public string? Sha1 { get; set; }
    /// <summary>
    /// Defaults to full confidence unless the code that creates the match lowers it.
    /// </summary>
    public double Confidence { get; set; } = 1.0;
}


public class ScreenScraperSession
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public int MaxThreads { get; set; } = 1;
    public int MaxDownloadSpeedKbps { get; set; } = 128;
    public int Level { get; set; }
    public int MaxRequestsPerDay { get; set; }
    public DateTime SignedInUtc { get; set; }

    /// <summary>
    /// Only checks that both credentials are non-blank. It does not look at SignedInUtc or the
    /// limits.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password);
}

/// <summary>
/// Serialization stores the Field and Operator enums plus Value. The label properties are ignored
/// by System.Text.Json, so they are rebuilt on every read.
/// </summary>
public class SmartPlaylistRule
{
    public SmartPlaylistField Field { get; set; }
    public SmartPlaylistOperator Operator { get; set; }
    public string Value { get; set; } = string.Empty;

    // Human-readable labels (UI display). Enum identifiers stay stable for serialization.
    [System.Text.Json.Serialization.JsonIgnore]
    public string FieldLabel => Field switch
    {
        SmartPlaylistField.Platform => "Platform",
        SmartPlaylistField.Genre => "Genre",
        SmartPlaylistField.Favorite => "Favorite",
        SmartPlaylistField.Rating => "Rating",
        SmartPlaylistField.Region => "Region",
        SmartPlaylistField.RecentlyPlayed => "Recently Played",
        SmartPlaylistField.PlayCount => "Play Count",
        SmartPlaylistField.Tag => "Tag",
        SmartPlaylistField.Completed => "Completed",
        SmartPlaylistField.Series => "Series",
        SmartPlaylistField.YearRange => "Year Range",
        SmartPlaylistField.Developer => "Developer",
        SmartPlaylistField.Publisher => "Publisher",
        _ => Spaced(Field.ToString())
    };

    /// <summary>
    /// Known operators map to fixed phrases. Any other enum value falls back to its identifier
    /// split into words by Spaced, the same fallback FieldLabel uses.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string OperatorLabel => Operator switch
    {
        SmartPlaylistOperator.Equals => "is",
        SmartPlaylistOperator.NotEquals => "is not",
        SmartPlaylistOperator.Contains => "contains",
        SmartPlaylistOperator.GreaterThan => "greater than",
        SmartPlaylistOperator.LessThan => "less than",
        SmartPlaylistOperator.InLastDays => "in last days",
        SmartPlaylistOperator.IsTrue => "is true",
        SmartPlaylistOperator.IsFalse => "is false",
        _ => Spaced(Operator.ToString())
    };

    /// <summary>
    /// The regex inserts a space wherever an uppercase letter follows a lowercase letter or digit,
    /// so "InLastDays" becomes "In Last Days". A run of capitals such as "ABTest" stays unchanged,
    /// and null or empty input is returned as it is.
    /// </summary>
    private static string Spaced(string s) => string.IsNullOrEmpty(s) ? s : System.Text.RegularExpressions.Regex.Replace(s, "(?<=[a-z0-9])(?=[A-Z])", " ");

    public override string ToString()
    {
        // Joins the two labels and the raw value, so Rating with GreaterThan and "3" gives "Rating
        // greater than 3".
        return $"{FieldLabel} {OperatorLabel} {Value}";
    }
}

public class WatchedFolderRecord
{
    public string FolderPath { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty string, not null, so code that tests only for null will treat an unset
    /// platform as set.
    /// </summary>
    public string? PlatformId { get; set; } = string.Empty;
    /// <summary>
    /// Stamped with the UTC time when the record object is created.
    /// </summary>
    public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
}
