namespace EvmeRen.Models.Retro;

/// <summary>
/// One emulator the user has set up: RetroArch with its folders and its core per platform, or a
/// standalone program started with its own argument template.
/// </summary>
public class EmulatorConfig
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public EmulatorType Type { get; set; } = EmulatorType.RetroArch;
    public string ExecutablePath { get; set; } = string.Empty;
    /// <summary>Arguments of a standalone emulator; "{rom}" stands for the ROM path.</summary>
    public string? ArgsTemplate { get; set; }
    /// <summary>Folder the emulator starts in; null is the executable's folder.</summary>
    public string? WorkingDirectory { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>True for the portable RetroArch that EvmeRen installed and configures itself.</summary>
    public bool IsPortableManaged { get; set; }
    /// <summary>Close the emulator when its game session is stopped.</summary>
    public bool KillOnExit { get; set; }
    /// <summary>RetroArch core per platform id.</summary>
    public Dictionary<string, string> DefaultCoresByPlatform { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? RetroArchCoresDir { get; set; }
    public string? RetroArchSystemDir { get; set; }
    public string? RetroArchSavesDir { get; set; }
    public string? RetroArchStatesDir { get; set; }
    public string? RetroArchAutoconfigDir { get; set; }
}
