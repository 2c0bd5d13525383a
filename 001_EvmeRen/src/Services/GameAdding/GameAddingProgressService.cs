using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Views;
using Forms = System.Windows.Forms;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using CheckBox = System.Windows.Controls.CheckBox;
using Cursors = System.Windows.Input.Cursors;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Manages game scanning and adding UI state and user feedback.
    /// Handles showing/hiding progress indicators, updating search box text,
    /// controlling equalizer visibility, updating status labels, and configuring
    /// default visibility settings. This service decouples game addition progress
    /// management from the MainWindow/ViewModel coupling.
    /// </summary>
    public class GameAddingProgressService
    {
        private readonly MainWindow _mainWindow;

        // Queued-latest coalescing for add progress. A large scan can call UpdateProgress
        // thousands of times; we keep only the latest value and queue a single
        // Background-priority apply, so the scan thread never blocks and the UI updates
        // are coalesced.
        private bool _progressApplyQueued;
        private (int added, int total, string last, string year)? _pendingProgress;
        private bool _statusLabelApplyQueued;
        private string _pendingStatusLabel;

        /// <summary>
        /// Initializes a new instance of GameAddingProgressService.
        /// </summary>
        /// <param name="mainWindow">The main window containing UI elements</param>
        public GameAddingProgressService(MainWindow mainWindow)
        {
            this._mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
        }

        /// <summary>
        /// Initializes the UI state when starting to add games.
        /// Sets up search placeholder, status label, and equalizer visibility.
        /// </summary>
        /// <param name="totalGames">Total number of games to scan and add</param>
        public void StartAdding(int totalGames, int resumeOffset = 0)
        {
            // A resumed add announces only what remains, e.g. 120 total with 40 done shows 80; if
            // nothing remains it shows the full total.
            int toastTotal = totalGames - resumeOffset;
            if (toastTotal <= 0) toastTotal = totalGames;
            try { EvmeRen.Services.Core.GameAddToastNotifier.ShowAddingGames(toastTotal); } catch { }   // one throttled info toast so the user knows the add is running
            // Queued at Background priority, so it runs after any UI work already queued, never
            // synchronously on the caller's thread.
            _mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    _mainWindow.ViewModel.IsAddingGames = true;
                    // Per-platform (unified) adds run CONCURRENTLY and own their counters; do not
                    // reset GamesAddedCount/TotalGamesToAdd out from under a live multi-platform add.
                    if (!_mainWindow.ViewModel.UnifiedAddInProgress)
                    {
                        _mainWindow.ViewModel.TotalGamesToAdd = totalGames;
                        // A resumed add must not zero the live count; seed it from resumeOffset.
                        _mainWindow.ViewModel.GamesAddedCount = resumeOffset;
                    }
                    else if (_mainWindow.ViewModel.GamesAddedCount > _mainWindow.ViewModel.TotalGamesToAdd)
                        _mainWindow.ViewModel.TotalGamesToAdd = _mainWindow.ViewModel.GamesAddedCount;

                    _mainWindow.UpdateSearchBoxStateBasedOnAddingGames();
                    if (_mainWindow.SplitDetailSearchEqualizer != null)
                        _mainWindow.SplitDetailSearchEqualizer.Visibility = Visibility.Visible;
                    _mainWindow.ViewModel.StatusLabelText = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADDING GAMES...");
                    _mainWindow.UpdateSearchPlaceholders();
                }
                catch
                {
                    // Silently ignore any UI update errors to prevent state inconsistency
                }
            }));
        }

        /// <summary>
        /// Updates UI progress during game scanning process.
        /// </summary>
        /// <param name="gamesAdded">Number of games added so far</param>
        /// <param name="totalGames">Total number of games to scan</param>
        /// <param name="lastGameName">Name of the last game scanned</param>
        /// <param name="releaseYear">Release year of the last game (optional)</param>
        public void UpdateProgress(int gamesAdded, int totalGames, string lastGameName, string releaseYear)
        {
            // The flag and pending value are read and cleared on the dispatcher; this coalescing
            // assumes callers are not racing each other to set them.
            _pendingProgress = (gamesAdded, totalGames, lastGameName, releaseYear);
            if (_progressApplyQueued) return;
            _progressApplyQueued = true;
            _mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The flag is cleared before reading the pending value, so an update arriving
                // during the apply queues a fresh pass instead of being lost.
                _progressApplyQueued = false;
                var p = _pendingProgress;
                if (p == null) return;
                try
                {
                    // Status-label text need not be exact; show the latest progress text.
                    string year = !string.IsNullOrEmpty(p.Value.year) ? $" ({p.Value.year})" : "";
                    _mainWindow.ViewModel.StatusLabelText = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADDED {0}{1}"),
                        p.Value.last.ToUpper(), year);

                    if (!_mainWindow.ViewModel.UnifiedAddInProgress)
                    {
                        // gamesAdded is the persisted total, which for a resume includes the saved AddedCount.
                        _mainWindow.ViewModel.GamesAddedCount = p.Value.added;
                        _mainWindow.ViewModel.SearchPlaceholderText = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADDED {0} OF {1} GAMES"),
                            p.Value.added, p.Value.total);
                    }
                    _mainWindow.UpdateSearchPlaceholders();
                }
                catch
                {
                    // Silently ignore any UI update errors to prevent state inconsistency
                }
            }));
        }

        /// <summary>
        /// Finalizes UI state after game scanning completes.
        /// Hides equalizer, resets search box, and restores normal state.
        /// </summary>
        public void FinishAdding()
        {
            _mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    // Per-platform unified adds run concurrently through this same shared
                    // progress service; do NOT clobber IsAddingGames/counts/equalizer out
                    // from under a still-running add.
                    if (_mainWindow.ViewModel.UnifiedAddInProgress) return;

                    _mainWindow.ViewModel.IsAddingGames = false;
                    // Counts are zeroed only after adding ends, so the next StartAdding starts
                    // clean unless it seeds a resume offset.
                    _mainWindow.ViewModel.GamesAddedCount = 0;
                    _mainWindow.ViewModel.TotalGamesToAdd = 0;
                    _mainWindow.UpdateSearchBoxStateBasedOnAddingGames();

                    if (_mainWindow.SplitDetailSearchEqualizer != null)
                        _mainWindow.SplitDetailSearchEqualizer.Visibility = Visibility.Collapsed;

                    int libraryCount = _mainWindow.ViewModel.LibraryGameCount;
                    // Uses the library count at the moment this runs, which is after any saves
                    // already queued ahead of it.
                    _mainWindow.ViewModel.SearchPlaceholderText = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("SEARCH {0} GAMES..."), libraryCount);
                    _mainWindow.UpdateSearchPlaceholders();
                }
                catch
                {
                    // Silently ignore any UI update errors to prevent state inconsistency
                }
            }));
        }

        /// <summary>
        /// Updates the status label with custom text.
        /// Useful for displaying custom messages during scanning.
        /// </summary>
        /// <param name="text">Text to display in status label</param>
        public void SetStatusLabel(string text)
        {
            // Same coalescing as UpdateProgress: only the newest text is applied; a null text
            // leaves the label unchanged.
            _pendingStatusLabel = text;
            if (_statusLabelApplyQueued) return;
            _statusLabelApplyQueued = true;
            _mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _statusLabelApplyQueued = false;
                string t = _pendingStatusLabel;
                if (t == null) return;
                try
                {
                    _mainWindow.ViewModel.StatusLabelText = t;
                }
                catch
                {
                    // Silently ignore any UI update errors to prevent state inconsistency
                }
            }));
        }

        /// <summary>
        /// Sets the default visibility in settings to PCGAMES.
        /// Called after scan completion to ensure consistency across app.
        /// </summary>
        public void SetDefaultWindowToPCGames()
        {
            // Setting the default window and completing onboarding are tried separately, so a
            // settings failure still completes onboarding.
            _mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    SettingsService.SetDefaultWindow("PCGAMES");
                }
                catch
                {
                    // Silently ignore settings errors
                }

                // Mark onboarding as complete once the scan has finished.
                try { App.Services.GetService<OnboardingLockService>()?.CompleteOnboarding(); } catch { }
            }));
        }

        /// <summary>
        /// Hides the authenticating overlay unless a wave navigation is active.
        /// </summary>
        public void HideOverlayAndNavigate()
        {
            _mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    // An active wave navigation owns the overlay, so it is left visible here.
                    if (_mainWindow._waveNavigationActive) return;
                    _mainWindow.AuthenticatingLabel.Visibility = Visibility.Collapsed;
                }
                catch
                {
                    // Silently ignore any UI update errors to prevent state inconsistency
                }
            }));
        }
    }
}
