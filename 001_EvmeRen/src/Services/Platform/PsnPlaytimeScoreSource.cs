namespace EvmeRen.Services.Platform;

/// <summary>
/// The PlayStation playtime source of the game score; registered at start-up.
/// </summary>
public sealed class PsnPlaytimeScoreSource
{
}
