using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls;

/// <summary>
/// The single place that hosts every full-window celebration overlay.
///
/// WHY THIS EXISTS: an overlay mounted on a *local* panel renders *inside*
/// that panel's border/clip, so it draws within that page instead of
/// across the whole window.
///
/// THE RULE: a full-window overlay is a sibling added to MainWindow's own
/// MainContentGrid and stretched across its columns/rows. That host is the
/// visual root every page sits in, so the element is always
/// window-spanning.
///
/// Usage: build the overlay as a normal element, call Mount() to show it,
/// and Unmount() to remove it.
/// </summary>
public static class OverlayHost
{
    public static Panel? ResolveHost()
    {
        try
        {
            // Anything other than MainWindow as the main window, or no running application,
            // resolves to no host.
            return (System.Windows.Application.Current?.MainWindow as MainWindow)?.MainContentGrid;
        }
        catch
        {
            // Any failure while resolving the host is treated as "no host", so callers only need a
            // null check.
            return null;
        }
    }

    /// <summary>
    /// Put <paramref name="card"/> on the host, stretched across every
    /// column/row so its scrim spans the whole window. Re-parents safely
    /// if the element was previously mounted somewhere else. Returns
    /// false if the host is unavailable.
    /// </summary>
    public static bool Mount(FrameworkElement card, int zIndex)
    {
        if (card == null) return false;
        var host = ResolveHost();
        if (host == null) return false;

        try
        {
            // Never orphan a still-open overlay: drop it from any old parent.
            if (card.Parent is Panel oldParent)
            {
                // Already on this host: only the layer order changes, since removing and re-adding
                // would reset its place among the host's children.
                if (ReferenceEquals(oldParent, host))
                {
                    // Only the z-index is refreshed here, so alignment, row, column and span keep
                    // whatever was set on the first mount.
                    Panel.SetZIndex(card, zIndex);
                    return true;
                }
                oldParent.Children.Remove(card);
            }

            Panel.SetZIndex(card, zIndex);
            card.HorizontalAlignment = HorizontalAlignment.Stretch;
            card.VerticalAlignment = VerticalAlignment.Stretch;
            host.Children.Add(card);

            Grid.SetRow(card, 0);
            Grid.SetColumn(card, 0);

            // Attached RowSpan/ColumnSpan default to 1, so an overlay would
            // otherwise cover only the first row/column. Span every defined
            // track so the overlay always covers the whole hosted grid.
            var rowSpan = Grid.GetRowSpan(host);
            var colSpan = Grid.GetColumnSpan(host);
            Grid.SetRowSpan(card, rowSpan > 0 ? rowSpan : 1);
            Grid.SetColumnSpan(card, colSpan > 0 ? colSpan : 1);
            if (host is Grid g)
            {
                int rows = g.RowDefinitions.Count;
                int cols = g.ColumnDefinitions.Count;
                // Only a grid with more than one row or column definition overrides the span; a
                // grid with none keeps the span from above, which is enough for its single
                // implicit track.
                if (rows > 1) Grid.SetRowSpan(card, rows);
                if (cols > 1) Grid.SetColumnSpan(card, cols);
            }
            return true;
        }
        catch
        {
            // Any exception during mounting is reported as false rather than thrown to the caller.
            return false;
        }
    }

    /// <summary>
    /// Remove a previously Mounted overlay. Safe to call when nothing is
    /// mounted or the element was never mounted here.
    /// </summary>
    public static void Unmount(FrameworkElement card)
    {
        if (card == null) return;
        try
        {
            // Both checks fail for an element that was never mounted or has a non-panel parent, so
            // the call does nothing for it.
            if (card.Parent is Panel parent && parent.Children.Contains(card))
                parent.Children.Remove(card);
        }
        catch { }
    }


    // Celebration overlays (99020-99030) sit below the floating
    // Discord toasts (999999200 / 999999250 / 999999260).
    public const int ZProWelcome = 99020;
    public const int ZStipendReward = 99021;
    public const int ZPageUpgrade = 99022;
    public const int ZRetroImportComplete = 99023;
    public const int ZNewGames = 99024;
    public const int ZRestoreProgress = 99025;
    public const int ZPurchase = 99026;
    public const int ZAfterActionReport = 99027;
    public const int ZRigSharePreview = 99028;
    public const int ZSetComplete = 99029;
    public const int ZBenchmark = 99030;

    public const int ZDiscordPost = 999999200;
    public const int ZGameInvite = 999999250;
    public const int ZInviteSent = 999999260;
}
