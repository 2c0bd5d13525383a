/*
 * Runs the bug-report modal. Its view model gets the server client from the app's service
 * container and raises events. This window turns those events into message boxes, a closed dialog,
 * or a follow-up thanks dialog. Attachments are chosen with a multi-select file picker and passed
 * to the view model. The custom close button closes the window only when the mouse is both pressed
 * and released on it. A flag tracks the press, and leaving the button clears it.
 */
using System.Windows;
using System.Windows.Input;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// "Report a bug" modal. Takes a description plus screenshots/videos and submits via the
    /// server. Close with the X.
    /// </summary>
    public partial class BugReportDialog : Window
    {
        private readonly BugReportDialogViewModel _vm;
        private bool _closePressed;

        public BugReportDialog()
        {
            InitializeComponent();
            // If App.Services is null, the ?. yields null and the view model is built with a null
            // client.
            var client = App.Services?.GetService<BugReportClient>();
            _vm = new BugReportDialogViewModel(client);
            _vm.RequestMessage += OnRequestMessage;
            _vm.RequestClose += OnRequestClose;
            _vm.RequestThankYou += OnRequestThankYou;
            DataContext = _vm;
        }

        private void OnRequestMessage(string message, string title)
        {
            DarkMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.None);
        }

        private void OnRequestClose()
        {
            // DialogResult throws when the window was opened with Show rather than ShowDialog. The
            // empty catch lets Close still run in either case.
            try { DialogResult = true; } catch { }
            Close();
        }

        /// <summary>After the report posts, pop the "Bug received — join us" dialog (anchored
        /// over the report dialog's owner if there is one, otherwise over the main window).</summary>
        private void OnRequestThankYou()
        {
            var owner = Owner ?? Application.Current?.MainWindow;
            var thanks = new BugReportThankYouDialog();
            // The ReferenceEquals guard keeps the new window from being made its own owner, which
            // WPF rejects.
            if (owner != null && !ReferenceEquals(owner, thanks)) thanks.Owner = owner;
            thanks.ShowDialog();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Title = Helpers.Localization.LocalizationManager.Tr("Attach images or videos"),
                Filter = "Images and videos|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp;*.mp4;*.mov;*.webm;*.mkv;*.avi",
                CheckFileExists = true,
                Multiselect = true
            };
            // Cancelling the picker adds nothing. Because Multiselect is on, FileNames holds every
            // chosen path.
            if (ofd.ShowDialog(this) != true) return;
            _vm.AddSelectedFiles(ofd.FileNames);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press only arms the close, and the release handler below does the closing. Handled
            // stops the press from bubbling to parent handlers.
            e.Handled = true;
            _closePressed = true;
        }

        private void Close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // A release with no matching press on this element does nothing, for example when the
            // press began elsewhere and the pointer was dragged in.
            if (!_closePressed) return;
            _closePressed = false;
            try { DialogResult = false; } catch { }
            Close();
        }

        /// <summary>
        /// Leaving the element disarms it, so pressing, moving off and releasing elsewhere cancels
        /// the close.
        /// </summary>
        private void Close_MouseLeave(object sender, MouseEventArgs e) => _closePressed = false;
    }
}
