namespace EvmeRen.Services.Core;

/// <summary>
/// Checks each game's status and writes it into the status cache; registered at start-up.
/// </summary>
public sealed class GameStatusCheckService
{
}
