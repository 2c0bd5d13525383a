/*
 * Code-behind for a goal coaching card that sets a new GoalCoachingViewModel as its DataContext,
 * so it does not inherit the parent's context.
 */
using System.Windows.Controls;
using EvmeRen.ViewModels.Career;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerGoalCoachingCard : UserControl
    {
        public CareerGoalCoachingCard()
        {
            InitializeComponent();
            // Standalone — create its own view model.
            DataContext = new GoalCoachingViewModel();
        }
    }
}
