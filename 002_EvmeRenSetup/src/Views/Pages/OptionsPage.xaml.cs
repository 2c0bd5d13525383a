using System.IO;
using System.Windows;
using System.Windows.Controls;
using EvmeRenSetup.Localization;
using EvmeRenSetup.ViewModels;

namespace EvmeRenSetup.Views.Pages;

/// <summary>
/// Binds to the WizardViewModel that MainWindow sets as its DataContext.
/// </summary>
public partial class OptionsPage : UserControl
{
    public OptionsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The program goes into an EvmeRen folder inside the picked one, because uninstall removes
    /// the whole install folder.
    /// </summary>
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WizardViewModel vm) return;
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = InstallerLoc.T("Options_Folder") };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        string picked = dlg.FolderName;
        vm.InstallDir = string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(picked)), InstallConstants.AppName, StringComparison.OrdinalIgnoreCase)
            ? picked
            : Path.Combine(picked, InstallConstants.AppName);
    }
}
