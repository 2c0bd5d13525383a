using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EvmeRen.Models.Speedrun;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Speedrun.com submission review window. The view model is the DataContext;
    /// the dialog reacts to its three events: CloseRequested,
    /// NotificationRequested, and GetKeyWindowRequested, and exposes the VM's
    /// Recorded collection to the caller.
    /// </summary>
    public partial class SubmissionReviewDialog : Window
    {
        private readonly SubmissionReviewViewModel _vm;

        public bool Submitted { get; private set; }
        public IReadOnlyList<SpeedrunSubmission> Recorded => _vm.Recorded;

        public SubmissionReviewDialog(SubmissionReviewViewModel vm)
        {
            InitializeComponent();

            _vm = vm;
            DataContext = vm;

            // These subscriptions are removed again in OnClosed; without that the VM would keep a
            // reference to the closed window.
            vm.CloseRequested += OnCloseRequested;
            vm.NotificationRequested += OnNotificationRequested;
            vm.GetKeyWindowRequested += OnGetKeyWindowRequested;
        }

        // ---- Get key handler -------------------------------------------------

        private async void OnGetKeyWindowRequested()
        {
            // ConfigureAwait(true) resumes on the UI thread, which the VM notification below
            // relies on. A null login means no connection, and the VM is left unchanged.
            var login = await EvmeRen.Views.Windows.SpeedrunComKeyWindow.ConnectAsync(this)
                .ConfigureAwait(true);
            if (login != null) _vm.NotifySpeedrunComConnected();
        }

        // ---- VM event handlers -----------------------------------------------

        private void OnCloseRequested(bool submitted)
        {
            // Whatever the VM reports here is the value the caller reads once the dialog has
            // closed.
            Submitted = submitted;
            try { Close(); } catch { }
        }

        private void OnNotificationRequested(string title, string message)
        {
            try
            {
                // Any failure showing the message is swallowed so a notification never breaks the
                // review flow.
                DarkMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.None);
            }
            catch { }
        }

        // ---- Window controls (drag + cancel) ---------------------------------

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The pressed-state check stops DragMove from running after the button is already
            // released.
            try { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
            catch { }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Both the X and CANCEL buttons land here, so closing from the window chrome always
            // reports not submitted.
            Submitted = false;
            try { Close(); } catch { }
        }

        // Release the VM's event subscriptions so the VM doesn't keep the closed
        // dialog alive.
        protected override void OnClosed(EventArgs e)
        {
            _vm.CloseRequested -= OnCloseRequested;
            _vm.NotificationRequested -= OnNotificationRequested;
            _vm.GetKeyWindowRequested -= OnGetKeyWindowRequested;
            base.OnClosed(e);
        }
    }
}
