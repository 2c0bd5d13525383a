using System.Windows;

namespace EvmeRen.Controls.Speedrun
{
    /// <summary>
    /// Stage timer tab with an upgrade button that opens the main window's Pro page. Otherwise
    /// pure layout.
    /// </summary>
    public partial class SpeedrunStageTab : System.Windows.Controls.UserControl
    {
        public SpeedrunStageTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Delegates to the main window's Pro page handler. It does nothing when the main window is
        /// not a MainWindow.
        /// </summary>
        private void StageProUpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            try { (System.Windows.Application.Current?.MainWindow as MainWindow)?.Pro_Click(null, null); }
            catch { }
        }
    }
}
