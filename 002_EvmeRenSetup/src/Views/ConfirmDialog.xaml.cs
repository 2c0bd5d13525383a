/*
 * Shows a modal prompt whose title, body and button labels come from the caller; the pressed
 * button sets DialogResult, which ShowDialog returns.
 */
using System.Windows;

namespace EvmeRenSetup.Views;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog(string title, string body, string yesLabel, string noLabel)
    {
        InitializeComponent();
        TitleText.Text = title;
        BodyText.Text = body;
        YesBtn.Content = yesLabel;
        NoBtn.Content = noLabel;
    }

    private void Yes_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
    private void No_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
