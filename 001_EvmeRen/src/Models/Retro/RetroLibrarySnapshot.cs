namespace EvmeRen.Models.Retro;

/// <summary>
/// The retro library as it is stored on disk: games, platforms, emulators, playlists and settings.
/// </summary>
public class RetroLibrarySnapshot
{
    public List<RetroGame> Games { get; set; } = new();
    public List<RetroPlatform> Platforms { get; set; } = new();
    public List<EmulatorConfig> Emulators { get; set; } = new();
    public List<RetroPlaylist> Playlists { get; set; } = new();
    public RetroSettings Settings { get; set; } = new();
    public string? RetroBasePath { get; set; }
    public DateTime LastModified { get; set; }
}
