namespace EvmeRen.Services.Core;

/// <summary>
/// The gamepad hook that wakes the program from a controller; registered at start-up.
/// </summary>
public sealed class GamepadHookService
{
}
