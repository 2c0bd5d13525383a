/*
 * A user control whose constructor only loads the content declared in its XAML markup.
 */
using System.Windows.Controls;

namespace EvmeRen.Controls.Rooms;

public partial class ArmoryWallpaper : UserControl
{
    public ArmoryWallpaper()
    {
        InitializeComponent();
    }
}
