/*
 * Code-behind for the completed stats tab: breakdown rows drill into a console through the view
 * model, and an inline editor changes the completion denominator.
 */
using System.Windows;
using System.Windows.Controls;
using EvmeRen.ViewModels.Completed;

namespace EvmeRen.Views.Pages.Completed
{
    public partial class CompletedStatsTab : UserControl
    {
        public CompletedStatsTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The row button's string Tag is the key passed to DrillIntoConsole; clicks with no string
        /// Tag or view model are ignored.
        /// </summary>
        private void BreakdownRow_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is CompletedStatsViewModel vm &&
                sender is Button b && b.Tag is string key)
            {
                vm.DrillIntoConsole(key);
            }
        }

        // ── Completion-denominator editor ──
        private void EditDenom_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is CompletedStatsViewModel vm && DenomEditor != null && DenomBox != null)
            {
                DenomBox.Text = vm.LibraryDenominator.ToString();
                DenomEditor.Visibility = Visibility.Visible;
                DenomBox.Focus();
                DenomBox.SelectAll();
            }
        }

        private void SetDenom_Click(object sender, RoutedEventArgs e)
        {
            // Only a positive whole number is applied, so " 12 " trims to 12, while blank, zero or
            // non-numeric text leaves the denominator unchanged; the editor closes in every case.
            if (DataContext is CompletedStatsViewModel vm && DenomBox != null &&
                int.TryParse(DenomBox.Text?.Trim(), out var v) && v > 0)
                vm.SetDenominator(v);
            if (DenomEditor != null) DenomEditor.Visibility = Visibility.Collapsed;
        }
    }
}
