/*
 * Code-behind that only initializes the XAML-defined platforms hub view.
 */
using System.Windows.Controls;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerPlatformsHubView : UserControl
    {
        public CareerPlatformsHubView()
        {
            InitializeComponent();
        }
    }
}
