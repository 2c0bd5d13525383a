/*
 * Handles mouse and menu events on the title bar's account area: hover brushes on chrome buttons,
 * opening career or rankings, and the account popup's settings, sign-out and revoke-all-sessions
 * actions.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvmeRen
{
    public partial class MainWindow
    {
        private void ButtonBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Border btn) btn.Background = ChromeFillHoverBrush();
        }

        private void ButtonBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Border btn) btn.Background = ChromeFillBrush();
        }

        private void AccountDisplayContainer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The pressed flag is read and reset before the check, so each press causes at most
            // one navigation, and a release with no recorded press does nothing.
            bool pressedOnBar = _accountBarPressed;
            _accountBarPressed = false;
            if (!pressedOnBar) return;

            Career_Click(sender, e);
        }

        /// <summary>Rank pill next to the username — opens rankings for that category.</summary>
        private void AccountRankChip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Acts only when the chip's DataContext is a TopRankItem with a non-blank
                // BoardKey. Marking the event handled stops ancestor handlers registered the usual
                // way from also handling this release.
                if (sender is FrameworkElement fe && fe.DataContext is ViewModels.Pages.TopRankItem rank &&
                    !string.IsNullOrWhiteSpace(rank.BoardKey))
                {
                    e.Handled = true;
                    OpenRankings(rank.BoardKey);
                }
            }
            catch { }
        }

        private void AccountMenuSettings_Click(object sender, RoutedEventArgs e)
        {
            // Each popup action closes the popup first and then runs; a null view model or command
            // makes the action do nothing.
            if (AccountMenuPopup != null) AccountMenuPopup.IsOpen = false;
            try { OpenCareer("Settings"); } catch { }
        }

        private void AccountMenuLogoutEverywhere_Click(object sender, RoutedEventArgs e)
        {
            if (AccountMenuPopup != null) AccountMenuPopup.IsOpen = false;
            AccountDisplayVm?.RevokeAllSessionsCommand?.Execute(null!);
        }

        private void AccountMenuSignOut_Click(object sender, RoutedEventArgs e)
        {
            if (AccountMenuPopup != null) AccountMenuPopup.IsOpen = false;
            AccountDisplayVm?.SignOutCommand?.Execute(null!);
        }
    }
}
