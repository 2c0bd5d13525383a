using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using EvmeRen.Models;
using EvmeRen.Services.Career;

namespace EvmeRen.Controls
{
    /// <summary>The other call forms of the toast entry points, and the claim handlers App attaches.</summary>
    public partial class AchievementToast
    {
        /// <summary>The card for an achievement the engine just unlocked, over the main window; claimable by its id.</summary>
        public static AchievementToast? ShowAchievementToast(Achievement achievement)
        {
            if (achievement == null) return null;
            return Application.Current?.Dispatcher.Invoke(() =>
            {
                var panel = (Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                if (panel == null) return null;
                string color = achievement.Rarity switch
                {
                    AchievementRarity.Uncommon => "#2D8A2D",
                    AchievementRarity.Rare => "#1E6BB0",
                    AchievementRarity.Epic => "#7B2FBE",
                    AchievementRarity.Legendary => "#C9A84C",
                    _ => "#6A6A6A"
                };
                return ShowAchievementToast(panel, achievement.Icon, achievement.Name, achievement.Description, color,
                    (int)achievement.GameScoreAwarded, (int)achievement.WalletCreditsAwarded,
                    xpAwarded: (int)achievement.PointsAwarded, achievementKey: achievement.Id);
            });
        }

        /// <summary>
        /// A notice card: the title in the badge label's header, coloured by titleColorHex. Durations are in
        /// milliseconds; 0 keeps the card's own slide and dismiss times.
        /// </summary>
        public static AchievementToast? ShowAchievementToast(Panel parentPanel, string iconPath, string title, string description,
            string titleColorHex, string badgeLabel, int slideDuration, int visibleDuration)
        {
            var toast = ShowAchievementToast(parentPanel, iconPath, title, description, titleColorHex, 0, 0, badgeLabel,
                accentColor: titleColorHex, autoDismissSeconds: SecondsFromMs(visibleDuration));
            if (toast != null && slideDuration > 0) toast.SetSlideInDuration(TimeSpan.FromMilliseconds(slideDuration));
            return toast;
        }

        /// <summary>
        /// A card with a corner image: a local path or a URI, else the named icon geometry. Minutes played show in
        /// the kind chip; msToDisplay 0 keeps the default dismiss time.
        /// </summary>
        public static AchievementToast? ShowAchievementToast(Panel parentPanel, string emojiIcon, string achievementName, string achievementDescription,
            string accentColor, string headerText, int points, int minutesPlayed, int msToDisplay,
            string cornerImageUri, string cornerImageIconKind, string cornerImagePath)
        {
            string image = !string.IsNullOrWhiteSpace(cornerImagePath) ? cornerImagePath : cornerImageUri ?? string.Empty;
            string kind = minutesPlayed > 0 ? string.Format(Tr("{0} min played"), minutesPlayed) : string.Empty;
            return ShowAchievementToast(parentPanel, emojiIcon, achievementName, achievementDescription, accentColor, points, 0, headerText,
                iconKey: cornerImageIconKind ?? string.Empty, thumbnailPath: image, kind: kind, accentColor: accentColor,
                autoDismissSeconds: SecondsFromMs(msToDisplay));
        }

        /// <summary>
        /// An actionable card whose click also opens actionHref when one is given; the action's label key and its
        /// progress (percent) are shown with the message and header.
        /// </summary>
        public static AchievementToast? ShowActionableToast(Panel parentPanel, string icon, string title, string message, string accent,
            string header, Action onClick, string actionButtonKey, string actionHref, string toastCode, int actionProgress)
        {
            if (!string.IsNullOrWhiteSpace(actionButtonKey)) message = $"{message} · {L(actionButtonKey)}";
            if (actionProgress > 0) header = $"{header} · {actionProgress}%";
            Action click = onClick;
            if (!string.IsNullOrWhiteSpace(actionHref))
                click = () =>
                {
                    onClick?.Invoke();
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(actionHref) { UseShellExecute = true }); } catch { }
                };
            return ShowActionableToast(parentPanel, icon, title, message, accent, header, click, "", "",
                0, string.IsNullOrWhiteSpace(toastCode) ? "Reminders" : toastCode);
        }

        /// <summary>
        /// An actionable card from a feed: the group names the brand art, the relative time follows the header
        /// and the unread count follows the name.
        /// </summary>
        public static AchievementToast? ShowActionableToast(Panel parentPanel, string icon, string name, string description, string rarityColor,
            string headerText, Action onClick, int unreadCount, string relativeTime, string groupName, string category)
        {
            if (!string.IsNullOrWhiteSpace(relativeTime)) headerText = $"{headerText} · {relativeTime}";
            if (unreadCount > 1) name = $"{name} ({unreadCount})";
            return ShowActionableToast(parentPanel, icon, name, description, rarityColor, headerText, onClick, "", groupName ?? string.Empty, 0, category);
        }

        /// <summary>Claims the card's achievement; the card leaves once the claim landed, else its button can be pressed again.</summary>
        public static async void TryClaimFromToast(PendingToastData data)
        {
            string key = data?.AchievementKey ?? string.Empty;
            if (string.IsNullOrWhiteSpace(key)) return;
            bool ok = false;
            try
            {
                var claimService = App.Services?.GetService<AchievementClaimService>();
                if (claimService != null) ok = (await claimService.ClaimAsync(key)).Ok;
            }
            catch { }
            try
            {
                if (ok) { RemoveClaimedAchievement(key); return; }
                AchievementToast[] cards;
                lock (_toastLock) cards = _activeToasts.Where(t => string.Equals(t.AchievementKey, key, StringComparison.Ordinal)).ToArray();
                foreach (var card in cards) { card._claimClicked = false; card.ClaimButton.IsEnabled = true; }
            }
            catch { }
        }

        /// <summary>Opens the Claim All dialog over the main window for the claimable cards in the stack.</summary>
        public static void ClaimAllFromToast()
        {
            try
            {
                var panel = (Application.Current?.MainWindow as MainWindow)?.MainContentGrid;
                var claimService = App.Services?.GetService<AchievementClaimService>();
                if (panel == null || claimService == null) return;
                EvmeRen.Views.Dialogs.ClaimAllDialog.Show(panel, claimService);
            }
            catch { }
        }

        private static int SecondsFromMs(int ms) => ms > 0 ? Math.Max(1, (int)Math.Ceiling(ms / 1000.0)) : 0;

        private void SetSlideInDuration(TimeSpan duration)
        {
            if (_slideInAnimation == null) return;
            foreach (var anim in _slideInAnimation.Children.OfType<DoubleAnimation>()) anim.Duration = duration;
        }
    }
}
