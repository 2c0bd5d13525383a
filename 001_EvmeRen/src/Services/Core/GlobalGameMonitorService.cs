namespace EvmeRen.Services.Core;

/// <summary>
/// Raises OnGameClosed (the game's name and the time played) when a tracked game closes; App shows
/// the game-closed toast from it.
/// </summary>
public static class GlobalGameMonitorService
{
    public static event Action<string, TimeSpan>? OnGameClosed;

    public static void RaiseGameClosed(string gameName, TimeSpan playTime) => OnGameClosed?.Invoke(gameName, playTime);
}
