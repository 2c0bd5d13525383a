/*
 * Holds the app's lifetime usage counters and totals as one observable object. Each public
 * property wraps a private field, and its setter stores a new value and raises PropertyChanged
 * only when the value differs, so bound views refresh just on real changes. The class counts
 * nothing itself: other code reads a property, adds to it and writes it back, and each write goes
 * through the same compare-then-notify step. One JSON-marked property exposes the hours counter
 * under a second name and shares its field.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace EvmeRen.ViewModels
{
    /// <summary>
    /// Implements INotifyPropertyChanged so each counter can be bound directly; listeners receive
    /// only the property name and must read the new value back from this object, because the event
    /// carries no value.
    /// </summary>
    public class CareerStats : INotifyPropertyChanged
    {
        // Track total games installed
        private int _totalGamesInstalled;

        // Track total games deleted
        private int _gamesDeleted;

        // Track total games uninstalled
        private int _totalGamesUninstalled;

        // Track total mouse clicks
        private long _totalMouseClicks;

        // Track total games launched
        private int _gamesLaunched;

        // Track total game details views
        private int _gameDetailsViews;

        // Track total time app has been open
        private double _totalAppOpenTime;

        // Track total games uninstalled
        private int _gamesUninstalled;

        // ClickType: LaunchButtonClicked
        private int _launchButtonClicked;

        // ClickType: LaunchContextMenuItemClicked
        private int _launchContextMenuItemClicked;

        // ClickType: DeleteContextMenuItemClicked
        private int _deleteContextMenuItemClicked;

        // ClickType: EditNameContextMenuItemClicked
        private int _editNameContextMenuItemClicked;

        // ClickType: OpenFolderContextMenuItemClicked
        private int _openFolderContextMenuItemClicked;

        // ClickType: FixCoverArtContextMenuItemClicked
        private int _fixCoverArtContextMenuItemClicked;

        // ClickType: FixLogoContextMenuItemClicked
        private int _fixLogoContextMenuItemClicked;

        // ClickType: FixTitleContextMenuItemClicked
        private int _fixTitleContextMenuItemClicked;

        // ClickType: FixReleaseDateContextMenuItemClicked
        private int _fixReleaseDateContextMenuItemClicked;

        // ClickType: FixDescriptionContextMenuItemClicked
        private int _fixDescriptionContextMenuItemClicked;

        // ClickType: FixGenreContextMenuItemClicked
        private int _fixGenreContextMenuItemClicked;

        // ClickType: ChangeLaunchExeContextMenuItemClicked
        private int _changeLaunchExeContextMenuItemClicked;

        // ClickType: ChangeUninstallExeContextMenuItemClicked
        private int _changeUninstallExeContextMenuItemClicked;

        // ClickType: RemoveFromLibraryContextMenuItemClicked
        private int _removeFromLibraryContextMenuItemClicked;

        // ClickType: UninstallGameContextMenuItemClicked
        private int _uninstallGameContextMenuItemClicked;

        // Track how many times DataGrid current item sets/changes and has games
        private int _dataGridItemsReceived;

        // ClickType: RefreshLibraryClicked
        private int _refreshLibraryClicked;

        // ClickType: SettingsClicked
        private int _settingsClicked;

        // Track how many games finish at 100%
        private int _gamesFinished100Percent;

        // Track how many times cover art has been fetched
        private int _coverArtFetched;

        // Track how many times metadata has been fetched
        private int _metadataFetched;

        // Track total size of all installed games
        private double _totalGameSize;

        // Track number of app sessions
        private int _appSessions;

        // Track first launch date
        private string _firstLaunchDate = string.Empty;

        // Track last launch date
        private string _lastLaunchDate = string.Empty;

        // ClickType: MinimizeClicked
        private int _minimizeClicked;

        // ClickType: MaximizeClicked
        private int _maximizeClicked;

        // ClickType: CloseClicked
        private int _closeClicked;

        // ClickType: DataGridSelections
        private int _dataGridSelections;

        // Track how many times a game has been edited
        private int _gamesEdited;

        // Track how many times the career page has been viewed
        private int _careerPageViews;

        // Track how many times the installed games page has been viewed
        private int _installedPageViews;

        // Track how many times the emulation page has been viewed
        private int _emulationPageViews;

        // Track how many ROMs have been imported
        private int _romsImported;

        // Track how many retro games have been launched
        private int _retroGamesLaunched;

        // Track total hours app has been open
        private int _hoursAppOpened;

        // ClickType: AddToBacklogContextMenuItemClicked
        private int _addToBacklogContextMenuItemClicked;

        // Track app start time and time spent in app
        private DateTime _appStartTime;
        /// <summary>
        /// Whole seconds as an int, so the largest value it can hold is 2,147,483,647 seconds, a
        /// little over 68 years; nothing in this class converts it to or from AppStartTime.
        /// </summary>
        private int _timeSpentInAppSeconds;

        // Total library playtime
        private double _totalLibraryPlaytime;

        /// <summary>
        /// Count of achievements earned, changed through RetroAchievementsEarned so that listeners
        /// are told.
        /// </summary>
        private int _retroAchievementsEarned;
        /// <summary>
        /// Count of smart playlists created, starting at zero and raised only by writes through
        /// SmartPlaylistsCreated.
        /// </summary>
        private int _smartPlaylistsCreated;

        // Track total retro playtime in minutes
        private double _retroPlaytimeMinutes;

        // Speedrun stats
        private int _totalSpeedrunGolds;
        /// <summary>
        /// Number of speedrun categories, kept apart from the golds total above so the two move
        /// independently.
        /// </summary>
        private int _totalSpeedrunCategories;
        /// <summary>
        /// Holds one figure, not a per-category list; any comparison of attempts across categories
        /// has to happen before writing here, because the setter accepts a smaller value as readily
        /// as a larger one.
        /// </summary>
        private int _maxSpeedrunAttemptsOneCategory;

        /// <summary>
        /// Every assignment below goes through the property setters rather than the fields, but no
        /// listener can be reached because nobody can subscribe until construction finishes; the
        /// assignments of 0 also match the fields' default value, so they take the setters'
        /// no-change branch.
        /// </summary>
        public CareerStats()
        {
            TotalGamesInstalled = 0;
            GamesDeleted = 0;
            TotalMouseClicks = 0;
            GamesLaunched = 0;
            TotalAppOpenTime = 0;
            GamesUninstalled = 0;
            TotalGamesUninstalled = 0;

            LaunchButtonClicked = 0;
            LaunchContextMenuItemClicked = 0;
            DeleteContextMenuItemClicked = 0;
            EditNameContextMenuItemClicked = 0;
            OpenFolderContextMenuItemClicked = 0;
            FixCoverArtContextMenuItemClicked = 0;
            FixLogoContextMenuItemClicked = 0;
            FixTitleContextMenuItemClicked = 0;
            FixReleaseDateContextMenuItemClicked = 0;
            FixDescriptionContextMenuItemClicked = 0;
            FixGenreContextMenuItemClicked = 0;
            ChangeLaunchExeContextMenuItemClicked = 0;
            ChangeUninstallExeContextMenuItemClicked = 0;
            RemoveFromLibraryContextMenuItemClicked = 0;
            UninstallGameContextMenuItemClicked = 0;
            DataGridItemsReceived = 0;
            RefreshLibraryClicked = 0;
            SettingsClicked = 0;
            GamesFinished100Percent = 0;
            CoverArtFetched = 0;
            MetadataFetched = 0;
            TotalGameSize = 0;
            AppSessions = 0;
            // The custom format gives a two-digit month, two-digit day and four-digit year, and in
            // a .NET custom format the slash is the current culture's date separator, so under a
            // culture that uses dots the text comes out with dots.
            FirstLaunchDate = DateTime.Now.ToString("MM/dd/yyyy");
            // Reads the clock a second time, so it starts equal to FirstLaunchDate unless the two
            // calls straddle midnight, in which case the texts differ by a day.
            LastLaunchDate = DateTime.Now.ToString("MM/dd/yyyy");
            MinimizeClicked = 0;
            MaximizeClicked = 0;
            CloseClicked = 0;
            DataGridSelections = 0;
            GamesEdited = 0;
            CareerPageViews = 0;
            InstalledPageViews = 0;
            EmulationPageViews = 0;
            RomsImported = 0;
            RetroGamesLaunched = 0;
            HoursAppOpened = 0;
            AddToBacklogContextMenuItemClicked = 0;
            // DateTime.Now is local time; the setter's != compares tick counts and ignores Kind,
            // so a UTC value with the same ticks as the stored local one is treated as unchanged.
            AppStartTime = DateTime.Now;
            // A fresh instance starts with no accumulated seconds, even though AppStartTime
            // already holds the current time.
            TimeSpentInAppSeconds = 0;
            TotalLibraryPlaytime = 0;
            RetroAchievementsEarned = 0;
            SmartPlaylistsCreated = 0;
            // Zero against a zero field gives a difference of 0, which fails the setter's 0.001
            // test, so nothing is stored or raised here.
            RetroPlaytimeMinutes = 0;
            TotalSpeedrunGolds = 0;
            TotalSpeedrunCategories = 0;
            MaxSpeedrunAttemptsOneCategory = 0;
        }

        /// <summary>
        /// Nullable because a new instance has no subscribers; handlers run synchronously on
        /// whichever thread performs the setter.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Public, so outside code can also announce a name, for example to make a view reread a
        /// value; the name is not checked against the class's properties.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call reads the event once, so a handler removed between the
            // check and the call cannot cause a null dereference.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Pattern shared by the properties below: the getter returns the field, and the setter
        /// writes and notifies only when the value differs. Assigning the current value again does
        /// nothing, so a read-add-write such as 4 then 4 + 1 = 5 raises exactly one event.
        /// </summary>
        public int TotalGamesInstalled
        {
            get { return _totalGamesInstalled; }
            set
            {
                if (_totalGamesInstalled != value)
                {
                    _totalGamesInstalled = value;
                    OnPropertyChanged(nameof(TotalGamesInstalled));
                }
            }
        }

        /// <summary>
        /// Kept apart from both uninstall counters; no property here updates another, so a deletion
        /// changes this figure only if the caller writes it.
        /// </summary>
        public int GamesDeleted
        {
            get { return _gamesDeleted; }
            set
            {
                if (_gamesDeleted != value)
                {
                    _gamesDeleted = value;
                    OnPropertyChanged(nameof(GamesDeleted));
                }
            }
        }

        /// <summary>
        /// The only counter stored as long, so it can pass the int limit of 2,147,483,647;
        /// listeners still receive just the name, as for the int counters.
        /// </summary>
        public long TotalMouseClicks
        {
            get { return _totalMouseClicks; }
            set
            {
                if (_totalMouseClicks != value)
                {
                    _totalMouseClicks = value;
                    OnPropertyChanged(nameof(TotalMouseClicks));
                }
            }
        }

        /// <summary>
        /// Writes here leave RetroGamesLaunched alone; the two are separate fields with separate
        /// notifications.
        /// </summary>
        public int GamesLaunched
        {
            get { return _gamesLaunched; }
            set
            {
                if (_gamesLaunched != value)
                {
                    _gamesLaunched = value;
                    OnPropertyChanged(nameof(GamesLaunched));
                }
            }
        }

        /// <summary>
        /// Not assigned in the constructor, so a new instance takes the field's default of zero
        /// with no event, the same outcome as the explicit zeros elsewhere.
        /// </summary>
        public int GameDetailsViews
        {
            get { return _gameDetailsViews; }
            set
            {
                if (_gameDetailsViews != value)
                {
                    _gameDetailsViews = value;
                    OnPropertyChanged(nameof(GameDetailsViews));
                }
            }
        }

        /// <summary>
        /// A double compared with !=, so any difference, however small, is stored and announced;
        /// assigning NaN notifies every time because NaN never equals itself.
        /// </summary>
        public double TotalAppOpenTime
        {
            get { return _totalAppOpenTime; }
            set
            {
                if (_totalAppOpenTime != value)
                {
                    _totalAppOpenTime = value;
                    OnPropertyChanged(nameof(TotalAppOpenTime));
                }
            }
        }

        /// <summary>
        /// Backed by _gamesUninstalled, a different field from TotalGamesUninstalled below; writing
        /// one leaves the other unchanged and raises only its own name.
        /// </summary>
        public int GamesUninstalled
        {
            get { return _gamesUninstalled; }
            set
            {
                if (_gamesUninstalled != value)
                {
                    _gamesUninstalled = value;
                    OnPropertyChanged(nameof(GamesUninstalled));
                }
            }
        }

        /// <summary>
        /// Second uninstall counter with its own field and notification, independent of
        /// GamesUninstalled.
        /// </summary>
        public int TotalGamesUninstalled
        {
            get { return _totalGamesUninstalled; }
            set
            {
                if (_totalGamesUninstalled != value)
                {
                    _totalGamesUninstalled = value;
                    OnPropertyChanged(nameof(TotalGamesUninstalled));
                }
            }
        }

        // ClickType: LaunchButtonClicked
        public int LaunchButtonClicked
        {
            get { return _launchButtonClicked; }
            set
            {
                // The click counters do not feed TotalMouseClicks; a caller that wants both
                // figures to rise must write both.
                if (_launchButtonClicked != value)
                {
                    _launchButtonClicked = value;
                    OnPropertyChanged(nameof(LaunchButtonClicked));
                }
            }
        }

        // ClickType: LaunchContextMenuItemClicked
        public int LaunchContextMenuItemClicked
        {
            get { return _launchContextMenuItemClicked; }
            set
            {
                if (_launchContextMenuItemClicked != value)
                {
                    _launchContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(LaunchContextMenuItemClicked));
                }
            }
        }

        // ClickType: DeleteContextMenuItemClicked
        public int DeleteContextMenuItemClicked
        {
            get { return _deleteContextMenuItemClicked; }
            set
            {
                if (_deleteContextMenuItemClicked != value)
                {
                    _deleteContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(DeleteContextMenuItemClicked));
                }
            }
        }

        // ClickType: EditNameContextMenuItemClicked
        public int EditNameContextMenuItemClicked
        {
            get { return _editNameContextMenuItemClicked; }
            set
            {
                if (_editNameContextMenuItemClicked != value)
                {
                    _editNameContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(EditNameContextMenuItemClicked));
                }
            }
        }

        // ClickType: OpenFolderContextMenuItemClicked
        public int OpenFolderContextMenuItemClicked
        {
            get { return _openFolderContextMenuItemClicked; }
            set
            {
                if (_openFolderContextMenuItemClicked != value)
                {
                    _openFolderContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(OpenFolderContextMenuItemClicked));
                }
            }
        }

        // ClickType: FixCoverArtContextMenuItemClicked
        public int FixCoverArtContextMenuItemClicked
        {
            get { return _fixCoverArtContextMenuItemClicked; }
            set
            {
                // The Fix counters are independent of CoverArtFetched and MetadataFetched, so
                // counting a fix request does not count a fetch.
                if (_fixCoverArtContextMenuItemClicked != value)
                {
                    _fixCoverArtContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(FixCoverArtContextMenuItemClicked));
                }
            }
        }

        // ClickType: FixLogoContextMenuItemClicked
        public int FixLogoContextMenuItemClicked
        {
            get { return _fixLogoContextMenuItemClicked; }
            set
            {
                if (_fixLogoContextMenuItemClicked != value)
                {
                    _fixLogoContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(FixLogoContextMenuItemClicked));
                }
            }
        }

        // ClickType: FixTitleContextMenuItemClicked
        public int FixTitleContextMenuItemClicked
        {
            get { return _fixTitleContextMenuItemClicked; }
            set
            {
                if (_fixTitleContextMenuItemClicked != value)
                {
                    _fixTitleContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(FixTitleContextMenuItemClicked));
                }
            }
        }

        // ClickType: FixReleaseDateContextMenuItemClicked
        public int FixReleaseDateContextMenuItemClicked
        {
            get { return _fixReleaseDateContextMenuItemClicked; }
            set
            {
                if (_fixReleaseDateContextMenuItemClicked != value)
                {
                    _fixReleaseDateContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(FixReleaseDateContextMenuItemClicked));
                }
            }
        }

        // ClickType: FixDescriptionContextMenuItemClicked
        public int FixDescriptionContextMenuItemClicked
        {
            get { return _fixDescriptionContextMenuItemClicked; }
            set
            {
                if (_fixDescriptionContextMenuItemClicked != value)
                {
                    _fixDescriptionContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(FixDescriptionContextMenuItemClicked));
                }
            }
        }

        // ClickType: FixGenreContextMenuItemClicked
        public int FixGenreContextMenuItemClicked
        {
            get { return _fixGenreContextMenuItemClicked; }
            set
            {
                if (_fixGenreContextMenuItemClicked != value)
                {
                    _fixGenreContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(FixGenreContextMenuItemClicked));
                }
            }
        }

        // ClickType: ChangeLaunchExeContextMenuItemClicked
        public int ChangeLaunchExeContextMenuItemClicked
        {
            get { return _changeLaunchExeContextMenuItemClicked; }
            set
            {
                if (_changeLaunchExeContextMenuItemClicked != value)
                {
                    _changeLaunchExeContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(ChangeLaunchExeContextMenuItemClicked));
                }
            }
        }

        // ClickType: ChangeUninstallExeContextMenuItemClicked
        public int ChangeUninstallExeContextMenuItemClicked
        {
            get { return _changeUninstallExeContextMenuItemClicked; }
            set
            {
                if (_changeUninstallExeContextMenuItemClicked != value)
                {
                    _changeUninstallExeContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(ChangeUninstallExeContextMenuItemClicked));
                }
            }
        }

        // ClickType: RemoveFromLibraryContextMenuItemClicked
        public int RemoveFromLibraryContextMenuItemClicked
        {
            get { return _removeFromLibraryContextMenuItemClicked; }
            set
            {
                if (_removeFromLibraryContextMenuItemClicked != value)
                {
                    _removeFromLibraryContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(RemoveFromLibraryContextMenuItemClicked));
                }
            }
        }

        // ClickType: UninstallGameContextMenuItemClicked
        public int UninstallGameContextMenuItemClicked
        {
            get { return _uninstallGameContextMenuItemClicked; }
            set
            {
                if (_uninstallGameContextMenuItemClicked != value)
                {
                    _uninstallGameContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(UninstallGameContextMenuItemClicked));
                }
            }
        }

        // Track how many times DataGrid current item sets/changes and has games
        public int DataGridItemsReceived
        {
            get { return _dataGridItemsReceived; }
            set
            {
                // The value is whatever the caller writes; this class holds no link to the grid or
                // to how many rows it has.
                if (_dataGridItemsReceived != value)
                {
                    _dataGridItemsReceived = value;
                    OnPropertyChanged(nameof(DataGridItemsReceived));
                }
            }
        }

        // ClickType: RefreshLibraryClicked
        public int RefreshLibraryClicked
        {
            get { return _refreshLibraryClicked; }
            set
            {
                if (_refreshLibraryClicked != value)
                {
                    _refreshLibraryClicked = value;
                    OnPropertyChanged(nameof(RefreshLibraryClicked));
                }
            }
        }

        // ClickType: SettingsClicked
        public int SettingsClicked
        {
            get { return _settingsClicked; }
            set
            {
                if (_settingsClicked != value)
                {
                    _settingsClicked = value;
                    OnPropertyChanged(nameof(SettingsClicked));
                }
            }
        }

        /// <summary>
        /// Stores a count only; nothing here examines completion percentages, so the 100 percent
        /// test belongs to the caller.
        /// </summary>
        public int GamesFinished100Percent
        {
            get { return _gamesFinished100Percent; }
            set
            {
                if (_gamesFinished100Percent != value)
                {
                    _gamesFinished100Percent = value;
                    OnPropertyChanged(nameof(GamesFinished100Percent));
                }
            }
        }

        /// <summary>
        /// Records only what callers write; no property here raises it when cover art changes, and
        /// it moves apart from MetadataFetched.
        /// </summary>
        public int CoverArtFetched
        {
            get { return _coverArtFetched; }
            set
            {
                if (_coverArtFetched != value)
                {
                    _coverArtFetched = value;
                    OnPropertyChanged(nameof(CoverArtFetched));
                }
            }
        }

        public int MetadataFetched
        {
            get { return _metadataFetched; }
            set
            {
                if (_metadataFetched != value)
                {
                    _metadataFetched = value;
                    OnPropertyChanged(nameof(MetadataFetched));
                }
            }
        }

        // Track total size of all installed games
        public double TotalGameSize
        {
            // A double with exact != comparison; the unit is not fixed by this class, so readers
            // and writers must agree on it.
            get { return _totalGameSize; }
            set
            {
                if (_totalGameSize != value)
                {
                    _totalGameSize = value;
                    OnPropertyChanged(nameof(TotalGameSize));
                }
            }
        }

        // Track number of app sessions
        public int AppSessions
        {
            get { return _appSessions; }
            set
            {
                // Changing the session count leaves both launch dates untouched; updating
                // LastLaunchDate is a separate write.
                if (_appSessions != value)
                {
                    _appSessions = value;
                    OnPropertyChanged(nameof(AppSessions));
                }
            }
        }

        // Track first launch date
        public string FirstLaunchDate
        {
            get { return _firstLaunchDate; }
            set
            {
                // String != is an ordinal text comparison, so the same day written as 03/05 and as
                // 3/5 counts as a change; null is accepted too and replaces the empty-string
                // default.
                if (_firstLaunchDate != value)
                {
                    _firstLaunchDate = value;
                    OnPropertyChanged(nameof(FirstLaunchDate));
                }
            }
        }

        // Track last launch date
        public string LastLaunchDate
        {
            get { return _lastLaunchDate; }
            set
            {
                if (_lastLaunchDate != value)
                {
                    _lastLaunchDate = value;
                    OnPropertyChanged(nameof(LastLaunchDate));
                }
            }
        }

        // ClickType: MinimizeClicked
        public int MinimizeClicked
        {
            get { return _minimizeClicked; }
            set
            {
                if (_minimizeClicked != value)
                {
                    _minimizeClicked = value;
                    OnPropertyChanged(nameof(MinimizeClicked));
                }
            }
        }

        // ClickType: MaximizeClicked
        public int MaximizeClicked
        {
            get { return _maximizeClicked; }
            set
            {
                if (_maximizeClicked != value)
                {
                    _maximizeClicked = value;
                    OnPropertyChanged(nameof(MaximizeClicked));
                }
            }
        }

        // ClickType: CloseClicked
        public int CloseClicked
        {
            get { return _closeClicked; }
            set
            {
                // The new value is in memory and announced before the setter returns; this class
                // writes it to no storage, so anything that keeps it must read it from here.
                if (_closeClicked != value)
                {
                    _closeClicked = value;
                    OnPropertyChanged(nameof(CloseClicked));
                }
            }
        }

        // ClickType: DataGridSelections
        public int DataGridSelections
        {
            get { return _dataGridSelections; }
            set
            {
                // Counts selection writes from the caller and is separate from
                // DataGridItemsReceived, which has its own field.
                if (_dataGridSelections != value)
                {
                    _dataGridSelections = value;
                    OnPropertyChanged(nameof(DataGridSelections));
                }
            }
        }

        // Track how many times a game has been edited
        public int GamesEdited
        {
            get { return _gamesEdited; }
            set
            {
                // Counts edits as events: no game identity is kept here, so the same game edited
                // twice adds two if the caller writes twice.
                if (_gamesEdited != value)
                {
                    _gamesEdited = value;
                    OnPropertyChanged(nameof(GamesEdited));
                }
            }
        }

        // Track how many times the career page has been viewed
        public int CareerPageViews
        {
            get { return _careerPageViews; }
            set
            {
                // The career, installed and emulation page counters are three separate fields, so
                // a view of one page raises only that page's name.
                if (_careerPageViews != value)
                {
                    _careerPageViews = value;
                    OnPropertyChanged(nameof(CareerPageViews));
                }
            }
        }

        // Track how many times the installed games page has been viewed
        public int InstalledPageViews
        {
            get { return _installedPageViews; }
            set
            {
                if (_installedPageViews != value)
                {
                    _installedPageViews = value;
                    OnPropertyChanged(nameof(InstalledPageViews));
                }
            }
        }

        // Track how many times the emulation page has been viewed
        public int EmulationPageViews
        {
            get { return _emulationPageViews; }
            set
            {
                if (_emulationPageViews != value)
                {
                    _emulationPageViews = value;
                    OnPropertyChanged(nameof(EmulationPageViews));
                }
            }
        }

        // Track how many ROMs have been imported
        public int RomsImported
        {
            get { return _romsImported; }
            set
            {
                // Not tied to RetroGamesLaunched or RetroPlaytimeMinutes; each of them moves only
                // on its own write.
                if (_romsImported != value)
                {
                    _romsImported = value;
                    OnPropertyChanged(nameof(RomsImported));
                }
            }
        }

        // Track how many retro games have been launched
        public int RetroGamesLaunched
        {
            get { return _retroGamesLaunched; }
            set
            {
                if (_retroGamesLaunched != value)
                {
                    _retroGamesLaunched = value;
                    OnPropertyChanged(nameof(RetroGamesLaunched));
                }
            }
        }

        /// <summary>
        /// Shares its field with HOURSAppOpened below; writes through either name end in this
        /// setter and raise the event as HoursAppOpened.
        /// </summary>
        public int HoursAppOpened
        {
            get { return _hoursAppOpened; }
            set
            {
                if (_hoursAppOpened != value)
                {
                    _hoursAppOpened = value;
                    OnPropertyChanged(nameof(HoursAppOpened));
                }
            }
        }

        /// <summary>
        /// Reads and writes the same field as HoursAppOpened, so both names always show one value.
        /// System.Text.Json writes the hours under both spellings, which are separate keys under
        /// its default case-sensitive matching; on reading, whichever key comes later in the JSON
        /// is written last and wins.
        /// </summary>
        [JsonInclude]
        public int HOURSAppOpened
        {
            get { return _hoursAppOpened; }
            // Forwarding to the HoursAppOpened setter keeps the change test and notification in
            // one place; listeners bound to HOURSAppOpened get no event under their own name.
            set { HoursAppOpened = value; }
        }

        // ClickType: AddToBacklogContextMenuItemClicked
        public int AddToBacklogContextMenuItemClicked
        {
            get { return _addToBacklogContextMenuItemClicked; }
            set
            {
                // Same change test as the other click counters; this write affects no other
                // figure.
                if (_addToBacklogContextMenuItemClicked != value)
                {
                    _addToBacklogContextMenuItemClicked = value;
                    OnPropertyChanged(nameof(AddToBacklogContextMenuItemClicked));
                }
            }
        }


        // Track app start time and time spent in app
        public DateTime AppStartTime
        {
            get { return _appStartTime; }
            set
            {
                // Replacing AppStartTime leaves TimeSpentInAppSeconds as it was; any elapsed-time
                // figure has to be worked out and written by the caller.
                if (_appStartTime != value)
                {
                    _appStartTime = value;
                    OnPropertyChanged(nameof(AppStartTime));
                }
            }
        }

        public int TimeSpentInAppSeconds
        {
            get { return _timeSpentInAppSeconds; }
            set
            {
                // Whole seconds only: a caller holding 90.7 seconds has to convert before writing,
                // and that conversion decides whether 90 or 91 is stored.
                if (_timeSpentInAppSeconds != value)
                {
                    _timeSpentInAppSeconds = value;
                    OnPropertyChanged(nameof(TimeSpentInAppSeconds));
                }
            }
        }

        // Total library playtime
        public double TotalLibraryPlaytime
        {
            get { return _totalLibraryPlaytime; }
            set
            {
                // Unlike RetroPlaytimeMinutes below, it uses exact !=, so even a change of 0.0001
                // is stored and announced.
                if (_totalLibraryPlaytime != value)
                {
                    _totalLibraryPlaytime = value;
                    OnPropertyChanged(nameof(TotalLibraryPlaytime));
                }
            }
        }

        public int RetroAchievementsEarned
        {
            get => _retroAchievementsEarned;
            set
            {
                if (_retroAchievementsEarned != value)
                {
                    _retroAchievementsEarned = value;
                    OnPropertyChanged(nameof(RetroAchievementsEarned));
                }
            }
        }

        public int SmartPlaylistsCreated
        {
            get => _smartPlaylistsCreated;
            set
            {
                if (_smartPlaylistsCreated != value)
                {
                    _smartPlaylistsCreated = value;
                    OnPropertyChanged(nameof(SmartPlaylistsCreated));
                }
            }
        }

        // Track total retro playtime in minutes (floating-point)
        public double RetroPlaytimeMinutes
        {
            get => _retroPlaytimeMinutes;
            set
            {
                // Unlike the other setters, a change must exceed 0.001 to count, and a smaller one
                // is dropped rather than stored. With 10.0 held, writing 10.0005 leaves 10.0 in
                // place and raises nothing, so repeated additions of 0.0005 never accumulate. NaN
                // never passes either, because comparing Math.Abs of NaN with 0.001 gives false.
                if (Math.Abs(_retroPlaytimeMinutes - value) > 0.001)
                {
                    _retroPlaytimeMinutes = value;
                    OnPropertyChanged(nameof(RetroPlaytimeMinutes));
                }
            }
        }

        // Speedrun stats
        public int TotalSpeedrunGolds
        {
            get => _totalSpeedrunGolds;
            set
            {
                // Golds are a running total kept by the caller; this setter does not add, it
                // replaces.
                if (_totalSpeedrunGolds != value)
                {
                    _totalSpeedrunGolds = value;
                    OnPropertyChanged(nameof(TotalSpeedrunGolds));
                }
            }
        }

        public int TotalSpeedrunCategories
        {
            get => _totalSpeedrunCategories;
            set
            {
                if (_totalSpeedrunCategories != value)
                {
                    _totalSpeedrunCategories = value;
                    OnPropertyChanged(nameof(TotalSpeedrunCategories));
                }
            }
        }

        public int MaxSpeedrunAttemptsOneCategory
        {
            get => _maxSpeedrunAttemptsOneCategory;
            set
            {
                // Equality test only: 7 replacing 12 is stored and announced just as 12 replacing
                // 7 is.
                if (_maxSpeedrunAttemptsOneCategory != value)
                {
                    _maxSpeedrunAttemptsOneCategory = value;
                    OnPropertyChanged(nameof(MaxSpeedrunAttemptsOneCategory));
                }
            }
        }
    }
}
