using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Controls;
using EvmeRen.Services.Career;

namespace EvmeRen.ViewModels.Dialogs
{
    /// <summary>
    /// View model for the Claim-All confirmation modal.
    ///
    /// Snapshot separation: counts / totals are taken at construction
    /// from <see cref="AchievementToast.GetClaimAllSnapshot"/> and held on a
    /// field.  The snapshot is only refreshed while the dialog is idle, so
    /// the displayed numbers do not shift once a claim is under way.  The
    /// authoritative claim list lives on the snapshot too: ClaimAllAsync
    /// iterates <see cref="AchievementToast.ClaimAllSnapshot.ClaimableKeys"/>
    /// regardless of what the live pool currently looks like.
    /// </summary>
    public sealed class ClaimAllDialogViewModel
        : INotifyPropertyChanged, IDisposable
    {
        private readonly AchievementClaimService _claimService;
        private readonly global::System.Windows.Threading.Dispatcher _ui;

        private AchievementToast.ClaimAllSnapshot _snap;
        private bool _disposed;
        private bool _isClaiming;
        private bool _isSuccess;
        private bool _hasError;

        private static string L(string s) =>
            string.IsNullOrEmpty(s) ? s : Helpers.Localization.LocalizationManager.Instance[s];

        private string _statusMessage = string.Empty;

        public ClaimAllDialogViewModel(AchievementClaimService claimService)
        {
            _claimService = claimService;
            // Application.Current can be null outside a running WPF app, so the constructing
            // thread's dispatcher is used; OnActiveToastsChanged marshals refreshes onto this
            // dispatcher.
            _ui = global::System.Windows.Application.Current?.Dispatcher
                  ?? global::System.Windows.Threading.Dispatcher.CurrentDispatcher;

            _snap = AchievementToast.GetClaimAllSnapshot();

            ClaimAllCommand = new AsyncRelayCommand(
                _ => ClaimAllAsync(),
                _ => CanClaim);

            CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke());

            // Refresh the snapshot if the pool changes while the dialog is
            // open and still idle.
            AchievementToast.ActiveToastsChanged += OnActiveToastsChanged;
        }

        private void OnActiveToastsChanged()
        {
            // A notification can arrive after Dispose when it was queued before the unsubscribe
            // took effect.
            if (_disposed) return;
            if (!_ui.CheckAccess())
            {
                _ui.BeginInvoke(new Action(Recompute));
                return;
            }
            Recompute();
        }

        private void Recompute()
        {
            // Counts are only re-derived while idle; once a claim has started
            // they stay frozen so the totals match what the dispatch path sees.
            if (IsClaiming || IsSuccess) return;
            _snap = AchievementToast.GetClaimAllSnapshot();
            RaiseAll();
        }

        // ------------------------------------------------------------------
        // Bindable properties (snapshot-backed)
        // ------------------------------------------------------------------

        public int AchievementCount => _snap.ClaimableAchievements;
        public int ChallengeCount  => _snap.Challenges;
        public int OtherCount      => _snap.Other;

        public bool HasAchievements => _snap.ClaimableAchievements > 0;
        public bool HasChallenges   => _snap.Challenges > 0;
        public bool HasOther        => _snap.Other > 0;

        public string AchievementCountText => $"{L("ClaimAll_Achievements")}: {_snap.ClaimableAchievements:N0}";
        public string ChallengeCountText   => $"{L("ClaimAll_Challenges")}: {_snap.Challenges:N0}";
        public string OtherCountText       => $"{L("ClaimAll_Other")}: {_snap.Other:N0}";

        public bool HasCr => _snap.TotalCr > 0;
        public bool HasGs => _snap.TotalGs > 0;
        public bool HasXp => _snap.TotalXp > 0;

        public string RewardCrText => $"+{_snap.TotalCr:N0} CR";
        public string RewardGsText => $"+{_snap.TotalGs:N0} GS";
        public string RewardXpText => $"+{_snap.TotalXp:N0} XP";

        /// <summary>True when the snapshot holds zero claimable achievements
        /// — the XAML shows the empty-state message + a single Close button
        /// instead of the Claim/Close pair.</summary>
        public bool NothingToClaim => _snap.ClaimableAchievements == 0;

        public ICommand ClaimAllCommand { get; }
        public ICommand CloseCommand    { get; }

        public bool CanClaim => _snap.ClaimableAchievements > 0 && !IsClaiming && !IsSuccess;

        public bool IsClaiming
        {
            get => _isClaiming;
            private set
            {
                _isClaiming = value;
                OnChanged();
                OnChanged(nameof(CanClaim));
            }
        }

        public bool IsSuccess
        {
            get => _isSuccess;
            private set
            {
                _isSuccess = value;
                OnChanged();
                OnChanged(nameof(CanClaim));
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set { _statusMessage = value; OnChanged(); }
        }

        public bool HasError
        {
            get => _hasError;
            private set { _hasError = value; OnChanged(); }
        }

        // ------------------------------------------------------------------
        // Claim-all dispatch
        // ------------------------------------------------------------------

        private async Task ClaimAllAsync()
        {
            if (!CanClaim) return;
            // Distinct guards against a key listed twice in the snapshot being claimed twice,
            // which would count its rewards twice or count the second attempt as a failure.
            List<string> keys = _snap.ClaimableKeys.Distinct().ToList();
            // An empty key list leaves the dialog idle rather than flipping to the success state
            // with nothing claimed.
            if (keys.Count == 0) return;

            // Setting IsClaiming before the first await freezes Recompute and disables CanClaim,
            // so a second click or a pool change cannot alter the batch in flight.
            IsClaiming = true;
            HasError = false;
            StatusMessage = L("ClaimAll_Claiming");

            // Totals are long so summing many per-claim deltas cannot overflow an int.
            long cr = 0, gs = 0, xp = 0;
            int claimed = 0, failed = 0;

            foreach (string key in keys)
            {
                try
                {
                    // Claims run one at a time; a failure or exception on one key only bumps the
                    // failed count and never aborts the rest of the batch.
                    var r = await _claimService.ClaimAsync(key);
                    if (r.Ok)
                    {
                        cr += r.DeltaCr;
                        gs += r.DeltaGs;
                        xp += r.DeltaXp;
                        claimed++;
                        // Force-evict the card from the live toast pool since
                        // its claim landed (success or already_claimed).
                        try { AchievementToast.RemoveClaimedAchievement(key); } catch { }
                    }
                    else
                    {
                        // Lost race / cooldown / error — ignore this single
                        // row and continue.  Don't reflect the partial count
                        // in the running totals.
                        failed++;
                    }
                }
                catch
                {
                    failed++;
                }
            }

            IsClaiming = false;
            // IsSuccess stays true after the batch, so CanClaim stays false and Recompute stays
            // frozen for the rest of the dialog's life; the claim button cannot be reused.
            IsSuccess  = true;
            // Error is shown only when every attempt failed; a partial batch counts as success
            // with the totals of the claims that landed.
            HasError   = failed > 0 && claimed == 0;
            StatusMessage = claimed > 0
                ? FormatClaimedMessage(cr, gs, xp)
                : L("ClaimAll_NothingClaimed");

            // Best-effort refresh of the read model — same nudge the
            // AchievementToast hosts use after a single claim.
            try { ClaimedAll?.Invoke(); } catch { }
        }

        /// <summary>Localized final-state message with totals injected
        /// via a {0}/{1}/{2} format string.  Falls back to a plain totals
        /// line when the localized template is malformed.</summary>
        private static string FormatClaimedMessage(long cr, long gs, long xp)
        {
            try
            {
                // The localized template must keep three placeholders; a missing or malformed one
                // makes string.Format throw, which falls to the plain totals line below.
                string template = L("Claimed!  +{0} CR   +{1} GS   +{2} XP");
                return string.Format(template, cr.ToString("N0"), gs.ToString("N0"), xp.ToString("N0"));
            }
            catch
            {
                return $"+{cr:N0} CR   +{gs:N0} GS   +{xp:N0} XP";
            }
        }

        /// <summary>Raised after a successful (or partial) claim batch so
        /// the host can reload its read model and refresh the
        /// XP/level/CR/GS tiles.</summary>
        public event Action ClaimedAll;

        /// <summary>Raised when the modal should close (Cancel or Close
        /// button).  The hosting control listens and calls
        /// <see cref="Dispose"/> as part of teardown.</summary>
        public event Action CloseRequested;

        // ------------------------------------------------------------------
        // Notify helpers
        // ------------------------------------------------------------------

        private void RaiseAll()
        {
            OnChanged(nameof(AchievementCount));
            OnChanged(nameof(ChallengeCount));
            OnChanged(nameof(OtherCount));
            OnChanged(nameof(HasAchievements));
            OnChanged(nameof(HasChallenges));
            OnChanged(nameof(HasOther));
            OnChanged(nameof(AchievementCountText));
            OnChanged(nameof(ChallengeCountText));
            OnChanged(nameof(OtherCountText));
            OnChanged(nameof(HasCr));
            OnChanged(nameof(HasGs));
            OnChanged(nameof(HasXp));
            OnChanged(nameof(RewardCrText));
            OnChanged(nameof(RewardGsText));
            OnChanged(nameof(RewardXpText));
            OnChanged(nameof(NothingToClaim));
            OnChanged(nameof(CanClaim));
        }

        public void Dispose()
        {
            // Idempotent so a host that tears down twice only unsubscribes once.
            if (_disposed) return;
            _disposed = true;
            // Unsubscribing is required because the static event would otherwise keep this view
            // model alive and refreshing after the dialog closes.
            try { AchievementToast.ActiveToastsChanged -= OnActiveToastsChanged; } catch { }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
