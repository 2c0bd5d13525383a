using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Services.Core;

namespace EvmeRen.Controls
{
    /// <summary>
    /// The one-time card that celebrates a page the user now has: its name and what it does. It
    /// only informs; it grants and unlocks nothing. Waits for its turn in the popup queue.
    /// </summary>
    public partial class PageUpgradeOverlay : UserControl
    {
        private const string TurnId = "PageUpgrade";
        private const int ZIndex = 99030;
        private TaskCompletionSource<bool>? _closed;

        public PageUpgradeOverlay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the card when its turn comes and <paramref name="stillRelevant"/> holds then.
        /// True when it was shown (the task ends once it is closed), false when it was skipped.
        /// </summary>
        public static Task<bool> PresentAsync(string name, string description, Func<bool>? stillRelevant)
        {
            var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            PopupTrafficController.RequestTurn(TurnId, () =>
            {
                PageUpgradeOverlay? card = null;
                try
                {
                    bool relevant = true;
                    try { relevant = stillRelevant?.Invoke() ?? true; } catch { relevant = false; }
                    card = relevant ? new PageUpgradeOverlay() : null;
                    if (card == null || !OverlayHost.Mount(card, ZIndex))
                    {
                        PopupTrafficController.ReleaseTurn(TurnId);
                        result.TrySetResult(false);
                        return;
                    }
                    card.PageNameText.Text = name ?? string.Empty;
                    card.DescriptionText.Text = description ?? string.Empty;
                    card._closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    card.Visibility = Visibility.Visible;
                    card._closed.Task.ContinueWith(_ => result.TrySetResult(true), TaskScheduler.Default);
                }
                catch (Exception ex)
                {
                    EvmeRen.Helpers.CrashLogger.Breadcrumb("PageUpgradeOverlay.Open (suppressed): " + ex.Message);
                    try { if (card != null) OverlayHost.Unmount(card); } catch { }
                    PopupTrafficController.ReleaseTurn(TurnId);
                    result.TrySetResult(false);
                }
            });
            return result.Task;
        }

        private void Continue_Click(object sender, RoutedEventArgs e) => Finish();
        private void Scrim_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => Finish();

        private void Finish()
        {
            if (_closed == null) return;
            Visibility = Visibility.Collapsed;
            try { OverlayHost.Unmount(this); } catch { }
            PopupTrafficController.ReleaseTurn(TurnId);
            _closed.TrySetResult(true);
            _closed = null;
        }
    }
}
