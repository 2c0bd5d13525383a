/*
 * Handles posting an overlay message to a chosen channel and the send cooldown that follows it.
 * The selected channel key comes in through SelectChannelCommand, the broadcast client is resolved
 * from the service container, and a one-second DispatcherTimer counts the cooldown down to zero.
 * StartCooldown sets the remaining seconds and starts the timer. Each tick decrements the count
 * and stops the timer at zero, and both raise CanSend, CooldownText and CooldownActive so bound
 * controls follow the countdown. GetCurrentCoverBase64Async encodes the spotlight game's cover
 * file so it can go with a post.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.Overlay
{
    public sealed partial class InGameOverlayViewModel
    {
        public bool IsProUser
        {
            // Asks the service container on every read, so the value is current but no change
            // notification is raised for it; with no container or entitlements service it reads
            // false.
            get => App.Services?.GetService<Services.Economy.EntitlementsService>()?.IsPro ?? false;
        }

        public System.Windows.Input.ICommand SelectChannelCommand { get; private set; }

        private void SelectChannel(string key)
        {
            // Null or empty keys are ignored, so the previously selected channel stays in place.
            if (!string.IsNullOrEmpty(key)) SelectedChannelKey = key;
        }

        public bool CanSend => _cooldownRemaining <= 0;

        public string CooldownText => _cooldownRemaining > 0
            ? string.Format(LocalizationManager.Tr("Send in {0}s"), _cooldownRemaining)
            : string.Empty;

        public bool CooldownActive => _cooldownRemaining > 0;

        private void InitBroadcast()
        {
            _broadcastClient = App.Services?.GetService<OverlayBroadcastClient>();
            SelectChannelCommand = new RelayCommand(o => SelectChannel(o as string));

            // The timer is bound to the application dispatcher when one exists, so ticks run on
            // the UI thread; otherwise it uses the current thread's dispatcher. This constructor
            // does not start the timer.
            _cooldownTimer = new DispatcherTimer(DispatcherPriority.Normal,
                System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _cooldownTimer.Tick += OnCooldownTick;
        }

        private void DisposeBroadcast()
        {
            try
            {
                if (_cooldownTimer != null)
                {
                    _cooldownTimer.Stop();
                    _cooldownTimer.Tick -= OnCooldownTick;
                }
            }
            catch { }
        }

        private void StartCooldown(int seconds)
        {
            // Clamps to at least one second, so a zero or negative retry value still produces a
            // visible countdown.
            if (seconds < 1) seconds = 1;
            _cooldownRemaining = seconds;
            Raise(nameof(CanSend));
            Raise(nameof(CooldownText));
            Raise(nameof(CooldownActive));
            _cooldownTimer?.Start();
        }

        private void OnCooldownTick(object sender, EventArgs e)
        {
            // Counts down by one per tick. For example, StartCooldown(30) reaches zero after 30
            // ticks; the timer then stops and CanSend turns true.
            if (_cooldownRemaining > 0) _cooldownRemaining--;
            if (_cooldownRemaining <= 0)
            {
                _cooldownRemaining = 0;
                _cooldownTimer?.Stop();
            }
            Raise(nameof(CanSend));
            Raise(nameof(CooldownText));
            Raise(nameof(CooldownActive));
        }

        private async Task<string> GetCurrentCoverBase64Async()
        {
            try
            {
                // A PC game in the spotlight takes precedence; the retro box-front path is used
                // only when there is no PC game.
                string path = null;
                var g = CurrentGame;
                if (g != null)
                    path = g.CoverImagePath;
                else
                {
                    var rg = CurrentRetroGame;
                    if (rg != null) path = rg.Media?.BoxFront;
                }

                // A blank or missing path yields null, and the post then goes out without a cover.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;

                byte[] bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
                // Empty files and files over 8,000,000 bytes are skipped. A read error also ends
                // in null rather than failing the post.
                if (bytes.Length == 0 || bytes.Length > 8000000) return null; 
                return Convert.ToBase64String(bytes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a channel key to the label used in the success message. Unknown keys fall back to
        /// the same label as "bragging".
        /// </summary>
        private static string ChannelLabel(string key) => key switch
        {
            "bragging" => "#bragging-rights",
            "general" => "#general-chat",
            "gamehelp" => "#game-help",
            "pro_chat" => "#pro-chat",
            "pro_bragging" => "#pro-bragging-rights",
            "pro_gamehelp" => "#pro-game-help",
            _ => "#bragging-rights"
        };

        /// <summary>
        /// Defaults to "bragging"; SendReplyAsync also substitutes "bragging" if this is set to
        /// null or empty.
        /// </summary>
        public string SelectedChannelKey { get; set; } = "bragging";
    }
}
