/*
 * Runs the guided coach-mark tours for individual pages of the main window. Tours start from the
 * active-page hook, from the Retro welcome being dismissed, or from a replay request that first
 * navigates to the page. Every start goes through StartPageTour, which guards against locks,
 * paywalls and duplicates and then asks PopupTrafficController for TourTurnId. When the turn is
 * granted, it builds the steps and hands them to CoachMarkHost. Upper-case tour keys and
 * mixed-case page names are bridged by TourPageKeyMatchesActivePage. _tourTurnPending and
 * _runningTourPageKey are shared state, and SyncPageTourToActivePage uses them to suspend or
 * resume a tour when the user changes page.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using QRCoder;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using System.Xml.Linq;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Forms = System.Windows.Forms;
using Microsoft.Web.WebView2.Wpf;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Interop;
using System.Windows.Threading;
using EvmeRen.Controls.Onboarding;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;

namespace EvmeRen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks the guards, then queues a turn request. stepsFactory is only called once the turn is
    /// granted, so the steps are built from the page as it is at that moment. Nothing is queued if
    /// a tour is already running, onboarding is locked, the page is paywalled, or a request for the
    /// same key is still pending.
    /// </summary>
    private void StartPageTour(string pageKey, Func<List<CoachMarkStep>> stepsFactory)
    {
        try
        {
            // Another tour holds the overlay. The key is dropped from _pageToursShownThisSession
            // so the same set no longer holds it, and nothing is queued.
            if (CoachMarkHostPeek?.IsRunning ?? false)
            {
                try
                {
                    _pageToursShownThisSession.Remove(pageKey);
                }
                catch
                {
                }
                return;
            }
            if (IsOnboardingLocked()) return;
            if (IsPageTourPaywalled(pageKey)) return;
            // _tourTurnPending serves as both the lock object and the set of queued keys.
            // HashSet.Add returns false for a key already present, so a second request for the
            // same page is dropped. Every later path has to reach ReleaseTourFloor(pageKey), or
            // this key could never be queued again.
            lock (_tourTurnPending)
            {
                if (!_tourTurnPending.Add(pageKey)) return;
            }
            // The first lambda runs later, when the controller grants the turn. The second reports
            // whether a coach mark is currently running. The remaining arguments are passed as
            // false and nulls.
            PopupTrafficController.RequestTurn(TourTurnId, () =>
            {
                try
                {
                    // The running and paywall checks are repeated because either can change
                    // between the request and the grant.
                    if ((CoachMarkHostPeek?.IsRunning ?? false) || IsPageTourPaywalled(pageKey))
                    {
                        try
                        {
                            _pageToursShownThisSession.Remove(pageKey);
                        }
                        catch
                        {
                        }
                        ReleaseTourFloor(pageKey);
                        return;
                    }
                    // The user may have left the page while waiting. For example, key "STORE" with
                    // active page "Retro" fails, so the key is un-marked and the floor is given
                    // back.
                    if (!TourPageKeyMatchesActivePage(pageKey, ViewModel?.ActivePage))
                    {
                        try
                        {
                            _pageToursShownThisSession.Remove(pageKey);
                        }
                        catch
                        {
                        }
                        ReleaseTourFloor(pageKey);
                        return;
                    }
                    // If the factory returns null or an empty list, the floor is released. No
                    // completion is recorded, because CoachMarkStore is only called from the
                    // completion callback.
                    List<CoachMarkStep> steps = stepsFactory();
                    if (steps == null || steps.Count == 0)
                    {
                        ReleaseTourFloor(pageKey);
                        return;
                    }
                    // Records which page owns the running tour. SyncPageTourToActivePage reads
                    // this value, and the completion callback below clears it.
                    _runningTourPageKey = pageKey;
                    // The completion callback clears the owner and persists completion. A failure
                    // in the store is swallowed so that ReleaseTourFloor still runs.
                    CoachMarkHost.Start(steps, () =>
                    {
                        _runningTourPageKey = null;
                        try
                        {
                            CoachMarkStore.MarkPageTourCompleted(pageKey);
                        }
                        catch
                        {
                        }
                        ReleaseTourFloor(pageKey);
                    });
                }
                catch (Exception ex)
                {
                    // Any failure while showing is logged as a breadcrumb and the floor is
                    // released, so neither the pending key nor the turn stays held.
                    CrashLogger.Breadcrumb("StartPageTour show " + pageKey + " (suppressed): " + ex.Message);
                    ReleaseTourFloor(pageKey);
                }
            }, () => CoachMarkHostPeek?.IsRunning ?? false, false, null, null, null);
        }
        catch (Exception ex)
        {
            // This catch covers failures before or inside RequestTurn. Only the pending key is
            // removed here; ReleaseTurn is not called.
            try
            {
                lock (_tourTurnPending)
                {
                    _tourTurnPending.Remove(pageKey);
                }
            }
            catch
            {
            }
            CrashLogger.Breadcrumb("StartPageTour " + pageKey + " (suppressed): " + ex.Message);
        }
    }

    /// <summary>
    /// The comparison is ordinal and ignores case, so "RETRO" matches "Retro". A null or empty
    /// value on either side gives false. The one alias is tour key "CAREER", which also matches
    /// page "CareerProfile". "CAREER" against "Career" already matches through the first
    /// comparison.
    /// </summary>
    private static bool TourPageKeyMatchesActivePage(string tourPageKey, string activePage)
    {
        string active = activePage ?? string.Empty;
        if (active.Length == 0 || string.IsNullOrEmpty(tourPageKey)) return false;
        if (string.Equals(tourPageKey, active, StringComparison.OrdinalIgnoreCase)) return true;
        return string.Equals(tourPageKey, "CAREER", StringComparison.OrdinalIgnoreCase)
            && string.Equals(active, "CareerProfile", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps a running tour tied to its page. If the owning page is no longer active, the overlay
    /// is suspended and the floor is given up. When the page is active again and the overlay is
    /// suspended, a turn is requested to resume. Errors are only logged.
    /// </summary>
    internal void SyncPageTourToActivePage()
    {
        try
        {
            string pageKey = _runningTourPageKey;
            if (string.IsNullOrEmpty(pageKey)) return;
            CoachMarkOverlay host = CoachMarkHostPeek;
            if (host == null || !host.IsRunning) return;
            bool matches = TourPageKeyMatchesActivePage(pageKey, ViewModel?.ActivePage);
            if (!matches)
            {
                // An overlay that is already suspended has already released its floor. Returning
                // here avoids a second Suspend and a second ReleaseTurn.
                if (host.IsSuspended) return;
                host.Suspend();
                ReleaseTourFloor(pageKey);
                return;
            }
            // Page matches and the overlay is suspended: request a resume. Page matches and the
            // overlay is not suspended: nothing to do.
            if (host.IsSuspended) RequestTourFloorForResume(pageKey);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("SyncPageTourToActivePage (suppressed): " + ex.Message);
        }
    }

    /// <summary>
    /// Uses the same pending set as StartPageTour, so a resume and a fresh start for one key can
    /// never both be queued.
    /// </summary>
    private void RequestTourFloorForResume(string pageKey)
    {
        lock (_tourTurnPending)
        {
            if (!_tourTurnPending.Add(pageKey)) return;
        }
        PopupTrafficController.RequestTurn(TourTurnId, () =>
        {
            try
            {
                CoachMarkOverlay host = CoachMarkHostPeek;
                // When the turn arrives, the overlay must still be running and suspended, and the
                // page must still be active. Otherwise the turn is returned unused.
                if (!(host != null && host.IsRunning && host.IsSuspended) || !TourPageKeyMatchesActivePage(pageKey, ViewModel?.ActivePage))
                {
                    ReleaseTourFloor(pageKey);
                    return;
                }
                // _runningTourPageKey stays set while the tour is suspended, so nothing has to be
                // restored here before resuming.
                host.Resume();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("Resume tour " + pageKey + " (suppressed): " + ex.Message);
                ReleaseTourFloor(pageKey);
            }
        }, () => CoachMarkHostPeek?.IsRunning ?? false, false, null, null, null);
    }

    /// <summary>
    /// Removes the pending key at once but returns TourTurnId to PopupTrafficController only after
    /// 240 ms. If the timer cannot be set up, the turn is released immediately instead.
    /// </summary>
    private void ReleaseTourFloor(string pageKey)
    {
        try
        {
            lock (_tourTurnPending)
            {
                _tourTurnPending.Remove(pageKey);
            }
        }
        catch
        {
        }
        try
        {
            // The DispatcherTimer belongs to the calling thread's dispatcher, and Tick runs on
            // that thread. It stops itself on the first tick, so ReleaseTurn runs once per call.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(240) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                try
                {
                    PopupTrafficController.ReleaseTurn(TourTurnId);
                }
                catch
                {
                }
            };
            timer.Start();
        }
        catch
        {
            try
            {
                PopupTrafficController.ReleaseTurn(TourTurnId);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A null pageKey means replay from the start: the session set is cleared and "PCGAMES" is
    /// added. Otherwise only the given key is added. The work is posted to the dispatcher and does
    /// nothing while onboarding is locked.
    /// </summary>
    private void OnCoachMarksReplayRequested(string pageKey)
    {
        if (IsOnboardingLocked()) return;
        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (pageKey == null)
                {
                    _pageToursShownThisSession.Clear();
                    _pageToursShownThisSession.Add("PCGAMES");
                }
                else
                {
                    _pageToursShownThisSession.Add(pageKey);
                }
                // Navigation runs first. The tour start is then posted at
                // DispatcherPriority.Loaded, which WPF processes after layout and render, so the
                // target page's elements exist when the steps are built.
                DeferUntilActiveAndRestored(() =>
                {
                    try
                    {
                        // A navigation failure is swallowed so the tour start is still posted.
                        // StartPageTour's active-page check then decides whether it shows.
                        NavigateForTour(pageKey);
                    }
                    catch
                    {
                    }
                    Dispatcher.BeginInvoke(new Action(() => StartTourForReplay(pageKey)), DispatcherPriority.Loaded);
                });
            }));
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("OnCoachMarksReplayRequested (suppressed): " + ex.Message);
        }
    }

    /// <summary>
    /// Maps a tour key to the page's click handler, passing this as sender and null event args.
    /// Null and "PCGAMES" both open the PC games split view. OnboardingLockPageKey opens Home. Any
    /// unlisted key does nothing.
    /// </summary>
    private void NavigateForTour(string pageKey)
    {
        try
        {
            switch (pageKey)
            {
                case null:
                case "PCGAMES":
                    NavigateToPCGamesSplitView();
                    break;
                case "CAREER":
                    Career_Click(this, null);
                    break;
                case "STORE":
                    Store_Click(this, null);
                    break;
                case "RETRO":
                    Retro_Click(this, null);
                    break;
                case "BACKLOG":
                    Backlog_Click(this, null);
                    break;
                // OnboardingLockPageKey must be a constant for it to be used as a case label.
                case OnboardingLockPageKey:
                    Home_Click(this, null);
                    break;
                case "COMPLETED":
                    Completed_Click(this, null);
                    break;
                case "JOURNAL":
                    Journal_Click(this, null);
                    break;
                case "HISTORY":
                    History_Click(this, null);
                    break;
                case "SPOTLIGHT":
                    Spotlight_Click(this, null);
                    break;
                case "PULSE":
                    Pulse_Click(this, null);
                    break;
                case "RANKINGS":
                    Rankings_Click(this, null);
                    break;
                case "FRIENDS":
                    Friends_Click(this, null);
                    break;
                case "SOCIAL":
                    Social_Click(this, null);
                    break;
                case "SPEEDRUN":
                    Speedrun_Click(this, null);
                    break;
                case "STREAM":
                    Stream_Click(this, null);
                    break;
                case "CROSSHAIR":
                    Crosshair_Click(this, null);
                    break;
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("NavigateForTour " + pageKey + " (suppressed): " + ex.Message);
        }
    }

    /// <summary>
    /// Uses the same key table as NavigateForTour and calls StartPageTour directly. A null key
    /// starts the "PCGAMES" tour. An unlisted key starts nothing.
    /// </summary>
    private void StartTourForReplay(string pageKey)
    {
        switch (pageKey)
        {
            case null:
            case "PCGAMES":
                StartPageTour("PCGAMES", BuildPcGamesSteps);
                break;
            case "CAREER":
                StartPageTour("CAREER", BuildCareerSteps);
                break;
            case "STORE":
                StartPageTour("STORE", BuildStoreSteps);
                break;
            case "RETRO":
                StartPageTour("RETRO", BuildRetroSteps);
                break;
            case "BACKLOG":
                StartPageTour("BACKLOG", BuildBacklogSteps);
                break;
            case OnboardingLockPageKey:
                StartPageTour(OnboardingLockPageKey, BuildHomeSteps);
                break;
            case "COMPLETED":
                StartPageTour("COMPLETED", BuildCompletedSteps);
                break;
            case "JOURNAL":
                StartPageTour("JOURNAL", BuildJournalSteps);
                break;
            case "HISTORY":
                StartPageTour("HISTORY", BuildHistorySteps);
                break;
            case "SPOTLIGHT":
                StartPageTour("SPOTLIGHT", BuildSpotlightSteps);
                break;
            case "PULSE":
                StartPageTour("PULSE", BuildPulseSteps);
                break;
            case "RANKINGS":
                StartPageTour("RANKINGS", BuildRankingsSteps);
                break;
            case "FRIENDS":
                StartPageTour("FRIENDS", BuildFriendsSteps);
                break;
            case "SOCIAL":
                StartPageTour("SOCIAL", BuildSocialSteps);
                break;
            case "SPEEDRUN":
                StartPageTour("SPEEDRUN", BuildSpeedrunSteps);
                break;
            case "STREAM":
                StartPageTour("STREAM", BuildStreamSteps);
                break;
            case "CROSSHAIR":
                StartPageTour("CROSSHAIR", BuildCrosshairSteps);
                break;
        }
    }

    /// <summary>
    /// Each step pairs a target element with a title and a body. The page is reached with ?., so if
    /// RankingsPageContent is null every target passed is null.
    /// </summary>
    private List<CoachMarkStep> BuildRankingsSteps()
    {
        var list = new List<CoachMarkStep>();
        var page = RankingsPageContent;
        // Values such as "CoachMark_Rankings_Boards_Title" are passed exactly as written. Other
        // builders pass plain sentences through the same parameters.
        AddCoachStep(list, page?.BoardSelectorRail, "CoachMark_Rankings_Boards_Title", "CoachMark_Rankings_Boards_Body");
        AddCoachStep(list, page?.DesignSwitcherRow, "CoachMark_Rankings_View_Title", "CoachMark_Rankings_View_Body");
        AddCoachStep(list, page?.ScopePeriodChips, "CoachMark_Rankings_Header_Title", "CoachMark_Rankings_Header_Body");
        AddCoachStep(list, page?.YourPositionStrip, "CoachMark_Rankings_You_Title", "CoachMark_Rankings_You_Body");
        AddCoachStep(list, page?.LeaderboardTableBody, "CoachMark_Rankings_Table_Title", "CoachMark_Rankings_Table_Body");
        AddCoachStep(list, page?.PlayerProfilePanel, "CoachMark_Rankings_Profile_Title", "CoachMark_Rankings_Profile_Body");
        return list;
    }

    /// <summary>
    /// The calls run in this order against the same list, each targeting a part of
    /// FriendsPageContent.
    /// </summary>
    private List<CoachMarkStep> BuildFriendsSteps()
    {
        var list = new List<CoachMarkStep>();
        var page = FriendsPageContent;
        AddCoachStep(list, page?.FriendsTabBar, "CoachMark_Friends_Tabs_Title", "CoachMark_Friends_Tabs_Body");
        AddCoachStep(list, page?.FriendsListPanel, "CoachMark_Friends_List_Title", "CoachMark_Friends_List_Body");
        AddCoachStep(list, page?.AddFriendSearchBox, "CoachMark_Friends_Add_Title", "CoachMark_Friends_Add_Body");
        AddCoachStep(list, page?.ConversationHeader, "CoachMark_Friends_Convo_Title", "CoachMark_Friends_Convo_Body");
        AddCoachStep(list, page?.MessageThread, "CoachMark_Friends_Thread_Title", "CoachMark_Friends_Thread_Body");
        AddCoachStep(list, page?.MessageComposer, "CoachMark_Friends_Composer_Title", "CoachMark_Friends_Composer_Body");
        return list;
    }

    /// <summary>
    /// Has three steps, for the friends, feed and board panels of SocialPageContent.
    /// </summary>
    private List<CoachMarkStep> BuildSocialSteps()
    {
        var list = new List<CoachMarkStep>();
        var page = SocialPageContent;
        AddCoachStep(list, page?.SocialFriendsPanel, "CoachMark_Social_Friends_Title", "CoachMark_Social_Friends_Body");
        AddCoachStep(list, page?.SocialFeedPanel, "CoachMark_Social_Feed_Title", "CoachMark_Social_Feed_Body");
        AddCoachStep(list, page?.SocialBoardPanel, "CoachMark_Social_Board_Title", "CoachMark_Social_Board_Body");
        return list;
    }

    /// <summary>
    /// Every title and body here is literal text rather than a key-style string.
    /// </summary>
    private List<CoachMarkStep> BuildCrosshairSteps()
    {
        var list = new List<CoachMarkStep>();
        var page = CrosshairPageContent;
        AddCoachStep(list, page?.MasterToggleRow, "Turn your crosshair on or off", "Flip this switch to show or hide your on-screen crosshair instantly. The keyboard shortcut and Settings control the very same toggle.");
        AddCoachStep(list, page?.MyCrosshairsPanel, "Your saved crosshairs", "Every crosshair you build is saved in this column. Pick one with the dot on its right to make it active, or hit + NEW CROSSHAIR to start a fresh one.");
        AddCoachStep(list, page?.ReticleGalleryList, "134 ready-made shapes", "Browse a huge gallery of reticles - dots, crosses, rings, chevrons and more. Search by name or filter by type, then click one to load it.");
        AddCoachStep(list, page?.CustomizePanel, "Fine-tune the look", "Set the thickness, length, gap, colour, rotation, opacity and outline - and switch between a solid colour, a gradient or a colour cycle.");
        AddCoachStep(list, page?.OptionsPanel, "Placement and your hotkey", "Choose when and where it shows - only while you are in a game, or following your mouse across displays - and set the keyboard shortcut that toggles it on and off.");
        AddCoachStep(list, page?.LivePreviewPanel, "See it at real size", "A true-to-size preview of your crosshair exactly as it will sit over your game, so there are no surprises in the heat of the moment.");
        AddCoachStep(list, page?.DisplaysPanel, "Pick your monitor", "On a multi-monitor setup, click the display you want the crosshair on, or turn on Show on all monitors to put it on every screen.");
        return list;
    }

    /// <summary>
    /// Keyed by upper-case tour keys. Keys that are not listed, such as "STORE" or "CAREER", are
    /// never paywalled. ViewModel is read without a null check, so it must already be set.
    /// </summary>
    private bool IsPageTourPaywalled(string pageKey)
    {
        return pageKey switch
        {
            "RETRO" => ViewModel.IsRetroPaywallActive,
            "BACKLOG" => ViewModel.IsBacklogPaywallActive,
            "COMPLETED" => ViewModel.IsCompletedPaywallActive,
            "JOURNAL" => ViewModel.IsJournalPaywallActive,
            "HISTORY" => ViewModel.IsHistoryPaywallActive,
            "SPOTLIGHT" => ViewModel.IsSpotlightPaywallActive,
            "SPEEDRUN" => ViewModel.IsSpeedrunPaywallActive,
            "CROSSHAIR" => ViewModel.IsCrosshairPaywallActive,
            _ => false,
        };
    }

    /// <summary>
    /// Reads the same eight ViewModel flags as IsPageTourPaywalled, keyed instead by page names.
    /// The switch on strings is case-sensitive, so "history" returns false.
    /// </summary>
    private bool IsPaywallActiveFor(string activePage)
    {
        return activePage switch
        {
            "History" => ViewModel.IsHistoryPaywallActive,
            "Backlog" => ViewModel.IsBacklogPaywallActive,
            "Journal" => ViewModel.IsJournalPaywallActive,
            "Retro" => ViewModel.IsRetroPaywallActive,
            "Spotlight" => ViewModel.IsSpotlightPaywallActive,
            "Completed" => ViewModel.IsCompletedPaywallActive,
            "Speedrun" => ViewModel.IsSpeedrunPaywallActive,
            "Crosshair" => ViewModel.IsCrosshairPaywallActive,
            _ => false,
        };
    }

    /// <summary>
    /// Only these eight page names trigger an automatic tour, and any other name does nothing.
    /// Retro also needs RetroPageContent to exist and its welcome not to be blocking;
    /// OnRetroWelcomeDismissed retries later.
    /// </summary>
    internal void TryShowTourForActivePage(string activePage)
    {
        switch (activePage)
        {
            case "Retro":
                if (RetroPageContent != null && !RetroPageContent.IsRetroWelcomeBlocking)
                    ShowPageTourIfNeeded("RETRO", BuildRetroSteps);
                break;
            case "Backlog":
                ShowPageTourIfNeeded("BACKLOG", BuildBacklogSteps);
                break;
            case "History":
                ShowPageTourIfNeeded("HISTORY", BuildHistorySteps);
                break;
            case "Journal":
                ShowPageTourIfNeeded("JOURNAL", BuildJournalSteps);
                break;
            case "Spotlight":
                ShowPageTourIfNeeded("SPOTLIGHT", BuildSpotlightSteps);
                break;
            case "Completed":
                ShowPageTourIfNeeded("COMPLETED", BuildCompletedSteps);
                break;
            case "Speedrun":
                ShowPageTourIfNeeded("SPEEDRUN", BuildSpeedrunSteps);
                break;
            case "Crosshair":
                ShowPageTourIfNeeded("CROSSHAIR", BuildCrosshairSteps);
                break;
        }
    }

    /// <summary>
    /// Gives the Retro tour the chance that TryShowTourForActivePage skipped while the welcome was
    /// blocking. Any exception is swallowed.
    /// </summary>
    private void OnRetroWelcomeDismissed()
    {
        try
        {
            ShowPageTourIfNeeded("RETRO", BuildRetroSteps);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The store tour has twelve steps. The search step targets StoreSearchBoxBorder and falls back
    /// to SearchBox when the border is null.
    /// </summary>
    private List<CoachMarkStep> BuildStoreSteps()
    {
        var list = new List<CoachMarkStep>();
        var page = StorePageContent;
        FrameworkElement searchTarget = page?.StoreSearchBoxBorder;
        if (searchTarget == null)
            searchTarget = page?.SearchBox;
        AddCoachStep(list, searchTarget, "CoachMark_Store_Search_Title", "CoachMark_Store_Search_Body");
        AddCoachStep(list, page?.AllItemsButton, "CoachMark_Store_Categories_Title", "CoachMark_Store_Categories_Body");
        AddCoachStep(list, page?.FeaturesButton, "Features", "Unlockable app features you can buy with CR - extra saved layouts, higher limits and other tools that stay unlocked on your account.");
        AddCoachStep(list, page?.PagesButton, "CoachMark_Store_Pages_Title", "CoachMark_Store_Pages_Body");
        AddCoachStep(list, page?.BackgroundsButton, "Backgrounds", "Wallpapers for the app itself. Buy one and it becomes the backdrop behind your library.");
        AddCoachStep(list, page?.CosmeticsButton, "CoachMark_Store_Cosmetics_Title", "CoachMark_Store_Cosmetics_Body");
        AddCoachStep(list, page?.PrestigeButton, "Prestige rewards", "Exclusive items you unlock with the tokens you earn each time you prestige your account.");
        AddCoachStep(list, page?.WalletBalanceText, "CoachMark_Store_Wallet_Title", "CoachMark_Store_Wallet_Body");
        AddCoachStep(list, page?.FeaturedBanner, "CoachMark_Store_Featured_Title", "CoachMark_Store_Featured_Body");
        AddCoachStep(list, page?.StoreItemsGrid, "CoachMark_Store_Grid_Title", "CoachMark_Store_Grid_Body");
        AddCoachStep(list, page?.PurchaseHistoryPanel, "Your purchase history", "Everything you've bought is listed here with its date, so you can always check what you own.");
        AddCoachStep(list, page?.ProblemsWithPurchasesLink, "CoachMark_Store_Support_Title", "CoachMark_Store_Support_Body");
        return list;
    }

    /// <summary>
    /// Retro's steps mix key-style strings with literal text, targeting parts of RetroPageContent.
    /// </summary>
    private List<CoachMarkStep> BuildRetroSteps()
    {
        var list = new List<CoachMarkStep>();
        var page = RetroPageContent;
        AddCoachStep(list, page?.SearchBox, "CoachMark_Retro_Search_Title", "CoachMark_Retro_Search_Body");
        AddCoachStep(list, page?.SortCombo, "CoachMark_Retro_Sort_Title", "CoachMark_Retro_Sort_Body");
        AddCoachStep(list, page?.ViewBoxesBtn, "CoachMark_Retro_Views_Title", "CoachMark_Retro_Views_Body");
        AddCoachStep(list, page?.ScaleSlider, "CoachMark_Retro_Scale_Title", "CoachMark_Retro_Scale_Body");
        AddCoachStep(list, page?.AddGameBtn, "CoachMark_Retro_AddGame_Title", "CoachMark_Retro_AddGame_Body");
        AddCoachStep(list, page?.AddFolderBtn, "CoachMark_Retro_AddFolder_Title", "CoachMark_Retro_AddFolder_Body");
        AddCoachStep(list, page?.SelectModeBtn, "Select several at once", "Turn on Select mode to tag, hide or manage many games at once instead of one at a time.");
        AddCoachStep(list, page?.RaStatusBtn, "CoachMark_Retro_RA_Title", "CoachMark_Retro_RA_Body");
        AddCoachStep(list, page?.ScreenScraperStatusBtn, "Connect ScreenScraper", "Link a free ScreenScraper.fr account to pull matching box art, logos and screenshots for your ROMs automatically.");
        AddCoachStep(list, page?.SessionLogBtn, "CoachMark_Retro_SessionLog_Title", "CoachMark_Retro_SessionLog_Body");
        AddCoachStep(list, page?.SettingsBtn, "CoachMark_Retro_Settings_Title", "CoachMark_Retro_Settings_Body");
        AddCoachStep(list, page?.FilterBar, "CoachMark_Retro_Filter_Title", "CoachMark_Retro_Filter_Body");
        AddCoachStep(list, page?.LibraryShelfList, "CoachMark_Retro_Shelves_Title", "CoachMark_Retro_Shelves_Body");
        AddCoachStep(list, page?.SystemShelfList, "CoachMark_Retro_Systems_Title", "CoachMark_Retro_Systems_Body");
        AddCoachStep(list, page?.PlaylistShelfList, "Smart playlists", "Build auto-updating collections with your own rules - tap + to make one.");
        AddCoachStep(list, page?.BoxesViewScroller, "Your retro library", "Every ROM you've added shows here - click one to select it, or double-click to play.");
        AddCoachStep(list, page?.AchievementShowcasePanel, "CoachMark_Retro_Showcase_Title", "CoachMark_Retro_Showcase_Body");
        AddCoachStep(list, page?.RetroActionBar, "CoachMark_Retro_ActionBar_Title", "CoachMark_Retro_ActionBar_Body");
        AddCoachStep(list, page?.DetailsRegion, "Game details", "Box art, description, playtime and achievements for the game you've selected.");
        return list;
    }

    /// <summary>
    /// Unlike the other builders, this one uses elements held directly on MainWindow rather than on
    /// a page content object.
    /// </summary>
    private List<CoachMarkStep> BuildBacklogSteps()
    {
        var list = new List<CoachMarkStep>();
        AddCoachStep(list, BacklogGoalsBtn, "CoachMark_Backlog_Goals_Title", "CoachMark_Backlog_Goals_Body");
        AddCoachStep(list, BacklogWishlistBtn, "CoachMark_Backlog_Wishlist_Title", "CoachMark_Backlog_Wishlist_Body");
        AddCoachStep(list, BacklogBulkToggleBtn, "CoachMark_Backlog_Bulk_Title", "CoachMark_Backlog_Bulk_Body");
        AddCoachStep(list, BacklogSortBtn, "CoachMark_Backlog_Sort_Title", "CoachMark_Backlog_Sort_Body");
        AddCoachStep(list, BacklogViewToggleBtn, "CoachMark_Backlog_Board_Title", "CoachMark_Backlog_Board_Body");
        AddCoachStep(list, BacklogDiscoverBtn, "CoachMark_Backlog_Discover_Title", "CoachMark_Backlog_Discover_Body");
        AddCoachStep(list, SinglePlayerBacklogSearchBox, "CoachMark_Backlog_Search_Title", "CoachMark_Backlog_Search_Body");
        // The All filter button is the target, and the Installed and Not installed buttons are
        // passed alongside it in an extra array.
        AddCoachStep(list, SinglePlayerBacklogFilterAllButton, "CoachMark_Backlog_Filter_Title", "CoachMark_Backlog_Filter_Body",
            new FrameworkElement[] { SinglePlayerBacklogFilterInstalledButton, SinglePlayerBacklogFilterNotInstalledButton });
        AddCoachStep(list, SinglePlayerBacklogListControl, "CoachMark_Backlog_List_Title", "CoachMark_Backlog_List_Body");
        AddCoachStep(list, BacklogDetailContainer, "CoachMark_Backlog_Detail_Title", "CoachMark_Backlog_Detail_Body");
        AddCoachStep(list, MultiPlayerBacklogListControl, "CoachMark_Backlog_MP_Title", "CoachMark_Backlog_MP_Body");
        AddCoachStep(list, BacklogBottomContainer, "CoachMark_Backlog_Stats_Title", "CoachMark_Backlog_Stats_Body");
        return list;
    }
}
