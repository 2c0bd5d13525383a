using EvmeRen.Services.Social;
using System;
using System.Windows;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Subscribes a view to <see cref="ReportGate.StateChanged"/> while it is loaded and tears the
/// subscription down on <see cref="FrameworkElement.Unloaded"/>, so a closed view can't leak the
/// gate's event. Each site still supplies its own refresh body.
/// </summary>
public static class ReportGateRefresh
{
    public static void OnReportStateChanged(FrameworkElement element, Action refresh)
    {
        if (element is null || refresh is null) return;
        // One handler instance per call so the -= calls below detach exactly what was attached.
        EventHandler handler = (_, _) =>
        {
            try
            {
                // StateChanged may fire off the UI thread; refresh is marshalled onto the
                // element's dispatcher.
                if (element.Dispatcher.CheckAccess()) refresh();
                else element.Dispatcher.BeginInvoke(refresh);
            }
            catch { /* UI teardown in flight — non-fatal */ }
        };
        element.Loaded += (_, _) =>
        {
            // Attach here (not once at setup) so a view that is Unloaded and later re-Loaded
            // regains the subscription it detached on teardown.
            ReportGate.Instance.StateChanged -= handler;
            ReportGate.Instance.StateChanged += handler;
            try { refresh(); } catch { /* UI host may be mid-teardown */ }
        };
        element.Unloaded += (_, _) => ReportGate.Instance.StateChanged -= handler;
        // Loaded has already fired for a live element, so attach and refresh right away.
        if (element.IsLoaded)
        {
            ReportGate.Instance.StateChanged -= handler;
            ReportGate.Instance.StateChanged += handler;
            try { refresh(); } catch { /* UI host may be mid-teardown */ }
        }
    }
}
