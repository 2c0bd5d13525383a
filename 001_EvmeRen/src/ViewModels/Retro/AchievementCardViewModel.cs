using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels.Retro;

/// <summary>
/// One achievement badge in <see cref="AchievementShowcaseViewModel"/>'s grid.
/// Mutable: <c>IsEarned</c>/<c>IsHardcore</c> (and dependents) re-fire when the
/// player unlocks it live in the emulator and <c>ApplyLiveUnlock</c> updates the
/// card in place — no full grid rebuild needed.
/// </summary>
public class AchievementCardViewModel : INotifyPropertyChanged
{
    private bool _isEarned;
    private bool _isHardcore;
    private DateTime? _dateEarned;

    public event PropertyChangedEventHandler PropertyChanged;

    public AchievementCardViewModel()
    {
        // Status, date and tooltip text are localized getters — re-raise them all
        // so the visible text reloads when the UI language changes.
        LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
    }

    public int Id { get; init; }
    // Default to empty so bindings never see null.
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public int Points { get; init; }
    public string BadgeUrl { get; init; }

    public bool IsEarned
    {
        get => _isEarned;
        set
        {
            if (_isEarned != value)
            {
                _isEarned = value;
                OnPropertyChanged(nameof(IsEarned));
                // DisplayBadgeUrl, StatusText, EarnedDateText and TooltipText all read IsEarned,
                // so each must be re-raised or the card shows stale text after a live unlock.
                OnEarnedStateChanged();
            }
        }
    }

    public bool IsHardcore
    {
        get => _isHardcore;
        set
        {
            if (_isHardcore != value)
            {
                _isHardcore = value;
                OnPropertyChanged(nameof(IsHardcore));
                // Hardcore also changes the status word and tooltip, so it shares the same
                // dependent refresh.
                OnEarnedStateChanged();
            }
        }
    }

    public DateTime? DateEarned
    {
        get => _dateEarned;
        set
        {
            if (_dateEarned != value)
            {
                _dateEarned = value;
                OnPropertyChanged(nameof(DateEarned));
                // The date appears in both the short date text and the tooltip, so both are
                // re-raised.
                OnPropertyChanged(nameof(EarnedDateText));
                OnPropertyChanged(nameof(TooltipText));
            }
        }
    }

    /// <summary>Locked variant of the badge when not yet earned; real badge otherwise.</summary>
    public string DisplayBadgeUrl => IsEarned ? BadgeUrl : (LockedBadgeFor(BadgeUrl) ?? BadgeUrl);

    /// <summary>
    /// Zero or negative points render as blank rather than "0".
    /// </summary>
    public string PointsText => Points > 0 ? Points.ToString() : "";

    public string StatusText =>
        !IsEarned ? LocalizationManager.Tr("Locked").ToUpperInvariant()
        : IsHardcore ? LocalizationManager.Tr("Hardcore").ToUpperInvariant()
        : LocalizationManager.Tr("Unlocked").ToUpperInvariant();

    /// <summary>
    /// Empty while locked, even when a date is set, so a stale date never shows on a locked card.
    /// </summary>
    public string EarnedDateText =>
        (IsEarned && DateEarned.HasValue) ? DateDisplayHelper.Date(DateEarned.Value) : string.Empty;

    public string TooltipText
    {
        get
        {
            // A hardcore unlock is shown as "Unlocked (Hardcore)" instead of the plain state.
            var stateLine = IsEarned
                ? IsHardcore
                    ? string.Format(LocalizationManager.Tr("Unlocked (Hardcore) · {0}"), EarnedDateText)
                    : string.Format(LocalizationManager.Tr("Unlocked · {0}"), EarnedDateText)
                : LocalizationManager.Tr("Locked");
            var pointsLine = Points > 0
                ? "\n" + string.Format(LocalizationManager.Tr("{0} points"), Points)
                : "";
            // A blank description is dropped entirely so the tooltip has no empty line.
            var description = string.IsNullOrWhiteSpace(Description) ? "" : "\n" + Description;
            return $"{Title}{description}\n{stateLine}{pointsLine}";
        }
    }

    private void OnEarnedStateChanged()
    {
        OnPropertyChanged(nameof(DisplayBadgeUrl));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(EarnedDateText));
        OnPropertyChanged(nameof(TooltipText));
    }

    /// <summary>
    /// Inserts "_lock" before the extension, e.g. "badge/123.png" becomes "badge/123_lock.png".
    /// Returns null when there is no dot or the dot is the first character, and the caller then
    /// falls back to the plain badge.
    /// </summary>
    private static string LockedBadgeFor(string badgeUrl)
    {
        if (string.IsNullOrEmpty(badgeUrl)) return null;
        var dot = badgeUrl.LastIndexOf('.');
        if (dot <= 0) return null;
        return badgeUrl.Substring(0, dot) + "_lock" + badgeUrl.Substring(dot);
    }

    private void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
