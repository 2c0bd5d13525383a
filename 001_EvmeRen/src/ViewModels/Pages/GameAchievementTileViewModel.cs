/*
 * Holds one achievement tile's data for binding and derives its display name, icon, date and
 * status text from init-only fields plus one mutable reveal flag. Only IsRevealed can change after
 * construction, so its setter raises notifications for every property that depends on the spoiler
 * mask. All other derived text is re-read when the constructor's language callback raises
 * PropertyChanged with an empty name, which WPF treats as "all properties changed". A hidden,
 * unearned achievement shows generic wording until it is revealed or earned.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels.Pages
{
    public sealed class GameAchievementTileViewModel : INotifyPropertyChanged
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public string EarnedIconUrl { get; init; } = string.Empty;
        public string LockedIconUrl { get; init; } = string.Empty;
        public string GameKey { get; init; } = string.Empty;

        public GameAchievementTileViewModel()
        {
            // The explicit string.Empty overrides CallerMemberName, so one event refreshes every
            // localized string on the tile at once.
            LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
        }

        public bool IsEarned { get; init; }
        public DateTime? UnlockedAt { get; init; }

        /// <summary>Hidden (spoiler) achievement.</summary>
        public bool IsHidden { get; init; }

        private bool _isRevealed;

        /// <summary>
        /// Spoiler state: while false, a hidden locked achievement shows generic hidden wording
        /// instead of its title and description.
        /// </summary>
        public bool IsRevealed
        {
            get => _isRevealed;
            set
            {
                // The equality guard stops repeated assignments of the same value from raising six
                // redundant notifications.
                if (_isRevealed == value) return;
                _isRevealed = value;
                // This list must name every property that reads SpoilerMasked. A new dependent
                // property left out here would show stale text after a reveal.
                OnPropertyChanged(nameof(IsRevealed));
                OnPropertyChanged(nameof(IsMasked));
                OnPropertyChanged(nameof(IsUnmasked));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(DetailDescription));
                OnPropertyChanged(nameof(TooltipText));
            }
        }

        /// <summary>True when showing spoiler-hidden placeholders (hidden, not earned, not revealed).</summary>
        private bool SpoilerMasked => IsHidden && !IsEarned && !IsRevealed;

        /// <summary>
        /// The mask is exposed as two opposite flags so each one can be bound directly.
        /// </summary>
        public bool IsMasked => SpoilerMasked;
        public bool IsUnmasked => !SpoilerMasked;

        /// <summary>Skeleton placeholder tile while loading.</summary>
        public bool IsSkeleton { get; init; }

        public string DisplayName => SpoilerMasked
            ? LocalizationManager.Tr("Hidden achievement")
            : Name;

        /// <summary>
        /// The tile prefers the icon for its state and falls back to the other URL when that one is
        /// empty. For example, an earned tile with an empty EarnedIconUrl shows LockedIconUrl. If
        /// both URLs are empty the result is empty.
        /// </summary>
        public string DisplayIconUrl => IsEarned
            ? (string.IsNullOrEmpty(EarnedIconUrl) ? LockedIconUrl : EarnedIconUrl)
            : (string.IsNullOrEmpty(LockedIconUrl) ? EarnedIconUrl : LockedIconUrl);

        /// <summary>
        /// The result is empty unless the achievement is earned and dated. A locked tile that
        /// happens to carry an UnlockedAt value still shows no date.
        /// </summary>
        public string EarnedDateText => (IsEarned && UnlockedAt.HasValue)
            ? DateDisplayHelper.Date(UnlockedAt.Value)
            : string.Empty;

        public string StatusCaption => IsEarned
            ? LocalizationManager.Tr("UNLOCKED")
            : LocalizationManager.Tr("LOCKED");

        public string DetailSubText => IsEarned
            ? (UnlockedAt.HasValue
                ? string.Format(LocalizationManager.Tr("Unlocked · {0}"), EarnedDateText)
                : LocalizationManager.Tr("Unlocked"))
            : LocalizationManager.Tr("How to unlock");

        public string DetailDescription
        {
            get
            {
                // The masked check comes first so a hidden title's real description never leaks. A
                // revealed hidden achievement that has no description still gets the hidden
                // wording from the final branch.
                if (SpoilerMasked) return LocalizationManager.Tr("This is a hidden achievement. Its details are revealed once you unlock it.");
                if (!string.IsNullOrWhiteSpace(Description)) return Description;
                return IsHidden && !IsEarned
                    ? LocalizationManager.Tr("This is a hidden achievement. Its details are revealed once you unlock it.")
                    : LocalizationManager.Tr("No description available.");
            }
        }

        public string TooltipText
        {
            get
            {
                var status = IsEarned
                    ? (UnlockedAt.HasValue
                        ? string.Format(LocalizationManager.Tr("Unlocked · {0}"), EarnedDateText)
                        : LocalizationManager.Tr("Unlocked"))
                    : LocalizationManager.Tr("Locked");

                // Masked tiles leave out the description. For example, a masked locked tile yields
                // "Hidden achievement", a newline, then "Locked".
                var detail = SpoilerMasked ? string.Empty : (string.IsNullOrWhiteSpace(Description) ? string.Empty : "\n" + Description);
                return DisplayName + detail + "\n" + status;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// All callers in the tile pass a name explicitly, so CallerMemberName only applies if the
        /// argument is omitted.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
