using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs;

/// <summary>
/// Asks why a game was uninstalled: one of the common reasons or a typed one. The History
/// insights read the stored English reason ("Waiting for updates", ...), so the list shows
/// translations but returns the English text.
/// </summary>
public partial class HistoryWhyUninstalledDialog : Window
{
    private static readonly string[] Reasons =
    {
        "Finished it", "Lost interest", "Needed the disk space", "Waiting for updates",
        "Waiting for DLC", "Playing something else", "Technical issues"
    };

    /// <summary>The chosen reason; empty until Save.</summary>
    public string SelectedReason { get; private set; } = string.Empty;

    public HistoryWhyUninstalledDialog()
    {
        InitializeComponent();
        foreach (var reason in Reasons)
            ReasonList.Items.Add(new ListBoxItem { Content = LocalizationManager.Tr(reason), Tag = reason, Padding = new Thickness(6, 4, 6, 4) });
        MouseLeftButtonDown += (s, e) => { if (e.ChangedButton == MouseButton.Left) DragMove(); };
    }

    private void ReasonList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ReasonList.SelectedItem != null && OtherReasonBox.Text.Length > 0) OtherReasonBox.Text = string.Empty;
    }

    private void OtherReasonBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (OtherReasonBox.Text.Length > 0) ReasonList.SelectedItem = null;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        string typed = (OtherReasonBox.Text ?? string.Empty).Trim();
        string picked = (ReasonList.SelectedItem as ListBoxItem)?.Tag as string ?? string.Empty;
        SelectedReason = typed.Length > 0 ? typed : picked;
        // Nothing chosen keeps the dialog open.
        if (SelectedReason.Length == 0) return;
        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
