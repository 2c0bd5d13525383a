using System.Windows;
using System.Windows.Input;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>Tells the user a platform's sign-in is switched off for now (maintenance); OK closes it.</summary>
    public partial class PlatformSignInDisabledDialog : Window
    {
        public PlatformSignInDisabledDialog(string heading, string message)
        {
            InitializeComponent();
            Title = heading ?? string.Empty;
            HeadingText.Text = heading ?? string.Empty;
            MessageText.Text = message ?? string.Empty;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            try { DialogResult = true; } catch { }
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { }
        }
    }
}
