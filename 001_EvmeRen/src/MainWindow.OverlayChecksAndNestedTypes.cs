using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen.Services.Career;

namespace EvmeRen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The Peek fields can be null, for example before the template is built; null counts as
        /// closed because null never equals Visible.
        /// </summary>
        private bool IsLibrarySyncResultsOverlayOpen() => LibrarySyncResultsOverlayPeek?.Visibility == Visibility.Visible;

        private bool IsExportCompleteOverlayOpen() => ExportCompleteOverlayPeek?.Visibility == Visibility.Visible;

        private bool IsAchievementDetailOverlayOpen() => AchievementDetailOverlayPeek?.Visibility == Visibility.Visible;

        private bool IsMessageDetailOverlayOpen() => MessageDetailOverlayPeek?.Visibility == Visibility.Visible;

        private bool IsInviteFriendOverlayOpen() => InviteFriendOverlayPeek?.Visibility == Visibility.Visible;

        private bool IsWelcomeOverlayOpen() => WelcomeOverlayPeek?.Visibility == Visibility.Visible;

        private bool IsFeatureSpotlightOverlayOpen() => FeatureSpotlightOverlayPeek?.Visibility == Visibility.Visible;

        private bool IsPlayToAddOverlayOpen() => PlayToAddOverlayPeek?.Visibility == Visibility.Visible;

        private bool IsNotAGameReportOverlayOpen() => NotAGameReportOverlayPeek?.Visibility == Visibility.Visible;

        private bool IsCoachMarkOpen() => CoachMarkHostPeek?.Visibility == Visibility.Visible;

        private bool IsShortcutCheatsheetOpen() => ShortcutCheatsheetHostPeek?.Visibility == Visibility.Visible;

        private bool IsShareDialogOpen() => ShareDialogOverlayPeek?.Visibility == Visibility.Visible;

        /// <summary>
        /// T and Tr both forward to LocalizationManager.Tr; T is called with a key, Tr with the
        /// English text.
        /// </summary>
        internal static string T(string key) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(key);

        private async Task<int> RescanLibraryAndFoldInAsync()
            => await App.RescanAndFoldInAsync(this, null, false);

        /// <summary>
        /// Tr(english) — translate a hardcoded UI string into the active
        /// language through LocalizationManager.Tr.
        /// </summary>
        internal static string Tr(string english) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(english);

        /// <summary>
        /// FindResource throws if "CtxSep" is not in the application resources.
        /// </summary>
        internal static Separator CreateMenuSeparator()
            => new Separator { Style = (Style)Application.Current.FindResource("CtxSep") };

        private static void AddDot(Canvas canvas, double left, double top)
        {
            // Draws a 6 x 6 white square with corners rounded by 1.6; left and top place its
            // top-left corner on the canvas.
            var dot = new Rectangle { Width = 6, Height = 6, RadiusX = 1.6, RadiusY = 1.6 };
            dot.Fill = Brushes.White;
            Canvas.SetLeft(dot, left);
            Canvas.SetTop(dot, top);
            canvas.Children.Add(dot);
        }

        // Search reward: the timer waits for a pause in typing, then
        // rewards the pending query once.
        private void SearchRewardTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each pause in typing fire at most one tick.
            _searchRewardTimer.Stop();
            // Once a query has been rewarded, later pauses do nothing until the flag is reset.
            if (_searchRewarded) return;
            // The text is copied into a local so the probe keeps this query even if typing changes
            // the field afterwards.
            var searchText = _pendingRewardSearchText;
            if (string.IsNullOrWhiteSpace(searchText)) return;
            // The flag is set before the probe starts, so a tick that fires while the probe is
            // still running cannot reward a second time.
            _searchRewarded = true;
            // The probe runs on the thread pool and is not awaited, so the UI thread returns at
            // once.
            Task.Run(() => RunSearchRewardProbeAsync(searchText));
            SearchActivityReporter.ReportImmediate("pcgames", searchText);
        }

        private sealed class AddGamesStore
        {
            public string Name = "";
            public string BioKey = "";
            public string LogoPack = "";                  // single-logo stores
            public Color Accent;
            /// <summary>
            /// By default the factory returns null, so callers must handle a store with no border.
            /// </summary>
            public Func<Border> Border = () => null;
            public string PairTopPack = "", PairBottomPack = "";    // two-logo stores (merged pair)
            public double PairBottomRatio = 1.0;
            /// <summary>
            /// Both pair packs must be non-empty; with only one set, the store counts as a
            /// single-logo store.
            /// </summary>
            public bool HasPair => !string.IsNullOrEmpty(PairTopPack) && !string.IsNullOrEmpty(PairBottomPack);

            public string PlatformKey = "";
        }

        /// <summary>
        /// Original is kept next to Current so an edit can be compared with, or reset to, its
        /// starting text.
        /// </summary>
        private sealed class PendingDescriptionEdit
        {
            public string Original { get; set; } = string.Empty;
            public string Current { get; set; } = string.Empty;
        }
        /// <summary>
        /// RAII marker for "this call is the library-refresh run that
        /// owns the shared status plate". Dispose (in <c>finally</c>)
        /// clears the matching <see cref="_libraryRefreshCts"/> /
        /// ownership flag so a completed run releases the slot for the
        /// next run.
        /// </summary>
        private sealed class LibraryRefreshRunScope : IDisposable
        {
            private MainWindow _owner;
            private readonly CancellationTokenSource _mine;
            private readonly bool _ownsStatusPlate;

            public LibraryRefreshRunScope(
                MainWindow owner, CancellationTokenSource mine, bool ownsStatusPlate)
            {
                _owner = owner;
                _mine = mine;
                _ownsStatusPlate = ownsStatusPlate;
            }

            public void Dispose()
            {
                // Exchanging the owner to null makes a second Dispose return immediately, so the
                // slot is cleared at most once even if Dispose runs twice or on two threads.
                var owner = Interlocked.Exchange(ref _owner, null);
                if (owner is null) return;   // defensive: Dispose is called once, but never double-clear
                try
                {
                    // Identity-check before nulling, so we don't stomp a
                    // newer run that already replaced the slot between
                    // our exit and this reset (well — between our exit
                    // and our cleanup, since the exchange already ensures
                    // disposal exactly once).
                    if (Volatile.Read(ref owner._libraryRefreshCts) == _mine)
                    {
                        // The slot and the plate flag are cleared together, so the next run sees
                        // both as free at once.
                        Volatile.Write(ref owner._libraryRefreshCts, null);
                        Volatile.Write(ref owner._libraryRefreshPlateOwned, 0);
                        if (owner.ViewModel is { } vm)
                        {
                            // Only the plate owner controls the panel — a
                            // subset run closes without touching it.
                            if (_ownsStatusPlate)
                            {
                                // A run that wasn't cancelled finishes its
                                // progress bar before the panel hides.
                                if (!_mine.IsCancellationRequested)
                                    vm.CompleteRefreshProgress();
                                // Reached whether or not the run was cancelled; only the progress
                                // completion depends on cancellation.
                                vm.IsRefreshStatusVisible = false;
                            }
                            // The platform fetch has its own progress panel; a
                            // library refresh ending must not clear that.
                            if (!vm.IsPlatformFetching) vm.IsLibraryRefreshing = false;
                        }
                        // The plan describes exactly one run's stages — retire
                        // it with the registration so no later close sees one.
                        owner._refreshStagePlan = null;
                        // Runs only when this scope still held the slot, so a newer run's button
                        // label is left alone.
                        owner.ApplyRefreshButtonLabel(false);
                    }
                }
                catch { /* best-effort cleanup; never throw out of Dispose */ }
                // Cancel and Dispose run even when a newer run already owns the slot, because this
                // source belongs to this scope alone and must be released either way.
                try { _mine.Cancel(); } catch { /* defensive: Cancel-after-dispose throws on disposed sources */ }
                try { _mine.Dispose(); } catch { /* defensive: never throw out of Dispose */ }
            }
        }
    }
}
