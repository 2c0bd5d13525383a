using System.Windows.Controls;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Views.Pages;

/// <summary>
/// Career's Records &amp; Milestones tab: one card per library game with its tracked playtime. The
/// career page reloads it (<see cref="MilestonesPageViewModel.LoadAsync"/>) each time the tab is shown.
/// </summary>
public partial class MilestonesPage : UserControl
{
    public MilestonesPage()
    {
        InitializeComponent();
        DataContext = new MilestonesPageViewModel();
    }
}
