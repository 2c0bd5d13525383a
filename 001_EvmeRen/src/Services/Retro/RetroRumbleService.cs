namespace EvmeRen.Services.Retro;

/// <summary>
/// Passes rumble from the emulators to the controller; registered at start-up.
/// </summary>
public sealed class RetroRumbleService
{
}
