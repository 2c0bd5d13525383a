namespace EvmeRen.Views.Windows;

/// <summary>
/// The notice that a newer version is on its way; App closes every open one when the update has
/// been downloaded and the update-ready flow takes over.
/// </summary>
public sealed class UpgradeNotifyWindow : System.Windows.Window
{
    public UpgradeNotifyWindow(string message)
    {
        Title = "EvmeRen";
        Width = 380;
        SizeToContent = System.Windows.SizeToContent.Height;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        Content = new System.Windows.Controls.TextBlock
        {
            Text = message,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(20),
        };
    }
}
