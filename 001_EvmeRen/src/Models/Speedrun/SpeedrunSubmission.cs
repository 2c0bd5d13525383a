/*
 * Submission models: SubmissionPackage gathers a finished attempt's times, split cumulatives,
 * recording proof and run details; SpeedrunSubmission is the record of one submission with its
 * status and external result; SpeedrunSubmissionState keeps all submissions plus account settings
 * and a string-to-string game map. The package names the platform by id and by name, while the
 * record keeps a single Platform string and the IncludedProvenanceNote flag.
 */
namespace EvmeRen.Models.Speedrun;

public sealed class SubmissionPackage
{
    public string AttemptId { get; set; } = string.Empty;

    public string TargetId { get; set; } = string.Empty;

    public string CategoryId { get; set; } = string.Empty;

    public string CategoryName { get; set; } = string.Empty;

    public string GameTitle { get; set; } = string.Empty;

    /// <summary>
    /// FinalRtaMs is a plain long and always present, while FinalIgtMs is nullable so a run without
    /// an in-game time carries null rather than zero.
    /// </summary>
    public long FinalRtaMs { get; set; }

    public long? FinalIgtMs { get; set; }

    public List<long> SplitCumulativeMs { get; set; } = new();

    public string? RecordingPath { get; set; }

    public string? RecordingSha256 { get; set; }

    public string? AttestationRunId { get; set; }

    public string? VerifyUrl { get; set; }

    public bool IsIntegrityFlagged { get; set; }

    public string? FlagReason { get; set; }

    public string? SpeedrunComGameId { get; set; }

    public string? SpeedrunComCategoryId { get; set; }

    public Dictionary<string, string> VariableValues { get; set; } = new();

    public string? PlatformId { get; set; }

    public string? PlatformName { get; set; }

    public string? Region { get; set; }

    public bool Emulated { get; set; }

    public string? VideoUrl { get; set; }

    public string? Comment { get; set; }

    public bool IncludeProvenanceNote { get; set; }

    public int GoldCount { get; set; }

    public string? Genre { get; set; }

    public string? ScopeConsole { get; set; }

    public string? ScopePlatform { get; set; }
}

public sealed class SpeedrunSubmission
{
    /// <summary>
    /// Each new record gets a fresh GUID written as 32 hex digits without hyphens (the "N" format),
    /// and CreatedUtc is stamped with the UTC time of construction; a deserializer that assigns
    /// these properties overwrites both.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string AttemptId { get; set; } = string.Empty;

    public string TargetId { get; set; } = string.Empty;

    public string CategoryId { get; set; } = string.Empty;

    public string CategoryName { get; set; } = string.Empty;

    public string BoardKey { get; set; } = string.Empty;

    public string GameTitle { get; set; } = string.Empty;

    public long FinalRtaMs { get; set; }

    public long? FinalIgtMs { get; set; }

    public string? Platform { get; set; }

    public string? Region { get; set; }

    public bool Emulated { get; set; }

    public string? VideoUrl { get; set; }

    public string? Comment { get; set; }

    public bool IncludedProvenanceNote { get; set; }

    public string? RecordingPath { get; set; }

    public string? RecordingSha256 { get; set; }

    public string? AttestationRunId { get; set; }

    public string? VerifyUrl { get; set; }

    public string? SpeedrunComGameId { get; set; }

    public string? SpeedrunComCategoryId { get; set; }

    /// <summary>
    /// New records start as Draft; SubmittedUtc, ExternalRunId, ExternalUrl and RejectionReason
    /// stay null until assigned.
    /// </summary>
    public SpeedrunSubmissionStatus Status { get; set; } = SpeedrunSubmissionStatus.Draft;

    public string? ExternalRunId { get; set; }

    public string? ExternalUrl { get; set; }

    public string? RejectionReason { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public DateTime? SubmittedUtc { get; set; }
}

public sealed class SpeedrunSubmissionState
{
    public Dictionary<string, string> SpeedrunComGameMap { get; set; } = new();

    public string? SpeedrunComApiKey { get; set; }

    public string? SpeedrunComLogin { get; set; }

    public List<SpeedrunSubmission> Submissions { get; set; } = new();
}
