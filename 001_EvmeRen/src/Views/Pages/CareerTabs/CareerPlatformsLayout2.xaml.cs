/*
 * Code-behind that only initializes this platforms layout's XAML-defined content.
 */
using System.Windows.Controls;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerPlatformsLayout2 : UserControl
    {
        public CareerPlatformsLayout2()
        {
            InitializeComponent();
        }
    }
}
