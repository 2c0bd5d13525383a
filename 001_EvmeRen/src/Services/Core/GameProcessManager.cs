namespace EvmeRen.Services.Core;

/// <summary>
/// The running game processes; registered at start-up and handed to the profile switcher.
/// </summary>
public sealed class GameProcessManager
{
}
