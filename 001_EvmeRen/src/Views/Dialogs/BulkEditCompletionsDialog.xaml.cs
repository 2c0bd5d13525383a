using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Overlay dialog for editing the Difficulty / Region / 100% fields on a multi-selection
    /// of rows in the Completions grid. A blank Difficulty/Region or a "no change" 100% choice
    /// leaves that column untouched on every selected row.
    ///
    /// Usage:
    /// <code>
    /// var dlg = new BulkEditCompletionsDialog(selectedCount) { Owner = mainWindow };
    /// if (dlg.ShowDialog() == true) { /* apply dlg.NewDifficulty / NewRegion / NewHundredPercent */ }
    /// </code>
    /// </summary>
    public partial class BulkEditCompletionsDialog : Window
    {
        /// <summary>New difficulty value, or null=don't change.</summary>
        public string? NewDifficulty { get; private set; }

        /// <summary>New region value, or null=don't change.</summary>
        public string? NewRegion { get; private set; }

        /// <summary>New 100% value: null=don't change, true=Yes, false=No.</summary>
        public bool? NewHundredPercent { get; private set; }

        /// <summary>
        /// True only after a valid OK; it mirrors DialogResult for callers that read a property.
        /// </summary>
        public bool Confirmed { get; private set; }

        public BulkEditCompletionsDialog(int recordCount)
        {
            InitializeComponent();
            // The count is only shown to the user, so zero simply reads as "0 selected record(s)".
            PromptText.Text = string.Format(LocalizationManager.Tr("Change these fields on {0} selected record(s):"), recordCount);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down; the check and the catch keep a stray
            // click from crashing.
            try { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); } catch { }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Text is trimmed, so a box holding only spaces counts as empty and means "don't
            // change".
            var diff = (DifficultyBox.Text ?? string.Empty).Trim();
            var reg = (RegionBox.Text ?? string.Empty).Trim();

            // An empty box leaves the column untouched on every selected row; a non-empty one
            // sets it (so a row with a blank Difficulty / Region can still be filled in here).
            NewDifficulty = diff.Length > 0 ? diff : null;
            NewRegion = reg.Length > 0 ? reg : null;

            // Matching is done on the item Tag, not the shown text, so translating the labels
            // leaves this intact.
            NewHundredPercent = ((HundredBox.SelectedItem as ComboBoxItem)?.Tag as string) switch
            {
                "yes" => true,
                "no" => false,
                _ => null // "no_change" or unset
            };

            // OK with nothing to change keeps the dialog open, so a true result always carries at
            // least one change.
            if (NewDifficulty == null && NewRegion == null && NewHundredPercent == null)
            {
                DarkMessageBox.Show(LocalizationManager.Tr("Fill in at least one field to change."),
                                    LocalizationManager.Tr("EDIT SELECTED RECORDS"),
                                    MessageBoxButton.OK, MessageBoxImage.Information, this);
                return;
            }

            Confirmed = true;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
            Close();
        }
    }
}
