using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls.Gating;

/// <summary>
/// The "locked" page shown when the app's data integrity can't be confirmed.
/// </summary>
public partial class DataSafeLockScreen : UserControl
{
    /// <summary>
    /// All content comes from the XAML. The code-behind only loads it.
    /// </summary>
    public DataSafeLockScreen()
    {
        InitializeComponent();
    }
}
