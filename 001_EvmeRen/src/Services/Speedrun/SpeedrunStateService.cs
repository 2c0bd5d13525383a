namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Process-wide flags of the speedrun room: whether a run is armed right now and whether a
/// stream session is hosting a game. Other parts of the program read them to hold back work that
/// would disturb a run (save sync, popups).
/// </summary>
public sealed class SpeedrunStateService
{
    public bool IsSpeedrunningNow { get; set; }

    public bool IsStreamingNow { get; set; }
}
