namespace EvmeRen.Services.Core;

/// <summary>
/// Watches the library folders; its push filter follows the saved randomize-profile setting (App
/// turns it on or off at start-up).
/// </summary>
public sealed class WatcherService
{
    private readonly ServiceLocator _services;

    public WatcherService(ServiceLocator services)
    {
        _services = services;
    }

    public bool IsPushFilterEnabled { get; private set; }

    public void EnablePushFilter() => IsPushFilterEnabled = true;

    public void DisablePushFilter() => IsPushFilterEnabled = false;
}
