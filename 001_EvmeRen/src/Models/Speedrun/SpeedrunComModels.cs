namespace EvmeRen.Models.Speedrun;

/// <summary>A game found by a speedrun.com search.</summary>
public sealed class SpeedrunComGame
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? Abbreviation { get; set; }

    public string? WebLink { get; set; }

    public override string ToString() => Name;
}

public sealed class SpeedrunComCategory
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool IsPerLevel { get; set; }

    public override string ToString() => Name;
}

public sealed class SpeedrunComPlatform
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public override string ToString() => Name;
}

public sealed class SpeedrunComVariable
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool IsSubcategory { get; set; }

    public bool Mandatory { get; set; }

    public List<SpeedrunComVariableValue> Values { get; set; } = new();

    public override string ToString() => Name;
}

public sealed class SpeedrunComVariableValue
{
    public string Id { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public override string ToString() => Label;
}

/// <summary>Result of checking a speedrun.com API key; Login is the account name when known.</summary>
public sealed class SpeedrunComKeyCheck
{
    public bool Ok { get; set; }

    public string? Login { get; set; }
}

public sealed class SpeedrunComSubmitResult
{
    public bool Ok { get; set; }

    public bool RequiresBrowserFallback { get; set; }

    public string? RunId { get; set; }

    public string? Url { get; set; }

    public string? Error { get; set; }
}

/// <summary>Review state of a submitted run; Found is false when the site does not report it.</summary>
public sealed class SpeedrunComRunStatus
{
    public bool Found { get; set; }

    public SpeedrunSubmissionStatus Status { get; set; } = SpeedrunSubmissionStatus.Pending;

    public string? Reason { get; set; }
}

/// <summary>
/// What one submission target reports back. RequiresBrowserFallback asks the caller to open the
/// board's submit page so the runner can finish by hand.
/// </summary>
public sealed class SubmissionTargetResult
{
    public bool Ok { get; set; }

    public SpeedrunSubmissionStatus Status { get; set; } = SpeedrunSubmissionStatus.Failed;

    public string? ExternalRunId { get; set; }

    public string? ExternalUrl { get; set; }

    public string? Error { get; set; }

    public bool RequiresBrowserFallback { get; set; }

    public static SubmissionTargetResult Submitted(string? runId, string? url) =>
        new() { Ok = true, Status = SpeedrunSubmissionStatus.Submitted, ExternalRunId = runId, ExternalUrl = url };

    public static SubmissionTargetResult Failed(string? error = null) =>
        new() { Status = SpeedrunSubmissionStatus.Failed, Error = error };

    public static SubmissionTargetResult FailedFallback(string? error) =>
        new() { Status = SpeedrunSubmissionStatus.Failed, Error = error, RequiresBrowserFallback = true };

    public static SubmissionTargetResult Rejected(string? reason) =>
        new() { Status = SpeedrunSubmissionStatus.Rejected, Error = reason };
}
