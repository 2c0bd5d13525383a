/*
 * Shows an in-app reading-reward toast for an article by reusing the achievement toast control in
 * the main window's content grid. The text and badge art are built on the calling thread, and the
 * display then runs on the WPF dispatcher. Every failure is swallowed, so a toast never interrupts
 * the caller.
 */
using System;
using System.Windows;
using EvmeRen.Controls;
using EvmeRen.Controls.Pulse;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Services.Pulse
{
    public static class PulseReadRewardToast
    {
        public static void Show(string articleId, string sourceName)
        {
            try
            {
                string chip = PulseReadRewardCalculator.ChipText(articleId);
                // Articles with no reward produce no toast.
                if (string.IsNullOrWhiteSpace(chip)) return;
                string source = (sourceName ?? string.Empty).Trim();
                string title = string.Format(Tr("You earned {0}"), chip);
                // Without a source name, the body uses generic wording.
                string body = source.Length > 0 ? string.Format(Tr("For reading on {0}"), source) : Tr("For reading this story");
                string art = PulseSourceBadge.ArtPathFor(source);
                var dispatcher = Application.Current?.Dispatcher;
                // With no running application there is nowhere to show the toast.
                if (dispatcher == null) return;
                Action show = () =>
                {
                    try
                    {
                        // The toast appears only if the main window is a MainWindow whose
                        // MainContentGrid is a Grid; otherwise nothing is shown.
                        if (Application.Current?.MainWindow is not MainWindow window) return;
                        if (window.MainContentGrid is not System.Windows.Controls.Grid host) return;
                        AchievementToast.ShowAchievementToast(host, string.Empty, title, body, "#00C853", kind: Tr("READING REWARD"), rewardImagePath: art);
                    }
                    catch { }
                };
                // On the UI thread the toast runs at once. From any other thread it is queued
                // without waiting, so Show returns before the toast appears.
                if (dispatcher.CheckAccess()) show();
                else dispatcher.BeginInvoke(show);
            }
            catch { }
        }

        private static string Tr(string english)
        {
            string r = LocalizationManager.Tr(english);
            return string.IsNullOrEmpty(r) ? english : r;
        }
    }
}
