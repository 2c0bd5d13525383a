/*
 * Code-behind for the history tab that only loads its XAML.
 */
using System.Windows.Controls;

namespace EvmeRen.Controls.Speedrun;

public partial class SpeedrunHistoryTab : UserControl
{
    public SpeedrunHistoryTab()
    {
        InitializeComponent();
    }
}
