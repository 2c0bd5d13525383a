/*
 * Code-behind that only loads the tab's XAML content and holds no logic of its own.
 */
using System.Windows.Controls;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerStatsTab : UserControl
    {
        public CareerStatsTab()
        {
            InitializeComponent();
        }
    }
}
