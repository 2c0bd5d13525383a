using System.Windows;
using System.Windows.Controls;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.Controls.Speedrun
{
    /// <summary>Setup wizard <see cref="UserControl"/> for placement inside window containers;
    /// pure layout bound to <see cref="SpeedrunSetupWizardViewModel"/>.</summary>
    public partial class SpeedrunSetupWizard : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Only initialises the XAML. It is driven by the setup wizard view model.
        /// </summary>
        public SpeedrunSetupWizard()
        {
            InitializeComponent();
        }
    }
}
