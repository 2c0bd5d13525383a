using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>
    /// The "Top stories..." rail: compact rows (rank, title, platform, age, reward
    /// chip). Clicking a row raises <see cref="StoryActivated"/> with the story id so the
    /// host can open the matching story.
    /// </summary>
    public partial class PulseTopStoriesRail : UserControl
    {
        /// <summary>Mirror of the host window's account level so the XP chips can be repainted when prestige status changes.</summary>
        public static readonly DependencyProperty AccountLevelProperty =
            DependencyProperty.Register(nameof(AccountLevel), typeof(int), typeof(PulseTopStoriesRail),
                new PropertyMetadata(1, OnAccountLevelChanged));

        public int AccountLevel
        {
            get => (int)GetValue(AccountLevelProperty);
            set => SetValue(AccountLevelProperty, value);
        }

        private static void OnAccountLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseTopStoriesRail rail) return;
            // Any prestige above 0 counts as prestiged. Rows change brush only when this result
            // actually flips.
            bool isPrestige = CareerXpHelper.PrestigeForLevel(rail.AccountLevel) > 0;
            foreach (TopStoryRow row in rail._rows)
                row.SetPrestige(isPrestige);
        }

        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register(nameof(Items), typeof(IReadOnlyList<PulseTopStory>), typeof(PulseTopStoriesRail),
                new PropertyMetadata(null, OnItemsChanged));

        private bool _isExpanded;
        private bool _isFetchingMore;
        private bool _isRefreshing;

        // The view-model list is the collapsed baseline; collapsing restores it.
        private List<TopStoryRow> _rows = new();
        private IReadOnlyList<PulseTopStory> _collapsedItems = Array.Empty<PulseTopStory>();

        public PulseTopStoriesRail()
        {
            InitializeComponent();
            ViewAllLabel.Text = Tr("VIEW ALL");
            LocalizationRefresh.OnLanguageChanged(this, () => ViewAllLabel.Text = _isFetchingMore ? Tr("LOADING...") : (_isExpanded ? Tr("VIEW LESS") : Tr("VIEW ALL")));

            // Cancel a pending fetch when hidden (tab switch) or unloaded.
            IsVisibleChanged += (_, _) =>
            {
                if (!IsVisible) CancelLoadingMore();
            };
            Unloaded += (_, _) => CancelLoadingMore();
            // Re-resolve reward brushes when a read is earned anywhere, then strike this rail's
            // own amounts. Store-wide event; unsubscribed on unload so a replaced rail does not
            // stay rooted.
            Loaded += OnRailLoaded;
            Unloaded += OnRailUnloaded;
            // RelativeSource-bound mirror of the host's AccountDisplayVm.Level. Drives the
            // XP chip color once the value flips.
            SetBinding(AccountLevelProperty, new System.Windows.Data.Binding("AccountDisplayVm.Level")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(EvmeRen.MainWindow), 1),
                Mode = System.Windows.Data.BindingMode.OneWay,
                FallbackValue = 1,
                TargetNullValue = 1,
            });
        }

        private void OnRailLoaded(object sender, RoutedEventArgs e)
        {
            // The handler is removed before it is added, so a rail loaded more than once (such as
            // after a tab switch) holds only one subscription.
            PulseReadEarnStore.Earned -= OnRewardEarned;
            PulseReadEarnStore.Earned += OnRewardEarned;
            // Reads earned while the rail was unloaded are not seen by the event handler, so
            // earned state is rechecked on load.
            RefreshEarnedRows();
        }

        private void OnRailUnloaded(object sender, RoutedEventArgs e)
            => PulseReadEarnStore.Earned -= OnRewardEarned;

        private void OnRewardEarned(object sender, string articleId)
        {
            try
            {
                // The Earned event may be raised off the UI thread, so the row refresh is
                // marshalled to the dispatcher.
                Dispatcher.BeginInvoke(new Action(RefreshEarnedRows));
            }
            catch
            {
                // no dispatcher
            }
        }

        private void RefreshEarnedRows()
        {
            try
            {
                foreach (TopStoryRow row in _rows)
                    row.RefreshEarned();
            }
            catch
            {
                // failed row refresh
            }
        }

        public IReadOnlyList<PulseTopStory> Items
        {
            get => (IReadOnlyList<PulseTopStory>)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        /// <summary>The stories currently displayed, in order.</summary>
        public IReadOnlyList<PulseTopStory> ShownStories
            => _rows.Select(r => r.Story).ToList();

        /// <summary>Raised with the story id when a row is clicked.</summary>
        public event EventHandler<string>? StoryActivated;

        /// <summary>Raised when VIEW ALL is clicked; the host fetches deeper stories and hands them to <see cref="ApplyDeeperStories"/>.</summary>
        public event EventHandler? MoreStoriesRequested;

        public event EventHandler? ViewAllRequested;

        // A fetch runs in the background the whole time _isFetchingMore is true. A stale deeper page
        // — from a superseded fetch — can arrive late and must not be applied.

        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseTopStoriesRail rail) return;
            // A null Items value is treated as an empty list, so the rail clears its rows instead
            // of failing.
            IReadOnlyList<PulseTopStory> items = e.NewValue as IReadOnlyList<PulseTopStory> ?? Array.Empty<PulseTopStory>();
            // A new fetch round is starting — absorb any still-armed expand/fetch state so neither
            // one is orphaned, then promote the fresh baseline.
            rail._isFetchingMore = false;
            rail._isExpanded = false;
            // The label can be null if Items is set before InitializeComponent has created the
            // named elements.
            if (rail.ViewAllLabel != null) rail.ViewAllLabel.Text = Tr("VIEW ALL");
            rail._collapsedItems = items;
            rail.ApplyItems(items);
        }

        private void ApplyItems(IReadOnlyList<PulseTopStory> items)
        {
            // Preserve the keyboard-selected story across an item refresh — a silent same-session
            // refresh rebuilds the rows but must not reset the user's selection. Matched by id so a
            // refreshed feed with a different order still keeps the highlight on the same article.
            string? previousSelectedId = _rows.FirstOrDefault(r => r.IsSelected)?.Id;
            bool isPrestige = CareerXpHelper.PrestigeForLevel(AccountLevel) > 0;
            _rows = (items ?? Array.Empty<PulseTopStory>()).Select(s => new TopStoryRow(s, isPrestige)).ToList();
            TopStoryRow? match = previousSelectedId != null
                ? _rows.FirstOrDefault(r => string.Equals(r.Id, previousSelectedId, StringComparison.Ordinal))
                : null;
            (match ?? _rows.FirstOrDefault())?.SetSelected(true);
            ApplyRows();
        }

        private void ApplyRows()
        {
            // _rows is a plain List, so reassigning ItemsSource is what makes the ItemsControl
            // pick up a rebuilt list.
            RowsHost.ItemsSource = _rows;
        }

        private void Row_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { DataContext: TopStoryRow row }) return;
            foreach (TopStoryRow r in _rows)
                r.SetSelected(ReferenceEquals(r, row));
            StoryActivated?.Invoke(this, row.Id ?? string.Empty);
        }

        /// <summary>
        /// Selects the row after the current keyboard selection (wrapping), for ArrowDown/Right browsing.
        /// Returns the newly selected story's id so the host can open its drawer in the same keypress.
        /// </summary>
        public string? SelectNextStory()
        {
            if (_rows.Count == 0) return null;
            // If no row is selected, the first press goes to row 0. From the last row it wraps:
            // with 4 rows, index 3 moves to 0.
            int current = _rows.FindIndex(r => r.IsSelected);
            int next = current < 0 ? 0 : (current + 1) % _rows.Count;
            for (int i = 0; i < _rows.Count; i++)
                _rows[i].SetSelected(i == next);
            return _rows[next].Id;
        }

        private void ToggleExpanded_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while a fetch is pending, so a second request cannot start before
            // the first one resolves.
            if (_isFetchingMore) return;

            if (_isExpanded)
            {
                CollapseToBaseline();
            }
            else
            {
                _isFetchingMore = true;
                if (ViewAllLabel != null) ViewAllLabel.Text = Tr("LOADING...");
                // Only the request is raised here. The rail expands later, in ApplyDeeperStories,
                // once the host returns a non-empty page.
                MoreStoriesRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler<double>? ExpansionHeightChanged;

        private void SetExpanded(bool expanded)
        {
            _isExpanded = expanded;
            if (ViewAllLabel != null) ViewAllLabel.Text = expanded ? Tr("VIEW LESS") : Tr("VIEW ALL");
        }

        private void CollapseToBaseline()
        {
            _isFetchingMore = false;
            // When not expanded, the current rows already are the baseline, so rebuilding them
            // would be wasted work.
            if (_isExpanded)
                ApplyItems(_collapsedItems);
            SetExpanded(false);
        }

        /// <summary>
        /// Applies a deeper ranked page (beyond the collapsed baseline) after the user clicked
        /// VIEW ALL. The current rows stay on top in place; deeper stories append below in rank
        /// order. Returns true when applied (rail expands); false when the page is empty, stale,
        /// or adds nothing new.
        /// </summary>
        public bool ApplyDeeperStories(IReadOnlyList<PulseTopStory> deeper)
        {
            // Only a fetch armed by VIEW ALL may apply a page. Once a reset, cancel or new Items
            // value has cleared the flag, a page that arrives late is dropped here.
            if (!_isFetchingMore) return false;

            if (deeper == null || deeper.Count == 0)
            {
                CancelLoadingMore();
                return false;
            }

            // Dedupe is by ordinal id against the rows already shown, so a deeper page that
            // overlaps the baseline adds only the stories that are new. Rows with a null or empty
            // id are never entered in the set.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (TopStoryRow row in _rows)
            {
                if (!string.IsNullOrEmpty(row.Id))
                    seen.Add(row.Id!);
            }

            var merged = new List<PulseTopStory>();
            foreach (TopStoryRow row in _rows)
                merged.Add(row.Story);

            int added = 0;
            // Null stories, stories without an id and repeated ids inside the page are skipped.
            // The current rows stay on top in their existing order.
            foreach (PulseTopStory s in deeper)
            {
                if (s == null || string.IsNullOrEmpty(s.Id) || seen.Contains(s.Id))
                    continue;
                seen.Add(s.Id);
                merged.Add(s);
                added++;
            }

            // A page made only of duplicates counts the same as an empty page: the rail stays
            // collapsed and the label goes back to VIEW ALL.
            if (added == 0)
            {
                CancelLoadingMore();
                return false;
            }

            // Renumber ranks for display.
            var ranked = new List<PulseTopStory>(merged.Count);
            // Ranks are reassigned 1..n over the merged list. With 5 baseline rows and 3 new
            // stories, the new ones show ranks 6, 7 and 8, whatever rank the server gave them.
            for (int i = 0; i < merged.Count; i++)
                ranked.Add(CloneWithRank(merged[i], i + 1));

            // The flag is cleared before ApplyItems so that nothing seen during the rebuild treats
            // the fetch as still running.
            _isFetchingMore = false;
            ApplyItems(ranked);
            SetExpanded(true);
            return true;
        }

        /// <summary>
        /// A copy is made so the renumbered rank never changes the story objects held in the
        /// collapsed baseline. Any new PulseTopStory field has to be added here too, or it drops
        /// out of expanded rows.
        /// </summary>
        private static PulseTopStory CloneWithRank(PulseTopStory story, int rank)
            => new()
            {
                Id = story.Id,
                Rank = rank,
                Title = story.Title,
                PlatformToken = story.PlatformToken,
                PlatformDisplay = story.PlatformDisplay,
                AgeText = story.AgeText,
                ReadTimeText = story.ReadTimeText,
                RewardChipText = story.RewardChipText,
                RewardPaysCr = story.RewardPaysCr,
                Link = story.Link,
            };

        /// <summary>Safety net for a fetch that failed outright.</summary>
        public void CancelLoadingMore()
        {
            // Returns early if no fetch is pending, so calls from hide, unload and failure paths
            // are harmless when nothing is in flight.
            if (!_isFetchingMore) return;
            _isFetchingMore = false;
            if (ViewAllLabel != null) ViewAllLabel.Text = Tr("VIEW ALL");
        }

        /// <summary>Raised when the strip-top refresh button is clicked; host runs a silent reload.</summary>
        public event EventHandler? RefreshRequested;

        /// <summary>While true the refresh button spins; clicks are suppressed.</summary>
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                _isRefreshing = value;
                // Setting the spin is best-effort. The flag is stored first, so clicks are still
                // suppressed even if the spin call throws.
                try { PulseStripRefreshSpin.SetIsSpinning(RefreshButton, value); }
                catch { /* best-effort */ }
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // The refresh button is not disabled while a refresh runs; this check is the only
            // guard against repeated clicks.
            if (_isRefreshing) return;
            RefreshRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Pops the rail's refresh bubble with <paramref name="text"/>.</summary>
        public void ShowRefreshBubble(string text) => RefreshBubble.Show(text);

        /// <summary>Replaces the current refresh bubble's text.</summary>
        public void SwapRefreshBubble(string text) => RefreshBubble.Swap(text);

        public void HideRefreshBubbleAfter(TimeSpan hold) => RefreshBubble.HideAfter(hold);

        private static string Tr(string english) => LocalizationManager.Tr(english);

        /// <summary>One compact ranked-story row.</summary>
        private sealed class TopStoryRow : INotifyPropertyChanged
        {
            private readonly PulseTopStory _story;
            private bool _isSelected;
            private Brush _xpBrush;
            private bool _earned;

            // Chip colors: metallic gold for GS, metallic blue for XP (gold once prestiged),
            // green for CR.
            private static readonly Regex ChipSplitRegex = new(@"\s{2,}", RegexOptions.Compiled);
            /// <summary>
            /// These brushes are resolved once for the whole app. A theme change after first use
            /// does not update them.
            /// </summary>
            private static readonly Brush GoldBrush = ResolveBrush("GsMetalGoldTextBrush");
            private static readonly Brush TealBrush = ResolveBrush("XpMetalBlueTextBrush");
            private static readonly Brush CrGreenBrush = ResolveBrush("Brush_00C853");

            public TopStoryRow(PulseTopStory story, bool isPrestige)
            {
                _story = story;
                (GsChipText, XpChipText) = SplitChip(story.RewardChipText);
                _xpBrush = isPrestige ? GoldBrush : TealBrush;
                // The earned state is read once here at construction. After that it only changes
                // through RefreshEarned.
                _earned = PulseReadEarnStore.Instance.HasEarned(story.Id);
            }

            public PulseTopStory Story => _story;
            public string? Id => _story.Id;

            public int Rank => _story.Rank;
            public string? Title => _story.Title;
            public string? PlatformDisplay => _story.PlatformDisplay;
            public string? AgeText => _story.AgeText;
            public string? ReadTimeText => _story.ReadTimeText;
            public string? RewardChipText => _story.RewardChipText;
            public bool RewardPaysCr => _story.RewardPaysCr;
            public string? GsChipText { get; }
            public string? XpChipText { get; }

            // Post-read: amounts strike through in the spent brush and "Earned" shows, so the
            // rail reflects a paid-out read.
            public Brush GsBrush => _earned ? PulseEarnedChip.SpentAmountBrush : GoldBrush;
            public Brush XpBrush => _earned ? PulseEarnedChip.SpentAmountBrush : _xpBrush;
            public Brush CrBrush => _earned ? PulseEarnedChip.SpentAmountBrush : CrGreenBrush;
            public Brush EarnedLabelBrush => PulseEarnedChip.EarnedLabelBrush;
            public Visibility EarnedVisibility => _earned ? Visibility.Visible : Visibility.Collapsed;
            public TextDecorationCollection? AmountDecorations =>
                _earned ? System.Windows.TextDecorations.Strikethrough : null;

            public void RefreshEarned()
            {
                bool earnedNow = PulseReadEarnStore.Instance.HasEarned(_story.Id);
                if (earnedNow == _earned) return;
                _earned = earnedNow;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GsBrush)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(XpBrush)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CrBrush)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EarnedVisibility)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AmountDecorations)));
            }
            public bool IsSelected => _isSelected;

            public void SetSelected(bool value)
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }

            /// <summary>
            /// Repaint the XP chip in gold once <paramref name="isPrestige"/> is true,
            /// teal otherwise. Fires only when the value actually changes so the strip
            /// does not flash every account-level reactivation.
            /// </summary>
            public void SetPrestige(bool isPrestige)
            {
                Brush target = isPrestige ? GoldBrush : TealBrush;
                // The brushes are shared static instances, so comparing references is enough to
                // detect a real change.
                if (ReferenceEquals(_xpBrush, target)) return;
                _xpBrush = target;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(XpBrush)));
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            // Splits the reward chip on its run of two or more spaces into GS and XP segments;
            // text without such a separator stays whole.
            private static (string gs, string xp) SplitChip(string? text)
            {
                string trimmed = (text ?? string.Empty).Trim();
                if (trimmed.Length == 0) return (string.Empty, string.Empty);
                var parts = ChipSplitRegex.Split(trimmed);
                // The chip is split only when exactly two non-empty segments result. For example,
                // "50 GS  20 XP" gives "50 GS" and "20 XP", while "50 GS" on its own stays whole
                // in the GS slot.
                return parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0
                    ? (parts[0], parts[1])
                    : (trimmed, string.Empty);
            }

            // Pulls a theme brush, falling back to plain white if the key has gone missing.
            private static Brush ResolveBrush(string resourceKey)
            {
                var brush = Application.Current?.TryFindResource(resourceKey) as Brush;
                brush ??= Brushes.White;
                return brush;
            }
        }
    }
}
