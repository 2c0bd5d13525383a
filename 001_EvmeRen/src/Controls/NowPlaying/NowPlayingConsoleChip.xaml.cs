/*
 * Loads the chip's markup-defined content; the code-behind adds no behavior of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls.NowPlaying;

public partial class NowPlayingConsoleChip : UserControl
{
    public NowPlayingConsoleChip()
    {
        InitializeComponent();
    }
}
