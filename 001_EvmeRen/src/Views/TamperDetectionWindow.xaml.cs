/*
 * Displays a given reason, or a default integrity-failure message, in a dialog that closes on OK.
 */
using System.Windows;
using EvmeRen.ViewModels;

namespace EvmeRen.Views;

public partial class TamperDetectionWindow : Window
{
    public TamperDetectionWindow(string reason = "Data integrity check failed")
    {
        InitializeComponent();
        ReasonText.Text = reason;
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
