namespace EvmeRen.Services.Retro;

/// <summary>
/// The Wii U emulator's settings panel state; registered at start-up.
/// </summary>
public sealed class WiiUPanel
{
}
