/*
 * Code-behind that only loads this overview layout's XAML-defined content.
 */
using System.Windows.Controls;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerOverviewLayout1 : UserControl
    {
        public CareerOverviewLayout1()
        {
            InitializeComponent();
        }
    }
}
