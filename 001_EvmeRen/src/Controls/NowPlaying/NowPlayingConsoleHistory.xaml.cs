using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls.NowPlaying;

public partial class NowPlayingConsoleHistory : UserControl
{
    /// <summary>
    /// The XAML for this control declares no content, so it renders empty unless children are added
    /// elsewhere.
    /// </summary>
    public NowPlayingConsoleHistory()
    {
        InitializeComponent();
    }
}
