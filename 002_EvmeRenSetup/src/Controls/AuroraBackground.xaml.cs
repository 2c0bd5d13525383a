/*
 * Code-behind for a user control that only loads its markup.
 */
using System.Windows.Controls;

namespace EvmeRenSetup.Controls;

public partial class AuroraBackground : UserControl
{
    public AuroraBackground()
    {
        InitializeComponent();
    }
}
