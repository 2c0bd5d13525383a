/*
 * Hosts the speedrun page: the constructor builds one view model and subscribes to request events
 * raised by it and by its dashboard, splits editor, history and leaderboards parts. Each handler
 * answers a request by showing a message box, file picker or modal dialog, then hands the user's
 * choice back to the matching view model method. The game library is taken from the main window's
 * view model on the first Loaded event only, after which the setup wizard check runs. Moving to
 * the rankings page is passed up to the main window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Controls.Speedrun;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;
using EvmeRen.ViewModels.Speedrun;
using EvmeRen.Views.Dialogs;
using EvmeRen.Views.Windows;
using Microsoft.Win32;

namespace EvmeRen.Views.Pages
{
    /// <summary>
    /// Speedrun page — Target/Splits on customize, Dashboard/History tabs on a completed save.
    /// Code-behind holds no business logic: it only wires the VM, attaches the game library, and
    /// hands dialog requests up to MainWindow.
    /// </summary>
    public partial class SpeedrunPage : UserControl
    {
        /// <summary>
        /// Created once per page instance; every handler below reaches the child view models
        /// through it.
        /// </summary>
        private readonly SpeedrunPageViewModel _viewModel;
        /// <summary>
        /// Loaded can fire again each time the control re-enters the visual tree, so this flag
        /// keeps the library attach and the wizard check to the first load.
        /// </summary>
        private bool _libraryAttached;

        public SpeedrunPage()
        {
            InitializeComponent();

            _viewModel = new SpeedrunPageViewModel();
            DataContext = _viewModel;

            // One notification handler serves four sources: the page itself, the dashboard, the
            // splits editor and the history.
            _viewModel.NotificationRequested += OnNotificationRequested;
            _viewModel.Dashboard.NotificationRequested += OnNotificationRequested;
            _viewModel.Dashboard.ConnectStreamSettingsRequested += OnConnectStreamSettingsRequested;
            _viewModel.Dashboard.ResetPromptRequested += OnResetPromptRequested;
            _viewModel.Dashboard.NewSplitsRequested += OnNewSplitsRequested;
            _viewModel.SplitsEditor.NotificationRequested += OnNotificationRequested;
            _viewModel.SplitsEditor.NewSplitsRequested += OnNewSplitsRequested;
            _viewModel.SplitsEditor.FilePathRequested += OnFilePathRequested;
            _viewModel.SplitsEditor.DeleteCategoryConfirmRequested += OnDeleteCategoryConfirmRequested;
            _viewModel.SplitsEditor.PresetsRequested += OnPresetsRequested;
            _viewModel.History.NotificationRequested += OnNotificationRequested;
            _viewModel.History.RetimeRequested += OnRetimeRequested;

            // v0.4.6: History submit cards open the shared review dialog
            _viewModel.History.SubmitDialogRequested += OnSubmitDialogRequested;
            // v0.5.4: confirm-before-delete for attempt cards
            _viewModel.History.DeleteAttemptConfirmRequested += OnDeleteAttemptConfirmRequested;
            _viewModel.Dashboard.SubmitDialogRequested += OnSubmitDialogRequested;
            _viewModel.Dashboard.SubmitSignInRequested += OnDashboardSubmitSignInRequested;
            _viewModel.Leaderboards.OpenRankingsRequested += OnOpenRankingsRequested;

            Loaded += OnLoaded;
        }

        private void OnResetPromptRequested()
        {
            // Left button = Discard.
            Dispatcher.Invoke(() =>
            {
                var result = DarkMessageBox.Show(
                    "Speedrun_ResetPromptMessage", "Speedrun_ResetPromptTitle",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Yes (the left button) means discard, so any result other than Yes saves the
                // attempt.
                _viewModel.Dashboard.ConfirmReset(saveAttempt: result != MessageBoxResult.Yes);
            });
        }

        private async void OnDeleteAttemptConfirmRequested()
        {
            // v0.5.4: left button = Delete; right = cancel.
            var result = DarkMessageBox.Show(
                "Speedrun_History_DeleteConfirmMessage", "Speedrun_History_DeleteConfirmTitle",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // The view model is called on both answers, with false for cancel or any non-Yes
            // result.
            await _viewModel.History.ConfirmDeleteAttemptAsync(result == MessageBoxResult.Yes);
        }

        private async void OnDeleteCategoryConfirmRequested()
        {
            // v0.5.4: same dialog pattern as attempt deletion.
            var result = DarkMessageBox.Show(
                "Speedrun_Splits_DeleteConfirmMessage", "Speedrun_Splits_DeleteConfirmTitle",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            await _viewModel.SplitsEditor.ConfirmDeleteCategoryAsync(result == MessageBoxResult.Yes);
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_libraryAttached)
            {
                return;
            }

            // Set before the await, so a second Loaded arriving while the library is still
            // attaching returns early instead of attaching twice.
            _libraryAttached = true;
            if (Application.Current?.MainWindow is MainWindow mainWindow)
            {
                // When the main window is not a MainWindow, no library is attached, but the wizard
                // check below still runs.
                await _viewModel.AttachLibraryAsync(mainWindow.ViewModel.Games);
            }

            // Called without awaiting, so OnLoaded completes without waiting for the wizard check.
            _viewModel.MaybeAutoOpenSetupWizardAsync();
        }

        private void OnNotificationRequested(string title, string message)
        {
            // DarkMessageBox.Show takes the message before the title, the reverse of this
            // handler's parameters.
            Dispatcher.Invoke(() => DarkMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.None));
        }

        // v0.5.34: "Open settings →" on the Stream-not-connected notice → Settings opened on the
        // Streaming page (GetWindow is non-null from Loaded on, unlike MainWindow.Settings_Click).
        private void OnConnectStreamSettingsRequested(string title, string message)
        {
            Dispatcher.Invoke(() =>
            {
                // The same owner window parents both the notice and the settings window.
                var owner = Window.GetWindow(this);
                var result = DarkMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.None,
                    owner, clickableLinkKeys: "Cmd_Nav_Settings");
                // Only an OK result goes on to open the settings window.
                if (result != MessageBoxResult.OK)
                {
                    return;
                }

                try
                {
                    // NavigateToSpeedrunStreaming is called before ShowDialog so the window opens
                    // already on the Streaming page.
                    var settings = new SettingsWindow { Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                    settings.NavigateToSpeedrunStreaming();
                    settings.ShowDialog();
                }
                catch
                {
                    // Nothing worth surfacing.
                }
            });
        }

        // v0.5.38: "Sign in" on the validation-card Submit button → connect dialog (reuses the
        // Leaderboards panel's SpeedrunComKeyWindow) → on success re-run the dashboard submit.
        private async void OnDashboardSubmitSignInRequested()
        {
            var owner = Window.GetWindow(this);
            var login = await SpeedrunComKeyWindow.ConnectAsync(owner);
            // A null or empty login means the connect dialog produced no sign-in, and nothing
            // further happens.
            if (!string.IsNullOrEmpty(login))
            {
                var cmd = _viewModel.Dashboard.SubmitRunCommand;
                try
                {
                    // CanExecute is checked first so the submit runs only if the command still
                    // allows it after sign-in.
                    if (cmd.CanExecute(null))
                    {
                        cmd.Execute(null);
                    }
                }
                catch
                {
                    // Nothing worth surfacing.
                }
            }
        }

        // v0.5.11: the Target/Splits switcher's "+ New" entry (reuses the first-run form).
        private async void OnNewSplitsRequested()
        {
            var dlg = new NewSplitsDialog { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
            // The dialog's Created flag decides, not the ShowDialog result, which is ignored.
            if (dlg.Created)
            {
                await _viewModel.SplitsEditor.CreateCategoryAsync(dlg.CategoryName, dlg.SplitNames);
            }
        }

        // v0.5.15: Browse presets → apply the selected preset's segment list to this category.
        private async void OnPresetsRequested()
        {
            var dlg = new SplitPresetBrowserDialog { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
            // Both conditions are needed: the user chose Load and a preset is actually selected.
            if (dlg.Load && dlg.SelectedPreset != null)
            {
                await _viewModel.SplitsEditor.ApplyPresetAsync(dlg.SelectedPreset);
            }
        }

        private void OnFilePathRequested(bool import, string ext, string suggestedName, Action<string?> callback)
        {
            // The .lss entry comes first, so it is the filter shown by default; with labels
            // "Splits" and "All files" the result is "Splits (*.lss)|*.lss|All files (*.*)|*.*".
            var filter = LocalizationManager.Instance["Speedrun_Lss_FileFilter"]
                         + " (*.lss)|*.lss|"
                         + LocalizationManager.Instance["Speedrun_Lss_AllFiles"]
                         + " (*.*)|*.*";

            if (import)
            {
                var dlg = new OpenFileDialog { Filter = filter, DefaultExt = ext, CheckFileExists = true };
                // ShowDialog returns bool?, so comparing with true treats null as cancel; the
                // callback runs once either way, with null when nothing was chosen.
                callback(dlg.ShowDialog() == true ? dlg.FileName : null);
            }
            else
            {
                var dlg = new SaveFileDialog
                {
                    Filter = filter,
                    DefaultExt = ext,
                    FileName = string.IsNullOrWhiteSpace(suggestedName) ? "splits.lss" : suggestedName
                };
                callback(dlg.ShowDialog() == true ? dlg.FileName : null);
            }
        }

        // v0.4.6: review before upload (Submit card → dialog).
        private void OnSubmitDialogRequested(SubmissionReviewViewModel? vm)
        {
            // A null review view model opens no dialog.
            if (vm == null)
            {
                return;
            }

            var dlg = new SubmissionReviewDialog(vm) { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
            if (dlg.Submitted)
            {
                // The refresh and the done notice happen only after the dialog reports a
                // successful submission.
                _viewModel.History.RefreshSelectedSubmission();
                OnNotificationRequested(
                    LocalizationManager.Instance["Speedrun_Submit_DoneTitle"],
                    LocalizationManager.Instance["Speedrun_Submit_DoneMessage"]);
            }
        }

        // v0.4.7: Leaderboards "View on rankings" → the page that owns the nav state
        private void OnOpenRankingsRequested()
        {
            if (Application.Current?.MainWindow is MainWindow mainWindow)
            {
                // MainWindow.Rankings_Click is called with null sender and null arguments.
                mainWindow.Rankings_Click(null, null);
            }
        }

        private async void OnRetimeRequested(SpeedrunAttempt? attempt)
        {
            if (attempt == null)
            {
                return;
            }

            // The attempt's recording path is passed to the retime dialog as is.
            var dlg = new RetimeHelperDialog(attempt.RecordingPath) { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
            if (dlg.Saved)
            {
                // The retimed milliseconds are applied to the same attempt object that raised the
                // request, and only when the dialog reports Saved.
                await _viewModel.History.ApplyRetimeAsync(attempt, dlg.RetimedMs);
            }
        }
    }
}
