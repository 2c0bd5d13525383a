/*
 * Turns submission results and store tamper events into toasts on the main window's content grid.
 * Attach wires both handlers once per process. Each handler sends its work to the UI dispatcher
 * through RunOnUi, then looks up the host grid and builds localized text before calling
 * AchievementToast. If the main window is not a MainWindow or has no grid, the event is dropped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.Helpers.Speedrun;

/// <summary>
/// Subscribes to <see cref="SpeedrunSubmissionService"/> /
/// <see cref="SpeedrunSubmissionStore"/> events and shows toast notifications
/// at the main window. Attaching more than once is a no-op.
/// </summary>
public static class SpeedrunSubmissionNotifier
{
    /// <summary>
    /// Process-wide guard. It is set before the null checks, so a first call with null arguments
    /// still stops later calls from subscribing.
    /// </summary>
    private static bool _attached;

    public static void Attach(SpeedrunSubmissionService service, SpeedrunSubmissionStore store)
    {
        if (_attached) return;
        _attached = true;

        if (service != null)
            service.SubmissionResolved += OnResolved;
        if (store != null)
            store.Tampered += OnTampered;
    }

    private static void OnResolved(SpeedrunSubmission sub)
    {
        if (sub == null) return;
        RunOnUi(() =>
        {
            var host = (Application.Current?.MainWindow as MainWindow)?.MainContentGrid;
            if (host == null) return;

            // Any status other than Verified gets the rejection wording, the warning icon and the
            // red accent.
            bool verified = sub.Status == SpeedrunSubmissionStatus.Verified;
            string body   = L(verified ? "Speedrun_Submit_StatusVerified" : "Speedrun_Submit_StatusRejected");
            string header = L(verified ? "Speedrun_Submit_StatusVerifiedHeader" : "Speedrun_Submit_StatusRejectedHeader");
            string title  = string.IsNullOrWhiteSpace(sub.GameTitle) ? sub.CategoryName : sub.GameTitle;
            // For example, a verified run with GameTitle "Run" and CategoryName "Any%" gives "Run
            // · Any%", while a rejection with reason "Timing" gives "Run — Timing" and drops the
            // category.
            string sub2   = !verified && !string.IsNullOrWhiteSpace(sub.RejectionReason)
                ? $"{title} — {sub.RejectionReason}"
                : title + (string.IsNullOrWhiteSpace(sub.CategoryName) ? string.Empty : $" · {sub.CategoryName}");

            AchievementToast.ShowActionableToast(
                host,
                icon:            verified ? "🏁" : "⚠",
                title:           body,
                message:         sub2,
                accent:          verified ? "#00C853" : "#E34D4D",
                header:          header,
                onClick:         () => { },
                actionButtonKey: string.Empty,
                actionHref:      string.Empty,
                actionProgress:  0,
                toastCode:       "Reminders");
        });
    }

    /// <summary>
    /// The event carries no payload, so each time the store raises it the same localized warning is
    /// shown.
    /// </summary>
    private static void OnTampered()
    {
        RunOnUi(() =>
        {
            var host = (Application.Current?.MainWindow as MainWindow)?.MainContentGrid;
            if (host == null) return;
            AchievementToast.ShowActionableToast(
                host,
                icon:            "⚠",
                title:           L("Speedrun_Submit_TamperNotice"),
                message:         L("Speedrun_Submit_TamperNoticeBody"),
                accent:          "#E34D4D",
                header:          L("Speedrun_Submit_TamperNoticeHeader"),
                onClick:         () => { },
                actionButtonKey: string.Empty,
                actionHref:      string.Empty,
                actionProgress:  0,
                toastCode:       "Reminders");
        });
    }

    private static string L(string key) => LocalizationManager.Instance[key];

    /// <summary>
    /// When already on the UI thread, the action runs inline with its exceptions swallowed.
    /// Otherwise it is queued with BeginInvoke and the method returns without waiting. With no
    /// dispatcher the action never runs.
    /// </summary>
    private static void RunOnUi(Action a)
    {
        var d = Application.Current?.Dispatcher;
        if (d == null) return;
        if (d.CheckAccess()) { try { a(); } catch { /* swallow */ } }
        else
        {
            try { d.BeginInvoke(a); } catch { }
        }
    }
}
