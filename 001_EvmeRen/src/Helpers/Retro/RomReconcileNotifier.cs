/*
 * Routes the reconcile service's added, missing and renamed ROM events to the UI. Attach
 * subscribes once per process. Added and missing batches are moved onto the WPF dispatcher and
 * shown as toasts in the main window's content grid. Renames skip the toast and go straight to
 * OpenModal, which the added toast's click also calls with the same items; the missing toast's
 * click does nothing. OpenModal takes its catalog and art resolver from App.Services and shows the
 * reconcile dialog owned by the main window.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvmeRen.Controls;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels.Retro;

namespace EvmeRen.Helpers.Retro
{
    /// <summary>
    /// Bridges the ROM directory watcher to the achievement toast + the reconcile popup.
    /// Added ROMs raise an actionable toast whose click opens the
    /// <see cref="EvmeRen.Views.Dialogs.RomReconcileModal"/>; renames open the modal directly;
    /// missing ROMs only raise a notification toast.
    /// </summary>
    public static class RomReconcileNotifier
    {
        private static bool _attached;

        /// <summary>
        /// Wire the reconcile service's detection events. Idempotent — only attaches once
        /// even if called repeatedly.
        /// </summary>
        public static void Attach(IRomWatchReconciliationService service)
        {
            // The static flag turns any later Attach into a no-op, even one given a different
            // service, so handlers are never subscribed twice and each batch raises one toast.
            if (service == null || _attached) return;
            _attached = true;

            // InvokeAsync queues the handler onto the UI thread because the event can be raised on
            // another thread; when Application.Current is null the batch is dropped.
            service.AddsDetected += (_, r) => Application.Current?.Dispatcher.InvokeAsync(() => OnAdds(r.Items));
            service.MissingDetected += (_, r) => Application.Current?.Dispatcher.InvokeAsync(() => OnMissing(r.Items));
            // No dispatcher hop is needed here because OpenModal makes its own synchronous
            // Dispatcher.Invoke call.
            service.RenamesDetected += (_, r) => OpenModal(RomReconcileKind.Renamed, r.Items);
        }

        private static void OnAdds(IReadOnlyList<RomReconcileItem> items)
        {
            if (items == null || items.Count == 0) return;
            // Without a MainWindow content grid there is nowhere to host the toast, so the batch
            // is dropped silently.
            var panel = MainContentPanel(); if (panel == null) return;

            int n = items.Count;
            var title = items.First().Game.Title;
            // With three items whose first title is "Zelda" this gives "Zelda +2 more"; a single
            // item shows just its title.
            var line = n > 1 ? $"{title} +{n - 1} more" : title;
            var cover = FirstRomCover(items);
            AchievementToast.ShowActionableToast(panel, "📁", $"{n} ROM(s) added", line, "#00C853",
                "ROMS ADDED", () => OpenModal(RomReconcileKind.Added, items), cover, "", 0, "Reminders");
        }

        private static void OnMissing(IReadOnlyList<RomReconcileItem> items)
        {
            if (items == null || items.Count == 0) return;
            var panel = MainContentPanel(); if (panel == null) return;

            int n = items.Count;
            var title = items.First().Game.Title;
            var line = n > 1 ? $"{title} +{n - 1} more" : title;
            var cover = FirstRomCover(items);
            // Toast notify-only: no auto-apply, no library removal.
            AchievementToast.ShowActionableToast(panel, "🗑", $"{n} ROM(s) removed", line, "#E34D4D",
                "FILES DELETED ON DISK", () => { },
                cover, "", 0, "Reminders");
        }

        /// <summary>First ROM's box-art; logo fallback when empty.</summary>
        private static string FirstRomCover(IReadOnlyList<RomReconcileItem> items)
        {
            try
            {
                // Only the first item's box front is tried; a null list, game or media falls
                // through to the logo.
                var box = items is { Count: > 0 } ? items[0].Game?.Media?.BoxFront : null;
                var cover = EvmeRen.Helpers.Achievements.AchievementIconMapper.FirstUsableCover(new[] { box });
                return string.IsNullOrEmpty(cover) ? "pack://application:,,,/img/ssbuttonlogo_blended.png" : cover;
            }
            catch { return "pack://application:,,,/img/ssbuttonlogo_blended.png"; }
        }

        /// <summary>Host panel for the toasts: the main window's content grid.</summary>
        private static Panel? MainContentPanel()
        {
            var main = Application.Current?.MainWindow as MainWindow;
            return main?.MainContentGrid;
        }

        private static void OpenModal(RomReconcileKind kind, IReadOnlyList<RomReconcileItem> items)
        {
            if (items == null || items.Count == 0) return;
            var app = Application.Current; if (app == null) return;

            // Invoke blocks the caller until the delegate returns, and ShowDialog holds it open
            // until the dialog closes, so the thread that raised a rename event waits for the
            // user.
            app.Dispatcher.Invoke(() =>
            {
                try
                {
                    var catalog = App.Services.GetService<RetroPlatformCatalog>();
                    var resolver = App.Services.GetService<IConsoleArtResolver>();
                    // A missing catalog or resolver returns without logging, while an exception is
                    // recorded as a breadcrumb.
                    if (catalog == null || resolver == null) return;

                    var vm = new RomReconcileModalViewModel(kind, items, catalog, resolver);
                    var modal = new EvmeRen.Views.Dialogs.RomReconcileModal(vm) { Owner = app.MainWindow };
                    modal.ShowDialog();
                }
                catch (System.Exception ex)
                {
                    CrashLogger.Breadcrumb($"RomReconcileNotifier open modal failed: {ex.Message}");
                }
            });
        }
    }
}
