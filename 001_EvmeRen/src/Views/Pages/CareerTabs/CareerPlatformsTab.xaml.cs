/*
 * Code-behind that only initializes the platforms tab's XAML-defined content.
 */
using System.Windows.Controls;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerPlatformsTab : UserControl
    {
        public CareerPlatformsTab()
        {
            InitializeComponent();
        }
    }
}
