/*
 * Backs a dialog where the user lists folders, scans them for installed games and imports the ones
 * they tick, through an add-game callback supplied by the caller. The constructor loads the
 * default scan roots. FIND GAMES runs LoadAsync, which scans every listed folder and replaces the
 * candidate list. A folder added after a scan has started is scanned on its own and its results
 * are appended. Scan progress reports feed throttled status texts, and each candidate's selection
 * change refreshes the add button text. AddSelectedAsync imports the ticked candidates and raises
 * CloseRequested with whether anything was imported, counting games recorded through the identify
 * dialog as well.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Commands;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;

namespace EvmeRen.ViewModels.Dialogs
{
    public sealed class AddLocalGamesDialogViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// One import service per dialog; every scan and the import below go through it.
        /// </summary>
        private readonly LocalGameImportService _service = new();
        /// <summary>
        /// Passed unchanged to both ScanRootsAsync and ScanFolderAsync.
        /// </summary>
        private readonly IReadOnlyList<GameData> _existingLibrary;
        /// <summary>
        /// Used both by the bulk import and by the identify dialog. The constructor substitutes a
        /// callback that returns false when none is given.
        /// </summary>
        private readonly Func<GameData, Task<bool>> _addGame;

        public ObservableCollection<string> Directories { get; } = new();
        private string? _selectedDirectory;
        public string? SelectedDirectory
        {
            get => _selectedDirectory;
            // Equal values return early. Otherwise RemoveDirectoryCommand is refreshed, because
            // whether it can run depends on there being a selection.
            set { if (_selectedDirectory == value) return; _selectedDirectory = value; OnChanged(nameof(SelectedDirectory)); RemoveDirectoryCommand.RaiseCanExecuteChanged(); }
        }

        /// <summary>
        /// Replaces the list with the default scan roots and skips blank entries. An exception is
        /// swallowed, so the list keeps whatever was added before the throw. HasDirectories and
        /// ShowIdlePrompt are raised either way.
        /// </summary>
        public void LoadDirectories()
        {
            try
            {
                Directories.Clear();
                foreach (var d in LocalGameImportService.GetDefaultScanRoots())
                    if (!string.IsNullOrWhiteSpace(d)) Directories.Add(d);
            }
            catch { }
            OnChanged(nameof(HasDirectories));
            OnChanged(nameof(ShowIdlePrompt));
        }

        /// <summary>
        /// Ignores blank paths and paths already listed under a case-insensitive comparison. The
        /// folder is saved to settings first, but a failed save is ignored and the folder is still
        /// listed and selected.
        /// </summary>
        public void AddDirectory(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return;
            foreach (var existing in Directories)
                if (string.Equals(existing, folder, StringComparison.OrdinalIgnoreCase)) return;
            try { SettingsService.AddDirectoryToSettings(folder); } catch { }
            Directories.Add(folder);
            SelectedDirectory = folder;
            OnChanged(nameof(HasDirectories));
            OnChanged(nameof(ShowIdlePrompt));
            // After the first scan, a newly added folder is scanned on its own without awaiting
            // the task. Before the first scan, it waits for FIND GAMES. During a scan, it is not
            // scanned until FIND GAMES is pressed again.
            if (_hasStarted && !IsScanning)
                _ = AddPickedFolderAsync(folder);
        }

        /// <summary>
        /// Removes the selected folder from settings (failures ignored) and from the list, then
        /// clears the selection. Candidates already found in that folder stay in Candidates.
        /// </summary>
        private void RemoveSelectedDirectory()
        {
            var folder = SelectedDirectory;
            if (string.IsNullOrWhiteSpace(folder)) return;
            try { SettingsService.RemoveDirectoryFromSettings(folder); } catch { }
            Directories.Remove(folder);
            SelectedDirectory = null;
            OnChanged(nameof(HasDirectories));
            OnChanged(nameof(ShowIdlePrompt));
        }

        public bool HasDirectories => Directories.Count > 0;
        public RelayCommand RemoveDirectoryCommand { get; }
        public AsyncRelayCommand FindGamesCommand { get; }
        /// <summary>
        /// True only until the first full scan begins, since _hasStarted is never cleared.
        /// </summary>
        public bool ShowIdlePrompt => !_hasStarted && !IsScanning;
        public string FoldersHeaderText => LocalizationManager.Tr("FOLDERS TO SEARCH");
        public string FindGamesText => LocalizationManager.Tr("FIND GAMES");
        public string IdleHeadlineText => LocalizationManager.Tr("Check the folders on the left");
        public string IdleBodyText => LocalizationManager.Tr("Make sure every folder where you keep games is listed. Use + to add one and - to remove one. When the list looks right, press FIND GAMES. EvmeRen also checks the programs Windows has installed on this PC, so games kept outside these folders are found too.");
        public string NoDirectoriesText => LocalizationManager.Tr("No folders yet - press + to add the folder where your games are installed.");
        public string AddDirectoryTooltip => LocalizationManager.Tr("Add a folder");
        public string RemoveDirectoryTooltip => LocalizationManager.Tr("Remove the selected folder");

        private string _latestCoverImagePath = "";
        public string LatestCoverImagePath
        {
            get => _latestCoverImagePath;
            // HasLatestCover depends on this field, so it is raised together with it.
            private set { if (_latestCoverImagePath == value) return; _latestCoverImagePath = value; OnChanged(nameof(LatestCoverImagePath)); OnChanged(nameof(HasLatestCover)); }
        }
        public bool HasLatestCover => !string.IsNullOrWhiteSpace(_latestCoverImagePath);

        private bool _isScanning;
        public bool IsScanning
        {
            get => _isScanning;
            // Besides its own notification, this refreshes the list-visibility flags and the
            // can-execute state of each command that is disabled while scanning.
            private set { if (_isScanning == value) return; _isScanning = value; OnChanged(nameof(IsScanning)); RaiseListState(); FindGamesCommand.RaiseCanExecuteChanged(); RemoveDirectoryCommand.RaiseCanExecuteChanged(); AddFolderCommand.RaiseCanExecuteChanged(); }
        }

        public ObservableCollection<LocalGameCandidateItem> Candidates { get; } = new();

        public bool HasCandidates => Candidates.Count > 0;
        /// <summary>
        /// ShowEmptyState and ShowList never both hold. Both are false before the first scan and
        /// while any scan runs.
        /// </summary>
        public bool ShowEmptyState => _hasStarted && !IsScanning && Candidates.Count == 0;
        public bool ShowList => _hasStarted && !IsScanning && Candidates.Count > 0;

        /// <summary>
        /// Set only by LoadAsync. AddPickedFolderAsync does not set it.
        /// </summary>
        private bool _hasStarted;

        public string TitleText => LocalizationManager.Tr("ADD LOCAL GAMES");
        public string SubtitleText => LocalizationManager.Tr("These games are installed on your PC. They'll be added as local games until you sign in to their store, then EvmeRen upgrades them for you automatically.");

        /// <summary>
        /// Snapshot of the latest applied progress report, read by the status text properties
        /// below.
        /// </summary>
        private int _foundSoFar;
        private string _currentDirectory = "";
        private int _dirIndex;
        private int _dirCount;
        private bool _preparingDetails;
        private int _preparedCount;
        private int _prepareTotal;
        private long _lastScanTickMs;

        /// <summary>
        /// For example, 0 found gives the searching message, 1 gives "1 game found" and 7 gives "7
        /// games found".
        /// </summary>
        public string ScanningText
        {
            get
            {
                if (_foundSoFar <= 0) return LocalizationManager.Tr("Looking for games installed on your PC...");
                return _foundSoFar == 1
                    ? LocalizationManager.Tr("1 game found")
                    : string.Format(LocalizationManager.Tr("{0} games found"), _foundSoFar);
            }
        }

        /// <summary>
        /// The details phase takes precedence over the current folder. With 3 of 10 prepared, it
        /// reads "Getting cover art and details... (3 of 10)".
        /// </summary>
        public string ScanDirectoryText
        {
            get
            {
                if (_preparingDetails)
                {
                    return _prepareTotal > 0
                        ? string.Format(LocalizationManager.Tr("Getting cover art and details... ({0} of {1})"), _preparedCount, _prepareTotal)
                        : LocalizationManager.Tr("Getting cover art and details...");
                }
                return string.IsNullOrWhiteSpace(_currentDirectory) ? "" : string.Format(LocalizationManager.Tr("Scanning: {0}"), _currentDirectory);
            }
        }

        /// <summary>
        /// Blank during the details phase or when the folder count is unknown. Otherwise it reads,
        /// for example, "Folder 2 of 5".
        /// </summary>
        public string ScanFolderCountText =>
            (_preparingDetails || _dirCount <= 0)
                ? ""
                : string.Format(LocalizationManager.Tr("Folder {0} of {1}"), _dirIndex, _dirCount);

        public bool HasScanDetail => !string.IsNullOrEmpty(ScanDirectoryText);

        /// <summary>
        /// Progress&lt;T&gt; runs this callback on the synchronization context captured when the
        /// sink is built, here the caller of LoadAsync or AddPickedFolderAsync. A report that
        /// changes the found count, the phase or the prepared count is always applied. Any other
        /// report is dropped if it arrives within 80 ms of the last applied one. For example,
        /// folder-only reports at 1000 ms and 1050 ms keep only the first, while one at 1090 ms is
        /// applied.
        /// </summary>
        private Progress<LocalScanProgress> BuildProgressSink() => new(p =>
        {
            if (p == null) return;
            bool semanticChange =
                p.GamesFound != _foundSoFar
                || p.IsPreparingDetails != _preparingDetails
                || p.PreparedCount != _preparedCount;
            if (!semanticChange)
            {
                long now = Environment.TickCount64;
                if (now - _lastScanTickMs < 80) return;
                _lastScanTickMs = now;
            }
            else
            {
                _lastScanTickMs = Environment.TickCount64;
            }

            _foundSoFar      = p.GamesFound;
            _currentDirectory = p.CurrentDirectory ?? "";
            _dirIndex        = p.DirectoryIndex;
            _dirCount        = p.DirectoryCount;
            _preparingDetails = p.IsPreparingDetails;
            _preparedCount   = p.PreparedCount;
            _prepareTotal    = p.PrepareTotal;
            // A report without a cover leaves the previous cover in place, so the preview is not
            // blanked.
            if (!string.IsNullOrWhiteSpace(p.LatestCoverImagePath))
                LatestCoverImagePath = p.LatestCoverImagePath;
            OnChanged(nameof(ScanningText));
            OnChanged(nameof(ScanDirectoryText));
            OnChanged(nameof(ScanFolderCountText));
            OnChanged(nameof(HasScanDetail));
        });

        /// <summary>
        /// Clears the snapshot so the first report of the next scan is not throttled, and the texts
        /// fall back to the searching message.
        /// </summary>
        private void ResetScanProgress()
        {
            _foundSoFar = 0; _currentDirectory = ""; _dirIndex = 0; _dirCount = 0;
            _preparingDetails = false; _preparedCount = 0; _prepareTotal = 0;
            _lastScanTickMs = 0;
            OnChanged(nameof(ScanningText));
            OnChanged(nameof(ScanDirectoryText));
            OnChanged(nameof(ScanFolderCountText));
            OnChanged(nameof(HasScanDetail));
        }

        public string EmptyStateText => LocalizationManager.Tr("No new local games found. Use \"Add another folder...\" to point EvmeRen at a folder.");
        public string SelectAllText => LocalizationManager.Tr("Select all");
        public string SelectNoneText => LocalizationManager.Tr("Select none");
        public string IdentifyManuallyText => LocalizationManager.Tr("Can't find a game? Identify it...");
        public string CancelText => LocalizationManager.Tr("Cancel");
        /// <summary>
        /// For example, 0 selected gives "Add games", 1 gives "Add 1 game" and 4 gives "Add 4
        /// games".
        /// </summary>
        public string AddButtonText
        {
            get
            {
                int sel = SelectedCount;
                return sel <= 0 ? LocalizationManager.Tr("Add games")
                    : sel == 1 ? LocalizationManager.Tr("Add 1 game")
                    : string.Format(LocalizationManager.Tr("Add {0} games"), sel);
            }
        }

        /// <summary>
        /// Recounted on every read. AddButtonText and the can-execute check of AddSelectedCommand
        /// use it.
        /// </summary>
        private int SelectedCount
        {
            get { int n = 0; foreach (var c in Candidates) if (c.IsSelected) n++; return n; }
        }

        /// <summary>
        /// Filled both by AddSelectedAsync and by RecordExternallyImported. Its count decides the
        /// result passed to CloseRequested.
        /// </summary>
        private readonly List<GameData> _imported = new();
        public IReadOnlyList<GameData> ImportedGames => _imported;

        public RelayCommand SelectAllCommand { get; }
        public RelayCommand SelectNoneCommand { get; }
        public RelayCommand AddFolderCommand { get; }
        public AsyncRelayCommand AddSelectedCommand { get; }
        public RelayCommand CancelCommand { get; }
        public RelayCommand IdentifyManuallyCommand { get; }

        public event EventHandler? AddFolderRequested;
        public event EventHandler? IdentifyManuallyRequested;

        /// <summary>
        /// Shares this dialog's add callback, so manually identified games are added the same way
        /// as scanned ones.
        /// </summary>
        public IdentifyGameDialogViewModel CreateIdentifyViewModel(string folderPath)
            => new IdentifyGameDialogViewModel(folderPath, initialName: null, addGame: _addGame);

        /// <summary>
        /// Records a game added outside this dialog, such as through the identify dialog, so that
        /// the close result counts it. A null game is ignored.
        /// </summary>
        public void RecordExternallyImported(GameData game)
        {
            if (game == null) return;
            _imported.Add(game);
        }

        /// <summary>
        /// The argument is true when any game was imported. CancelCommand always passes false.
        /// </summary>
        public event EventHandler<bool>? CloseRequested;

        public AddLocalGamesDialogViewModel(IReadOnlyList<GameData> existingLibrary, Func<GameData, Task<bool>> addGame)
        {
            // A null library becomes empty, and a null callback becomes one that reports failure
            // for every game.
            _existingLibrary = existingLibrary ?? Array.Empty<GameData>();
            _addGame = addGame ?? (_ => Task.FromResult(false));

            SelectAllCommand = new RelayCommand(_ => SetAllSelected(true));
            SelectNoneCommand = new RelayCommand(_ => SetAllSelected(false));
            AddFolderCommand = new RelayCommand(_ => AddFolderRequested?.Invoke(this, EventArgs.Empty), _ => !IsScanning);
            AddSelectedCommand = new AsyncRelayCommand(_ => AddSelectedAsync(), _ => SelectedCount > 0);
            CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, false));
            IdentifyManuallyCommand = new RelayCommand(_ => IdentifyManuallyRequested?.Invoke(this, EventArgs.Empty));

            FindGamesCommand = new AsyncRelayCommand(_ => LoadAsync(), _ => !IsScanning);
            RemoveDirectoryCommand = new RelayCommand(_ => RemoveSelectedDirectory(), _ => !IsScanning && !string.IsNullOrWhiteSpace(SelectedDirectory));
            // Runs after every command exists, since the property setters it may trigger call into
            // the commands.
            LoadDirectories();
        }

        /// <summary>
        /// Marks the scan as started and scans a copy of Directories, so edits made during the scan
        /// do not affect it. On an exception, the previous candidates stay because
        /// ReplaceCandidates is skipped. The finally block always ends the scanning state.
        /// </summary>
        public async Task LoadAsync()
        {
            _hasStarted = true;
            IsScanning = true;
            ResetScanProgress();
            try
            {
                var roots = new List<string>(Directories);
                var found = await _service.ScanRootsAsync(roots, _existingLibrary, BuildProgressSink(), true);
                ReplaceCandidates(found);
            }
            catch
            {
            }
            finally
            {
                IsScanning = false;
                RaiseListState();
            }
        }

        /// <summary>
        /// Scans one folder and passes in the candidates already listed. The results are appended
        /// rather than replacing the list. Errors are swallowed, as in LoadAsync.
        /// </summary>
        public async Task AddPickedFolderAsync(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return;
            IsScanning = true;
            ResetScanProgress();
            try
            {
                var current = new List<LocalScanCandidate>(Candidates.Count);
                foreach (var item in Candidates) current.Add(item.Candidate);
                var found = await _service.ScanFolderAsync(folder, _existingLibrary, current, BuildProgressSink());
                AppendCandidates(found);
            }
            catch
            {
            }
            finally
            {
                IsScanning = false;
                RaiseListState();
            }
        }

        /// <summary>
        /// With nothing ticked, the dialog closes at once, and the result reflects only earlier
        /// imports. An exception from the import is swallowed and the dialog still closes.
        /// </summary>
        private async Task AddSelectedAsync()
        {
            var chosen = new List<LocalScanCandidate>();
            foreach (var item in Candidates) if (item.IsSelected) chosen.Add(item.Candidate);
            if (chosen.Count == 0) { CloseRequested?.Invoke(this, _imported.Count > 0); return; }
            try
            {
                var imported = await _service.ImportAsEvmeRenAsync(chosen, _addGame);
                _imported.AddRange(imported);
            }
            catch
            {
            }
            CloseRequested?.Invoke(this, _imported.Count > 0);
        }

        private void SetAllSelected(bool value)
        {
            foreach (var c in Candidates) c.IsSelected = value;
            // Raised once after the loop so the button text reflects the new count.
            OnChanged(nameof(AddButtonText));
        }

        private void ReplaceCandidates(IReadOnlyList<LocalScanCandidate> found)
        {
            // Handlers are detached before clearing, so discarded items no longer call back into
            // this view model.
            foreach (var c in Candidates) c.PropertyChanged -= Item_PropertyChanged;
            Candidates.Clear();
            AppendCandidates(found);
        }

        /// <summary>
        /// Null lists and null entries are skipped. The release text prefers the full date over the
        /// year, and the developer text prefers the developer over the publisher. Both are trimmed
        /// and blank when no prepared game exists. An unknown store shows the localized "Local
        /// game", and every new item starts ticked.
        /// </summary>
        private void AppendCandidates(IReadOnlyList<LocalScanCandidate> found)
        {
            if (found == null) return;
            foreach (var candidate in found)
            {
                if (candidate == null) continue;
                var game = candidate.PreparedGame;
                string release = game == null
                    ? ""
                    : (!string.IsNullOrWhiteSpace(game.ReleaseDate) ? game.ReleaseDate.Trim()
                        : !string.IsNullOrWhiteSpace(game.ReleaseYear) ? game.ReleaseYear.Trim() : "");
                string dev = game == null
                    ? ""
                    : (!string.IsNullOrWhiteSpace(game.Developer) ? game.Developer.Trim()
                        : !string.IsNullOrWhiteSpace(game.Publisher) ? game.Publisher.Trim() : "");
                var item = new LocalGameCandidateItem
                {
                    Candidate = candidate,
                    Name = candidate.Name,
                    FolderPath = candidate.FolderPath,
                    CoverImagePath = candidate.CoverImagePath ?? "",
                    ReleaseText = release,
                    Genre = game != null && !string.IsNullOrWhiteSpace(game.Genre) ? game.Genre.Trim() : "",
                    Developer = dev,
                    DetectedStore = string.IsNullOrWhiteSpace(candidate.SuspectedPlatform)
                        ? LocalizationManager.Tr("Local game")
                        : candidate.SuspectedPlatform,
                    IsSelected = true
                };
                item.PropertyChanged += Item_PropertyChanged;
                Candidates.Add(item);
            }
            RaiseListState();
        }

        private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only selection changes matter, because the button text depends only on how many
            // items are ticked.
            if (e.PropertyName == nameof(LocalGameCandidateItem.IsSelected)) OnChanged(nameof(AddButtonText));
        }

        /// <summary>
        /// Raises every flag and text that depends on the scanning state or the candidate count.
        /// </summary>
        private void RaiseListState()
        {
            OnChanged(nameof(HasCandidates));
            OnChanged(nameof(ShowEmptyState));
            OnChanged(nameof(ShowList));
            OnChanged(nameof(ShowIdlePrompt));
            OnChanged(nameof(AddButtonText));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
