using System.Net.NetworkInformation;

namespace EvmeRen.Services.Core;

/// <summary>
/// The network check that decides how loud a failed start-up update check is logged.
/// </summary>
public static class TraceFilterService
{
    public static bool HasNetworkAvailability()
    {
        try { return NetworkInterface.GetIsNetworkAvailable(); }
        catch { return false; }
    }
}
