/*
 * Code-behind that only loads the control's markup-defined content and holds no logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls.NowPlaying;

public partial class NowPlayingConsoleCard : UserControl
{
    public NowPlayingConsoleCard()
    {
        InitializeComponent();
    }
}
