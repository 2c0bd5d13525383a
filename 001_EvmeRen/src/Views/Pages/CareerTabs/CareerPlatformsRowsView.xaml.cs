/*
 * Code-behind that only initializes the XAML-defined platforms rows view.
 */
using System.Windows.Controls;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerPlatformsRowsView : UserControl
    {
        public CareerPlatformsRowsView()
        {
            InitializeComponent();
        }
    }
}
