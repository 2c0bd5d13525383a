using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls.Social;

public partial class ShareOverlay : System.Windows.Controls.UserControl
{
    // Holds the process-wide airspace guard only while this overlay is on
    // screen, so a composed WebView2 can't punch through the overlay.
    private IDisposable? _airspaceHold;

    public ShareOverlay()
    {
        InitializeComponent();
        IsVisibleChanged += OnIsVisibleChanged;
        // Releases on unload too, since a control torn down while visible may never see IsVisible
        // turn false.
        Unloaded += (_, _) => ReleaseAirspace();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (IsVisible)
            {
                // The ??= keeps a repeat visible notification from taking a second hold that would
                // never be released.
                _airspaceHold ??= EvmeRen.Helpers.BrowserAirspace.Suppress();
            }
            else
            {
                ReleaseAirspace();
            }
        }
        catch { }
    }

    private void ReleaseAirspace()
    {
        try
        {
            _airspaceHold?.Dispose();
            _airspaceHold = null;
        }
        catch { }
    }
}
