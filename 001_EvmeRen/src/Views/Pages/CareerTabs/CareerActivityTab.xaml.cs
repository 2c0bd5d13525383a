/*
 * Code-behind for the activity tab user control, which only loads its XAML markup.
 */
using System.Windows.Controls;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerActivityTab : UserControl
    {
        public CareerActivityTab()
        {
            InitializeComponent();
        }
    }
}
