/*
 * Switches the per-year chart between modes. A toggle button's string Tag goes to the view model's
 * SetYearChartMode. Then both buttons are repainted with shared frozen brushes, so the chosen mode
 * looks active. The games button starts active.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.ViewModels.Completed;

namespace EvmeRen.Views.Pages.Completed
{
   /// <summary>
   /// Charts tab: the per-year bar chart, toggled between games finished and average rating
   /// through the shared chart VM.
   /// </summary>
   public partial class CompletedChartsTab : System.Windows.Controls.UserControl
    {
        public CompletedChartsTab()
        {
            InitializeComponent();
            // Only repaints the buttons for "count"; no mode is sent to the view model here.
            Loaded += (_, _) => UpdateYearToggleVisuals("count");
        }

        private static readonly Brush ActiveBg = Make("#242428");
        private static readonly Brush ActiveFg = Make("#FFFFFF");
        private static readonly Brush InactiveBg = Make("#161616");
        private static readonly Brush InactiveFg = Make("#AAAAAA");
        /// <summary>
        /// Frozen brushes are read-only, which lets these static instances be shared by every tab.
        /// </summary>
        private static Brush Make(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }

        private void YearMode_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is CompletedChartsViewModel vm && sender is Button b && b.Tag is string mode)
            {
                vm.SetYearChartMode(mode);
                UpdateYearToggleVisuals(mode);
            }
        }

        private void UpdateYearToggleVisuals(string mode)
        {
            if (YearModeGames == null || YearModeRating == null) return;
            // Any mode but "avgRating" (compared ignoring case) lights the games button, so an
            // unknown tag does too.
            bool games = !string.Equals(mode, "avgRating", System.StringComparison.OrdinalIgnoreCase);
            YearModeGames.Background = games ? ActiveBg : InactiveBg;
            YearModeGames.Foreground = games ? ActiveFg : InactiveFg;
            YearModeRating.Background = games ? InactiveBg : ActiveBg;
            YearModeRating.Foreground = games ? InactiveFg : ActiveFg;
        }
    }
}
