namespace EvmeRen.Services.Core;

/// <summary>
/// The cache of each game's last known status (installed, running, updating); registered at
/// start-up.
/// </summary>
public sealed class GameStatusCache
{
}
