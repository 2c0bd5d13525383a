using System;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Announces a downloaded update: updates the view model, shows a toast, fetches
        /// the changelog and opens the <see cref="Views.Windows.UpdateReadyWindow"/>.
        /// </summary>
        public void ShowUpdateReadyWindow(string downloadedExePath, string version)
        {
            // Nothing happens without an installer path. The version may be empty.
            if (string.IsNullOrWhiteSpace(downloadedExePath)) return;

            try { ViewModel?.ShowUpdateReady(downloadedExePath, version); } catch { }

            // Toast so the user knows the update is ready even if the window is minimised.
            try { UpdateToastNotifier.ShowUpdateAvailable(version); } catch { /* best-effort */ }

            // Fire-and-forget. The changelog arrives later and never delays the window.
            _ = FetchAndStoreUpdateChangelogAsync(version);

            TryShowUpdateReadyPill(downloadedExePath, version);
        }

        private void TryShowUpdateReadyPill(string downloadedExePath, string version)
        {
            // At most one update window exists at a time. Its Closed handler clears the field so a
            // later update can open a new one.
            if (_updateReadyWindow != null) return;

            // Hold the window while a video download progress card is showing and
            // open it once the card hides.
            if (Controls.Games.VideoDownloadProgressCard.IsShowing)
            {
                // Only the latest path and version are kept, so several deferred updates collapse
                // into one window.
                _pendingUpdateReadyExePath = downloadedExePath;
                _pendingUpdateReadyVersion = version;
                if (!_updateReadyDeferHooked)
                {
                    // The Hidden handler is attached once for the lifetime of this window and is
                    // never removed.
                    _updateReadyDeferHooked = true;
                    Controls.Games.VideoDownloadProgressCard.Hidden += (_, _) =>
                    {
                        // The pending values are read and cleared before reopening, so one hide
                        // produces at most one window.
                        string? path = _pendingUpdateReadyExePath;
                        string? ver = _pendingUpdateReadyVersion;
                        _pendingUpdateReadyExePath = null;
                        _pendingUpdateReadyVersion = null;
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            try { Dispatcher.Invoke(() => TryShowUpdateReadyPill(path!, ver ?? string.Empty)); }
                            catch { }
                        }
                    };
                }

                return;
            }

            try
            {
                _updateReadyWindow = new Views.Windows.UpdateReadyWindow(this);
                _updateReadyWindow.Closed += (_, _) => _updateReadyWindow = null;

                // Closing the main window force-closes any open update window. This handler is
                // attached only once.
                if (!_updateReadyClosedHooked)
                {
                    _updateReadyClosedHooked = true;
                    Closed += (s, e) =>
                    {
                        try { _updateReadyWindow?.CloseHard(); } catch { }
                    };
                }

                _updateReadyWindow.Show();
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("ShowUpdateReadyWindow (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches the changelog for <paramref name="version"/> and stores it on the view model.
        /// </summary>
        private async Task FetchAndStoreUpdateChangelogAsync(string version)
        {
            try
            {
                var updateService = new EvmeRen.Services.Core.UpdateService();
                string changelog = await updateService
                    .FetchChangelogAsync(version, TimeSpan.FromSeconds(8));

                if (string.IsNullOrWhiteSpace(changelog)) return;

                try
                {
                    ViewModel?.SetUpdateChangelog(changelog);
                }
                catch { }
            }
            catch { }
        }
    }
}
