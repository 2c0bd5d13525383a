/*
 * Code-behind for a user control whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace EvmeRen.Controls.Social
{
    public partial class FriendsDockPanel : UserControl
    {
        public FriendsDockPanel()
        {
            InitializeComponent();
        }
    }
}
