/*
 * Code-behind that only initializes the overview tab's XAML-defined content.
 */
using System.Windows.Controls;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerOverviewTab : UserControl
    {
        public CareerOverviewTab()
        {
            InitializeComponent();
        }
    }
}
