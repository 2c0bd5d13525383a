/*
 * Backs the window where a finished run is reviewed, edited and sent to speedrun.com, EvmeRen, or
 * both. The constructor copies the run's values from the SubmissionPackage into editable fields.
 * If the package already names a game, it starts a discovery load; otherwise the player searches
 * for a game and picks one. Discovery fills the category, platform and variable dropdowns and
 * supplies the video, emulator and timing rules. SubmitAsync writes the edits back into the same
 * package instance, checks those rules, passes the package to the service, and raises
 * CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.ViewModels.Speedrun
{
    /// <summary>
    /// Drives the review-and-submit window. The discovery call fills the dropdowns
    /// and supplies the leaderboard's video and emulator rules.
    /// </summary>
    public sealed class SubmissionReviewViewModel : INotifyPropertyChanged
    {
        private readonly SpeedrunSubmissionService _service;
        /// <summary>
        /// The package is shared and changed in place: LoadDiscoveryAsync stores the chosen game id
        /// in it, and SubmitAsync writes every edited field back before handing it to the service.
        /// </summary>
        private readonly SubmissionPackage _package;
        private readonly SpeedrunCategory _category;
        /// <summary>
        /// Stays null until a game-details call succeeds, so VideoRequired, EmulatorBlocked and
        /// TimingNote all read as "no rule" until then.
        /// </summary>
        private SpeedrunComGameDetails? _discovery;

        public SubmissionReviewViewModel(
            SpeedrunSubmissionService service,
            SubmissionPackage package,
            SpeedrunTarget target,
            SpeedrunCategory category)
        {
            _service = service;
            _package = package;
            _category = category;

            GameTitle = target.Title;
            CategoryName = package.CategoryName;
            // SubmitAsync reads this text back with ParseTime; if the parse fails, the package
            // keeps its original millisecond value.
            _timeText = EvmeRen.Helpers.SpeedrunTimeFormat.Format(package.FinalRtaMs);
            _videoUrl = package.VideoUrl ?? string.Empty;
            _comment = package.Comment ?? string.Empty;
            _region = package.Region ?? string.Empty;
            _emulated = package.Emulated;
            // Off by default.
            _includeProvenanceNote = false;
            _submitToEvmeRen = true;
            _submitToSpeedrunCom = true;
            // Copied once from the package; the integrity flag cannot change while this window is
            // open.
            _isFlagged = package.IsIntegrityFlagged;
            _flagReason = package.FlagReason ?? string.Empty;
            // Saved key never pre-fills the field.
            _apiKeyInput = string.Empty;

            GameResults = new ObservableCollection<SpeedrunComGame>();
            Categories = new ObservableCollection<SpeedrunComCategory>();
            Platforms = new ObservableCollection<SpeedrunComPlatform>();
            VariablePickers = new ObservableCollection<SubmissionVariablePicker>();

            SearchGamesCommand = new AsyncRelayCommand(
                _ => SearchGamesAsync(), _ => !string.IsNullOrWhiteSpace(GameSearchText));
            ConnectCommand = new AsyncRelayCommand(
                _ => ConnectAsync(), _ => !string.IsNullOrWhiteSpace(ApiKeyInput));
            UploadVideoCommand = new AsyncRelayCommand(
                _ => UploadVideoAsync(), _ => CanUploadVideo);
            OpenYouTubeUploadCommand = new RelayCommand(_ => OpenYouTubeUpload());
            SubmitCommand = new AsyncRelayCommand(_ => SubmitAsync(), _ => CanSubmit);
            CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(false));

            // The load is started and not awaited; its task is discarded, so the constructor
            // returns before the dropdowns are filled.
            if (!string.IsNullOrEmpty(package.SpeedrunComGameId))
                _ = LoadDiscoveryAsync(package.SpeedrunComGameId);

            // An empty property name in PropertyChangedEventArgs tells WPF bindings that every
            // property changed, so all localized labels are read again.
            EvmeRen.Helpers.Localization.LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
        }

        /// <summary>True when the user pressed submit, false on cancel.</summary>
        public event Action<bool>? CloseRequested;
        public event Action<string, string>? NotificationRequested;

        public string GameTitle { get; }
        public string CategoryName { get; }

        // ------------------------------------------------------------- connection

        public bool IsSpeedrunComConnected => _service.IsSpeedrunComConnected;
        public bool IsNotConnected => !_service.IsSpeedrunComConnected;

        /// <summary>
        /// The connected label puts the account login into the localized format string; a null
        /// login is shown as empty text.
        /// </summary>
        public string ConnectedLabel => _service.IsSpeedrunComConnected
            ? string.Format(CultureInfo.CurrentCulture, L("Speedrun_Submit_ConnectedAs"), _service.SpeedrunComLogin ?? string.Empty)
            : L("Speedrun_Submit_NotSignedIn");

        private string _apiKeyInput;
        public string ApiKeyInput
        {
            get => _apiKeyInput;
            // Raise re-queries every command, which also updates ConnectCommand's CanExecute,
            // since it depends on this text.
            set { _apiKeyInput = value; OnPropertyChanged(); Raise(ConnectCommand); }
        }

        // ------------------------------------------------------------ integrity

        private readonly bool _isFlagged;
        private readonly string _flagReason;
        public bool IsFlagged => _isFlagged;
        public string FlagReason => _flagReason;
        /// <summary>
        /// A flagged run can never go to EvmeRen; SubmitToEvmeRen and CanSubmit both check this
        /// value.
        /// </summary>
        public bool CanSubmitToEvmeRen => !_isFlagged;

        // ------------------------------------------------------------ run facts

        public bool VideoRequired => _discovery?.RequireVideo == true;
        /// <summary>
        /// This is true only when a game is loaded, the run is emulated and the game disallows
        /// emulators; with no discovery it is false.
        /// </summary>
        public bool EmulatorBlocked => Emulated && _discovery != null && !_discovery.EmulatorsAllowed;

        // A game can carry both a realtime (RTA) and an in-game time (IGT);
        // which one it asks for is shown to the player.
        public string TimingNote => BuildTimingNote();
        public bool HasTimingNote => !string.IsNullOrWhiteSpace(TimingNote);

        public string ValidationMessage
        {
            get
            {
                // The message is built from the stored kind each time it is read, so after a
                // language change it shows in the new language.
                return _validationKind switch
                {
                    ValidationKind.EmulatorBlocked => L("Speedrun_Submit_EmulatorBlocked"),
                    ValidationKind.VideoRequired => L("Speedrun_Submit_VideoRequired"),
                    _ => string.Empty
                };
            }
        }
        public bool HasValidationMessage => _validationKind != ValidationKind.None;

        private enum ValidationKind { None, EmulatorBlocked, VideoRequired }

        private ValidationKind _validationKind = ValidationKind.None;

        /// <summary>
        /// This raises both dependent properties, because the view binds to the text and to the
        /// visibility flag on their own.
        /// </summary>
        private void SetValidation(ValidationKind kind)
        {
            _validationKind = kind;
            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(HasValidationMessage));
        }

        private string BuildTimingNote()
        {
            // No game loaded, or a game with no listed timing methods, gives an empty note, and
            // HasTimingNote then hides it.
            if (_discovery == null || _discovery.RunTimes.Count == 0) return string.Empty;
            // "realtime" is matched as a prefix and "ingame" as the whole value; null entries are
            // skipped in the prefix test and simply fail the equality test.
            bool rta = _discovery.RunTimes.Any(t => t != null && t.StartsWith("realtime", StringComparison.OrdinalIgnoreCase));
            bool igt = _discovery.RunTimes.Any(t => string.Equals(t, "ingame", StringComparison.OrdinalIgnoreCase));

            if (rta && igt) return L("Speedrun_Submit_TimingNote_Both");
            if (igt) return L("Speedrun_Submit_TimingNote_Igt");
            if (rta) return L("Speedrun_Submit_TimingNote_Rta");
            return string.Empty;
        }

        // ------------------------------------------------------- editable fields

        private string _timeText;
        public string TimeText { get => _timeText; set { _timeText = value; OnPropertyChanged(); } }

        private string _videoUrl;
        public string VideoUrl
        {
            get => _videoUrl;
            set { _videoUrl = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowBrowserUpload)); }
        }

        private string _comment;
        public string Comment { get => _comment; set { _comment = value; OnPropertyChanged(); } }

        private string _region;
        public string Region { get => _region; set { _region = value; OnPropertyChanged(); } }

        private bool _emulated;
        public bool Emulated
        {
            get => _emulated;
            set { _emulated = value; OnPropertyChanged(); OnPropertyChanged(nameof(EmulatorBlocked)); }
        }

        private bool _includeProvenanceNote;
        public bool IncludeProvenanceNote
        {
            get => _includeProvenanceNote;
            set { _includeProvenanceNote = value; OnPropertyChanged(); }
        }

        public bool HasVerifyUrl => !string.IsNullOrEmpty(_package.VerifyUrl);
        /// <summary>
        /// The verify URL fills the localized template; BuildComment adds it to the comment only
        /// when the option is on and HasVerifyUrl is true.
        /// </summary>
        public string ProvenanceNoteText => string.Format(
            CultureInfo.CurrentCulture, L("Speedrun_Submit_ProvenanceNote"), _package.VerifyUrl ?? string.Empty);

        private bool _submitToSpeedrunCom;
        public bool SubmitToSpeedrunCom
        {
            get => _submitToSpeedrunCom;
            set { _submitToSpeedrunCom = value; OnPropertyChanged(); Raise(SubmitCommand); }
        }

        private bool _submitToEvmeRen;
        public bool SubmitToEvmeRen
        {
            // The getter masks the stored choice with the integrity flag: a flagged run reads
            // false here even though the field starts as true.
            get => _submitToEvmeRen && CanSubmitToEvmeRen;
            set { _submitToEvmeRen = value; OnPropertyChanged(); Raise(SubmitCommand); }
        }

        // ------------------------------------------------- speedrun.com game picker

        private string _gameSearchText = string.Empty;
        public string GameSearchText
        {
            get => _gameSearchText;
            set { _gameSearchText = value; OnPropertyChanged(); Raise(SearchGamesCommand); }
        }

        public ObservableCollection<SpeedrunComGame> GameResults { get; }

        private SpeedrunComGame? _selectedGame;
        public SpeedrunComGame? SelectedGame
        {
            get => _selectedGame;
            set
            {
                _selectedGame = value;
                OnPropertyChanged();
                // Each selection starts its own discovery load that is not awaited. Clearing the
                // selection to null keeps the previously loaded game.
                if (value != null) _ = LoadDiscoveryAsync(value.Id);
            }
        }

        /// <summary>
        /// Once any discovery load succeeds, the package has a game id and _discovery is set, so
        /// the picker stays hidden from then on.
        /// </summary>
        public bool NeedsGamePick => string.IsNullOrEmpty(_package.SpeedrunComGameId) && _discovery == null;

        public ObservableCollection<SpeedrunComCategory> Categories { get; }

        private SpeedrunComCategory? _selectedCategory;
        public SpeedrunComCategory? SelectedCategory
        {
            get => _selectedCategory;
            set { _selectedCategory = value; OnPropertyChanged(); Raise(SubmitCommand); }
        }

        public ObservableCollection<SpeedrunComPlatform> Platforms { get; }

        private SpeedrunComPlatform? _selectedPlatform;
        public SpeedrunComPlatform? SelectedPlatform
        {
            get => _selectedPlatform;
            set { _selectedPlatform = value; OnPropertyChanged(); }
        }

        public ObservableCollection<SubmissionVariablePicker> VariablePickers { get; }
        /// <summary>
        /// The view is told to re-read this only when LoadDiscoveryAsync raises it, because the
        /// collection itself does not notify for this property.
        /// </summary>
        public bool HasVariables => VariablePickers.Count > 0;

        // ------------------------------------------------------------ recording

        private bool _isUploading;
        public bool IsUploading
        {
            get => _isUploading;
            private set { _isUploading = value; OnPropertyChanged(); Raise(UploadVideoCommand); Raise(SubmitCommand); }
        }

        private double _uploadProgress;
        public double UploadProgress
        {
            get => _uploadProgress;
            private set { _uploadProgress = value; OnPropertyChanged(); }
        }

        private bool HasRecording => !string.IsNullOrEmpty(_package.RecordingPath);

        /// Auto-upload is only available when a YouTube account is connected, the run
        /// has a recording, and the optional auto-upload feature is explicitly switched on.
        public bool ShowAutoUpload => YouTubeUploadEnabled && _service.IsYouTubeConnected && HasRecording;
        /// <summary>
        /// The upload button is disabled while an upload runs, so a second upload cannot start
        /// until the first one ends.
        /// </summary>
        public bool CanUploadVideo => !_isUploading && ShowAutoUpload;

        /// Shows when there's a clip to submit but no way to upload it automatically (not
        /// connected, or the optional auto-upload feature is switched off). The user uploads
        /// in any browser right here, then pastes the link.
        public bool ShowBrowserUpload => HasRecording && !ShowAutoUpload && string.IsNullOrWhiteSpace(VideoUrl);

        // Auto-upload is an opt-in feature.
        private static bool YouTubeUploadEnabled =>
            string.Equals(EvmeRen.Helpers.LoginConfig.Get("stream.youtube_upload_enabled", "false"),
                "true", StringComparison.OrdinalIgnoreCase);

        private bool _isSubmitting;
        /// <summary>
        /// This is part of CanSubmit, so setting it re-queries SubmitCommand and disables the
        /// button during a submit.
        /// </summary>
        public bool IsSubmitting { get => _isSubmitting; private set { _isSubmitting = value; OnPropertyChanged(); Raise(SubmitCommand); } }

        /// <summary>
        /// Integrity is checked again here alongside SubmitToEvmeRen so the rule holds even if the
        /// getter changes.
        /// </summary>
        public bool CanSubmit =>
            !_isSubmitting && !_isUploading &&
            (SubmitToSpeedrunCom || (SubmitToEvmeRen && CanSubmitToEvmeRen));

        public ICommand SearchGamesCommand { get; }
        public ICommand ConnectCommand { get; }
        public ICommand UploadVideoCommand { get; }
        public ICommand OpenYouTubeUploadCommand { get; }
        public ICommand SubmitCommand { get; }
        public ICommand CancelCommand { get; }

        /// Opens YouTube's upload page in the browser and selects the recorded clip in
        /// Explorer, so it can be dragged into the upload dialog. The link is then pasted
        /// into the video field.
        private void OpenYouTubeUpload()
        {
            // Any failure to open the browser is swallowed, so the Explorer step and the
            // notification still run.
            try { Process.Start(new ProcessStartInfo("https://www.youtube.com/upload") { UseShellExecute = true }); }
            catch { /* best effort */ }
            try
            {
                // Explorer is opened with the file selected only when the recording still exists
                // on disk.
                if (!string.IsNullOrEmpty(_package.RecordingPath) && File.Exists(_package.RecordingPath))
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_package.RecordingPath}\"")
                    { UseShellExecute = true });
            }
            catch { }
            // The notification is always raised, whether or not either process started.
            NotificationRequested?.Invoke(L("Speedrun_Submit_Title"),
                L("Speedrun_Stream_YouTube_BrowserUpload"));
        }

        // ----------------------------------------------------------- handlers

        private async Task SearchGamesAsync()
        {
            // The continuation resumes on the captured context, so a search started from the UI
            // thread updates GameResults on that thread.
            var results = await _service.SearchGamesAsync(GameSearchText).ConfigureAwait(true);
            GameResults.Clear();
            foreach (var g in results) GameResults.Add(g);
            if (GameResults.Count == 0)
                NotificationRequested?.Invoke(L("Speedrun_Submit_Title"), L("Speedrun_Submit_NoGames"));
        }

        /// Raised when the player hasn't pasted a key yet, so the owner can show
        /// where to get one.
        public event Action? GetKeyWindowRequested;

        private async Task ConnectAsync()
        {
            // The command's CanExecute already requires text, so this branch runs only when the
            // method is reached with a blank key some other way.
            if (string.IsNullOrWhiteSpace(ApiKeyInput))
            {
                GetKeyWindowRequested?.Invoke();
                return;
            }
            // A null login means the key was rejected; the typed key then stays in the field so
            // the player can correct it.
            var login = await _service.ConnectSpeedrunComAsync(ApiKeyInput.Trim()).ConfigureAwait(true);
            if (login == null)
            {
                NotificationRequested?.Invoke(L("Speedrun_Submit_SignInTitle"), L("Speedrun_Submit_SignInFailed"));
                return;
            }
            // After a successful sign-in the key is cleared, and the connection-dependent
            // properties are raised together.
            ApiKeyInput = string.Empty;
            OnPropertyChanged(nameof(IsSpeedrunComConnected));
            OnPropertyChanged(nameof(IsNotConnected));
            OnPropertyChanged(nameof(ConnectedLabel));
            Raise(SubmitCommand);
        }

        /// Called by the owner after it connected the account through the other window.
        public void NotifySpeedrunComConnected()
        {
            // This is the same refresh as after ConnectAsync succeeds, for a connection made
            // elsewhere.
            ApiKeyInput = string.Empty;
            OnPropertyChanged(nameof(IsSpeedrunComConnected));
            OnPropertyChanged(nameof(IsNotConnected));
            OnPropertyChanged(nameof(ConnectedLabel));
            Raise(SubmitCommand);
        }

        private async Task LoadDiscoveryAsync(string gameId)
        {
            // A null result leaves every collection and _discovery as they were, so a failed load
            // changes nothing on screen.
            var details = await _service.GetGameDetailsAsync(gameId).ConfigureAwait(true);
            if (details == null) return;
            _discovery = details;
            // Storing the id makes later submits and NeedsGamePick use the game that was just
            // loaded.
            _package.SpeedrunComGameId = gameId;

            Categories.Clear();
            // Per-level categories are left out, so only full-game categories can be chosen.
            foreach (var c in details.Categories.Where(c => !c.IsPerLevel)) Categories.Add(c);
            // The category saved in the package is kept if the new game has it; otherwise the
            // first category is chosen, or null if the list is empty.
            SelectedCategory = Categories.FirstOrDefault(c => c.Id == _package.SpeedrunComCategoryId)
                               ?? Categories.FirstOrDefault();

            Platforms.Clear();
            foreach (var p in details.Platforms) Platforms.Add(p);
            // The platform is matched by id first, then by a case-insensitive name match against
            // the package, then the first entry is used.
            SelectedPlatform = Platforms.FirstOrDefault(p => p.Id == _package.PlatformId)
                               ?? Platforms.FirstOrDefault(p => string.Equals(p.Name, _package.PlatformName, StringComparison.OrdinalIgnoreCase))
                               ?? Platforms.FirstOrDefault();

            VariablePickers.Clear();
            foreach (var v in details.Variables)
            {
                var picker = new SubmissionVariablePicker(v);
                // A saved answer for this variable is restored by value id; if that id is not
                // among the values, Selected stays null and the next line picks the first value.
                if (_package.VariableValues.TryGetValue(v.Id, out var chosen))
                    picker.Selected = picker.Values.FirstOrDefault(x => x.Id == chosen);
                picker.Selected ??= picker.Values.FirstOrDefault();
                VariablePickers.Add(picker);
            }
            // These derived properties depend on _discovery or on the collections, which raise no
            // change events for them, so each is raised here.
            OnPropertyChanged(nameof(HasVariables));
            OnPropertyChanged(nameof(NeedsGamePick));
            OnPropertyChanged(nameof(VideoRequired));
            OnPropertyChanged(nameof(EmulatorBlocked));
            OnPropertyChanged(nameof(TimingNote));
            OnPropertyChanged(nameof(HasTimingNote));
            Raise(SubmitCommand);
        }

        private async Task UploadVideoAsync()
        {
            if (string.IsNullOrEmpty(_package.RecordingPath)) return;
            IsUploading = true;
            UploadProgress = 0;
            // Progress<double> sends each report through the context it was created on, so
            // UploadProgress is updated on the UI thread.
            var progress = new Progress<double>(p => UploadProgress = p);
            var url = await _service.UploadToYouTubeAsync(
                _package.RecordingPath, GameTitle + " - " + CategoryName + " speedrun", progress)
                .ConfigureAwait(true);
            // The flag is cleared before the result is checked; a success fills VideoUrl, which
            // also hides the browser-upload prompt.
            IsUploading = false;
            if (!string.IsNullOrEmpty(url))
                VideoUrl = url;
            else
                NotificationRequested?.Invoke(L("Speedrun_Submit_Title"), L("Speedrun_Submit_UploadFailed"));
        }

        private async Task SubmitAsync()
        {
            // Earlier messages are cleared first, and the field edits below are written into the
            // package before any rule is checked, so even a blocked submit leaves them saved
            // there.
            SetValidation(ValidationKind.None);

            // Pull the field edits back into the package.
            _package.FinalRtaMs = ParseTime(TimeText) ?? _package.FinalRtaMs;
            _package.VideoUrl = string.IsNullOrWhiteSpace(VideoUrl) ? null : VideoUrl.Trim();
            _package.Comment = BuildComment();
            _package.Region = string.IsNullOrWhiteSpace(Region) ? null : Region.Trim();
            _package.Emulated = Emulated;
            _package.IncludeProvenanceNote = IncludeProvenanceNote;
            _package.SpeedrunComCategoryId = SelectedCategory?.Id ?? _package.SpeedrunComCategoryId;
            // The platform id always follows the current selection and becomes null without one,
            // while the name and category keep their old values when nothing is selected.
            _package.PlatformId = SelectedPlatform?.Id;
            _package.PlatformName = SelectedPlatform?.Name ?? _package.PlatformName;
            // Variable answers are rebuilt from scratch, so answers for variables the current game
            // lacks are removed.
            _package.VariableValues.Clear();
            foreach (var p in VariablePickers.Where(p => p.Selected != null))
                _package.VariableValues[p.Variable.Id] = p.Selected!.Id;

            // EvmeRen is chosen only for runs without the integrity flag; speedrun.com follows its
            // checkbox alone.
            var toEvmeRen = SubmitToEvmeRen && CanSubmitToEvmeRen;
            var toSrCom = SubmitToSpeedrunCom;

            // An emulator block does not stop the submit: it unticks speedrun.com and shows the
            // message, and an EvmeRen-only submit still goes ahead.
            if (toSrCom && EmulatorBlocked)
            {
                SetValidation(ValidationKind.EmulatorBlocked);
                SubmitToSpeedrunCom = false;
                toSrCom = false;
            }

            // The missing-video rule does stop the submit entirely, even if EvmeRen is ticked. It
            // applies only when speedrun.com is still selected and discovery says a video is
            // required.
            if (toSrCom && VideoRequired && string.IsNullOrWhiteSpace(VideoUrl))
            {
                SetValidation(ValidationKind.VideoRequired);
                return;
            }

            // When both targets end up off, for example a flagged emulated run blocked on
            // speedrun.com, the method returns and the window stays open.
            if (!toEvmeRen && !toSrCom) return;

            IsSubmitting = true;
            try
            {
                // The service gets the current discovery, which may be null when no game was
                // loaded; its result becomes the list Recorded exposes.
                Recorded = await _service.SubmitAsync(_package, _category, toSrCom, toEvmeRen, _discovery)
                    .ConfigureAwait(true);
            }
            finally
            {
                // The submitting flag is reset even when the service throws, so the button works
                // again; the window closes only after a call that does not throw.
                IsSubmitting = false;
            }
            CloseRequested?.Invoke(true);
        }

        /// <summary>
        /// Starts empty and is set only by a submit that completes, so after a cancel the owner
        /// reads an empty list.
        /// </summary>
        public IReadOnlyList<SpeedrunSubmission> Recorded { get; private set; } = Array.Empty<SpeedrunSubmission>();

        private string? BuildComment()
        {
            // Whitespace is trimmed so that a blank comment with the note gives the note alone.
            // With nothing left at the end the result is null, not "".
            var comment = (Comment ?? string.Empty).Trim();
            if (IncludeProvenanceNote && HasVerifyUrl)
                comment = string.IsNullOrEmpty(comment) ? ProvenanceNoteText : comment + "\n\n" + ProvenanceNoteText;
            return string.IsNullOrEmpty(comment) ? null : comment;
        }

        /// Accepts "83", "83.412", "1:23", "1:23:45.678".
        public static long? ParseTime(string? text)
        {
            // Null or blank input gives null, and the caller then keeps the existing time.
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim();
            try
            {
                double seconds = 0;
                // Each colon part is parsed with the invariant culture, so the decimal separator
                // is always a dot.
                var parts = text.Split(':');
                // A single part is taken as seconds: "83.412" gives 83.412 × 1000 = 83412 ms.
                if (parts.Length == 1)
                    return (long)Math.Round(double.Parse(parts[0], CultureInfo.InvariantCulture) * 1000);
                // Parts are read from left to right, each step multiplying the total by 60:
                // "1:23:45.678" gives (1×60+23)×60+45.678 = 5025.678 s, which rounds to 5025678
                // ms, and "1:23" gives 83000 ms.
                foreach (var p in parts)
                    seconds = seconds * 60 + double.Parse(p, CultureInfo.InvariantCulture);
                return (long)Math.Round(seconds * 1000);
            }
            catch
            {
                // A part that cannot be parsed, such as the empty part in "1:", throws and ends up
                // as null here.
                return null;
            }
        }

        /// <summary>
        /// Every localized string in this class is read through this, from the current language of
        /// the shared manager.
        /// </summary>
        private static string L(string key) => EvmeRen.Helpers.Localization.LocalizationManager.Instance[key];

        /// <summary>
        /// The argument is not used: CommandManager.InvalidateRequerySuggested makes WPF ask all
        /// commands for CanExecute again, not just the one passed in.
        /// </summary>
        private static void Raise(ICommand c) => CommandManager.InvalidateRequerySuggested();

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// One variable the player still needs to answer, with its choices.
    public sealed class SubmissionVariablePicker : INotifyPropertyChanged
    {
        /// <summary>
        /// Wraps one game variable so the view can bind a dropdown to its values and its chosen
        /// value.
        /// </summary>
        public SubmissionVariablePicker(SpeedrunComVariable variable)
        {
            Variable = variable;
            // The values are copied into a new collection when the picker is built; it does not
            // follow later changes to the variable.
            Values = new ObservableCollection<SpeedrunComVariableValue>(variable.Values);
        }

        public SpeedrunComVariable Variable { get; }
        public string Name => Variable.Name;
        public ObservableCollection<SpeedrunComVariableValue> Values { get; }

        private SpeedrunComVariableValue? _selected;
        /// <summary>
        /// Only Selected raises change events; Name and Values are fixed for the life of the
        /// picker.
        /// </summary>
        public SpeedrunComVariableValue? Selected
        {
            get => _selected;
            set { _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
