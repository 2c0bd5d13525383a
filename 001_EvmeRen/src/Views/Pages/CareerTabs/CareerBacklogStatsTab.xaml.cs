/*
 * Code-behind for the backlog stats tab user control, which only loads its XAML markup.
 */
using System.Windows.Controls;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerBacklogStatsTab : UserControl
    {
        public CareerBacklogStatsTab()
        {
            InitializeComponent();
        }
    }
}
