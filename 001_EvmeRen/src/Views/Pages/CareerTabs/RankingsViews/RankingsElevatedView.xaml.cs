/*
 * Code-behind that only loads the Elevated rankings layout from its XAML.
 */
using System.Windows.Controls;

namespace EvmeRen.Views.Pages.CareerTabs.RankingsViews
{
    public partial class RankingsElevatedView : UserControl
    {
        public RankingsElevatedView()
        {
            InitializeComponent();
        }
    }
}
