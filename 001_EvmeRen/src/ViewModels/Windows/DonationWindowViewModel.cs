using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.Windows
{
    /// <summary>
    /// ViewModel for the donation window: amount presets, custom amount entry, card and Bitcoin
    /// checkout, and waiting for the payment to settle before showing the thank-you screen.
    /// </summary>
    public sealed class DonationWindowViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>The workflow stage the checkout UI is showing. Only one visual is visible at a time.</summary>
        public enum Stage
        {
            /// <summary>Choosing a preset or entering a custom amount.</summary>
            Picking,
            /// <summary>Building the card / Bitcoin request on the server.</summary>
            Loading,
            /// <summary>Showing the Bitcoin address + QR.</summary>
            Checkout,
            /// <summary>Card checkout opened in the browser; waiting for it to come back.</summary>
            CardWaiting,
            /// <summary>Payment settled.</summary>
            ThankYou,
            /// <summary>Something went wrong.</summary>
            Error
        }

        private readonly ServerDonationClient? _donations;
        private readonly PendingActionsApplier? _pending;
        private readonly ServerMeFetcher? _meFetcher;
        private readonly L6DB2Cache? _cache;
        private bool _disposed;

        /// <summary>The USD amount actually submitted for this attempt — shown on the thank-you
        /// screen when the receipt carries no amount of its own.</summary>
        private decimal _submittedAmount;

        public DonationWindowViewModel()
        {
            _donations = App.Services?.GetService<ServerDonationClient>();
            _pending = App.Services?.GetService<PendingActionsApplier>();
            _meFetcher = App.Services?.GetService<ServerMeFetcher>();
            _cache = App.Services?.GetService<L6DB2Cache>();

            Presets = new ObservableCollection<DonationPreset>(BuildPresets());

            PayCardCommand = new RelayCommand(p => PayCard(p));
            PayBitcoinCommand = new RelayCommand(p => PayBitcoin(p));
            RetryCommand = new RelayCommand(_ => RetryToPicking());
            ReopenCardCommand = new RelayCommand(_ =>
            {
                // The command does nothing until a card checkout has returned a URL.
                if (!string.IsNullOrEmpty(_cardCheckoutUrl)) BrowserOpenRequested?.Invoke(_cardCheckoutUrl);
            });

            // This subscription is removed in Dispose. Without that, the app-wide applier would
            // keep this window alive.
            if (_pending != null) _pending.DonationReceived += OnDonationReceived;

            LanguageChangeListener.Attach(this, () =>
            {
                // An empty property name tells WPF that every binding on this object has changed,
                // which refreshes all the translated text properties in one go.
                Raise(string.Empty);
                // The presets hold their labels as fixed strings, so they must be rebuilt to pick
                // up the new language.
                RebuildPresets();
                Raise(nameof(ErrorMessage));
            });
        }

        /// <summary>Presets are translated at construction, so a language change rebuilds them.</summary>
        private static IEnumerable<DonationPreset> BuildPresets() => new[]
        {
            new DonationPreset(5.00m,   null,                      BtcMinClient),
            new DonationPreset(9.99m,   Tr("Donate_Pro1mo"),       BtcMinClient),
            new DonationPreset(24.99m,  Tr("Donate_Pro3mo"),       BtcMinClient),
            new DonationPreset(89.99m,  Tr("Donate_Pro12mo"),      BtcMinClient),
            new DonationPreset(149m,    Tr("Donate_ProLifetime"),  BtcMinClient, openEnded: true)
        };

        private void RebuildPresets()
        {
            Presets.Clear();
            foreach (DonationPreset p in BuildPresets()) Presets.Add(p);
        }

        /// <summary>The note explaining which amounts unlock Pro.</summary>
        public string ProUnlockNote => Tr("Donate_ProUnlockNote");

        /// <summary>Amount pickers, each with its Pro reward label beside its amount.</summary>
        public ObservableCollection<DonationPreset> Presets { get; }

        /// <summary>Custom amount the user typed.</summary>
        private string _customAmountText = string.Empty;
        public string CustomAmountText
        {
            get => _customAmountText;
            // Changing the text also notifies EffectiveAmount, because that value is parsed from
            // the text on each read.
            set { if (_customAmountText == value) return; _customAmountText = value ?? string.Empty; Raise(); Raise(nameof(EffectiveAmount)); }
        }

        /// <summary>Amount to pay: the typed custom amount.</summary>
        public decimal EffectiveAmount
            => TryParseAmount(_customAmountText, out var v) ? v : 0m;

        /// <summary>
        /// Locale-tolerant money parse for the amount box, returning false when nothing
        /// recognisable is typed. Tries the current culture first, then reads the last of a
        /// mixed dot/comma pair, or a lone comma, as the decimal point.
        /// </summary>
        private static bool TryParseAmount(string? text, out decimal amount)
        {
            amount = 0m;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Keep only digits, separators and minus signs, so an entry like "$5" stays readable.
            string clean = string.Empty;
            // Every other character is dropped, so "$5" becomes "5" and "5 USD" becomes "5". A
            // minus sign is kept, and the resulting negative amount is then rejected by the
            // below-1 check in the pay methods.
            foreach (char c in text)
                if ((c >= '0' && c <= '9') || c == '.' || c == ',' || c == '-')
                    clean += c;
            // Input with no digits or separators, such as "abc", counts as nothing entered, and
            // EffectiveAmount then reads 0.
            if (clean.Length == 0) return false;

            // The current culture is tried first. AllowThousands is not set, so a group separator
            // makes this parse fail and fall through. In en-US "5,5" fails here and then reads as
            // 5.5 below; in de-DE "5.5" fails here and then reads as 5.5 invariantly.
            if (decimal.TryParse(clean,
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.CurrentCulture, out amount))
                return true;

            var hasDot = clean.IndexOf('.') >= 0;
            var hasComma = clean.IndexOf(',') >= 0;
            if (hasDot && hasComma)
            {
                // a mixed entry — the later separator is whichever is decimal
                bool dotLast = clean.LastIndexOf('.') > clean.LastIndexOf(',');
                // The separator that comes earlier is treated as grouping and removed. For
                // example, "1.234,56" becomes "1234,56" and then "1234.56", while "1,234.56"
                // becomes "1234.56".
                clean = clean.Replace(dotLast ? "," : ".", string.Empty);
                if (!dotLast) clean = clean.Replace(',', '.');
            }
            else if (hasComma)
            {
                // a lone comma reads as the decimal point here
                clean = clean.Replace(',', '.');
            }

            // This result decides the amount, and a failure here leaves it at 0.
            return decimal.TryParse(clean,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out amount);
        }

        /// <summary>The Bitcoin provider's minimum invoice in USD, for the modal text.</summary>
        private decimal _btcMinUsd = 20m;

        private static readonly decimal BtcMinClient = 20m;
        private static readonly decimal MaxUsdClient = 10000m;

        /// <summary>
        /// A donation preset: the amount, its Pro reward label, and whether the amount clears the
        /// Bitcoin provider's minimum, so the method pills can react to the pick.
        /// </summary>
        public sealed class DonationPreset
        {
            // An open-ended preset is labelled with a trailing "+", e.g. "149+".
            private readonly bool _openEnded;

            public DonationPreset(decimal amount, string? proLabel, decimal btcMin,
                                  bool openEnded = false)
            {
                Amount = amount;
                ProLabel = proLabel ?? string.Empty;
                _openEnded = openEnded;
                // With the 20 minimum, the 5 and 9.99 presets hide the Bitcoin pill, while 24.99,
                // 89.99 and 149 show it.
                AllowsBitcoin = amount >= btcMin;
            }

            public decimal Amount { get; }
            /// <summary>
            /// The "0.##" format drops trailing zeros, so 5.00 shows as "$5", 9.99 as "$9.99", and
            /// the open-ended 149 as "$149+".
            /// </summary>
            public string DisplayAmount => "$" + Amount.ToString("0.##", CultureInfo.InvariantCulture)
                                           + (_openEnded ? "+" : "");
            public string ProLabel { get; }

            public Visibility ProLabelVisible
                => string.IsNullOrEmpty(ProLabel) ? Visibility.Collapsed : Visibility.Visible;

            /// <summary>True if this amount is at or above the Bitcoin provider's minimum.</summary>
            public bool AllowsBitcoin { get; }

            public Visibility BitcoinPillVisible
                => AllowsBitcoin ? Visibility.Visible : Visibility.Collapsed;
        }

        public Stage CurrentStage
        {
            get => _stage;
            private set
            {
                // Setting the same stage again raises no notifications. Otherwise every change
                // re-raises all the visibility flags, so exactly one panel is visible at a time.
                if (_stage == value) return;
                _stage = value;
                Raise();
                Raise(nameof(IsPickingVisible));
                Raise(nameof(IsLoadingVisible));
                Raise(nameof(IsCheckoutVisible));
                Raise(nameof(IsCardWaitingVisible));
                Raise(nameof(IsThankYouVisible));
                Raise(nameof(IsErrorVisible));
                Raise(nameof(IsAwaitingPayment));
            }
        }
        private Stage _stage = Stage.Picking;

        public Visibility IsPickingVisible => _stage == Stage.Picking ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsLoadingVisible => _stage == Stage.Loading ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsCheckoutVisible => _stage == Stage.Checkout ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsCardWaitingVisible => _stage == Stage.CardWaiting ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsThankYouVisible => _stage == Stage.ThankYou ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsErrorVisible => _stage == Stage.Error ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>True while the Bitcoin checkout is showing and waiting for payment.</summary>
        public bool IsAwaitingPayment => _stage == Stage.Checkout;

        /// <summary>Command for the card pill. The parameter is the clicked preset; if it's not a
        /// preset (e.g. the user chose a custom amount), fall back to <see cref="CustomAmountText"/>.</summary>
        public ICommand PayCardCommand { get; }

        /// <summary>Command for the Bitcoin pill. <c>CommandParameter</c> is the clicked preset.</summary>
        public ICommand PayBitcoinCommand { get; }

        /// <summary>Command for the retry button on the error screen.</summary>
        public ICommand RetryCommand { get; }

        /// <summary>"Reopen" on the card-waiting screen — reopens the browser.</summary>
        public ICommand ReopenCardCommand { get; }

        /// <summary>Raised with a human-readable validation message (e.g. the min/max). The caller
        /// renders it inline rather than in a MessageBox.</summary>
        public event System.Action<string>? InfoMessageRequested;

        /// <summary>Raised when the entered amount is below the Bitcoin provider's minimum.</summary>
        public event System.Action? BitcoinMinimumRequested;

        /// <summary>Raised to open the card checkout URL in the user's browser.</summary>
        public event System.Action<string>? BrowserOpenRequested;

        /// <summary>Resolves the amount for a request: the clicked preset, else the custom entry.</summary>
        private decimal AmountFor(object? param)
            => param is DonationPreset p ? p.Amount : EffectiveAmount;

        private void PayCard(object? param)
        {
            decimal amount = AmountFor(param);
            // The same 1 to 10000 USD range is checked on both pay paths before any request is
            // made.
            if (amount < 1m)
            { InfoMessageRequested?.Invoke(Tr("Donate_EnterAmount")); return; }
            if (amount > MaxUsdClient)
            { InfoMessageRequested?.Invoke(Tr("Donate_MaxAmount")); return; }

            // Rounding happens only after the range checks, so 0.999 is rejected before it could
            // round up to 1.00. Away-from-zero rounding turns a typed 5.005 into 5.01 rather than
            // 5.00.
            _ = StartCardAsync(decimal.Round(amount, 2, MidpointRounding.AwayFromZero));
        }

        private async Task StartCardAsync(decimal amount)
        {
            _submittedAmount = amount;
            CurrentStage = Stage.Loading;
            // The Loading stage is set before these checks, so a missing client or a blocked
            // preview always shows as the error screen instead of leaving the picker up.
            if (_donations == null) { SetError(ErrorKind.Generic); CurrentStage = Stage.Error; return; }

            // Donations credit the real account, so none is started while previewing another tier.
            if (App.Services?.GetService<ViewAsService>()?.IsSimulating == true)
            { SetError(ErrorKind.ViewAsBlocked); CurrentStage = Stage.Error; return; }
            // Any exception from the request becomes the generic error. Only codes returned by the
            // server can map to a more specific message.
            ServerDonationClient.CardCheckoutResult result;
            try
            {
                result = await _donations.CreateCardCheckoutAsync(amount);
            }
            catch
            {
                SetError(ErrorKind.Generic);
                CurrentStage = Stage.Error;
                return;
            }

            if (result.Ok && !string.IsNullOrEmpty(result.Url))
            {
                // The URL is kept so the Reopen command can open the same checkout again after the
                // user closes the browser tab.
                _cardCheckoutUrl = result.Url;
                AmountUsdText = "$" + amount.ToString("0.##", CultureInfo.InvariantCulture);
                BrowserOpenRequested?.Invoke(result.Url);
                CurrentStage = Stage.CardWaiting;
                // Polling starts only after a checkout actually exists. A failed request never
                // starts it.
                StartSettleWatch();
            }
            else
            {
                SetError(MapErrorKind(result.Error));
                CurrentStage = Stage.Error;
            }
        }

        private string _cardCheckoutUrl = string.Empty;

        private void PayBitcoin(object? param)
        {
            decimal amount = AmountFor(param);
            if (amount < 1m)
            { InfoMessageRequested?.Invoke(Tr("Donate_EnterAmount")); return; }
            if (amount > MaxUsdClient)
            { InfoMessageRequested?.Invoke(Tr("Donate_MaxAmount")); return; }
            // This check only blocks amounts the client already knows are too small. The server
            // can still refuse with "btc_below_minimum", which is handled after the request.
            if (amount < BtcMinClient)
            {
                // The client minimum is written back here because an earlier server answer may
                // have left a different value in _btcMinUsd.
                _btcMinUsd = BtcMinClient;
                BitcoinMinimumRequested?.Invoke();
                return;
            }

            _ = StartBitcoinAsync(decimal.Round(amount, 2, MidpointRounding.AwayFromZero));
        }

        private async Task StartBitcoinAsync(decimal amount)
        {
            _submittedAmount = amount;
            CurrentStage = Stage.Loading;
            if (_donations == null) { SetError(ErrorKind.Generic); CurrentStage = Stage.Error; return; }
            if (App.Services?.GetService<ViewAsService>()?.IsSimulating == true)
            { SetError(ErrorKind.ViewAsBlocked); CurrentStage = Stage.Error; return; }

            ServerDonationClient.BtcPaymentResult result;
            try
            {
                result = await _donations.CreateBtcPaymentAsync(amount);
            }
            catch
            {
                SetError(ErrorKind.Generic);
                CurrentStage = Stage.Error;
                return;
            }

            // Address and BTC amount must both be present. Without either one the QR and the URI
            // could not be built, so the result is treated as an error.
            if (result.Ok && !string.IsNullOrEmpty(result.PayAddress) && !string.IsNullOrEmpty(result.PayAmount))
            {
                PayAddress = result.PayAddress;
                PayAmountBtc = result.PayAmount;
                AmountUsdText = "$" + amount.ToString("0.##", CultureInfo.InvariantCulture);
                // This is the bitcoin: payment URI with the address and the exact BTC amount,
                // ready to be encoded as the QR.
                BitcoinUri = "bitcoin:" + result.PayAddress + "?amount=" + result.PayAmount;
                CurrentStage = Stage.Checkout;
                StartSettleWatch();
            }
            else if (result.Error == "btc_below_minimum")
            {
                // The server's minimum replaces the client's 20 only when it is present and
                // positive. The modal text reads _btcMinUsd, so the field is set before the event
                // fires.
                _btcMinUsd = result.MinUsd is > 0m ? result.MinUsd.Value : BtcMinClient;
                BitcoinMinimumRequested?.Invoke();
                // A below-minimum answer returns to picking rather than to the error screen, so
                // the user can raise the amount and try again.
                CurrentStage = Stage.Picking;
            }
            else
            {
                SetError(MapErrorKind(result.Error));
                CurrentStage = Stage.Error;
            }
        }

        private void RetryToPicking()
        {
            // Cancelling here stops a poll that was still running from showing the thank-you
            // screen after the user has gone back to picking.
            _settleWatchCts?.Cancel();
            BitcoinUri = string.Empty;
            PayAddress = string.Empty;
            PayAmountBtc = string.Empty;
            // The error kind is reset to None so ErrorMessage becomes empty before the picker is
            // shown again.
            SetError(ErrorKind.None);
            CurrentStage = Stage.Picking;
        }

        private static ErrorKind MapErrorKind(string? code) => code switch
        {
            "not_signed_in" => ErrorKind.SignIn,
            _ => ErrorKind.Generic
        };

        public string BitcoinUri
        {
            get => _bitcoinUri;
            private set { _bitcoinUri = value ?? string.Empty; Raise(); }
        }
        private string _bitcoinUri = string.Empty;

        /// <summary>The payment wallet address on screen.</summary>
        public string PayAddress
        {
            get => _payAddress;
            private set { _payAddress = value ?? string.Empty; Raise(); }
        }
        private string _payAddress = string.Empty;

        /// <summary>Exact payable amount in BTC on screen.</summary>
        public string PayAmountBtc
        {
            get => _payAmountBtc;
            private set
            {
                _payAmountBtc = value ?? string.Empty;
                Raise();
                Raise(nameof(QrAmountText));
            }
        }
        private string _payAmountBtc = string.Empty;

        public string AmountUsdText
        {
            get => _amountUsdText;
            private set { _amountUsdText = value ?? string.Empty; Raise(); Raise(nameof(QrAmountText)); }
        }
        private string _amountUsdText = string.Empty;

        // The BTC amount and its USD value as one line under the QR.
        public string QrAmountText
            => string.IsNullOrEmpty(PayAmountBtc)
                ? string.Empty
                : PayAmountBtc + " BTC   •   " + AmountUsdText;

        private enum ErrorKind { None, Generic, SignIn, ViewAsBlocked }

        private ErrorKind _errorKind = ErrorKind.None;

        /// <summary>A user-facing message rendered from <see cref="_errorKind"/> at binding time.</summary>
        public string ErrorMessage
            => _errorKind switch
            {
                ErrorKind.Generic => Tr("Donate_Error"),
                ErrorKind.SignIn => Tr("Donate_Error_SignIn"),
                ErrorKind.ViewAsBlocked => Tr("Donating is switched off while you preview the app as another tier. Switch back to your real account in Settings to donate."),
                _ => string.Empty
            };

        private void SetError(ErrorKind kind)
        {
            _errorKind = kind;
            Raise(nameof(ErrorMessage));
        }

        /// <summary>Raised when the window should close (e.g. a receipt arrived).</summary>
        public event System.Action? CloseRequested;

        /// <summary>The amount to show on the thank-you screen, e.g. "$5".</summary>
        public string ThankYouAmount
        {
            get => _thankYouAmount;
            private set { _thankYouAmount = value ?? string.Empty; Raise(); }
        }
        private string _thankYouAmount = string.Empty;

        /// <summary>True when this donation granted Pro.</summary>
        public bool ProGranted
        {
            get => _proGranted;
            private set { _proGranted = value; Raise(); Raise(nameof(ProLineVisible)); }
        }
        private bool _proGranted;

        public Visibility ProLineVisible => ProGranted ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Fires when the mirrored pending-actions file carries a receipt.</summary>
        /// <remarks>
        /// The receipt carries the credited amount and whether Pro was granted, for the
        /// thank-you screen.
        /// </remarks>
        private void OnDonationReceived(System.Text.Json.JsonElement payload)
        {
            // Marshal to the UI thread when raised from elsewhere.
            var disp = System.Windows.Application.Current?.Dispatcher;
            // The pending-actions event can fire off the UI thread, and bound properties have to
            // change on the dispatcher. With no application running, the handler runs inline.
            if (disp is not null && !disp.CheckAccess())
            { disp.BeginInvoke(new System.Action(() => ApplyDonationReceived(payload))); return; }
            ApplyDonationReceived(payload);
        }

        private void ApplyDonationReceived(System.Text.Json.JsonElement payload)
        {
            try
            {
                // A receipt makes the poll unnecessary, so the poll is stopped first.
                _settleWatchCts?.Cancel();

                // Parsed leniently: a missing/odd field falls back rather than throwing.
                decimal amount = 0m;
                if (payload.ValueKind == System.Text.Json.JsonValueKind.Object
                    && payload.TryGetProperty("amountUsd", out var a))
                {
                    if (a.ValueKind == System.Text.Json.JsonValueKind.Number)
                        amount = a.GetDecimal();
                    else if (a.ValueKind == System.Text.Json.JsonValueKind.String
                             && decimal.TryParse(a.GetString(), NumberStyles.Number,
                                 CultureInfo.InvariantCulture, out var parsed))
                        amount = parsed;
                }
                // A receipt with no amount, or an amount of zero or less, falls back to the amount
                // submitted in this window and then to the typed amount. For example, a receipt
                // without "amountUsd" after a 24.99 checkout still thanks the user for "$24.99".
                if (amount <= 0m) amount = _submittedAmount > 0m ? _submittedAmount : EffectiveAmount;

                ThankYouAmount = "$" + amount.ToString("0.##", CultureInfo.InvariantCulture);

                // Pro counts as granted only when the field is the JSON literal true. A string
                // "true", a missing field or a non-object payload all give false.
                bool granted = payload.ValueKind == System.Text.Json.JsonValueKind.Object
                    && payload.TryGetProperty("proGranted", out var g)
                    && g.ValueKind == System.Text.Json.JsonValueKind.True;
                ProGranted = granted;

                CurrentStage = Stage.ThankYou;
                // Close is requested in the same step as the thank-you stage, so the caller
                // decides how long the thank-you screen stays visible.
                CloseRequested?.Invoke();
            }
            catch { }
        }

        // ── Pending-watch (card + Bitcoin) ──────────────────────────────────────
        // While a payment is open, the account is polled so the thank-you screen appears even
        // when no receipt arrives. The watch gives up after a fixed budget.
        private CancellationTokenSource? _settleWatchCts;
        private bool _settleBaselineDonated;
        private bool _settleBaselinePro;

        private void StartSettleWatch()
        {
            // Without the fetcher or the cache no poll is started, and only a pending-actions
            // receipt can reach the thank-you screen.
            if (_meFetcher == null || _cache == null) return;
            // Any earlier watch is cancelled first, so at most one poll loop runs per window.
            _settleWatchCts?.Cancel();
            _settleWatchCts = new CancellationTokenSource();
            var ct = _settleWatchCts.Token;
            // The baseline is taken before the first poll. Only a change in HasDonated from false
            // to true counts as settled, so an account that had already donated cannot settle from
            // the poll and waits for the receipt instead.
            _settleBaselineDonated = _cache.Current?.HasDonated == true;
            _settleBaselinePro = _cache.Current?.IsProActive == true;

            _ = Task.Run(async () =>
            {
                // The poll runs every 8 seconds for up to 12 minutes, which is about 90 account
                // fetches. After that the window stays on its current stage with no further
                // polling.
                var deadline = DateTime.UtcNow.AddMinutes(12);
                while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
                {
                    // Cancelling the token makes Task.Delay throw, and the catch turns that into a
                    // clean exit from the loop.
                    try { await Task.Delay(TimeSpan.FromSeconds(8), ct); }
                    catch { break; }
                    if (ct.IsCancellationRequested) break;
                    // A failed fetch is ignored and the loop tries again on the next tick. Only
                    // cancellation or the deadline ends the watch.
                    try { await _meFetcher.FetchAsync(ct); } catch { }
                    if (ct.IsCancellationRequested) break;
                    // Settled: HasDonated rose during this payment.
                    if (_cache.Current?.HasDonated == true && !_settleBaselineDonated)
                    {
                        // This runs on a pool thread, so MarkSettledFromPoll moves itself onto the
                        // dispatcher before it touches any bound property.
                        MarkSettledFromPoll();
                        break;
                    }
                }
            }, ct);
        }

        /// <summary>Shows the thank-you screen when a /me poll shows the donation landed.</summary>
        private void MarkSettledFromPoll()
        {
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp is not null && !disp.CheckAccess())
            { disp.BeginInvoke(new System.Action(MarkSettledFromPoll)); return; }
            // The receipt handler and this poll can both find the settled payment. Whichever runs
            // first on the UI thread shows the thank-you screen, and this check keeps the second
            // one from overwriting the amount and Pro flag.
            if (_stage == Stage.ThankYou) return; // the pending receipt got there first
            decimal amount = _submittedAmount > 0m ? _submittedAmount : EffectiveAmount;
            ThankYouAmount = "$" + amount.ToString("0.##", CultureInfo.InvariantCulture);
            // Pro counts as granted only if it became active during this payment and the amount
            // reaches 9.99, the smallest preset with a Pro label.
            ProGranted = _cache?.Current?.IsProActive == true
                         && !_settleBaselinePro
                         && amount >= 9.99m;
            CurrentStage = Stage.ThankYou;
            CloseRequested?.Invoke();
        }

        /// <summary>Localized copy, computed at binding time.</summary>
        public string HeadingText => Tr("Donate_Heading");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string SubheadingText => Tr("Donate_Subheading");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string CustomAmountHint => Tr("Donate_CustomAmount");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string CardPillText => Tr("Donate_CardPill");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string BitcoinPillText => Tr("Donate_BitcoinPill");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string LoadingText => Tr("Donate_Loading");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string RetryText => Tr("Donate_Retry");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string BtcMinimumNote => Tr("Donate_BtcMinimumNote");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string QrHeading => Tr("Donate_QrHeading");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string QrAddressLabel => Tr("Donate_QrAddressLabel");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string QrWaitingText => Tr("Donate_QrWaiting");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string CopyText => Tr("Donate_Copy");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string CardWaitTitle => Tr("Donate_CardWaitTitle");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string CardWaitBody => Tr("Donate_CardWaitBody");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string ReopenCardText => Tr("Donate_ReopenCard");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string PillHidesNote => Tr("Donate_PillHidesNote");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string ThankYouTitle => Tr("Donate_ThankYouTitle");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string ThankYouBody => Tr("Donate_ThankYouBody");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string ThankYouProText => Tr("Donate_ThankYouPro");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string CloseText => Tr("Donate_Close");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string TitleText => Tr("Donate_Title");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string PoweredByText => Tr("Donate_PoweredBy");
        /// <summary>The Bitcoin minimum message, with the provider's minimum in USD.</summary>
        public string BtcMinimumModalText
            => string.Format(Tr("Donate_BtcMinimum"), "$" + _btcMinUsd.ToString("0.##", CultureInfo.InvariantCulture));
        /// <summary>Localized copy, computed at binding time.</summary>
        public string CancelTitle => Tr("Donate_CancelTitle");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string CancelBody => Tr("Donate_CancelBody");

        /// <summary>Localized copy, computed at binding time.</summary>
        public string HowHeadingText => Tr("Donate_HowHeading");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string Step1Title => Tr("Donate_Step1Title");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string Step1Body => Tr("Donate_Step1Body");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string Step2Title => Tr("Donate_Step2Title");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string Step2Body => Tr("Donate_Step2Body");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string Step3Title => Tr("Donate_Step3Title");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string Step3Body => Tr("Donate_Step3Body");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string TrustLineText => Tr("Donate_TrustLine");
        /// <summary>Localized copy, computed at binding time.</summary>
        public string WhyBitcoinText => Tr("Donate_WhyBitcoin");

        private static string Tr(string key) => LocalizationManager.Instance[key];

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Raise([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public void Dispose()
        {
            // Dispose can run more than once. Calls after the first do nothing.
            if (_disposed) return;
            _disposed = true;
            // Cancelling the token ends a poll that is still running so it cannot touch this
            // object after the window closes.
            try { _settleWatchCts?.Cancel(); } catch { }
            try { if (_pending != null) _pending.DonationReceived -= OnDonationReceived; } catch { }
        }
    }
}
