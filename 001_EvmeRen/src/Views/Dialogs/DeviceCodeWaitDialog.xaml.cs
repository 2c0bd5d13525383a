using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Shows the short user code of a device-code sign-in and the page to enter it on, until the
    /// caller closes it with <see cref="CompleteAndClose"/> or the user cancels. Any close other
    /// than CompleteAndClose raises <see cref="Cancelled"/> once.
    /// </summary>
    public partial class DeviceCodeWaitDialog : Window
    {
        private readonly string _verificationUri;
        private bool _closing;

        public event Action? Cancelled;

        public DeviceCodeWaitDialog(string userCode, string verificationUri)
        {
            InitializeComponent();
            _verificationUri = verificationUri ?? string.Empty;
            CodeText.Text = userCode ?? string.Empty;
            UriText.Text = _verificationUri;
        }

        /// <summary>Closes without raising Cancelled; safe from any thread.</summary>
        public void CompleteAndClose()
        {
            if (!CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(CompleteAndClose));
                return;
            }
            _closing = true;
            try { Close(); } catch { }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try { Clipboard.SetText(CodeText.Text); } catch { }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_verificationUri)) return;
            try { Process.Start(new ProcessStartInfo(_verificationUri) { UseShellExecute = true }); } catch { }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _closing = true;
            try { Cancelled?.Invoke(); } catch { }
            try { Close(); } catch { }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_closing)
            {
                _closing = true;
                try { Cancelled?.Invoke(); } catch { }
            }
            base.OnClosing(e);
        }
    }
}
