/*
 * Code-behind for the achievements tab user control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerAchievementsTab : UserControl
    {
        public CareerAchievementsTab() { InitializeComponent(); }
    }
}
