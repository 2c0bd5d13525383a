/*
 * Modal editor for an AdditionalApp that opens over the main window. When an existing app is
 * passed in, the constructor fills the fields from it and changes the title. Save checks that the
 * name and path are not blank, builds a new AdditionalApp in ResultApp and sets DialogResult to
 * true. Callers read ResultApp after ShowDialog returns true. The existing instance is never
 * written to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using EvmeRen.Models.Retro;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    public partial class AdditionalAppDialog : Window
    {
        /// <summary>
        /// Stays null when the dialog is cancelled or closed, and is set only by a valid save.
        /// </summary>
        public AdditionalApp? ResultApp { get; private set; }

        public AdditionalAppDialog(AdditionalApp? existing = null)
        {
            InitializeComponent();
            // The owner is the application's main window whatever opened the dialog, so the dialog
            // stays over it.
            Owner = Application.Current.MainWindow;

            if (existing != null)
            {
                DialogTitle.Text = Helpers.Localization.LocalizationManager.Tr("EDIT ADDITIONAL APP");
                NameBox.Text = existing.Name;
                PathBox.Text = existing.Path;
                // Null arguments appear as an empty box; Save turns a blank box back into null.
                ArgsBox.Text = existing.Arguments ?? string.Empty;
                RunBeforeCheck.IsChecked = existing.RunBefore;
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void BrowsePath_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = Helpers.Localization.LocalizationManager.Tr("Select Application"),
                Filter = "Executables|*.exe;*.bat;*.cmd|All Files|*.*"
            };
            // The path box changes only when the picker is confirmed.
            if (dialog.ShowDialog() == true)
                PathBox.Text = dialog.FileName;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only name shows a warning and keeps the dialog open with what
            // the user typed.
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                DarkMessageBox.Show(Helpers.Localization.LocalizationManager.Tr("Please enter a name."), Helpers.Localization.LocalizationManager.Tr("Validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(PathBox.Text))
            {
                DarkMessageBox.Show(Helpers.Localization.LocalizationManager.Tr("Please select a path."), Helpers.Localization.LocalizationManager.Tr("Validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Values are trimmed, so a path typed as " C:\a.exe " is stored without the spaces.
            ResultApp = new AdditionalApp
            {
                Name = NameBox.Text.Trim(),
                Path = PathBox.Text.Trim(),
                Arguments = string.IsNullOrWhiteSpace(ArgsBox.Text) ? null : ArgsBox.Text.Trim(),
                RunBefore = RunBeforeCheck.IsChecked == true
            };

            // Setting DialogResult on a modal window closes it, so no Close call is needed.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;

        /// <summary>
        /// The title bar close behaves like Cancel and leaves ResultApp null.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;
    }
}
