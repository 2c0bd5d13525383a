/*
 * Asks the user to confirm exiting. Yes sets UserConfirmedExit and a true DialogResult, No sets
 * DialogResult to false, and a left-button press on the element bound to the mouse handler drags
 * the window.
 */
using System.Windows;
using System.Windows.Input;

namespace EvmeRen.Views.Windows
{
    public partial class ExitConfirmationWindow : Window
    {
        public ExitConfirmationWindow()
        {
            InitializeComponent();
        }

        public bool UserConfirmedExit { get; private set; }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            UserConfirmedExit = true;
            // In WPF, setting DialogResult on a window opened with ShowDialog closes it and
            // returns that value.
            this.DialogResult = true;
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
    }
}
