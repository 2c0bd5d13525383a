using System.Windows.Controls;

namespace EvmeRen.Controls;

/// <summary>
/// The Metacritic mark as a reusable visual.
/// </summary>
public partial class MetacriticLogo : UserControl
{
    /// <summary>
    /// The mark is drawn entirely by the XAML; the class holds no logic.
    /// </summary>
    public MetacriticLogo()
    {
        InitializeComponent();
    }
}
