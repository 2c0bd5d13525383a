namespace EvmeRen.Models.Retro;

/// <summary>
/// A console or computer of the platform catalog: the file extensions that identify it, its
/// RetroArch cores, the BIOS files it needs and the keys of its art.
/// </summary>
public class RetroPlatform
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ShortCode { get; set; } = string.Empty;
    public string? Manufacturer { get; set; }
    public int ReleaseYear { get; set; }
    public int Generation { get; set; }
    public string[] Extensions { get; set; } = Array.Empty<string>();
    /// <summary>Extensions of the archives that may hold this platform's ROMs (".zip", ".7z").</summary>
    public string[]? ArchiveExtensions { get; set; }
    /// <summary>RetroArch core used by default; "[STD]" means a standalone emulator only.</summary>
    public string? DefaultCore { get; set; }
    public string[] AlternateCores { get; set; } = Array.Empty<string>();
    public string? StandaloneEmulatorId { get; set; }
    public bool RequiresBios { get; set; }
    public List<BiosFile> BiosFiles { get; set; } = new();
    public bool SupportsMultiDisc { get; set; }
    public string? ConsoleArtKey { get; set; }
    public string? ClearLogoKey { get; set; }
    public string[] Aliases { get; set; } = Array.Empty<string>();
    public int SortOrder { get; set; }
    public bool IsEnabled { get; set; } = true;
    public BoxArtAspectRatio BoxArtAspectRatio { get; set; } = BoxArtAspectRatio.Portrait;
}

/// <summary>A BIOS file a platform needs in the emulator's system folder, with its known MD5.</summary>
public class BiosFile
{
    public string Name { get; set; } = string.Empty;
    public string? Md5 { get; set; }
}
