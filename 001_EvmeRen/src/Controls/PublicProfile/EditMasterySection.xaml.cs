using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using EvmeRen.Models.Profile;

namespace EvmeRen.Controls.PublicProfile
{
    /// <summary>
    /// Mastery section of the profile editor: which parts of the mastery panel show up (rank,
    /// top percent, movement, hours, game score, CR, completion), and the style of its chart.
    /// </summary>
    public partial class EditMasterySection : UserControl
    {
        // Guards the writes that `LoadFromModel` makes when the page opens.
        private bool _loading;

        public EditMasterySection()
        {
            InitializeComponent();
            Loaded += (_, _) => LoadFromModel();
        }

        private void LoadFromModel()
        {
            _loading = true;
            try
            {
                var model = PublicProfileCustomization.Current;

                FieldRank.IsChecked = model.IsFieldVisible("Mastery.Rank");
                FieldTopPercent.IsChecked = model.IsFieldVisible("Mastery.TopPercent");
                FieldMovement.IsChecked = model.IsFieldVisible("Mastery.Movement");
                FieldHours.IsChecked = model.IsFieldVisible("Mastery.Hours");
                FieldGameScore.IsChecked = model.IsFieldVisible("Mastery.GameScore");
                FieldCr.IsChecked = model.IsFieldVisible("Mastery.Cr");
                FieldCompletion.IsChecked = model.IsFieldVisible("Mastery.Completion");

                ChartDonut.IsChecked = model.MasteryChart == ProfileChartStyle.Donut;
                ChartBars.IsChecked = model.MasteryChart == ProfileChartStyle.Bars;
                // Exactly one chip ends up checked only when the stored style is one of these
                // three; any other value leaves all three clear.
                ChartOff.IsChecked = model.MasteryChart == ProfileChartStyle.Off;
            }
            finally
            {
                _loading = false;
            }
        }

        private void Field_Click(object sender, RoutedEventArgs e)
        {
            // Programmatic IsChecked changes during load must not write back into the model.
            if (_loading) return;
            if (sender is not ToggleButton toggle) return;
            // The Tag holds the field key, such as "Mastery.Rank"; a toggle without a string Tag
            // is ignored.
            if (toggle.Tag is not string key || string.IsNullOrEmpty(key)) return;

            PublicProfileCustomization.Current.SetFieldVisible(key, toggle.IsChecked == true);
        }

        private void Chart_Click(object sender, RoutedEventArgs e)
        {
            // One style at a time: clicking a chip picks it and releases the others.
            var chip = sender as ToggleButton;
            foreach (var other in new[] { ChartDonut, ChartBars, ChartOff })
                other.IsChecked = ReferenceEquals(other, chip);

            if (_loading) return;
            // Bars and Off are tested first, so Donut is the fallback whenever neither of them is
            // checked, including when the sender is not one of the chips.
            PublicProfileCustomization.Current.MasteryChart = ChartBars.IsChecked == true ? ProfileChartStyle.Bars
                : ChartOff.IsChecked == true ? ProfileChartStyle.Off
                : ProfileChartStyle.Donut;
        }
    }
}
