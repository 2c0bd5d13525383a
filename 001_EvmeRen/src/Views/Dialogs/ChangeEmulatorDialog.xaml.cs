/*
 * Lets the user choose an emulator executable for each platform in one window, then saves all the
 * choices together. The view model is built from the ROM library service, the platform catalog and
 * an optional platform id to focus. Each row's Browse button finds its row through its DataContext
 * and hands the chosen path to that row. Save disables its button while the view model saves, then
 * closes as success. On failure it logs a breadcrumb, restores the button and shows a warning, and
 * the window stays open.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using EvmeRen.ViewModels.Retro;
using EvmeRen.Helpers;
using EvmeRen.Services.Retro;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Global "Change Emulator" editor: for every platform, let the user point it at a new
    /// emulator .exe, editable in one place.
    /// </summary>
    public partial class ChangeEmulatorDialog : Window
    {
        private readonly ChangeEmulatorViewModel _viewModel;

        public ChangeEmulatorDialog(string? focusPlatformId = null)
        {
            InitializeComponent();
            // App.Services and Application.Current.MainWindow are used without null checks, so the
            // constructor expects both to exist.
            var library = App.Services.GetService<IRomLibraryService>();
            var catalog = App.Services.GetService<RetroPlatformCatalog>();
            _viewModel = new ChangeEmulatorViewModel(library, catalog, focusPlatformId);
            DataContext = _viewModel;
            Owner = System.Windows.Application.Current.MainWindow;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            // The clicked element's DataContext tells which platform row to update. Any sender
            // without a row DataContext is ignored.
            if (fe.DataContext is not ConsoleEmulatorRowViewModel row) return;

            var dialog = new OpenFileDialog
            {
                Title = string.Format(LocalizationManager.Tr("Select the emulator for {0}"), row.PlatformName),
                Filter = "Executables (*.exe)|*.exe|All files (*.*)|*.*",
                CheckFileExists = true
            };
            // The path goes to the row only when the picker returns true. Cancelling leaves the
            // row unchanged.
            if (dialog.ShowDialog() == true)
                row.ApplyBrowsedExe(dialog.FileName);
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button stays disabled for the whole await, so a second click cannot start
                // another save meanwhile.
                SaveBtn.IsEnabled = false;
                SaveBtn.Content = LocalizationManager.Tr("Saving…");
                await _viewModel.SaveAsync();
                // This line is reached only if SaveAsync finished without throwing.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"ChangeEmulatorDialog.Save (suppressed): {ex.Message}");
                // The nested try keeps a failure while restoring the button from blocking the
                // warning box below.
                try
                {
                    SaveBtn.IsEnabled = true;
                    SaveBtn.Content = LocalizationManager.Tr("Save Emulators");
                }
                catch { }
                DarkMessageBox.Show(LocalizationManager.Tr("Couldn't save the emulator settings. Please try again."),
                                    LocalizationManager.Tr("Save Failed"),
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
