using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers.Localization;
using EvmeRen.ViewModels.Dialogs;
using Microsoft.Win32;

namespace EvmeRen.Views.Dialogs
{
    public partial class AddGameDialog : Window
    {
        private readonly AddGameDialogViewModel _vm;
        private bool _closePressed = false; // Track if close button was pressed

        public AddGameDialog(AddGameDialogViewModel vm)
        {
            InitializeComponent();
            // Throws on a null view-model so no handlers are attached to a null object.
            _vm = vm ?? throw new ArgumentNullException(nameof(vm));
            DataContext = _vm;

            _vm.CloseRequested += OnCloseRequested;
            // The view-model requests picking through events, so it never opens a file dialog
            // itself.
            _vm.PickRowImageRequested += (_, __) => PickImageInto(_vm.SetRowImage);
            _vm.PickLargeImageRequested += (_, __) => PickImageInto(_vm.SetLargeImage);
        }

        private void OnCloseRequested(object? sender, bool result)
        {
            // Setting DialogResult throws when the window is not shown modally; Close still runs.
            try { DialogResult = result; } catch { }
            try { Close(); } catch { }
        }

        /// <summary>
        /// Opens the standard Windows file picker restricted to image files,
        /// then hands the chosen path back to the view-model. Used by the
        /// image boxes of the dialog.
        /// </summary>
        private void PickImageInto(Action<string> setImage)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = LocalizationManager.Tr("Choose an image"),
                    Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.gif",
                    CheckFileExists = true,
                    Multiselect = false,
                };
                // A failed folder lookup just leaves the picker at its default folder.
                try { dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures); }
                catch { }
                // Passing this as owner keeps the picker modal to the dialog.
                if (dialog.ShowDialog(this) != true) return;
                // The setter is called only for a non-blank path, never with an empty string.
                if (!string.IsNullOrWhiteSpace(dialog.FileName))
                    setImage(dialog.FileName);
            }
            catch { }
        }

        private void PickRowImage_Click(object sender, MouseButtonEventArgs e)
            => PickImageInto(_vm.SetRowImage);

        private void PickLargeImage_Click(object sender, MouseButtonEventArgs e)
            => PickImageInto(_vm.SetLargeImage);

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only start dragging on the left mouse button
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    DragMove();
                }
                catch
                {
                    // DragMove can throw if window state changes during drag
                    // Silently ignore to prevent crashes
                }
            }
        }

        private void Close_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                e.Handled = true;
                // Records that the press began on the close button; MouseUp closes only when this
                // is set.
                _closePressed = true; // Mark that close button was pressed
            }
            catch { }
        }

        private void Close_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                e.Handled = true;
                // Only close if the press started on the close button
                if (!_closePressed) return;
                _closePressed = false; // Reset the flag
                // Setting DialogResult throws on a non-modal window; the Close() below then still
                // closes it.
                DialogResult = false;
            }
            catch { }
            try { Close(); } catch { }
        }

        private void Close_MouseLeave(object sender, MouseEventArgs e)
        {
            // Releasing the button elsewhere then won't close the dialog, matching normal button
            // behaviour.
            _closePressed = false; // Cancel close if mouse leaves button area
        }
    }
}
