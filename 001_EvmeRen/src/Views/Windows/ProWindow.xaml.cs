using System.Windows;

namespace EvmeRen.Views.Windows;

/// <summary>
/// The Pro plans window (MainWindow.Pro_Click): a dialog that hosts <see cref="Pages.ProPage"/>.
/// </summary>
public partial class ProWindow : Window
{
    public ProWindow()
    {
        InitializeComponent();
    }
}
