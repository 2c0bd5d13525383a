using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls.Speedrun
{
    /// <summary>
    /// Segment editor table - pure layout with no code-behind logic, bound to the splits editor
    /// view model it is hosted with.
    /// </summary>
    public partial class SpeedrunSegmentTable : UserControl
    {
        /// <summary>
        /// Only initialises the XAML. It binds to the hosting editor's view model.
        /// </summary>
        public SpeedrunSegmentTable()
        {
            InitializeComponent();
        }
    }
}
