/*
 * Builds the ordered coach-mark step lists for each page's guided tour, and runs the window's
 * compact mode. Each Build*Steps method fills a fresh list through per-page Add helpers, and the
 * call order is the order of the tour. The compact logic shares the _compactSaved* bounds fields.
 * Resize handling and the toggle button both route through ApplyCompactMode, which flips
 * ViewModel.IsCompactMode, scaling, the overlay and the shared game list. Two flags,
 * _applyingCompact and _syncingCompactSelection, stop re-entry while layout and selection writes
 * raise their own events. PersistNormalBounds and InitCompactMode round-trip the normal size
 * through WindowStateStore.
 */
using System;

using System.Collections.Concurrent;

using System.Collections.Generic;


using System.Diagnostics;

using System.IO;

using System.Linq;

using System.Net.Http;



using System.Text.Json;




using System.Windows;

using System.Windows.Controls;

using System.Windows.Controls.Primitives;

using System.Windows.Input;

using System.Windows.Media;

using System.Windows.Media.Animation;


using System.Windows.Shell;

using System.Windows.Threading;

using Microsoft.Toolkit.Uwp.Notifications;

using System.Globalization;

using EvmeRen.Models;

using EvmeRen.Resources;

using EvmeRen.Services;


using EvmeRen.Services.Core;








using EvmeRen.ViewModels;

using EvmeRen.Views.Dialogs;

using EvmeRen.ViewModels.Pages;


using Microsoft.Web.WebView2.Core;

namespace EvmeRen;



public partial class MainWindow : Window

{

    // Home page: one spotlight step per home hub card, then one per store button.

    private List<EvmeRen.Controls.Onboarding.CoachMarkStep> BuildHomeSteps()

    {

        // Steps are appended in call order, so reordering these calls reorders the tour. Every
        // target on this page is a window field read directly, whereas the other pages reach into
        // a page control.
        var steps = new List<EvmeRen.Controls.Onboarding.CoachMarkStep>();

        // Some calls pass literal English text for the title and body, while others pass only a
        // resource key name produced by nameof. Both kinds go through the same helper parameters.
        this.AddHomeStep(HomeGreetingPanel, "Welcome back to EvmeRen", "Your profile at a glance - hop straight back into your collection from here.", steps);

        this.AddHomeStep(HomeStatTiles, "Your numbers at a glance", "A quick snapshot: how many games you own and have completed, plus your level, GameScore and CR.", steps);

        this.AddHomeStep(HomeContinuePlaying, "Pick up where you left off", "Your most-recently-played game, front and centre - hit Play to jump straight back in.", steps);

        this.AddHomeStep(HomeJumpBackIn, "More recent games", "A quick strip of other games you've played lately - click any cover to open it.", steps);

        this.AddHomeStep(HomeQuickActions, "One-click actions", "Open your full library, add more games, or add games already installed on your PC.", steps);

        // The Welcome title and body keys are attached to the platform logo border and come after
        // the hub cards, so this is the sixth step rather than the first.
        this.AddHomeStep(HomePlatformLogoBorder, nameof(EvmeRen.Resources.Strings.CoachMark_Home_Welcome_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Home_Welcome_Body), steps);

        this.AddHomeStep(HomeHowItWorks, "How EvmeRen works", "Three quick steps: connect a store or add local games, then start playing to earn CR, XP and achievements.", steps);

        // The store steps follow a fixed sequence: Steam libraries first, then GOG, Epic, Xbox, EA
        // and itch, with the Valdemex scan button last.
        this.AddHomeStep(AddSteamLibrariesButton, nameof(EvmeRen.Resources.Strings.CoachMark_Home_Steam_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Home_Steam_Body), steps);

        this.AddHomeStep(LoginToGogButton, nameof(EvmeRen.Resources.Strings.CoachMark_Home_GOG_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Home_GOG_Body), steps);

        this.AddHomeStep(LoginToEpicButton, nameof(EvmeRen.Resources.Strings.CoachMark_Home_Epic_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Home_Epic_Body), steps);

        this.AddHomeStep(LoginToXboxButton, nameof(EvmeRen.Resources.Strings.CoachMark_Home_Xbox_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Home_Xbox_Body), steps);

        this.AddHomeStep(LoginToEaButton, nameof(EvmeRen.Resources.Strings.CoachMark_Home_EA_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Home_EA_Body), steps);

        this.AddHomeStep(LoginToItchButton, nameof(EvmeRen.Resources.Strings.CoachMark_Home_Itch_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Home_Itch_Body), steps);

        this.AddHomeStep(ScanValdemexButton, nameof(EvmeRen.Resources.Strings.CoachMark_Home_Valdemex_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Home_Valdemex_Body), steps);

        return steps;

    }

    // Career (Profile) page: avatar card, stats card, then one step per tab.

    private List<EvmeRen.Controls.Onboarding.CoachMarkStep> BuildCareerSteps()

    {

        // The list starts empty each call, so calling the builder twice produces two independent
        // lists rather than a doubled one.
        var steps = new List<EvmeRen.Controls.Onboarding.CoachMarkStep>();

        // The page content is read once into a local. If it is null, every ?. below yields null,
        // and each AddCareerStep call receives a null target.
        var profile = CareerProfilePageContent;

        this.AddCareerStep(profile?.HeroAvatarBorder, nameof(EvmeRen.Resources.Strings.CoachMark_Career_Avatar_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Career_Avatar_Body), steps);

        this.AddCareerStep(profile?.HeroStatsCard, nameof(EvmeRen.Resources.Strings.CoachMark_Career_Stats_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Career_Stats_Body), steps);

        // After the avatar and stats cards, the tabs are walked left to right in the order the
        // calls list them: Overview through Settings.
        this.AddCareerStep(profile?.TabOverview, nameof(EvmeRen.Resources.Strings.CoachMark_Career_Overview_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Career_Overview_Body), steps);

        this.AddCareerStep(profile?.TabPlatforms, nameof(EvmeRen.Resources.Strings.CoachMark_Career_Platforms_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Career_Platforms_Body), steps);

        this.AddCareerStep(profile?.TabAchievements, nameof(EvmeRen.Resources.Strings.CoachMark_Career_Achievements_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Career_Achievements_Body), steps);

        this.AddCareerStep(profile?.TabChallenges, nameof(EvmeRen.Resources.Strings.CoachMark_Career_Challenges_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Career_Challenges_Body), steps);

        this.AddCareerStep(profile?.TabStats, nameof(EvmeRen.Resources.Strings.CoachMark_Career_StatsTab_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Career_StatsTab_Body), steps);

        this.AddCareerStep(profile?.TabBacklogStats, nameof(EvmeRen.Resources.Strings.CoachMark_Career_BacklogStats_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Career_BacklogStats_Body), steps);

        this.AddCareerStep(profile?.TabMilestones, nameof(EvmeRen.Resources.Strings.CoachMark_Career_Milestones_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Career_Milestones_Body), steps);

        this.AddCareerStep(profile?.TabLeaderboards, nameof(EvmeRen.Resources.Strings.CoachMark_Career_Rankings_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Career_Rankings_Body), steps);

        this.AddCareerStep(profile?.TabActivity, nameof(EvmeRen.Resources.Strings.CoachMark_Career_Activity_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Career_Activity_Body), steps);

        this.AddCareerStep(profile?.TabSettings, nameof(EvmeRen.Resources.Strings.CoachMark_Career_SettingsTab_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Career_SettingsTab_Body), steps);

        return steps;

    }

    // Completed Games page: stats band, search/sort/filter row, the list, then the tab strip.

    private List<EvmeRen.Controls.Onboarding.CoachMarkStep> BuildCompletedSteps()

    {

        var steps = new List<EvmeRen.Controls.Onboarding.CoachMarkStep>();

        // This works the same way as the career builder: a null CompletedPageContent turns every
        // target below into null.
        var completed = CompletedPageContent;

        this.AddCompletedStep(completed?.HeroBand, nameof(EvmeRen.Resources.Strings.CoachMark_Completed_Stats_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Completed_Stats_Body), steps);

        this.AddCompletedStep(completed?.SearchBox, nameof(EvmeRen.Resources.Strings.CoachMark_Completed_Search_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Completed_Search_Body), steps);

        this.AddCompletedStep(completed?.SortComboBox, nameof(EvmeRen.Resources.Strings.CoachMark_Completed_Sort_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Completed_Sort_Body), steps);

        // One call covers all three filter toggles. Filter100Toggle is the anchor, and the
        // first-year and emulated toggles travel in the extra array. The array elements are
        // themselves null when the page is null.
        this.AddCompletedGroupStep(completed?.Filter100Toggle, nameof(EvmeRen.Resources.Strings.CoachMark_Completed_Filter_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Completed_Filter_Body), new FrameworkElement[] { completed?.FilterFirstYearToggle, completed?.FilterEmulatedToggle }, steps);

        this.AddCompletedStep(completed?.GameListBox, nameof(EvmeRen.Resources.Strings.CoachMark_Completed_List_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Completed_List_Body), steps);

        // The Stats and Charts tabs, and later Milestones, carry literal text, while Recap uses
        // resource keys. Mixing the two is allowed by the shared helper signature.
        this.AddCompletedStep(completed?.StatsTabBtn, "Stats tab", "Deep stats on your completions - favourite developers, genres, how long games took and more.", steps);

        this.AddCompletedStep(completed?.ChartsTabBtn, "Charts tab", "Visual charts of what you've finished over time and by platform.", steps);

        this.AddCompletedStep(completed?.RecapTabBtn, nameof(EvmeRen.Resources.Strings.CoachMark_Completed_Recap_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Completed_Recap_Body), steps);

        this.AddCompletedStep(completed?.MilestonesTabBtn, "Milestones tab", "Completion milestones you've reached, and the next one you're working toward.", steps);

        return steps;

    }

    // Journal page: new-entry button, search, filter tabs, the shelf and sticky-note areas,

    // the reader panel, then the stats card.

    private List<EvmeRen.Controls.Onboarding.CoachMarkStep> BuildJournalSteps()

    {

        var steps = new List<EvmeRen.Controls.Onboarding.CoachMarkStep>();

        // The journal page is captured once so that all seven targets come from the same control
        // instance.
        var journal = JournalPageContent;

        this.AddJournalStep(journal?.NewEntryButton, nameof(EvmeRen.Resources.Strings.CoachMark_Journal_New_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Journal_New_Body), steps);

        this.AddJournalStep(journal?.SearchBox, nameof(EvmeRen.Resources.Strings.CoachMark_Journal_Search_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Journal_Search_Body), steps);

        this.AddJournalStep(journal?.JournalFilterTabs, nameof(EvmeRen.Resources.Strings.CoachMark_Journal_Tabs_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Journal_Tabs_Body), steps);

        this.AddJournalStep(journal?.BookshelfItemsControl, nameof(EvmeRen.Resources.Strings.CoachMark_Journal_Shelf_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Journal_Shelf_Body), steps);

        this.AddJournalStep(journal?.StickyNotesShelfControl, nameof(EvmeRen.Resources.Strings.CoachMark_Journal_Sticky_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Journal_Sticky_Body), steps);

        // The reader panel step uses literal text, unlike its neighbours, and sits between the
        // sticky-note area and the stats card.
        this.AddJournalStep(journal?.ReaderPanel, "Read it here", "Click any book on the shelf to read the whole entry in this panel, without leaving the page.", steps);

        this.AddJournalStep(journal?.JournalStatsCard, nameof(EvmeRen.Resources.Strings.CoachMark_Journal_Stats_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Journal_Stats_Body), steps);

        return steps;

    }

    // History page: tab strip, KPI bar, records, filters, search, bulk-edit, sort, then the grid.

    private List<EvmeRen.Controls.Onboarding.CoachMarkStep> BuildHistorySteps()

    {

        var steps = new List<EvmeRen.Controls.Onboarding.CoachMarkStep>();

        // History reads HistoryPageViewControl rather than a *PageContent property like the other
        // pages, but follows the same null-propagating pattern.
        var history = HistoryPageViewControl;

        this.AddHistoryStep(history?.HistoryTabStrip, nameof(EvmeRen.Resources.Strings.CoachMark_History_Tabs_Title), nameof(EvmeRen.Resources.Strings.CoachMark_History_Tabs_Body), steps);

        this.AddHistoryStep(history?.HistoryKpiBar, nameof(EvmeRen.Resources.Strings.CoachMark_History_Kpis_Title), nameof(EvmeRen.Resources.Strings.CoachMark_History_Kpis_Body), steps);

        this.AddHistoryStep(history?.PersonalRecordsBorder, nameof(EvmeRen.Resources.Strings.CoachMark_History_Records_Title), nameof(EvmeRen.Resources.Strings.CoachMark_History_Records_Body), steps);

        this.AddHistoryStep(history?.HistoryFilterRow, nameof(EvmeRen.Resources.Strings.CoachMark_History_Filter_Title), nameof(EvmeRen.Resources.Strings.CoachMark_History_Filter_Body), steps);

        this.AddHistoryStep(history?.HistorySearchBox, nameof(EvmeRen.Resources.Strings.CoachMark_History_Search_Title), nameof(EvmeRen.Resources.Strings.CoachMark_History_Search_Body), steps);

        this.AddHistoryStep(history?.BulkEditToggleBtn, nameof(EvmeRen.Resources.Strings.CoachMark_History_Bulk_Title), nameof(EvmeRen.Resources.Strings.CoachMark_History_Bulk_Body), steps);

        this.AddHistoryStep(history?.HistSortComboBox, nameof(EvmeRen.Resources.Strings.CoachMark_History_Sort_Title), nameof(EvmeRen.Resources.Strings.CoachMark_History_Sort_Body), steps);

        // The data grid is deliberately last, after all the controls that filter, search,
        // bulk-edit and sort it.
        this.AddHistoryStep(history?.HistoricalDataGrid, nameof(EvmeRen.Resources.Strings.CoachMark_History_Grid_Title), nameof(EvmeRen.Resources.Strings.CoachMark_History_Grid_Body), steps);

        return steps;

    }

    // Spotlight: the filter chips, game dropdown, the capture and scan buttons, then the gallery

    // and its preview.

    private List<EvmeRen.Controls.Onboarding.CoachMarkStep> BuildSpotlightSteps()

    {

        var steps = new List<EvmeRen.Controls.Onboarding.CoachMarkStep>();

        var spotlight = SpotlightPageContent;

        // The All filter button anchors one step, and the screenshots, videos and favourites
        // buttons ride along in the array. The result is a single step for the four chips.
        this.AddSpotlightGroupStep(spotlight?.FilterAllButton, nameof(EvmeRen.Resources.Strings.CoachMark_Spotlight_Filter_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Spotlight_Filter_Body), new FrameworkElement[] { spotlight?.FilterScreenshotsButton, spotlight?.FilterVideosButton, spotlight?.FilterFavoritesButton }, steps);

        this.AddSpotlightStep(spotlight?.GameFilterCombo, nameof(EvmeRen.Resources.Strings.CoachMark_Spotlight_Game_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Spotlight_Game_Body), steps);

        this.AddSpotlightStep(spotlight?.CaptureNowButton, nameof(EvmeRen.Resources.Strings.CoachMark_Spotlight_Capture_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Spotlight_Capture_Body), steps);

        this.AddSpotlightStep(spotlight?.ScanButton, nameof(EvmeRen.Resources.Strings.CoachMark_Spotlight_Scan_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Spotlight_Scan_Body), steps);

        // The gallery panel and then its preview panel close the tour, following the capture and
        // scan buttons.
        this.AddSpotlightStep(spotlight?.ContentPanel, nameof(EvmeRen.Resources.Strings.CoachMark_Spotlight_Gallery_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Spotlight_Gallery_Body), steps);

        this.AddSpotlightStep(spotlight?.PreviewPanel, nameof(EvmeRen.Resources.Strings.CoachMark_Spotlight_Preview_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Spotlight_Preview_Body), steps);

        return steps;

    }

    // Pulse: the URL bar, the filter pills, the feed, the free-games strip, the bookmark star,

    // then the reader panel.

    private List<EvmeRen.Controls.Onboarding.CoachMarkStep> BuildPulseSteps()

    {

        var steps = new List<EvmeRen.Controls.Onboarding.CoachMarkStep>();

        var pulse = PulsePageContent;

        this.AddPulseStep(pulse?.UrlBarBorder, "One box for everything", "Type anything here - a game, a headline, a deal, or a web address - and Pulse finds it or takes you there.", steps);

        // PillForYou anchors one grouped step, and the other six pills (Top News, Deals, Your
        // Games, Reviews, Guides, Saved) are passed in the array.
        this.AddPulseGroupStep(pulse?.PulseHeader.PillForYou, nameof(EvmeRen.Resources.Strings.CoachMark_Pulse_Filter_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Pulse_Filter_Body), new FrameworkElement[] { pulse?.PulseHeader.PillTopNews, pulse?.PulseHeader.PillDeals, pulse?.PulseHeader.PillYourGames, pulse?.PulseHeader.PillReviews, pulse?.PulseHeader.PillGuides, pulse?.PulseHeader.PillSaved }, steps);

        this.AddPulseStep(pulse?.LatestGrid, nameof(EvmeRen.Resources.Strings.CoachMark_Pulse_Feed_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Pulse_Feed_Body), steps);

        this.AddPulseStep(pulse?.FreeGamesStrip, "Games that are free right now", "Free games across the stores land here, and Pulse tells you which ones you already own.", steps);

        // The bookmark star step sits between the free-games strip and the reader panel.
        this.AddPulseStep(pulse?.FavoriteStarBtn, "Bookmark a story", "Tap the star to save a story to your Bookmarked filter, so you can find it again later.", steps);

        this.AddPulseStep(pulse?.ReaderPanel, nameof(EvmeRen.Resources.Strings.CoachMark_Pulse_Reader_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Pulse_Reader_Body), steps);

        return steps;

    }

    // Speedrun: the target list, overlay preview and customize button, the tab strip, then the

    // dashboard's launch button, timer and PB stats.

    private List<EvmeRen.Controls.Onboarding.CoachMarkStep> BuildSpeedrunSteps()

    {

        var steps = new List<EvmeRen.Controls.Onboarding.CoachMarkStep>();

        var speedrun = SpeedrunPageContent;

        this.AddSpeedrunStep(speedrun?.TargetListPanel, nameof(EvmeRen.Resources.Strings.CoachMark_Speedrun_Targets_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Speedrun_Targets_Body), steps);

        // The overlay preview and customize steps use literal text, while the surrounding target
        // and tab steps use resource keys.
        this.AddSpeedrunStep(speedrun?.EmptyStatePreview, "Your overlay preview", "A live preview of your speedrun overlay - the frame, splits and timer your viewers will see. It updates instantly as you customize.", steps);

        this.AddSpeedrunStep(speedrun?.CustomizeButton, "Design your overlay", "Open the studio to customize your stream container - pick a theme, set colors and fonts, and turn the four sides around your game on or off, just like the Stream page.", steps);

        this.AddSpeedrunStep(speedrun?.SubTabStrip, nameof(EvmeRen.Resources.Strings.CoachMark_Speedrun_Tabs_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Speedrun_Tabs_Body), steps);

        // The dashboard controls are reached through a second ?., so a null DashboardTab nulls the
        // last three targets even when the speedrun page itself exists.
        this.AddSpeedrunStep(speedrun?.DashboardTab?.LaunchAndArmButton, nameof(EvmeRen.Resources.Strings.CoachMark_Speedrun_Launch_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Speedrun_Launch_Body), steps);

        this.AddSpeedrunStep(speedrun?.DashboardTab?.LiveTimer, nameof(EvmeRen.Resources.Strings.CoachMark_Speedrun_Timer_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Speedrun_Timer_Body), steps);

        this.AddSpeedrunStep(speedrun?.DashboardTab?.PbStatsContainer, nameof(EvmeRen.Resources.Strings.CoachMark_Speedrun_PB_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Speedrun_PB_Body), steps);

        return steps;

    }

    // Stream page: choosing what to broadcast, the preview, camera and mic, the sides,

    // sources, the pause screen, saved layouts, launch, record, and Go Live.

    private List<EvmeRen.Controls.Onboarding.CoachMarkStep> BuildStreamSteps()

    {

        var steps = new List<EvmeRen.Controls.Onboarding.CoachMarkStep>();

        var stream = StreamPageContent;

        // Every Stream step except the last uses literal text. Source search comes first because
        // the later preview, launch and record steps refer to the chosen source.
        this.AddStreamStep(stream?.SourceSearchBox, "What to stream", "Search your whole collection - every PC game and retro ROM - and pick what to broadcast. It drops into the studio with its cover art.", steps);

        this.AddStreamStep(stream?.StreamPreviewHost, "Your live preview", "This is exactly what your viewers will see. Click any edge to edit it, and drag your logos, text and camera to arrange the scene.", steps);

        this.AddStreamStep(stream?.CameraMicPanel, "Turn on your camera and mic", "Switch your webcam and microphone on or off, pick which devices to use, and set your mic level - whatever's on here starts automatically when you launch or go live.", steps);

        this.AddStreamStep(stream?.SidesPanel, "Show and shape your sides", "Click the Top, Bottom, Left and Right buttons to show each edge (highlighted = live). Then set that side's thickness and drag the Transparency slider to make it see-through.", steps);

        this.AddStreamStep(stream?.SourcesPanel, "Add your camera and chat", "Turn on your webcam and live chat to sit on top of the game, then drag or resize them right on the preview.", steps);

        this.AddStreamStep(stream?.PausePanel, "Be Right Back screen", "Step away without ending your broadcast. Show a picture, or turn your camera off behind a short message, then resume any time with Ctrl+Shift+P.", steps);

        this.AddStreamStep(stream?.SavedLayoutsPanel, "Saved layouts", "Build a different look for each game and switch between them in one click. Free members get three; EvmeRen Pro gets ten.", steps);

        this.AddStreamStep(stream?.LaunchArmButton, "Launch and arm", "Launches your chosen game into the studio frame, positioned and ready to broadcast.", steps);

        this.AddStreamStep(stream?.RecordButton, "Record your stream", "Save your gameplay - screen, microphone and game sound - to a video file on your PC, whether or not you go live.", steps);

        // The Twitch button anchors the Go Live step, with the YouTube button as its only group
        // companion.
        this.AddStreamGroupStep(stream?.GoLiveTwitchButton, "Go live", "When you're ready, go live straight to Twitch or YouTube - no separate broadcasting software needed.", new FrameworkElement[] { stream?.GoLiveYouTubeButton }, steps);

        return steps;

    }

    // PC Games view: the library list and detail panel, the side navigation, then the top bar.

    private List<EvmeRen.Controls.Onboarding.CoachMarkStep> BuildPcGamesSteps()

    {

        var steps = new List<EvmeRen.Controls.Onboarding.CoachMarkStep>();

        // SettingsButton is targeted twice in this tour: first here with a text-size hint, and
        // again as the final step with the settings description.
        this.AddPcGamesTopBarStep(SettingsButton, "Is the text too big or too small?", "You can make everything in EvmeRen bigger or smaller anytime - just open Settings > General > Basics and adjust the text size until it's comfortable.", steps);

        // Top-bar buttons go through AddPcGamesTopBarStep and the rest through AddPcGamesStep. The
        // steps still interleave strictly in call order; for example, the Refresh step falls
        // between the sort button and the detail container.
        this.AddPcGamesStep(OpenDashboardButton, nameof(EvmeRen.Resources.Strings.CoachMark_Add_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Add_Body), steps);

        this.AddPcGamesStep(GamesListControl, nameof(EvmeRen.Resources.Strings.CoachMark_Games_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Games_Body), steps);

        this.AddPcGamesStep(SplitDetailSearchBoxBorder, nameof(EvmeRen.Resources.Strings.CoachMark_Search_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Search_Body), steps);

        this.AddPcGamesStep(PcGamesViewFilterCombo, nameof(EvmeRen.Resources.Strings.CoachMark_Filter_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Filter_Body), steps);

        this.AddPcGamesStep(PcGamesSortButton, "Sort your games", "Order your library by name, size, release date, price, or when you added it.", steps);

        this.AddPcGamesTopBarStep(RefreshLibraryButton, nameof(EvmeRen.Resources.Strings.CoachMark_Refresh_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Refresh_Body), steps);

        this.AddPcGamesStep(GameDetailContainer, nameof(EvmeRen.Resources.Strings.CoachMark_Detail_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Detail_Body), steps);

        // From here through the images card, the steps walk the detail panel's action buttons one
        // by one: play, stream, speedrun, backlog, completed, saves and uninstall.
        this.AddPcGamesStep(DetailGameAction, "Play or install", "Launch the game you picked, or install it if it's not on your PC yet. Your playtime earns you CR as you go.", steps);

        this.AddPcGamesStep(DetailStreamThis, "Broadcast this game", "Jump into the Stream studio with this game already set as what you broadcast.", steps);

        this.AddPcGamesStep(DetailSpeedrunThis, "Race this game", "Load this game into the Speedrun timer to chase your best time and climb the leaderboards.", steps);

        this.AddPcGamesStep(DetailAddToBacklog, "Save to your backlog", "Add this game to your backlog so you remember to come back to it later.", steps);

        this.AddPcGamesStep(DetailMarkCompleted, "Mark it finished", "Flag a game as done - it joins your Completed showcase and can earn you CR.", steps);

        this.AddPcGamesStep(DetailSavedGames, "Back up your saves", "Save and restore this game's save files so your progress is never lost.", steps);

        this.AddPcGamesStep(DetailUninstall, "Uninstall the game", "Remove the game from your PC to free up space. It stays in your EvmeRen library.", steps);

        this.AddPcGamesStep(DetailImagesCard, "Your game's pictures", "Every picture EvmeRen has for this game. Right-click one to make it the row thumbnail, the big background art, or the game's logo - use + ADD for your own, and RESTORE ORIGINAL LOGO puts the proper logo back if you ever pick the wrong one.", steps);

        this.AddPcGamesStep(StatsInsightsHostGrid, nameof(EvmeRen.Resources.Strings.CoachMark_Stats_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Stats_Body), steps);

        // The side-navigation buttons follow the account display, each step describing the page
        // that button opens.
        this.AddPcGamesStep(AccountDisplayContainer, nameof(EvmeRen.Resources.Strings.CoachMark_Account_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Account_Body), steps);

        this.AddPcGamesStep(RetroButton, nameof(EvmeRen.Resources.Strings.CoachMark_Retro_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Retro_Body), steps);

        this.AddPcGamesStep(StreamButton, "Stream your games", "Broadcast any PC game or ROM straight to Twitch or YouTube - no separate streaming software needed.", steps);

        this.AddPcGamesStep(CareerButton, nameof(EvmeRen.Resources.Strings.CoachMark_Career_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Career_Body), steps);

        this.AddPcGamesStep(RankingsButton, nameof(EvmeRen.Resources.Strings.CoachMark_Leaderboards_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Leaderboards_Body), steps);

        this.AddPcGamesStep(SpeedrunButton, nameof(EvmeRen.Resources.Strings.CoachMark_Speedrun_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Speedrun_Body), steps);

        this.AddPcGamesStep(JournalTopNavButton, nameof(EvmeRen.Resources.Strings.CoachMark_Journal_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Journal_Body), steps);

        this.AddPcGamesStep(BacklogButton, nameof(EvmeRen.Resources.Strings.CoachMark_Backlog_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Backlog_Body), steps);

        this.AddPcGamesStep(CompletedButton, nameof(EvmeRen.Resources.Strings.CoachMark_Completed_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Completed_Body), steps);

        this.AddPcGamesStep(SpotlightButton, nameof(EvmeRen.Resources.Strings.CoachMark_Spotlight_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Spotlight_Body), steps);

        this.AddPcGamesStep(HistoryButton, nameof(EvmeRen.Resources.Strings.CoachMark_History_Title), nameof(EvmeRen.Resources.Strings.CoachMark_History_Body), steps);

        this.AddPcGamesStep(PulseButton, nameof(EvmeRen.Resources.Strings.CoachMark_Pulse_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Pulse_Body), steps);

        this.AddPcGamesStep(StoreButton, nameof(EvmeRen.Resources.Strings.CoachMark_Store_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Store_Body), steps);

        // The Help step is built inline rather than through a helper because it needs
        // TargetPartName set to "HelpPill" and the ShowHelpReveal/HideHelpReveal callbacks. Its
        // title and body resolve through LocalizeCoachText. It is skipped entirely when
        // HelpTopButton is null.
        if (HelpTopButton != null) steps.Add(new EvmeRen.Controls.Onboarding.CoachMarkStep

        {

            Target = HelpTopButton,

            Title = this.LocalizeCoachText(nameof(EvmeRen.Resources.Strings.CoachMark_Help_Title)),

            Body = this.LocalizeCoachText(nameof(EvmeRen.Resources.Strings.CoachMark_Help_Body)),

            TargetPartName = "HelpPill",

            OnShow = ShowHelpReveal,

            OnLeave = HideHelpReveal

        });

        // After Help, the remaining top-bar buttons run in call order through to the closing
        // Settings step.
        this.AddPcGamesTopBarStep(MessagesButton, "Your messages", "Announcements and important notices from the EvmeRen team land here. Messages from friends are in your Social hub.", steps);

        this.AddPcGamesTopBarStep(FriendsButton, "Friends and social", "Chat with friends, see what everyone's playing, and compare on the friends leaderboard - all in your Social hub.", steps);

        this.AddPcGamesTopBarStep(BugReportButton, "Report a Bug", "Something not working right? Tell us what happened and it comes straight to us.", steps);

        this.AddPcGamesTopBarStep(BtnFullscreen, "Fullscreen mode", "Fills your whole screen with EvmeRen. Press it again to go back to a window.", steps);

        this.AddPcGamesTopBarStep(ProTopButton, nameof(EvmeRen.Resources.Strings.CoachMark_Pro_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Pro_Body), steps);

        this.AddPcGamesTopBarStep(GsFocusButton, "GS Focus", "Frees up memory and power on your PC before you play, so more of your machine goes to your game.", steps);

        this.AddPcGamesTopBarStep(CrosshairButton, "Crosshair", "Opens the Crosshair page, where you switch on an on-screen crosshair for any game and design how it looks.", steps);

        this.AddPcGamesTopBarStep(InviteFriendButton, "Invite your friends", "Send someone an invite so they can join you on EvmeRen.", steps);

        this.AddPcGamesTopBarStep(GsLauncherNavButton, "GS Launcher", "A quick-launch bar for your collection - open it and jump straight into any game.", steps);

        // The second SettingsButton step. Because it is appended last, the tour ends on the same
        // button it began with.
        this.AddPcGamesTopBarStep(SettingsButton, nameof(EvmeRen.Resources.Strings.CoachMark_Settings_Title), nameof(EvmeRen.Resources.Strings.CoachMark_Settings_Body), steps);

        return steps;

    }



    /// <summary>Restores the last saved normal-mode size that leaving compact mode returns to.</summary>

    internal void InitCompactMode()

    {

        // Any exception from the store is swallowed, so startup continues with whatever the
        // saved-size fields already held.
        try

        {

            // Both values are stored as strings and default to empty. The ?? also guards against a
            // null result from the store.
            var w = Helpers.WindowStateStore.Get<string>("CompactNormalW", string.Empty) ?? string.Empty;

            var h = Helpers.WindowStateStore.Get<string>("CompactNormalH", string.Empty) ?? string.Empty;

            // The value is parsed with the invariant culture to match how PersistNormalBounds
            // writes it. Only positive results replace the field. For example, "1366" sets the
            // width to 1366. Empty input, "abc", "0" and "NaN" (NaN is not > 0) all leave the
            // field unchanged.
            if (double.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pw) && pw > 0) _compactSavedWidth = pw;

            // Height is parsed independently of width, so a valid height is kept even if the width
            // text was bad. Left and Top are not restored here.
            if (double.TryParse(h, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ph) && ph > 0) _compactSavedHeight = ph;

        }

        catch { }

    }



    /// <summary>Window resize - keeps the saved normal bounds in sync, then re-checks the compact threshold both ways.</summary>

    internal void UpdateCompactStateFromSize()

    {

        // Fullscreen manages its own geometry.

        if (_isFullScreen) return;

        // Maximized or minimized windows don't report a usable normal size.

        if (WindowState != WindowState.Normal) return;

        // The width check below is what decides the compact state; height plays no part in the
        // thresholds.
        var width = ActualWidth;

        // A NaN or zero width, as can occur before layout, would wrongly look smaller than
        // CompactEnterWidth, so this check returns early instead of entering compact mode.
        if (double.IsNaN(width) || width <= 0) return;



        // Two different thresholds are used: compact mode is left only above CompactExitWidth and
        // entered only below CompactEnterWidth.
        if (ViewModel.IsCompactMode)

        {

            // No resolution scaling while compact.

            if (RootScaleTransform != null)

            {

                // Resetting the scale to 1 on every resize while compact undoes any scaling that
                // was applied after compact mode was entered.
                RootScaleTransform.ScaleX = 1.0;

                RootScaleTransform.ScaleY = 1.0;

            }

            // ApplyCompactMode(false) does not resize the window; it only changes mode, because
            // the user's own drag has already made it wide enough.
            if (width > CompactExitWidth) ApplyCompactMode(false);

        }

        else

        {

            // Bounds are captured only while the width is at or above the enter threshold. The
            // saved normal size is therefore never a compact-sized width from this path. These
            // saved values are not persisted here; only the toggle button calls
            // PersistNormalBounds in this file.
            if (width >= CompactEnterWidth)

            {

                // Remember the last healthy normal-mode size so switching back restores something sensible.

                _compactSavedWidth = ActualWidth;

                // Height, Left and Top are copied together with width so the restore in
                // CompactToggle_Click puts the window back where it was.
                _compactSavedHeight = ActualHeight;

                _compactSavedLeft = Left;

                _compactSavedTop = Top;

            }

            // Entering compact mode by dragging keeps the user's current size. Unlike the toggle
            // button, it does not set CompactDefaultWidth or CompactDefaultHeight.
            if (width < CompactEnterWidth) ApplyCompactMode(true);

        }

    }



    /// <summary>Toggles compact mode: shrinks the window to the compact size, or restores the saved normal size.</summary>

    private void CompactToggle_Click(object sender, RoutedEventArgs e)

    {

        // The click sound is best-effort: a failure there is swallowed and never blocks the
        // toggle.
        try { EvmeRen.Helpers.Sfx.Window(); } catch { }

        // The branch is chosen by the current mode. Leaving compact mode restores saved bounds;
        // entering it captures them first.
        if (ViewModel.IsCompactMode)

        {

            // Back to full mode: restore the size the window had before compact shrank it.

            if (WindowState != WindowState.Normal)

                WindowState = WindowState.Normal;

            // The saved width is clamped up to NormalRestoreMinWidth, and NaN falls back to that
            // minimum. A saved 1500 restores as 1500, while a saved value below the minimum
            // restores as the minimum.
            var restoreWidth = double.IsNaN(_compactSavedWidth) || _compactSavedWidth < NormalRestoreMinWidth ? NormalRestoreMinWidth : _compactSavedWidth;

            // Height uses a fixed floor of 820. A saved 600 restores as 820, NaN restores as 820,
            // and 1000 stays 1000.
            var restoreHeight = double.IsNaN(_compactSavedHeight) || _compactSavedHeight < 820 ? 820 : _compactSavedHeight;

            Width = restoreWidth;

            Height = restoreHeight;

            // Position is restored only when both coordinates are known. Otherwise the window
            // keeps its current Left and Top, and only the size changes.
            if (!double.IsNaN(_compactSavedLeft) && !double.IsNaN(_compactSavedTop))

            {

                Left = _compactSavedLeft;

                Top = _compactSavedTop;

            }

            // Setting Width above may already have triggered the resize logic and left compact
            // mode. If so, this call returns at ApplyCompactMode's same-state check.
            ApplyCompactMode(false);

        }

        else

        {

            // A minimized or maximized window reports monitor or zero sizes, so it is switched to
            // Normal only after its restore bounds have been read.
            if (WindowState != WindowState.Normal)

            {

                // A maximized window's actual size is the monitor - capture the bounds it restores to instead.

                var bounds = RestoreBounds;

                // Empty restore bounds are ignored, leaving the previously saved values in place.
                if (bounds.Width > 0 && bounds.Height > 0)

                {

                    _compactSavedWidth = bounds.Width;

                    _compactSavedHeight = bounds.Height;

                    _compactSavedLeft = bounds.Left;

                    _compactSavedTop = bounds.Top;

                }

                WindowState = WindowState.Normal;

            }

            else

            {

                // In the normal state, the current size and position are the bounds to return to.
                _compactSavedWidth = ActualWidth;

                _compactSavedHeight = ActualHeight;

                _compactSavedLeft = Left;

                _compactSavedTop = Top;

            }

            // Persist the normal bounds before the window is resized to the compact size.

            PersistNormalBounds();

            // The saved bounds were captured and persisted before these writes, so the compact
            // size cannot overwrite them.
            Width = CompactDefaultWidth;

            Height = CompactDefaultHeight;

            ApplyCompactMode(true);

        }

    }



    /// <summary>Switches the window into or out of compact mode; does nothing if it is already in that state.</summary>

    internal void ApplyCompactMode(bool on)

    {

        // The same-state check makes repeated calls harmless. For example, ApplyCompactMode(true)
        // while already compact changes nothing.
        if (ViewModel.IsCompactMode == on) return;

        if (_applyingCompact) return; // layout writes below still fire the Size handler synchronously

        // The flag is cleared in finally, so an exception inside the block cannot leave later
        // calls permanently ignored. The exception itself still propagates, because there is no
        // catch.
        _applyingCompact = true;

        try

        {

            // The mode flag is set before any layout writes, so size handling triggered by those
            // writes already sees the new mode.
            ViewModel.IsCompactMode = on;

            if (on)

            {

                // Resolution scaling is suppressed while compact.

                ResolutionScalingService.CompactSuppress = true;

                if (RootScaleTransform != null)

                {

                    RootScaleTransform.ScaleX = 1.0;

                    RootScaleTransform.ScaleY = 1.0;

                }

                // The shell scroll canvas is sized to the window's current height for the compact
                // layout.
                AppShellScrollService.SetCanvasHeight(ActualHeight);

                // Share the same collection the full list shows, before syncing the selection.

                if (CompactGamesList != null && GamesListControl != null)

                    CompactGamesList.ItemsSource = GamesListControl.ItemsSource;

                // The selection is synced only after ItemsSource is shared, so the first-row
                // fallback can see the items.
                EnsureCompactSelection();

                // Removing the handler before adding it guarantees a single subscription, even if
                // compact mode is entered repeatedly.
                ViewModel.PropertyChanged -= OnCompactActivePageChanged;

                ViewModel.PropertyChanged += OnCompactActivePageChanged;

                // One immediate refresh is followed by the delayed retries scheduled next.
                RefreshCompactContent();

                ScheduleCompactRefreshes();

                if (CompactOverlay != null) CompactOverlay.Visibility = Visibility.Visible;

                ShowCompactPreviewNoticeIfFirstTime();

            }

            else

            {

                // Unsubscribing on exit means page changes in full mode trigger no compact
                // refreshes.
                ViewModel.PropertyChanged -= OnCompactActivePageChanged;

                if (CompactOverlay != null) CompactOverlay.Visibility = Visibility.Collapsed;

                ResolutionScalingService.CompactSuppress = false;

                // Suppression is lifted before ApplyScaling runs, so the scaling reset to 1.0 on
                // entry is recomputed for the full layout.
                ResolutionScalingService.ApplyScaling(this, RootScaleTransform);

            }



            // The icon glyph tracks the mode: "⊞" while compact, "⊟" otherwise.
            if (CompactToggleIcon != null) CompactToggleIcon.Text = on ? "⊞" : "⊟";

        }

        finally { _applyingCompact = false; }

    }



    /// <summary>Shows the compact preview notice until the user has dismissed it once.</summary>

    private void ShowCompactPreviewNoticeIfFirstTime()

    {

        try

        {

            // A missing notice element or a store failure simply means nothing is shown.
            if (CompactPreviewNotice == null) return;

            // The seen flag defaults to false, so the notice appears until
            // CompactPreviewNotice_Dismiss has stored true. This method only ever shows the
            // notice; it never hides it.
            if (Helpers.WindowStateStore.Get<bool>(CompactPreviewNoticeSeenKey, false)) return;

            // The notice is shown each time compact mode is entered, until it has been dismissed
            // once.
            CompactPreviewNotice.Visibility = Visibility.Visible;

        }

        catch { }

    }



    /// <summary>Dismissing the notice hides it immediately and remembers that for every future session.</summary>

    private void CompactPreviewNotice_Dismiss(object sender, RoutedEventArgs e)

    {

        // Each action has its own try, so a failing sound or hide does not prevent the seen flag
        // from being saved.
        try { EvmeRen.Helpers.Sfx.Window(); } catch { }

        try { if (CompactPreviewNotice != null) CompactPreviewNotice.Visibility = Visibility.Collapsed; } catch { }

        try { Helpers.WindowStateStore.Set(CompactPreviewNoticeSeenKey, true); } catch { }

    }



    /// <summary>Mirrors the compact dropdown's selection into the main games list, so the game actions

    /// act on the row the user picked.</summary>

    private void CompactGamesList_SelectionChanged(object sender, SelectionChangedEventArgs e)

    {

        // The flag is set by EnsureCompactSelection while it writes the dropdown, which stops that
        // write from echoing back into the main list.
        if (_syncingCompactSelection) return;

        try

        {

            // A cleared dropdown selection (null) is not mirrored, so the main list keeps its
            // current row.
            if (CompactGamesList?.SelectedItem == null || GamesListControl == null) return;

            // The flag is also set around the main-list write and cleared in finally, even when
            // the write or scroll throws.
            _syncingCompactSelection = true;

            GamesListControl.SelectedItem = CompactGamesList.SelectedItem;

            // Scrolling keeps the mirrored row visible in the full list for when compact mode is
            // left.
            GamesListControl.ScrollIntoView(CompactGamesList.SelectedItem);

        }

        catch { }

        finally { _syncingCompactSelection = false; }

    }



    /// <summary>Syncs the compact dropdown to the main list's current selection, or falls back to the first row.</summary>

    private void EnsureCompactSelection()

    {

        try

        {

            if (CompactGamesList == null) return;

            // The flag is held while the dropdown selection is written, so
            // CompactGamesList_SelectionChanged ignores the resulting event.
            _syncingCompactSelection = true;

            // The main list's selection takes priority. Only when it has none is the first
            // dropdown item used. With both lists empty, the result is null and nothing is
            // selected.
            var selected = GamesListControl?.SelectedItem ?? (CompactGamesList.Items.Count > 0 ? CompactGamesList.Items[0] : null);

            CompactGamesList.SelectedItem = selected;

            if (selected != null) CompactGamesList.ScrollIntoView(selected);

            _syncingCompactSelection = false; // release before writing the selection back to the main list

            // This write-back happens only in the first-row fallback case. When the main list
            // already had a selection, the result is that same object and the reference check
            // skips it. For example, no main selection and three games means game 0 is selected in
            // both lists.
            if (selected != null && GamesListControl != null && !ReferenceEquals(GamesListControl.SelectedItem, selected))

                GamesListControl.SelectedItem = selected;

        }

        catch { }

        finally { _syncingCompactSelection = false; }

    }



    /// <summary>Dragging the compact overlay's title strip moves the window.</summary>

    private void CompactTitleBar_MouseDown(object sender, MouseButtonEventArgs e)

    {

        // Only a left-button press starts a drag; other buttons fall through untouched.
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)

        {

            // DragMove throws if the left button is no longer down by the time it runs, so the
            // exception is swallowed.
            try { DragMove(); } catch { }

        }

    }



    /// <summary>Saves the normal-mode size that leaving compact mode restores.</summary>

    private void PersistNormalBounds()

    {

        try

        {

            // Only width is checked. Height is written with it even if it is NaN; InitCompactMode
            // later parses "NaN" but rejects it because it is not > 0.
            if (!double.IsNaN(_compactSavedWidth) && _compactSavedWidth > 0)

            {

                // The invariant culture makes 1366.5 persist as "1366.5" regardless of locale, so
                // InitCompactMode's invariant parse reads it back exactly.
                Helpers.WindowStateStore.Set("CompactNormalW", _compactSavedWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));

                Helpers.WindowStateStore.Set("CompactNormalH", _compactSavedHeight.ToString(System.Globalization.CultureInfo.InvariantCulture));

            }

        }

        catch { }

    }



    /// <summary>Refreshes the compact content when the active page changes while compact.</summary>

    private void OnCompactActivePageChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)

    {

        // Other property changes are ignored. The compact check also skips refreshes if an event
        // arrives after the mode has been switched off.
        if (e.PropertyName == nameof(ViewModel.ActivePage) && ViewModel.IsCompactMode)

        {

            RefreshCompactContent();

            // Each page change schedules its own set of retries, on top of any still pending from
            // earlier changes.
            ScheduleCompactRefreshes();

        }

    }



    /// <summary>Refreshes the compact content again a few times, catching content that isn't ready yet.</summary>

    private void ScheduleCompactRefreshes()

    {

        // The retries run at 300 ms, 1.2 s and 3 s after the call. Each call creates three new
        // timers; earlier ones are not cancelled.
        foreach (var ms in new[] { 300, 1200, 3000 })

        {

            // Background priority lets pending layout and rendering work go first before a refresh
            // runs.
            var t = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(ms) };

            // The lambda captures its own timer and stops it on the first tick, making each timer
            // one-shot. If compact mode was left in the meantime, the tick does nothing.
            t.Tick += (s, e) => { t.Stop(); if (ViewModel.IsCompactMode) RefreshCompactContent(); };

            t.Start();

        }

    }

}
