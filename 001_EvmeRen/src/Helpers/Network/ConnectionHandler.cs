namespace EvmeRen.Helpers.Network;

/// <summary>
/// Sets the connection defaults of the program's web calls at start-up (TLS 1.2 and later, more
/// connections per server).
/// </summary>
public static class ConnectionHandler
{
    private static int _installed;

    public static void EnsureInstalledOnStartup()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 1) return;
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
        System.Net.ServicePointManager.DefaultConnectionLimit = Math.Max(System.Net.ServicePointManager.DefaultConnectionLimit, 16);
    }
}
