/*
 * Theme settings for the split-borders stage, with a Clone that copies scalar values directly and
 * rebuilds the visibility map, custom elements and saved presets so the copy shares no mutable
 * collection with its source.
 */
namespace EvmeRen.Models.Speedrun;

/// <summary>Persisted split borders stage: side, theme colors, and component visibility.</summary>
public sealed class StageLayoutTheme
{
    public string PresetKey { get; set; } = "Standard";

    public string BackgroundColor { get; set; } = "#E6080A0B";

    public double BackgroundOpacity { get; set; } = 0.90;

    public string? BackgroundImagePath { get; set; }
    public double BackgroundImageScale { get; set; } = 1;

    public string TitleColor { get; set; } = "#FFFFFF";

    public string SplitNameColor { get; set; } = "#E6E6E6";

    public string TimerColor { get; set; } = "#FFFFFF";

    public string AheadGainColor { get; set; } = "#00C853";

    public string AheadLossColor { get; set; } = "#69F0AE";

    public string BehindGainColor { get; set; } = "#FF8A80";

    public string BehindLossColor { get; set; } = "#FF5252";

    public string GoldColor { get; set; } = "#FFD54F";

    public string AccentColor { get; set; } = "#00C853";

    public string SplitsFontFamily { get; set; } = "Segoe UI";

    public double SplitsFontSize { get; set; } = 16;

    public double TimerFontSize { get; set; } = 40;

    public int StripWidth { get; set; } = 380;

    public StageSide Side { get; set; } = StageSide.Left;

    public Dictionary<string, bool> ComponentVisibility { get; set; } = new();

    /// <summary>
    /// Clone copies ComponentVisibility, CustomElements and SavedPresets without a null check, so
    /// it throws if any of them has been set to null.
    /// </summary>
    public List<StageCustomElement> CustomElements { get; set; } = new();

    /// <summary>
    /// Each saved preset holds a full StageLayoutTheme of its own, and StageThemePreset.Clone
    /// clones that theme, so cloning recurses through every theme nested in a preset.
    /// </summary>
    public List<StageThemePreset> SavedPresets { get; set; } = new();

    /// <summary>Deep copy.</summary>
    public StageLayoutTheme Clone() => new()
    {
        PresetKey = PresetKey,
        BackgroundColor = BackgroundColor,
        BackgroundOpacity = BackgroundOpacity,
        BackgroundImagePath = BackgroundImagePath,
        BackgroundImageScale = BackgroundImageScale,
        TitleColor = TitleColor,
        SplitNameColor = SplitNameColor,
        TimerColor = TimerColor,
        AheadGainColor = AheadGainColor,
        AheadLossColor = AheadLossColor,
        BehindGainColor = BehindGainColor,
        BehindLossColor = BehindLossColor,
        GoldColor = GoldColor,
        AccentColor = AccentColor,
        SplitsFontFamily = SplitsFontFamily,
        SplitsFontSize = SplitsFontSize,
        TimerFontSize = TimerFontSize,
        StripWidth = StripWidth,
        Side = Side,
        ComponentVisibility = new Dictionary<string, bool>(ComponentVisibility),
        CustomElements = CustomElements.Select(e => e.Clone()).ToList(),
        SavedPresets = SavedPresets.Select(p => p.Clone()).ToList()
    };
}
