using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Views
{
    /// <summary>
    /// A slick popup that appears at the bottom-right corner of the main window
    /// to show points awarded when a task is completed.
    /// Supports multiple simultaneous popups stacked vertically.
    /// </summary>
    public partial class PointsEarnedPopup : Window
    {
        /// <summary>
        /// Awards that arrive while five popups are already on screen wait here in arrival order.
        /// They are taken out one at a time, each time a popup closes.
        /// </summary>
        private static readonly ConcurrentQueue<PointsAwardedEventArgs> _pendingPopups = new();
        /// <summary>
        /// Index in this list decides stack height: index 0 sits at the bottom edge of the main
        /// window and later entries sit higher. Touch it only under _popupLock.
        /// </summary>
        private static readonly List<PointsEarnedPopup> _activePopups = new();
        private static readonly object _popupLock = new();

        // Batch mode: accumulates points from rapid awards so the player
        // sees one summary popup instead of a flood of individual ones.
        private static bool _isBatchMode = false;
        /// <summary>
        /// The batch fields are plain statics with no lock, so BeginBatch, AccumulateBatch and
        /// EndBatch are expected to be called from one thread.
        /// </summary>
        private static string _batchActivityName = string.Empty;
        private static long _batchGameScore = 0;
        private static long _batchWallet = 0;
        private static long _batchXP = 0;
        private static int _batchCount = 0;

        private const int ToastSpacing = 10; // Gap between stacked popups

        public PointsEarnedPopup()
        {
            InitializeComponent();
        }

        private void PositionBottomRight()
        {
            var mainWindow = System.Windows.Application.Current.MainWindow;
            if (mainWindow == null) return;

            // Set Owner so popup raises/activates with the main window
            try { Owner = mainWindow; } catch { }

            // Calculate vertical offset based on existing popups
            int verticalOffset = 0;
            lock (_popupLock)
            {
                // Works only after this window has been added to _activePopups; otherwise IndexOf
                // returns -1 and the popup is pushed below the main window. With Height 150 the
                // step is 160, so the third popup sits 320 above the bottom.
                verticalOffset = _activePopups.IndexOf(this) * ((int)Height + ToastSpacing);
            }

            // Uses ActualWidth/ActualHeight of the main window, so its layout must already have
            // run for the corner to be right.
            Left = mainWindow.Left + mainWindow.ActualWidth - Width;
            Top = mainWindow.Top + mainWindow.ActualHeight - Height - verticalOffset;
        }

        /// <summary>
        /// Repositions all active popups after one is removed
        /// </summary>
        private static void RepositionAllPopups()
        {
            var mainWindow = System.Windows.Application.Current.MainWindow;
            if (mainWindow == null) return;

            lock (_popupLock)
            {
                for (int i = 0; i < _activePopups.Count; i++)
                {
                    var popup = _activePopups[i];
                    // Same formula as PositionBottomRight, so after a removal each survivor drops
                    // into the slot of its new index.
                    int verticalOffset = i * ((int)popup.Height + ToastSpacing);
                    popup.Left = mainWindow.Left + mainWindow.ActualWidth - popup.Width;
                    popup.Top = mainWindow.Top + mainWindow.ActualHeight - popup.Height - verticalOffset;
                }
            }
        }

        private void ShowWithData(PointsAwardedEventArgs args)
        {
            // Populate UI
            ActivityNameText.Text = Helpers.Localization.LocalizationManager.Tr(args.ActivityName);

            // Game Score earned
            if (args.GameScoreAwarded > 0)
            {
                GameScoreEarnedText.Text = $"{args.GameScoreAwarded} GS";
                GameScoreEarnedPanel.Visibility = Visibility.Visible;
            }
            else
            {
                GameScoreEarnedPanel.Visibility = Visibility.Collapsed;
            }

            // XP earned
            if (args.XPAwarded > 0)
            {
                XPEarnedText.Text = $"{args.XPAwarded} XP";
                XPEarnedPanel.Visibility = Visibility.Visible;
            }
            else
            {
                XPEarnedPanel.Visibility = Visibility.Collapsed;
            }

            // Wallet earned
            WalletEarnedText.Text = $"{args.WalletAwarded} CR";

            // Current balances
            CurrentGameScoreText.Text = string.Format(
                Helpers.Localization.LocalizationManager.Tr("GameScore: {0} GS"),
                args.GameScore.ToString("N0"));
            CurrentWalletText.Text = string.Format(
                Helpers.Localization.LocalizationManager.Tr("Wallet: {0}{1}"),
                args.WalletBalance.ToString("N0"),
                " CR");

            // Add to active popups before showing
            lock (_popupLock)
            {
                // Must come before PositionBottomRight, which reads this popup's index from the
                // list.
                _activePopups.Add(this);
            }

            // Position and show
            PositionBottomRight();
            // The window is declared with ShowActivated false, so showing it does not take focus
            // from the main window.
            Show();

            // Start slide-in animation
            var slideIn = (Storyboard)FindResource("SlideInAnimation");
            slideIn.Begin();
        }

        private void DismissPopup()
        {
            try
            {
                var fadeOut = (Storyboard)FindResource("FadeOutAnimation");
                // Removal, Close and refilling from the queue wait until the fade ends, so the
                // slot stays taken while the popup fades. A second click before then starts
                // another fade and adds another handler.
                fadeOut.Completed += (s, e) =>
                {
                    lock (_popupLock)
                    {
                        _activePopups.Remove(this);
                    }
                    Close();

                    // Reposition remaining popups to fill the gap
                    RepositionAllPopups();

                    // Process any pending popups in the queue
                    ShowNextInQueue();
                };
                fadeOut.Begin();
            }
            catch
            {
                // If the animation can't be started, the popup is removed at once so its slot and
                // the queue still move on.
                lock (_popupLock)
                {
                    _activePopups.Remove(this);
                }
                Close();

                // Reposition remaining popups to fill the gap
                RepositionAllPopups();

                // Process any pending popups in the queue
                ShowNextInQueue();
            }
        }

        private void MainBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DismissPopup();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DismissPopup();
        }

        /// <summary>
        /// Checks the pending queue and displays the next popup if slots are available
        /// </summary>
        private static void ShowNextInQueue()
        {
            // Invoke runs on the UI thread and blocks the caller until done. If
            // Application.Current is null, nothing is dequeued.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                lock (_popupLock)
                {
                    // Limit concurrent popups to prevent flooding
                    if (_activePopups.Count >= 5) return;

                    // Only one queued award is shown per closed popup, which keeps the count at
                    // five or below.
                    if (_pendingPopups.TryDequeue(out var args))
                    {
                        var popup = new PointsEarnedPopup();
                        popup.ShowWithData(args);
                    }
                }
            });
        }

        /// <summary>
        /// Creates and shows the popup
        /// </summary>
        public static void ShowPointsEarned(PointsAwardedEventArgs args)
        {
            // Skip popup for purchases and for awards with nothing earned.
            if (args.IsPurchase) return;
            // XP alone does not count as earning. An award with only XP is dropped here, but a
            // batch summary with only XP is still shown.
            if (args.GameScoreAwarded == 0 && args.WalletAwarded == 0) return;

            // The check and the creation happen together under the lock on the UI thread, so two
            // awards arriving together can't both take the last slot.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                lock (_popupLock)
                {
                    // Limit concurrent popups to prevent flooding - queue if at capacity
                    if (_activePopups.Count >= 5)
                    {
                        _pendingPopups.Enqueue(args);
                        return;
                    }

                    var popup = new PointsEarnedPopup();
                    popup.ShowWithData(args);
                }
            });
        }

        /// <summary>
        /// Creates and shows a batch summary popup aggregating multiple rapid point awards
        /// </summary>
        public static void ShowBatchSummary(
            string activityName,
            long totalGameScore,
            long totalWallet,
            long totalXP,
            long currentGameScore,
            long currentWalletBalance,
            int count)
        {
            // Title becomes e.g. "Quest (x3)". The summary skips the IsPurchase and zero-amount
            // checks that ShowPointsEarned makes, but it still queues when five are shown.
            var args = new PointsAwardedEventArgs
            {
                ActivityName = $"{activityName} (x{count})",
                GameScoreAwarded = totalGameScore,
                WalletAwarded = totalWallet,
                XPAwarded = totalXP,
                GameScore = currentGameScore,
                WalletBalance = currentWalletBalance,
                IsBatchOperation = true
            };

            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                lock (_popupLock)
                {
                    if (_activePopups.Count >= 5)
                    {
                        _pendingPopups.Enqueue(args);
                        return;
                    }
                    var popup = new PointsEarnedPopup();
                    popup.ShowWithData(args);
                }
            });
        }

        /// <summary>
        /// Begins batch mode: subsequent AccumulateBatch calls will be collected
        /// instead of showing individual popups. Call EndBatch when done.
        /// </summary>
        public static void BeginBatch(string activityName)
        {
            // Restarting a batch while one is open throws away the earlier totals without showing
            // them.
            _isBatchMode = true;
            _batchActivityName = activityName;
            _batchGameScore = 0;
            _batchWallet = 0;
            _batchXP = 0;
            _batchCount = 0;
        }

        /// <summary>
        /// Adds points to the current batch.
        /// </summary>
        public static void AccumulateBatch(long gameScoreAwarded, long walletAwarded, long xpAwarded = 0)
        {
            // Outside a batch the values are ignored, not shown, so callers must route single
            // awards to ShowPointsEarned themselves.
            if (!_isBatchMode) return;
            _batchGameScore += gameScoreAwarded;
            _batchWallet += walletAwarded;
            _batchXP += xpAwarded;
            _batchCount++;
        }

        /// <summary>
        /// Ends batch mode and shows the aggregated summary popup (if count > 0).
        /// </summary>
        public static void EndBatch(long currentGameScore, long currentWalletBalance)
        {
            // A batch with no accumulated awards ends quietly. EndBatch without BeginBatch does
            // nothing.
            if (!_isBatchMode || _batchCount == 0)
            {
                _isBatchMode = false;
                return;
            }

            // Cleared before showing so that awards arriving during the summary are not added to a
            // batch that has already ended.
            _isBatchMode = false;
            ShowBatchSummary(
                _batchActivityName,
                _batchGameScore,
                _batchWallet,
                _batchXP,
                currentGameScore,
                currentWalletBalance,
                _batchCount);
        }

        public static bool IsBatchMode => _isBatchMode;

        /// <summary>
        /// Drops an open batch without showing anything, unlike EndBatch.
        /// </summary>
        public static void ResetBatchState()
        {
            _isBatchMode = false;
            _batchActivityName = string.Empty;
            _batchGameScore = 0;
            _batchWallet = 0;
            _batchXP = 0;
            _batchCount = 0;
        }
    }
}
