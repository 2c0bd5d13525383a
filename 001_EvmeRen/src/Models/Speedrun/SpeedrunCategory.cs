namespace EvmeRen.Models.Speedrun;

/// <summary>
/// One category of a speedrun target (for example "Any%"). Its splits are stored apart and are
/// listed in run order by SplitIds. The speedrun.com ids and variable choices are remembered after
/// a submission so the next one skips the mapping sheet.
/// </summary>
public sealed class SpeedrunCategory
{
    public string Id { get; set; } = string.Empty;

    public string TargetId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public SpeedrunTimingMethod TimingMethod { get; set; }

    /// <summary>"PersonalBest" (default) or "BestSegments".</summary>
    public string ComparisonKey { get; set; } = "PersonalBest";

    public List<string> SplitIds { get; set; } = new();

    public string? SpeedrunComGameId { get; set; }

    public string? SpeedrunComCategoryId { get; set; }

    public List<SpeedrunVariable> Variables { get; set; } = new();

    /// <summary>The run's own stage look; null uses the global look.</summary>
    public StageLayoutTheme? Look { get; set; }

    public override string ToString() => Name;
}

/// <summary>A speedrun.com variable of a category and the value chosen for it.</summary>
public sealed class SpeedrunVariable
{
    public string Id { get; set; } = string.Empty;

    public string? SelectedValueId { get; set; }
}

/// <summary>
/// One split of a category. PbSplitMs is the cumulative time of the personal best at this split;
/// BestSegmentMs and AverageSegmentMs are per-segment times.
/// </summary>
public sealed class SpeedrunSplit
{
    public string Id { get; set; } = string.Empty;

    public string CategoryId { get; set; } = string.Empty;

    public int Order { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool IsSubsplit { get; set; }

    public string? SubsplitSection { get; set; }

    public long? PbSplitMs { get; set; }

    public long? BestSegmentMs { get; set; }

    public long? AverageSegmentMs { get; set; }
}

/// <summary>A community split preset: a game, its category and the split rows.</summary>
public sealed class SpeedrunSplitPreset
{
    public string Game { get; set; } = string.Empty;

    public string? Category { get; set; }

    public List<SpeedrunSplitPresetEntry> Splits { get; set; } = new();

    public override string ToString() =>
        string.IsNullOrWhiteSpace(Category) ? Game : $"{Game} - {Category}";
}

/// <summary>A custom text or image element drawn on the stage strip.</summary>
public sealed class StageCustomElement
{
    public string Id { get; set; } = string.Empty;

    /// <summary>"text" or "image".</summary>
    public string Kind { get; set; } = "text";

    public string? Text { get; set; }

    public string? TextColor { get; set; }

    public string? FontFamily { get; set; }

    public double FontSize { get; set; }

    public string? ImagePath { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }

    public double Opacity { get; set; } = 1d;

    public StageCustomElement Clone() => (StageCustomElement)MemberwiseClone();
}
