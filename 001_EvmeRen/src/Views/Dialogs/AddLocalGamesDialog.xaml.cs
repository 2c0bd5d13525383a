/*
 * Code-behind for a window that binds to the view model passed to its constructor and carries out
 * that view model's UI requests. When the view model raises CloseRequested, AddFolderRequested or
 * IdentifyManuallyRequested, the window closes with the given result, shows a folder picker and
 * hands the chosen path to AddDirectory, or runs a nested IdentifyGameDialog and reports any game
 * it imported. Row clicks toggle candidate selection, and a custom close button is handled here
 * too. Most handlers swallow exceptions so that none escapes an event handler.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Media = System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.UI;
using EvmeRen.ViewModels.Dialogs;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Dialog for importing locally installed games from folders the user picks.
    /// </summary>
    public partial class AddLocalGamesDialog : Window
    {
        /// <summary>
        /// Kept so that the handlers can call back into the view model that raised the request.
        /// </summary>
        private readonly AddLocalGamesDialogViewModel _vm;
        /// <summary>
        /// Cleared by Close_MouseLeave, so pressing the close button and then dragging off it
        /// cancels the close.
        /// </summary>
        private bool _closePressed;

        public AddLocalGamesDialog(AddLocalGamesDialogViewModel vm)
        {
            InitializeComponent();
            // The null check runs before any event subscription, so a missing view model fails
            // before anything is wired.
            _vm = vm ?? throw new ArgumentNullException(nameof(vm));
            DataContext = _vm;

            _vm.CloseRequested += OnCloseRequested;
            _vm.AddFolderRequested += OnAddFolderRequested;
            _vm.IdentifyManuallyRequested += OnIdentifyManuallyRequested;

            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void OnCloseRequested(object? sender, bool result)
        {
            // Setting DialogResult throws when the window was not shown modally, so it has its own
            // try block and Close still runs.
            try { DialogResult = result; } catch { }
            try { Close(); } catch { }
        }

        private void OnIdentifyManuallyRequested(object? sender, EventArgs e)
        {
            try
            {
                var dialog = new OpenFolderDialog
                {
                    Title = LocalizationManager.Tr("Pick the game's install folder"),
                    Multiselect = false,
                };
                // A cancelled picker or a blank path ends the handler before an identify view
                // model is created.
                if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FolderName))
                    return;

                var vm = _vm.CreateIdentifyViewModel(dialog.FolderName);
                var window = new IdentifyGameDialog(vm) { Owner = this };
                window.ShowDialog();

                // ImportedGame is read only after the nested modal dialog returns; if it is still
                // null, nothing is recorded.
                if (vm.ImportedGame != null)
                    _vm.RecordExternallyImported(vm.ImportedGame);
            }
            catch { }
        }

        private void OnAddFolderRequested(object? sender, EventArgs e)
        {
            try
            {
                var dlg = new OpenFolderDialog
                {
                    Title = LocalizationManager.Tr("Add another folder..."),
                    Multiselect = false,
                };
                // AddDirectory is called only when the picker is confirmed and the path is not
                // blank.
                if (dlg.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dlg.FolderName))
                    _vm.AddDirectory(dlg.FolderName);
            }
            catch { }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove throws unless the left button is still down, so the call is guarded.
                try { DragMove(); } catch { }
            }
        }

        // The close button only fires when press and release both happen on it.
        private void Close_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try { e.Handled = true; _closePressed = true; } catch { }
        }

        private void Close_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                e.Handled = true;
                // A release with no press that started on the button is ignored, and the return
                // also skips the Close call below.
                if (!_closePressed) return;
                _closePressed = false;
                DialogResult = false;
            }
            catch { }
            try { Close(); } catch { }
        }

        private void Close_MouseLeave(object sender, MouseEventArgs e)
        {
            _closePressed = false;
        }

        /// <summary>
        /// Clicking a row toggles that candidate's IsSelected flag.
        /// </summary>
        private void Row_Click(object sender, MouseButtonEventArgs e)
        {
            // The clicked element's DataContext is the row's candidate; any other sender or data
            // context is ignored.
            if ((sender as FrameworkElement)?.DataContext is Models.LocalGameCandidateItem item)
                item.IsSelected = !item.IsSelected;
        }
    }
}
