/*
 * Fills the overlay's profile card from the cached account snapshot. RefreshProfile turns the
 * snapshot's counters into formatted strings, works out the Pro, founder and staff badge flags,
 * then raises every profile property. It runs at construction, on every snapshot change, and when
 * the view-as override changes. The CR and GS totals are stored unmasked in backing fields, and
 * privacy masking is applied when the properties are read.
 */
using System;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.Overlay
{
    public sealed partial class InGameOverlayViewModel
    {
        public string MemberSinceText { get; private set; } = "—";
        private string _lifetimeCrText = "0";
        /// <summary>
        /// The privacy flag is read on every access, so this property must be raised again whenever
        /// privacy changes; OnPrivacyChanged does so.
        /// </summary>
        public string LifetimeCrText => AccountPreferences.PrivacyActive ? "••••" : _lifetimeCrText;

        public string TotalGamesAddedText { get; private set; } = "0";
        public string GamesLaunchedText { get; private set; } = "0";
        public string BacklogCompletedText { get; private set; } = "0";
        public string TimeInAppText { get; private set; } = "0h";

        private string _allTimeGsText = "0 GS";
        public string AllTimeGsText => AccountPreferences.PrivacyActive ? "••••" : _allTimeGsText;

        public string EquippedTitleText { get; private set; } = string.Empty;
        public bool HasEquippedTitle { get; private set; }
        public bool IsAllTimeNo1 { get; private set; }

        public bool IsProMember { get; private set; }
        public bool IsFounderMember { get; private set; }
        public bool IsAdminMember { get; private set; }
        public bool IsModeratorMember { get; private set; }
        /// <summary>
        /// Badge label precedence is admin, then moderator, then founder, then plain Pro.
        /// </summary>
        public string ProChipText => IsAdminMember
            ? LocalizationManager.Tr("Admin_Badge_Label")
            : IsModeratorMember
                ? LocalizationManager.Tr("Moderator_Badge_Label")
                : IsFounderMember
                    ? LocalizationManager.Tr("Pro_Badge_Founder")
                    : LocalizationManager.Tr("Nav_Pro");

        private void InitProfile() => RefreshProfile();

        private void OnViewAsChangedForProfile()
        {
            try
            {
                var d = System.Windows.Application.Current?.Dispatcher;
                // View-as change events can arrive off the UI thread; the refresh is then posted
                // to the dispatcher with its own catch, because the outer try does not cover the
                // posted action.
                if (d != null && !d.CheckAccess())
                    d.BeginInvoke(new Action(() => { try { RefreshProfile(); } catch { } }));
                else
                    RefreshProfile();
            }
            catch { }
        }

        private void RefreshProfile()
        {
            // With no snapshot, every field keeps its previous value, but all the properties are
            // still raised below.
            var snap = _cache?.Current;
            if (snap != null)
            {
                MemberSinceText = snap.MemberSinceUtc.HasValue
                    ? DateDisplayHelper.MonthYear(snap.MemberSinceUtc.Value.ToLocalTime())
                    : "—";
                _lifetimeCrText = $"{snap.LifetimeCrEarned.ToString("N0")} CR";
                TotalGamesAddedText = $"{snap.TotalGamesAdded.ToString("N0")}";
                GamesLaunchedText = $"{snap.GamesLaunched.ToString("N0")}";
                BacklogCompletedText = $"{snap.BacklogCompleted.ToString("N0")}";

                // For example, 125 minutes gives "2h 5m", and 45 minutes gives "45m".
                var hours = snap.TimeInAppMinutes / 60;
                var mins = snap.TimeInAppMinutes % 60;
                TimeInAppText = hours > 0 ? $"{hours}h {mins}m" : $"{mins}m";

                _allTimeGsText = $"{snap.AllTimeGameScore.ToString("N0")} GS";

                EquippedTitleText = snap.EquippedTitleDisplay ?? string.Empty;
                HasEquippedTitle = !string.IsNullOrWhiteSpace(EquippedTitleText);
                IsAllTimeNo1 = snap.IsAllTimeNo1;

                bool suppressPro = false;
                // The view-as override can hide Pro status; a missing service or any error leaves
                // Pro governed by the snapshot alone.
                try { suppressPro = App.Services?.GetService<Services.Economy.ViewAsService>()?.SuppressPro ?? false; }
                catch { }
                IsProMember = !suppressPro && snap.IsProActive;
                // Founder requires Pro plus either a lifetime plan with no expiry or the founder
                // cosmetic entitlement key. For example, plan "lifetime" with ProUntilUtc null
                // qualifies, but the same plan with an expiry date does not.
                IsFounderMember = IsProMember && (
                    (!snap.ProUntilUtc.HasValue &&
                     (string.Equals(snap.ProPlan, "pro_lifetime", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(snap.ProPlan, "lifetime", StringComparison.OrdinalIgnoreCase))) ||
                    (snap.EntitlementKeys != null &&
                     Array.IndexOf(snap.EntitlementKeys, "cosmetic.founder") >= 0));
                // Staff flags come from the role alone; the view-as suppression does not affect
                // them.
                IsAdminMember = StaffRole.IsAdmin(snap.Role);
                IsModeratorMember = StaffRole.IsModerator(snap.Role);
            }

            Raise(nameof(MemberSinceText));
            Raise(nameof(LifetimeCrText));
            Raise(nameof(TotalGamesAddedText));
            Raise(nameof(GamesLaunchedText));
            Raise(nameof(BacklogCompletedText));
            Raise(nameof(TimeInAppText));
            Raise(nameof(AllTimeGsText));
            Raise(nameof(EquippedTitleText));
            Raise(nameof(HasEquippedTitle));
            Raise(nameof(IsAllTimeNo1));
            Raise(nameof(IsProMember));
            Raise(nameof(IsFounderMember));
            Raise(nameof(IsAdminMember));
            Raise(nameof(IsModeratorMember));
            Raise(nameof(ProChipText));
        }
    }
}
