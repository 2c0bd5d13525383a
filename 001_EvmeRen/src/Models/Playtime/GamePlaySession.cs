namespace EvmeRen.Models.Playtime;

/// <summary>
/// One finished play session of a game, as the session coordinator closes it and
/// <see cref="EvmeRen.Services.Career.GamePlaytimeService"/> stores it.
/// </summary>
public class GamePlaySession
{
    public string Id { get; set; } = "";
    public string GameId { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public DateTime EndedUtc { get; set; }
    /// <summary>Wall-clock seconds the game ran.</summary>
    public long TotalSeconds { get; set; }
    /// <summary>Seconds the game was in the foreground and the user not idle.</summary>
    public long ActiveSeconds { get; set; }
    public string? ExePath { get; set; }
    public string? Platform { get; set; }
    /// <summary>True when the start continues a session resumed from a checkpoint, not a fresh launch.</summary>
    public bool ResumedStart { get; set; }
    public string LibraryId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>The game's launch count before this session, read when it started (0 = first launch).</summary>
    public int PriorLaunchCount { get; set; }
    /// <summary>The game's process name (its exe without the extension); the game id when no exe is known.</summary>
    public string ProcessType => string.IsNullOrWhiteSpace(ExePath) ? GameId : System.IO.Path.GetFileNameWithoutExtension(ExePath);
}
