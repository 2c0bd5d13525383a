/*
 * Rail card whose click asks the main window, when it is a MainWindow, to open the now-playing
 * overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvmeRen.Controls.NowPlaying;

public partial class NowPlayingRailCard : UserControl
{
    public NowPlayingRailCard()
    {
        InitializeComponent();
    }

    private void OnRailClick(object sender, MouseButtonEventArgs e)
    {
        (Application.Current?.MainWindow as MainWindow)?.ShowNowPlayingOverlay();
    }
}
