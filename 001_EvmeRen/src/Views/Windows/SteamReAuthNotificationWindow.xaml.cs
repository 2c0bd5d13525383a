using System.Windows;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// Steam re-authentication notification.
    /// </summary>
    public partial class SteamReAuthNotificationWindow : Window
    {
        public SteamReAuthNotificationWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The popup animation runs on Loaded, once SizeToContent has given the window its final
        /// size, with the scale transform named in the XAML.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            EvmeRen.Services.Core.ContainerTransitionService.AnimateWindowPopup(this, WindowScaleTransform, 350, 240);
        }

        /// <summary>
        /// DragMove needs the left button held down; this checks the state of the button that
        /// raised the event.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
