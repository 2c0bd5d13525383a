using System.Windows;
using System.Windows.Input;

namespace EvmeRen.Views;

/// <summary>The host's entries into a Pulse section: a header filter, and focus on the deals or free-games strip.</summary>
public partial class PulsePage
{
    /// <summary>Selects a header filter by token, as a click on its pill would.</summary>
    public void SelectFilterFromOutside(string token)
    {
        try { PulseHeader.SelectFilter(token); } catch { }
    }

    public void FocusDealsContainer() => FocusContainer(DealStrip);

    public void FocusFreeGamesContainer() => FocusContainer(FreeGamesStrip);

    // Brings the section into view and moves keyboard focus to its first item.
    private static void FocusContainer(FrameworkElement? container)
    {
        if (container == null) return;
        try
        {
            container.BringIntoView();
            container.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
        catch { }
    }
}
