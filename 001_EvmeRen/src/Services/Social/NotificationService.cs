using System.Windows;

namespace EvmeRen.Services.Social;

/// <summary>
/// The main window's notification host, created with the window it belongs to. Nothing in the
/// program calls it beyond its creation; the social toasts go through the window's own handlers.
/// </summary>
public sealed class NotificationService
{
    private readonly Window _owner;

    public NotificationService(Window owner)
    {
        _owner = owner;
    }
}
