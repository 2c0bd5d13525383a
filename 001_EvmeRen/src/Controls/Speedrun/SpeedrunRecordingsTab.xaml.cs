using System.Windows.Controls;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.Controls.Speedrun
{
    /// <summary>
    /// Recordings browser tab - pure layout with no code-behind logic; everything it shows comes
    /// from the view model it is bound to.
    /// </summary>
    public partial class SpeedrunRecordingsTab : UserControl
    {
        /// <summary>
        /// Only initialises the XAML. Content comes entirely from the bound view model.
        /// </summary>
        public SpeedrunRecordingsTab()
        {
            InitializeComponent();
        }
    }
}
