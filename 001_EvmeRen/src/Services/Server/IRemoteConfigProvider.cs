using EvmeRen.Models;

namespace EvmeRen.Services.Server;

/// <summary>Read access to the current remote configuration snapshot.</summary>
public interface IRemoteConfigProvider
{
    /// <summary>
    /// Current is the whole snapshot, and ConfigChanged fires after a new one is published.
    /// </summary>
    ClientRemoteConfig Current { get; }

    /// <summary>Raised after a new snapshot is published.</summary>
    event Action? ConfigChanged;

    /// <summary>
    /// Each getter takes a default for the caller to fall back on.
    /// </summary>
    long GetLong(string key, long def);
    double GetDouble(string key, double def);
    bool GetBool(string key, bool def);
    string GetString(string key, string def);
}
