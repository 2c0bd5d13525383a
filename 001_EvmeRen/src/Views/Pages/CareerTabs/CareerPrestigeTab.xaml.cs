/*
 * Switches the prestige tab between its ladder and master sub-tabs from two toggle buttons,
 * keeping the choice in the profile view model.
 */
using System.Windows;
using System.Windows.Controls;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerPrestigeTab : UserControl
    {
        public CareerPrestigeTab()
        {
            InitializeComponent();
        }

        private void SubTabLadder_Click(object sender, RoutedEventArgs e) => SetSubTab(showLadder: true);
        private void SubTabMaster_Click(object sender, RoutedEventArgs e) => SetSubTab(showLadder: false);

        /// <summary>
        /// Writes the choice only when the DataContext is the profile view model, then sets both
        /// buttons so that one of them is checked; missing named buttons are skipped.
        /// </summary>
        private void SetSubTab(bool showLadder)
        {
            if (DataContext is CareerProfilePageViewModel vm)
                vm.PrestigeSubtabShowsLadder = showLadder;
            if (SubTabLadder != null) SubTabLadder.IsChecked = showLadder;
            if (SubTabMaster != null) SubTabMaster.IsChecked = !showLadder;
        }
    }
}
