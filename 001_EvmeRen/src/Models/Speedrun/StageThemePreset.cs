/*
 * Preset that owns its own StageLayoutTheme; ToString shows "Standard" for a blank name, and Clone
 * deep-copies the theme through StageLayoutTheme.Clone.
 */
namespace EvmeRen.Models.Speedrun;

/// <summary>Named theme appearance preset (built-in or user-saved).</summary>
public sealed class StageThemePreset
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool IsBuiltIn { get; set; }

    public StageLayoutTheme Theme { get; set; } = new();

    public override string ToString() => string.IsNullOrWhiteSpace(Name) ? "Standard" : Name;

    public StageThemePreset Clone() => new()
    {
        Id = Id,
        Name = Name,
        IsBuiltIn = IsBuiltIn,
        Theme = Theme.Clone()
    };
}
