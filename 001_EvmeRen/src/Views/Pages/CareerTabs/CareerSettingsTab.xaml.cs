/*
 * Settings tab that hands the avatar and hero-background actions to the enclosing
 * CareerProfilePage, opens the app settings as a modal window and focuses the email box whenever
 * it is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Views.Windows;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerSettingsTab : UserControl
    {
        public CareerSettingsTab()
        {
            InitializeComponent();
        }

        private void ChangeAvatar_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject? p = this;
            // Climbs visual parents until it reaches a CareerProfilePage; if there is none, p ends
            // as null and no dialog opens.
            while (p != null && p is not CareerProfilePage)
                p = VisualTreeHelper.GetParent(p);
            (p as CareerProfilePage)?.OpenAvatarDialog();
        }

        private void ChangeHeroBackground_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject? p = this;
            while (p != null && p is not CareerProfilePage)
                p = VisualTreeHelper.GetParent(p);
            (p as CareerProfilePage)?.OpenHeroBackgroundDialog();
        }

        private void OpenAppSettings_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            // Modal and centred on the window that hosts this tab; ShowDialog blocks until the
            // settings window closes.
            var win = new SettingsWindow(false, false, false)
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            win.ShowDialog();
        }

        private void EmailEditBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is TextBox tb && tb.IsVisible)
            {
                // Focus and select-all are queued at Input priority, so they run after the
                // visibility change has been processed rather than during the notification.
                tb.Dispatcher.BeginInvoke(new Action(() =>
                {
                    tb.Focus();
                    tb.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }
}
