using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Career;
using EvmeRen.Services.Server;
using EvmeRen.Services.Economy.Store;
using Application = System.Windows.Application;

namespace EvmeRen.ViewModels;

/// <summary>
/// Confirms one store item against the wallet, spends credits through the gatekeeper, records
/// history and mirrors ownership locally. Each instance is bound to a single StoreItem for its
/// lifetime.
/// </summary>
public sealed class PurchaseConfirmationViewModel : INotifyPropertyChanged
{
    private readonly WalletService _walletService;
    private readonly PurchaseHistoryService _purchaseHistoryService;
    private readonly PointsGatekeeperService _pointsGatekeeperService;
    private readonly StoreItem _storeItem;

    private long _currentCredits = 0;
    private string _itemIcon = "🎮";
    private string _itemName = string.Empty;
    private string _itemCategory = string.Empty;
    private string _itemDescription = string.Empty;
    private string _itemImagePath;
    private string _costText = string.Empty;
    private string _balanceAfterText = string.Empty;
    private bool _isBalanceNegative = false;
    private bool _isInsufficientFunds = false;
    private string _insufficientFundsText = string.Empty;
    private bool _isProcessing = false;
    private string _statusText = LocalizationManager.Tr("CONFIRM PURCHASE");

    /// <summary>
    /// Delegate for playing purchase animation and awaiting completion
    /// </summary>
    public event Func<long, int, string, string, Task> PlayPurchaseAnimation;

    /// <summary>
    /// Event raised when window should close with result
    /// </summary>
    public event EventHandler<bool> RequestClose;

    /// <summary>
    /// Event raised when an error should be displayed
    /// </summary>
    public event EventHandler<string> ShowError;

    public PurchaseConfirmationViewModel(
        WalletService walletService,
        PurchaseHistoryService purchaseHistoryService,
        StoreItem storeItem)
    {
        _walletService = walletService;
        _purchaseHistoryService = purchaseHistoryService;
        // Resolved from the service container rather than injected; this may be null, and
        // ConfirmAsync throws before spending if it is.
        _pointsGatekeeperService = App.Services.GetService<PointsGatekeeperService>() as PointsGatekeeperService;
        _storeItem = storeItem;

        _itemIcon = storeItem?.Icon ?? "🎮";

        // Resolve THIS item's real artwork — its StoreCatalog Thumbnail (the same image its
        // store card shows), or, for bg_* background-pack items, the matching downloadable
        // background preview.
        var art = Helpers.StoreImageResolver.Resolve(storeItem);
        // An empty resolver result becomes null so the view can fall back to the icon instead of
        // binding an empty path.
        _itemImagePath = string.IsNullOrEmpty(art) ? null : art;

        // ConfirmAsync does its own IsProcessing and insufficient-funds guard, so a second invoke
        // while the first is running returns without spending.
        ConfirmCommand = new AsyncRelayCommand(_ => ConfirmAsync());
    }

    /// <summary>
    /// Load wallet and item info
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            // A failed load lands in the catch below. _currentCredits then keeps its previous
            // value, which is 0 on a first load.
            var walletData = await _walletService.LoadAsync();
            _currentCredits = walletData.CurrentCredits;

            // Item info from resolved StoreItem
            ItemIcon = _storeItem.Icon ?? "🎮";
            var art = Helpers.StoreImageResolver.Resolve(_storeItem);
            ItemImagePath = string.IsNullOrEmpty(art) ? null : art;
            ItemName = _storeItem.Name;
            // Human label for the item's area — mirrors the store card's category chip.
            ItemCategory = LocalizationManager.Tr(Helpers.StoreCategoryLabels.For(_storeItem.Category));
            ItemDescription = _storeItem.Description;
            // Display and the funds check use PriceCredits, while the spend path in ConfirmAsync
            // uses Price. The two must agree for the confirm screen to match the debit.
            CostText = $"{_storeItem.PriceCredits:N0} CR";

            // Balance after purchase
            var balanceAfter = _currentCredits - _storeItem.PriceCredits;
            BalanceAfterText = $"{balanceAfter:N0} CR";
            IsBalanceNegative = balanceAfter < 0;

            // Check funds
            if (_currentCredits < _storeItem.PriceCredits)
            {
                // Only reached when the balance is short, so needed is always positive. For the
                // example above it is 300.
                var needed = _storeItem.PriceCredits - _currentCredits;
                InsufficientFundsText = string.Format(LocalizationManager.Tr("Insufficient credits — you need {0} more"), needed.ToString("N0"));
                IsInsufficientFunds = true;
            }
            else
            {
                IsInsufficientFunds = false;
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb($"PurchaseConfirmation.LoadAsync (suppressed): {ex.Message}");
            
            // Set defaults on error
            ItemIcon = "🎮";
            ItemImagePath = null;
            ItemName = LocalizationManager.Tr("Unknown Item");
            ItemCategory = LocalizationManager.Tr("UNKNOWN");
            ItemDescription = LocalizationManager.Tr("Failed to load item details");
            CostText = "0 CR";
            // IsInsufficientFunds is left untouched on failure, so confirm stays enabled unless an
            // earlier load set it.
            BalanceAfterText = $"{_currentCredits:N0} CR";
        }
    }

    public ICommand ConfirmCommand { get; }

    public string ItemIcon
    {
        get => _itemIcon;
        set { _itemIcon = value; Raise(); }
    }

    public string ItemImagePath
    {
        get => _itemImagePath;
        set { _itemImagePath = value; Raise(); }
    }

    public string ItemName
    {
        get => _itemName;
        set { _itemName = value; Raise(); }
    }

    public string ItemCategory
    {
        get => _itemCategory;
        set { _itemCategory = value; Raise(); }
    }

    public string ItemDescription
    {
        get => _itemDescription;
        set { _itemDescription = value; Raise(); }
    }

    public string CostText
    {
        get => _costText;
        set { _costText = value; Raise(); }
    }

    public string BalanceAfterText
    {
        get => _balanceAfterText;
        set { _balanceAfterText = value; Raise(); }
    }

    public bool IsBalanceNegative
    {
        get => _isBalanceNegative;
        set { _isBalanceNegative = value; Raise(); }
    }

    public bool IsInsufficientFunds
    {
        get => _isInsufficientFunds;
        // IsConfirmEnabled is computed, so it has to be raised whenever either of its inputs
        // changes.
        set { _isInsufficientFunds = value; Raise(); Raise(nameof(IsConfirmEnabled)); }
    }

    public string InsufficientFundsText
    {
        get => _insufficientFundsText;
        set { _insufficientFundsText = value; Raise(); }
    }

    public bool IsProcessing
    {
        get => _isProcessing;
        set { _isProcessing = value; Raise(); Raise(nameof(IsConfirmEnabled)); }
    }

    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; Raise(); }
    }

    public bool IsConfirmEnabled => !IsInsufficientFunds && !IsProcessing;

    private async Task ConfirmAsync()
    {
        // Re-entry guard: a double click while a purchase is in flight must not debit twice.
        if (IsProcessing || IsInsufficientFunds)
            return;

        // Purchases are paid with the account's own CR. When staff view-as-a-tier is active we
        // must never debit the real wallet. Refuse here, once, before any balance check or
        // animation, so every caller of this view-model is covered.
        if (App.Services?.GetService<ViewAsService>()?.IsSimulating == true)
        {
            ShowError?.Invoke(this, LocalizationManager.Tr(
                "Purchases are switched off while you preview the app as another tier, so you can't spend CR by accident on something you already own. Switch back to your real account in Settings to buy."));
            return;
        }

        // Set before the first await so a concurrent invoke sees it and bails out.
        IsProcessing = true;
        StatusText = "⏳ " + LocalizationManager.Tr("PROCESSING...");

        try
        {
            // Verify balance one more time
            var walletData = await _walletService.LoadAsync();
            if (walletData.CurrentCredits < _storeItem.Price)
            {
                // Every early exit after IsProcessing is set must clear it, or the confirm button
                // stays disabled.
                IsProcessing = false;
                StatusText = LocalizationManager.Tr("CONFIRM PURCHASE");
                ShowError?.Invoke(this, LocalizationManager.Tr("Insufficient credits for this purchase."));
                return;
            }

            // Spend credits via gatekeeper
            if (_pointsGatekeeperService == null) throw new InvalidOperationException("PointsGatekeeperService not available — DI not configured.");
            // Credits are spent before the history record is written. If recording throws, the
            // spend has already happened and the user sees the error path.
            await _pointsGatekeeperService.SpendCreditsAsync(_storeItem.Price, _storeItem.Id, _storeItem.Name);

            // Record purchase in history
            var purchaseRecord = new PurchaseRecord
            {
                ItemId = _storeItem.Id,
                ItemName = _storeItem.Name,
                CostCredits = _storeItem.Price,
                PurchasedAt = DateTime.UtcNow
            };

            await _purchaseHistoryService.RecordPurchaseAsync(purchaseRecord);

            // Signal store-purchase progress for achievements.
            try { AchievementProgressSignals.StorePurchase(); } catch { }

            StatusText = LocalizationManager.Tr("SUCCESS!");
            // Gives the "SUCCESS!" text a moment on screen before the animation starts.
            await Task.Delay(500); // Brief delay before animation

            // Play animation and wait for it to finish
            var anim = PlayPurchaseAnimation;
            if (anim != null)
                await anim(walletData.CurrentCredits, (int)_storeItem.PriceCredits, _storeItem.Name, _storeItem.Id);

            // Mirror the purchase locally so same-session gates reflect ownership before the
            // server round-trip lands.
            try
            {
                var keyMap = App.Services?.GetService<StoreItemKeyMap>();
                var cacheUpdater = App.Services?.GetService<EntitlementCacheUpdater>();
                if (keyMap != null && cacheUpdater != null)
                {
                    // The unmapped-id catch is kept separate so a missing key doesn't abandon the
                    // outer try.
                    try { cacheUpdater.Add(keyMap.ToServerKey(_storeItem.Id)); }
                    catch (KeyNotFoundException) { /* unmapped legacy local id — server grant on next refresh covers it */ }
                }
            }
            catch { /* service resolution failure is non-fatal — server confirms next refresh */ }

            // Premium backgrounds: apply the purchased image as the live background. Only
            // genuine bg_* pack art qualifies, never other store items.
            TryAutoApplyPurchasedBackground();

            // Close only comes after animation, cache update and background apply, so all of them
            // finish while the window is still open.
            RequestClose?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb($"PurchaseConfirmation.ConfirmAsync (suppressed): {ex.Message}");
            
            // Any failure from the spend onward resets the button so the user can retry.
            IsProcessing = false;
            StatusText = LocalizationManager.Tr("CONFIRM PURCHASE");
            ShowError?.Invoke(this, string.Format(LocalizationManager.Tr("Failed to complete purchase: {0}"), FriendlyError.For(ex)));
        }
    }

    /// <summary>
    /// Applies a just-bought premium background pack item as the active background (supplied
    /// image, solid color cleared) and saves the background mode. Only the standalone
    /// per-background packs ("bg_*") that resolve to an image on disk qualify; the bundle
    /// itself and every non-background store item are left untouched.
    /// </summary>
    private void TryAutoApplyPurchasedBackground()
    {
        try
        {
            var itemId = _storeItem.Id ?? string.Empty;
            // The prefix check must come first; without it the bundle comparison below could never
            // be reached.
            if (!itemId.StartsWith("bg_", StringComparison.OrdinalIgnoreCase))
            {
                return; // only the bg_* pack family is ever a background
            }
            if (string.Equals(itemId, "premium_backgrounds_bundle", StringComparison.OrdinalIgnoreCase))
            {
                return; // the bundle itself isn't a single preset
            }

            // The upper-cased display name is used as the preset key for both resolving and
            // saving.
            var presetName = (_storeItem.Name ?? string.Empty).ToUpperInvariant();

            var imagePath = Services.Core.ThemeSettings.ResolveBackgroundImagePath(presetName);
            if (string.IsNullOrEmpty(imagePath))
            {
                return; // no image on disk — nothing to apply
            }

            // Can run after awaits on a non-UI thread, so window access is marshalled to the
            // dispatcher. When no dispatcher exists, only the saved mode is written.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null)
            {
                dispatcher.Invoke(() =>
                {
                    var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindow?.ViewModel != null)
                    {
                        mainWindow.ViewModel.BackgroundImagePath = imagePath;
                        mainWindow.ViewModel.SolidColorBackground = null;
                        mainWindow.UpdateBackgroundImage();
                    }
                });
            }

            // Saved even when no main window was found, so the choice still applies on the next
            // start.
            Services.Core.ThemeSettings.SaveBackgroundModeFlags(false, true, presetName);
        }
        catch (Exception ex)
        {
            // Background apply is a bonus. A failure here must not turn a paid purchase into an
            // error.
            CrashLogger.Breadcrumb($"PurchaseConfirmation.TryAutoApplyPurchasedBackground (suppressed): {ex.Message}");
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void Raise([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
