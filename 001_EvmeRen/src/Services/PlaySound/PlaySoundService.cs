namespace EvmeRen.Services.PlaySound;

/// <summary>
/// Plays the program's sounds; registered at start-up.
/// </summary>
public sealed class PlaySoundService
{
}
