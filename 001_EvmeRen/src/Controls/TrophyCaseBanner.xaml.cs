/*
 * Code-behind for a user control that only loads its markup.
 */
using System.Windows.Controls;

namespace EvmeRen.Controls;

public partial class TrophyCaseBanner : System.Windows.Controls.UserControl {
    public TrophyCaseBanner() {
        this.InitializeComponent();
    }
}
