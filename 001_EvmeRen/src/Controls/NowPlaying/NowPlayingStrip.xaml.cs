/*
 * Strip whose mouse handler goes through the main window; with no application, or a main window of
 * another type, the click does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvmeRen.Controls.NowPlaying;

public partial class NowPlayingStrip : UserControl
{
    public NowPlayingStrip()
    {
        InitializeComponent();
    }

    // Clicking the strip opens the full overlay.
    private void OnStripClick(object sender, MouseButtonEventArgs e)
    {
        (Application.Current?.MainWindow as MainWindow)?.ShowNowPlayingOverlay();
    }
}
