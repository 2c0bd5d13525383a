using System.Windows.Controls;

namespace EvmeRen.Controls;

/// <summary>
/// The branded "Game" + "Save" wordmark — Game in the default foreground, Save in
/// the warm orange/gold #FFB300.
/// </summary>
public partial class EvmeRenWordmark : UserControl
{
    /// <summary>
    /// Renders only the XAML wordmark; there is no logic or state behind it.
    /// </summary>
    public EvmeRenWordmark()
    {
        InitializeComponent();
    }
}
