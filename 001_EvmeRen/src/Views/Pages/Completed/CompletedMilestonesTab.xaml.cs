using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Views.Pages.Completed
{
    /// <summary>
    /// Milestones tab; its content is defined and bound entirely in XAML.
    /// </summary>
    public partial class CompletedMilestonesTab : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// There is no code-behind logic because the content is defined and bound entirely in XAML.
        /// </summary>
        public CompletedMilestonesTab()
        {
            InitializeComponent();
        }
    }
}
