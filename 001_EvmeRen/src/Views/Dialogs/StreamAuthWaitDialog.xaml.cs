using System;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Frameless "waiting for authorization" window for a browser sign-in.
    /// Stays up until the caller closes it via <see cref="CompleteAndClose"/>
    /// or the user cancels.
    ///
    /// CANCEL (or any other close) fires <see cref="Cancelled"/> once, so the
    /// caller can stop the in-flight sign-in.
    ///
    /// Header uses a manual drag (no native chrome; <see cref="Window.DragMove"/>
    /// on left-button press).
    /// </summary>
    public partial class StreamAuthWaitDialog : Window
    {
        /// <summary>
        /// Raised exactly once when the user cancels. Subscribe before
        /// <see cref="Window.Show"/> so the event can't race a fast user click.
        /// </summary>
        public event Action Cancelled;

        // Set true by CompleteAndClose (success path) and by the manual CANCEL
        // button. Both paths bypass OnClosing's auto-cancel so we know whether
        // the close originated from a code path that already knows what it
        // wants to do with the result (login succeeded / user cancelled).
        private bool _closing;

        public StreamAuthWaitDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closes the dialog without raising <see cref="Cancelled"/>. The caller
        /// uses this once the login task has completed and the window's job is
        /// done. Safe to call from any thread - marshals to the UI dispatcher.
        /// </summary>
        public void CompleteAndClose()
        {
            if (!CheckAccess())
            {
                // Re-enters itself on the UI thread, so _closing and Close are only touched there;
                // the call returns before the window has closed.
                Dispatcher.BeginInvoke(new Action(CompleteAndClose));
                return;
            }

            // Must be set before Close so OnClosing sees it and does not raise Cancelled on a
            // successful sign-in.
            _closing = true;
            try { Close(); } catch { }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Set first so the OnClosing triggered by Close below does not raise Cancelled a
            // second time.
            _closing = true;
            // A throwing subscriber is swallowed so the window still closes.
            try { Cancelled?.Invoke(); } catch { }
            try { Close(); } catch { }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // X-button or Alt+F4 ends up here; treat it exactly like the CANCEL
            // button. If CompleteAndClose set _closing=true first, we skip the
            // cancel raise.
            if (!_closing)
            {
                // Covers every close that skipped Cancel_Click and CompleteAndClose, such as
                // Alt+F4, and marks it so Cancelled fires at most once per window.
                _closing = true;
                try { Cancelled?.Invoke(); } catch { }
            }
            // Cancelled is raised before the base call, so a handler sees it even if something
            // later vetoes the close.
            base.OnClosing(e);
        }
    }
}
