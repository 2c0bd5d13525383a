using System.ComponentModel;
using System.Text.Json.Serialization;

namespace EvmeRen.Models.Retro;

/// <summary>
/// One ROM in the retro library: its file, its platform, the scraped metadata and media, and the
/// user's curation (favorite, rating, tags, playlists, overrides) and play history.
/// </summary>
public class RetroGame : INotifyPropertyChanged
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = string.Empty;
    public string? SortTitle { get; set; }
    public string PlatformId { get; set; } = string.Empty;

    // The file
    public string RomPath { get; set; } = string.Empty;
    public string? RawFileName { get; set; }
    public List<string> AdditionalRomPaths { get; set; } = new();
    public string? M3uPath { get; set; }
    public bool IsMultiDisc { get; set; }
    public long FileSizeBytes { get; set; }
    public RegionCode Region { get; set; } = RegionCode.Unknown;
    public string? Version { get; set; }
    public string? Crc32 { get; set; }
    public string? Md5 { get; set; }
    public string? Sha1 { get; set; }
    /// <summary>True once a No-Intro / Redump DAT matched the file's hash.</summary>
    public bool DatVerified { get; set; }
    public bool IsMissing { get; set; }
    public DateTime? MissingSinceUtc { get; set; }

    // Metadata
    public string? Description { get; set; }
    public string? Developer { get; set; }
    public string? Publisher { get; set; }
    public List<string> Genres { get; set; } = new();
    /// <summary>Scraped release date as text, usually "yyyy-MM-dd" (see ReleaseDateHelper).</summary>
    public string? ReleaseDate { get; set; }
    public double? CommunityRating { get; set; }
    public int MaxPlayers { get; set; }
    public string? Series { get; set; }
    public string? EsrbRating { get; set; }
    /// <summary>Id of the source that first filled the metadata.</summary>
    public string? MetadataSource { get; set; }
    public ScrapeStatus ScrapeStatus { get; set; } = ScrapeStatus.None;
    public RetroMediaSet Media { get; set; } = new();

    // Curation
    public bool IsFavorite { get; set; }
    /// <summary>0 to 5 stars; 0 is unrated.</summary>
    public int PersonalRating { get; set; }
    public List<string> CustomTags { get; set; } = new();
    public List<string> PlaylistIds { get; set; } = new();
    public string? Notes { get; set; }
    public bool Hidden { get; set; }
    public bool Broken { get; set; }
    public bool Completed { get; set; }
    public int CompletionPercent { get; set; }
    public string? EmulatorIdOverride { get; set; }
    public string? CoreOverride { get; set; }
    public string? LaunchArgsOverride { get; set; }
    public string? PreLaunchScript { get; set; }
    public string? PostLaunchScript { get; set; }
    /// <summary>Other programs to start with the game (manuals, trainers, save tools).</summary>
    public List<AdditionalApp> AdditionalApps { get; set; } = new();
    /// <summary>Opening angle of the 3D box; null is the resting angle.</summary>
    public double? Box3DAngle { get; set; }

    // Play history
    public DateTime DateAdded { get; set; } = DateTime.UtcNow;
    public DateTime? LastPlayed { get; set; }
    [Obsolete("Mirror of LastPlayed kept for older library files; read LastPlayed.")]
    public DateTime? LastPlaySessionDate { get; set; }
    public int PlayCount { get; set; }
    public double TotalPlaytimeMinutes { get; set; }
    public double BestSessionMinutes { get; set; }

    // Backlog (mirrored from the backlog row the library keeps for the ROM)
    /// <summary>"SINGLE-PLAYER" or "MULTIPLAYER" while the ROM is on the backlog; null when it is not.</summary>
    public string? BacklogType { get; set; }
    public DateTime? BacklogDateAdded { get; set; }
    public int? BacklogPriority { get; set; }
    public bool BacklogCompleted { get; set; }
    public DateTime? BacklogCompletedUtc { get; set; }
    public string? BacklogNotes { get; set; }
    public string? BacklogStatus { get; set; }
    public int? BacklogProgressPercent { get; set; }
    public DateTime? BacklogDeadline { get; set; }
    public double? MainStoryHours { get; set; }
    public double? CompletionistHours { get; set; }
    public string? CustomBackgroundImagePath { get; set; }

    // RetroAchievements
    public int? RetroAchievementsGameId { get; set; }
    /// <summary>Null until the compatibility check has an answer.</summary>
    public bool? RaCompatible { get; set; }
    public DateTime? RaCompatibilityCheckedUtc { get; set; }
    /// <summary>When the achievement sweep last read this game's progress.</summary>
    public DateTime? RaProgressCheckedUtc { get; set; }
    public int AchievementsEarned { get; set; }
    public int AchievementsTotal { get; set; }
    public bool RaHardcore { get; set; }

    private bool _isBulkSelected;

    /// <summary>Checked in the page's bulk-select mode; never stored.</summary>
    [JsonIgnore]
    public bool IsBulkSelected
    {
        get => _isBulkSelected;
        set
        {
            if (_isBulkSelected == value) return;
            _isBulkSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBulkSelected)));
        }
    }

    /// <summary>The group header the page's current group-by puts the game under; never stored.</summary>
    [JsonIgnore]
    public string? GroupLabel { get; set; }

    [JsonIgnore]
    public bool HasBox => !string.IsNullOrEmpty(Media?.BoxFront);
    [JsonIgnore]
    public bool HasVideo => !string.IsNullOrEmpty(Media?.VideoSnapPath);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Tells bound views that the media paths changed in place (a scrape filled Media), so the
    /// art and the properties read from it are fetched again.
    /// </summary>
    public void NotifyMediaDependentProperties()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Media)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasBox)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasVideo)));
    }
}
