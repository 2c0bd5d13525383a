using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls.NowPlaying;

public partial class NowPlayingConsoleHistory : UserControl
{
    /// <summary>
    /// Lists the finished console sessions of the Now Playing view model it inherits as its data
    /// context.
    /// </summary>
    public NowPlayingConsoleHistory()
    {
        InitializeComponent();
    }
}
