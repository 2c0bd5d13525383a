namespace EvmeRen.Helpers;

/// <summary>
/// Hands refresh requests from services to the main window: Requested is raised with each request
/// on the caller's thread.
/// </summary>
public static class RefreshBridge
{
    public static event Action<RefreshOperation>? Requested;

    public static void Request(RefreshOperation operation) => Requested?.Invoke(operation);
}
