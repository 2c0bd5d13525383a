/*
 * Shows a modal, draggable purchase confirmation window over a PurchaseConfirmationViewModel,
 * which runs the purchase and reports back through events. The view model's RequestClose(ok) goes
 * to ClosePopup, which raises PurchaseCompleted when ok is true and then fades the window out
 * before closing it. A celebration requested during the purchase is only stored, then handed to
 * PurchaseCompleteOverlay from OnClosed once the window is gone. ShowPurchaseConfirmation wraps
 * the whole flow in a Task<bool> that is true only if PurchaseCompleted fired before the window
 * closed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.ViewModels;
using EvmeRen.Services.Economy;

namespace EvmeRen.Views
{
    public partial class PurchaseConfirmationPopup : Window
    {
        /// <summary>
        /// Raised from ClosePopup(true) with the bought item before the fade-out starts;
        /// ShowPurchaseConfirmation uses it to resolve its result to true.
        /// </summary>
        public event EventHandler<PurchaseCompletedEventArgs>? PurchaseCompleted;

        private readonly PurchaseConfirmationViewModel _viewModel;
        /// <summary>
        /// Kept only to build the PurchaseCompletedEventArgs when the purchase succeeds.
        /// </summary>
        private readonly EvmeRen.Models.StoreItem _storeItem;

        public PurchaseConfirmationPopup(WalletService walletService, PurchaseHistoryService purchaseHistoryService, EvmeRen.Models.StoreItem storeItem)
        {
            InitializeComponent();
            _storeItem = storeItem;
            
            _viewModel = new PurchaseConfirmationViewModel(walletService, purchaseHistoryService, storeItem);
            DataContext = _viewModel;

            // Wire up events
            _viewModel.RequestClose += (_, ok) => ClosePopup(ok);
            _viewModel.ShowError += (_, msg) => Dialogs.DarkMessageBox.Show(msg,
                EvmeRen.Helpers.Localization.LocalizationManager.Tr("Purchase Error"),
                MessageBoxButton.OK, MessageBoxImage.None);

            // Hand the purchase celebration to the app-level overlay once this
            // dialog closes.
            _viewModel.PlayPurchaseAnimation += (rfdAwarded, price, itemName, itemId) =>
            {
                // Stores the celebration and returns a finished task at once, so the view model
                // never waits on an animation; OnClosed consumes the stored value.
                _pendingCelebration = (rfdAwarded, price, itemName, itemId);
                return Task.CompletedTask;
            };

            InitializeWindow();
            StartAnimations();
            
            // Load data
            _viewModel.LoadAsync();
        }

        private void InitializeWindow()
        {
            // Handle mouse down on the border to allow dragging
            MouseLeftButtonDown += (_, _) => DragMove();
            
            // Handle key events
            KeyDown += PurchaseConfirmationPopup_KeyDown;
            MouseDown += PurchaseConfirmationPopup_MouseDown;
        }

        private void StartAnimations()
        {
            // Both storyboards are begun with this window as their target root; FindResource
            // throws if a key is not found, which would fail the constructor.
            var fadeInStoryboard = (Storyboard)FindResource("FadeInAnimation");
            fadeInStoryboard.Begin(this);
            
            var scaleInStoryboard = (Storyboard)FindResource("ScaleInAnimation");
            scaleInStoryboard.Begin(this);
        }

        private void PurchaseConfirmationPopup_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape cancels without buying; Enter runs the same confirm command as the Confirm
            // button.
            if (e.Key == Key.Escape)
            {
                ClosePopup(false);
            }
            else if (e.Key == Key.Enter)
            {
                _viewModel.ConfirmCommand.Execute(null);
            }
        }

        private void PurchaseConfirmationPopup_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Close popup if the click lands on an unnamed border
            var hitTestResult = VisualTreeHelper.HitTest(this, e.GetPosition(this));
            // Only a hit on a Border whose Name is null counts as a cancel; clicks on any other
            // visual leave the popup open.
            if (hitTestResult?.VisualHit is Border border && border.Name == null)
            {
                ClosePopup(false);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ClosePopup(false);
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ConfirmCommand.Execute(null);
        }

        /// <summary>
        /// Success is announced first, then Opacity fades from 1 to 0 over 0.2 s and the window
        /// closes when the storyboard completes; if building or starting the animation throws, the
        /// window closes at once without the fade.
        /// </summary>
        private void ClosePopup(bool purchaseCompleted)
        {
            if (purchaseCompleted)
            {
                PurchaseCompleted?.Invoke(this, new PurchaseCompletedEventArgs(_storeItem));
            }

            try
            {
                var fadeOutStoryboard = new Storyboard();
                var fadeOut = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.0,
                    Duration = TimeSpan.FromSeconds(0.2)
                };
                
                Storyboard.SetTarget(fadeOut, this);
                Storyboard.SetTargetProperty(fadeOut, new PropertyPath("Opacity"));
                
                fadeOutStoryboard.Children.Add(fadeOut);
                // Close waits for the fade to end, and that close is what triggers OnClosed and
                // any pending celebration.
                fadeOutStoryboard.Completed += (s, e) => Close();
                fadeOutStoryboard.Begin();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error during popup close animation: {ex.Message}");
                Close();
            }
        }

        // --- App-level surface handoff --------------------------------------
        //
        // The celebration recorded during the purchase is presented by the
        // app-level overlay after this popup has closed.
        private (long rfdAwarded, int price, string itemName, string itemId)? _pendingCelebration;

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // The stored celebration is read and cleared before use, so it is presented at most
            // once; with no purchase animation requested the method ends after the base close.
            var pending = _pendingCelebration;
            _pendingCelebration = null;
            if (pending is null) return;

            try
            {
                // Only exceptions thrown synchronously by PresentAsync reach this catch, and they
                // are logged as a breadcrumb rather than rethrown.
                Controls.PurchaseCompleteOverlay.PresentAsync(
                    pending.Value.rfdAwarded, pending.Value.price,
                    pending.Value.itemName, pending.Value.itemId, null);
            }
            catch (Exception ex)
            {
                // Cosmetic only — a throw here must never cost the purchase.
                Helpers.CrashLogger.Breadcrumb($"PurchaseConfirmationPopup celebration (suppressed): {ex.Message}");
            }
        }

        public static async Task<bool> ShowPurchaseConfirmation(
            Window owner,
            WalletService walletService,
            PurchaseHistoryService purchaseHistoryService,
            EvmeRen.Models.StoreItem storeItem)
        {
            // Dispatcher.Invoke runs the block synchronously on the UI thread and ShowDialog
            // blocks inside it until the window closes, so the source is normally resolved before
            // the await.
            var tcs = new TaskCompletionSource<bool>();
            
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    var popup = new PurchaseConfirmationPopup(walletService, purchaseHistoryService, storeItem)
                    {
                        Owner = owner
                    };
                    
                    popup.PurchaseCompleted += (sender, e) => tcs.TrySetResult(true);
                    popup.Closed += (sender, e) =>
                    {
                        // On success PurchaseCompleted fires before Closed, so this sets false
                        // only for Escape, Cancel, a backdrop click or any other close without a
                        // purchase.
                        if (!tcs.Task.IsCompleted)
                            tcs.TrySetResult(false);
                    };
                    
                    popup.ShowDialog();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Failed to show purchase confirmation popup: {ex.Message}");
                    // A failure to build or show the popup reaches the caller as false instead of
                    // an exception.
                    tcs.TrySetResult(false);
                }
            });
            
            return await tcs.Task;
        }
    }

    /// <summary>
    /// Carries the just-purchased store item to PurchaseCompleted handlers.
    /// </summary>
    public class PurchaseCompletedEventArgs : EventArgs
    {
        public EvmeRen.Models.StoreItem PurchasedItem { get; }

        public PurchaseCompletedEventArgs(EvmeRen.Models.StoreItem purchasedItem)
        {
            PurchasedItem = purchasedItem;
        }
    }
}
