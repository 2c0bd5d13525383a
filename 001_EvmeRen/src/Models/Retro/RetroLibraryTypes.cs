namespace EvmeRen.Models.Retro;

/// <summary>One ranked guess of the platform a ROM file belongs to.</summary>
public class DetectionCandidate
{
    public string PlatformId { get; set; } = string.Empty;
    /// <summary>0 to 1; higher is surer.</summary>
    public double Confidence { get; set; }
    public string Reason { get; set; } = string.Empty;
}

/// <summary>A piece of art or video a media source offers for a game, before it is downloaded.</summary>
public class MediaCandidate
{
    public string SourceId { get; set; } = string.Empty;
    public string GameTitle { get; set; } = string.Empty;
    public string PlatformId { get; set; } = string.Empty;
    public MediaType MediaType { get; set; }
    public string Url { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string? Region { get; set; }
    /// <summary>Lower comes first.</summary>
    public int Priority { get; set; }
}

/// <summary>The signed-in RetroAchievements account, stored encrypted.</summary>
public class RaSession
{
    public string Username { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public DateTime AuthenticatedAt { get; set; }
    public int TotalPoints { get; set; }
    public int Rank { get; set; }
    public string? AvatarUrl { get; set; }

    public bool IsValid => !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(ApiKey);
}

/// <summary>The user's RetroAchievements progress in one game.</summary>
public class RaProgress
{
    public int RaGameId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? ImageIcon { get; set; }
    public int AchievementsEarned { get; set; }
    public int HardcoreEarned { get; set; }
    public int AchievementsTotal { get; set; }
    public int PointsEarned { get; set; }
    public int PointsTotal { get; set; }
    /// <summary>Share of the game's achievements earned, 0–100; 0 when the game has none.</summary>
    public double CompletionPercent => AchievementsTotal <= 0 ? 0 : AchievementsEarned * 100.0 / AchievementsTotal;
}

/// <summary>One RetroAchievements achievement of a game, earned or not.</summary>
public class RaAchievement
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int Points { get; set; }
    public int DisplayOrder { get; set; }
    public string? BadgeUrl { get; set; }
    public DateTime? DateEarned { get; set; }
    public bool IsHardcore { get; set; }

    public bool IsEarned { get; set; }
}

/// <summary>The BIOS files of one platform as found in an emulator's system folder.</summary>
public class BiosCheckResult
{
    public string PlatformId { get; set; } = string.Empty;
    public string PlatformName { get; set; } = string.Empty;
    public List<BiosFileStatus> Files { get; set; } = new();

    /// <summary>Files whose MD5 matched, or that are present with no MD5 to check.</summary>
    public int VerifiedCount => Files.Count(f => f.Status is BiosStatus.Verified or BiosStatus.Present);
    public int MismatchCount => Files.Count(f => f.Status == BiosStatus.Md5Mismatch);
    public int MissingCount => Files.Count(f => f.IsRequired && f.Status == BiosStatus.Missing);
    public bool AllVerified => VerifiedCount == Files.Count;
    public bool AllRequiredPresent => MissingCount == 0;
}

public class BiosFileStatus
{
    public string FileName { get; set; } = string.Empty;
    public string? ExpectedMd5 { get; set; }
    public string? ActualMd5 { get; set; }
    public bool IsRequired { get; set; }
    public BiosStatus Status { get; set; } = BiosStatus.Missing;
}

/// <summary>
/// A game's curation (favorite, rating, tags, playlists, notes, flags, overrides), keyed by its
/// hash or platform and title so it can follow the game to another machine.
/// </summary>
public class RetroCurationEntry
{
    public string Key { get; set; } = string.Empty;
    public bool IsFavorite { get; set; }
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
    public double? Box3DAngle { get; set; }
}

/// <summary>Progress of a metadata refresh over the library.</summary>
public class RetroRefreshProgress
{
    public int Total { get; set; }
    public int Done { get; set; }
    public int UpdatedCount { get; set; }
    public RetroGame? CurrentGame { get; set; }
    public string? CurrentAction { get; set; }
    public bool IsPaused { get; set; }
    public bool IsFinished { get; set; }
    public bool WasCancelled { get; set; }

    /// <summary>Done as a share of Total, 0 to 100.</summary>
    public int Percent => Total > 0 ? Math.Clamp(Done * 100 / Total, 0, 100) : 0;
}

/// <summary>A library backup file: the games and the order of the console rows.</summary>
public class RetroLibraryBackup
{
    public int Version { get; set; }
    public DateTime CreatedUtc { get; set; }
    public List<RetroGame> Games { get; set; } = new();
    public List<string> ConsoleOrder { get; set; } = new();
}

/// <summary>What a restore did: games restored, games whose ROM is not on this machine.</summary>
public class RetroRestoreResult
{
    public bool Failed { get; set; }
    public int Restored { get; set; }
    public List<string> Missing { get; set; } = new();
}

/// <summary>The removed-ROM blocklist as stored: ROM paths and file hashes.</summary>
public class RemovedRomData
{
    public List<string> BlocklistedPaths { get; set; } = new();
    public List<string> BlocklistedHashes { get; set; } = new();
}

/// <summary>Another program started with a retro game, before it or beside it.</summary>
public class AdditionalApp
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string? Arguments { get; set; }
    public bool RunBefore { get; set; }
}
