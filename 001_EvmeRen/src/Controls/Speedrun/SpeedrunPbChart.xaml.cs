using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls.Speedrun
{
    /// <summary>
    /// Chart control for personal-best progression. Layout and bindings live entirely in the
    /// XAML; the control is bound through its <see cref="System.Windows.FrameworkElement.DataContext"/>.
    /// </summary>
    public partial class SpeedrunPbChart : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// All layout and chart bindings come from XAML and the inherited DataContext.
        /// </summary>
        public SpeedrunPbChart()
        {
            InitializeComponent();
        }
    }
}
