using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers;

namespace EvmeRen.Controls;

/// <summary>
/// The trophy "earned" badge: an outer <c>Ring</c> and an inner disc, each with
/// its own per-instance scale transform (<c>RingScale</c> / <c>DiscScale</c>).
/// </summary>
public partial class EarnedCheckBadge : UserControl
{
    /// <summary>
    /// This badge has no code-side behaviour; RingScale and DiscScale are set up in the XAML.
    /// </summary>
    public EarnedCheckBadge()
    {
        InitializeComponent();
    }
}
