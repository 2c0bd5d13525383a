/*
 * Code-behind that only initializes the XAML-defined platforms cards view.
 */
using System.Windows.Controls;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerPlatformsCardsView : UserControl
    {
        public CareerPlatformsCardsView()
        {
            InitializeComponent();
        }
    }
}
