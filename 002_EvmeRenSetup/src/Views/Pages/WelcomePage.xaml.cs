using System.Windows.Controls;

namespace EvmeRenSetup.Views.Pages;

/// <summary>
/// Binds to the WizardViewModel that MainWindow sets as its DataContext.
/// </summary>
public partial class WelcomePage : UserControl
{
    public WelcomePage()
    {
        InitializeComponent();
    }
}
