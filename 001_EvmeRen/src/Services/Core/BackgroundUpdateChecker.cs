/*
 * Polls for a newer release on a background-priority dispatcher timer every two minutes. On each
 * tick it fetches the remote version and asks the update service whether it is newer. If it is, it
 * downloads the installer and then reports the path and version to the optional callback. The
 * `_busy` and `_downloaded` flags let `Start` be called at any time while ensuring that at most
 * one check runs at once and at most one download is ever reported.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Services;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Periodically checks for updates in the background.
    /// When a new version is found, downloads it silently and notifies via callback.
    /// </summary>
    public sealed class BackgroundUpdateChecker
    {
        private readonly DispatcherTimer _timer;
        private readonly UpdateService _updateService;
        private readonly Action<string, string> _onUpdateDownloaded; // (msiPath, remoteVersion)
        /// <summary>
        /// Stays true across the awaits, so a tick that fires while an earlier check is still
        /// waiting on the network returns at once instead of starting a second download.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// One-way latch: once a download succeeds, every later tick is ignored, even if the timer
        /// is restarted.
        /// </summary>
        private bool _downloaded;

        private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(2);

        public BackgroundUpdateChecker(UpdateService updateService, Action<string, string> onUpdateDownloaded = null)
        {
            _updateService = updateService;
            _onUpdateDownloaded = onUpdateDownloaded;

            _timer = UiTimer.Create(CheckInterval, DispatcherPriority.Background);
            _timer.Tick += OnTimerTick;
        }

        public void Start()
        {
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        private async void OnTimerTick(object sender, EventArgs e)
        {
            if (_busy || _downloaded)
                return;

            _busy = true;
            try
            {
                string remoteVersion = await _updateService.FetchRemoteVersionAsync(TimeSpan.FromSeconds(5));
                // A null version means the fetch failed or timed out; the next tick tries again.
                if (remoteVersion == null || !_updateService.IsNewerVersion(remoteVersion))
                    return;

                // Download silently
                string msiPath = await _updateService.DownloadUpdateAsync(null, CancellationToken.None);
                if (string.IsNullOrEmpty(msiPath))
                    return;

                // The latch is set and the timer stopped before the callback runs, so a callback
                // that throws cannot cause a repeat download.
                _downloaded = true;
                _timer.Stop();

                try
                {
                    _onUpdateDownloaded?.Invoke(msiPath, remoteVersion);
                }
                catch
                {
                    // never crash from the notification callback
                }
            }
            catch
            {
                // never crash from background checks
            }
            finally
            {
                // Runs on every exit path, including the early returns, so a failed check never
                // blocks later ticks.
                _busy = false;
            }
        }
    }
}
