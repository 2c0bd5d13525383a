/*
 * Runs the identify dialog by keeping a draft name, the last fetched candidate and the preview
 * fields built from it. RetryFetchAsync fills them from LocalGameImportService.IdentifyAsync, and
 * CommitAsync passes the kept candidate and the caller's addGame delegate to ImportAsEvmeRenAsync.
 * The folder's executable is resolved on the first fetch or commit and reused once that succeeds.
 * _lastFetchedName ties the candidate to the trimmed name it was fetched for: renaming clears the
 * preview, and a commit with a stale or missing candidate fetches again first. IsBusy and the
 * command predicates keep fetching and committing from overlapping.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Platform;
using EvmeRen.Commands;

namespace EvmeRen.ViewModels.Dialogs
{
    /// <summary>
    /// View model for the Identify Game dialog: a lightweight, reusable dialog
    /// offering the type-retry-preview-add identify flow both when adding a
    /// standalone game and when repairing an already-added game
    /// (e.g. a version game entered with no executable -> a generic "game.png"
    /// cover). The user refines the name, retries the fetch until the correct
    /// cover / genre / release / developer show up, then Add to Library --
    /// committed through <see cref="LocalGameImportService.ImportAsEvmeRenAsync"/>
    /// (which merges into an existing match rather than duplicating) or Cancel
    /// to leave nothing changed.
    ///
    /// Network + file I/O live in the import service; this VM only
    /// orchestrates and marshals results onto the UI thread.
    /// </summary>
    public sealed class IdentifyGameDialogViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Each kind maps to one localized line in StatusText, so the text is translated again on
        /// every read instead of being stored.
        /// </summary>
        private enum StatusKind { Default, Searching, TypeName, Found, NoMatch, ConnectionError, AddError }

        private readonly LocalGameImportService _service = new LocalGameImportService();
        /// <summary>
        /// When no delegate is given, one that always returns false is used, so _addGame is never
        /// null.
        /// </summary>
        private readonly Func<GameData, Task<bool>> _addGame;
        private readonly string _folderPath;

        /// <summary>
        /// _bestExePath and _exeResolved cache the folder's resolved executable across fetches;
        /// _lastFetchedName and _lastCandidate record which trimmed name the kept candidate belongs
        /// to.
        /// </summary>
        private string _bestExePath = "";
        private bool _exeResolved;
        private string _lastFetchedName = "";
        private LocalScanCandidate _lastCandidate;
        private StatusKind _statusKind = StatusKind.Default;

        public IdentifyGameDialogViewModel(string folderPath, string initialName, Func<GameData, Task<bool>> addGame)
        {
            _folderPath = folderPath ?? "";
            _addGame = addGame ?? (_ => Task.FromResult(false));
            // A blank initial name falls back to the folder's last segment, e.g. C:\Games\Foo\
            // gives Foo.
            _name = string.IsNullOrWhiteSpace(initialName)
                ? GuessNameFromFolder(_folderPath)
                : initialName.Trim();

            // Add to Library needs a confirmed match and a kept candidate. Add anyway needs only a
            // name, because CommitAsync fetches a candidate itself when none is kept.
            RetryFetchCommand = new AsyncRelayCommand(_ => RetryFetchAsync(), _ => !IsBusy && HasName);
            AddToLibraryCommand = new AsyncRelayCommand(_ => CommitAsync(requireFound: true),
                _ => !IsBusy && IsFound && _lastCandidate != null);
            AddAnywayCommand = new AsyncRelayCommand(_ => CommitAsync(requireFound: false),
                _ => !IsBusy && HasName);
            CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, false));

            // Re-derive this dialog's localized strings whenever the active UI
            // language changes, so an already-open dialog follows the switch.
            Helpers.Localization.LanguageChangeListener.Attach(this, () => OnChanged(string.Empty));
        }

        // --- Bindable state ---

        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                if (_name == value) return;
                _name = value ?? "";
                OnChanged(nameof(Name));
                OnChanged(nameof(HasName));
                // Editing the name after a fetch invalidates the previous
                // preview; force a fresh retry before Add to Library.
                if (_lastFetchedName.Length > 0 && !string.Equals(_lastFetchedName, _name.Trim(), StringComparison.OrdinalIgnoreCase))
                    ClearPreview();
                // The check above compares trimmed names without case, so retyping "Foo" as "foo "
                // keeps the preview while "Bar" clears it. Commands are refreshed on every edit
                // because HasName feeds their predicates.
                RaiseCommandStates();
            }
        }

        public bool HasName => !string.IsNullOrWhiteSpace(Name);

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // The guard stops repeated assignments from raising CanExecuteChanged again; every
                // real change refreshes all three commands, since each one tests IsBusy.
                if (_isBusy == value) return;
                _isBusy = value;
                OnChanged(nameof(IsBusy));
                OnChanged(nameof(IsNotBusy));
                RaiseCommandStates();
            }
        }
        public bool IsNotBusy => !_isBusy;

        private bool _isFound;
        /// <summary>True once the current name matched a store entry at confidence.</summary>
        public bool IsFound
        {
            get => _isFound;
            private set { if (_isFound != value) { _isFound = value; OnChanged(nameof(IsFound)); RaiseCommandStates(); } }
        }

        private bool _hasPreview;
        public bool HasPreview
        {
            get => _hasPreview;
            private set { if (_hasPreview != value) { _hasPreview = value; OnChanged(nameof(HasPreview)); } }
        }

        /// <summary>Localized status line, derived from the current status kind + argument.</summary>
        public string StatusText => _statusKind switch
        {
            StatusKind.Searching => Helpers.Localization.LocalizationManager.Tr("Searching..."),
            StatusKind.TypeName => Helpers.Localization.LocalizationManager.Tr("Type the game's name first."),
            StatusKind.Found => string.Format(Helpers.Localization.LocalizationManager.Tr("Found it: {0}"), _statusArg),
            StatusKind.NoMatch => Helpers.Localization.LocalizationManager.Tr("No store match for that name. Fix the name and retry, or use Add anyway."),
            StatusKind.ConnectionError => Helpers.Localization.LocalizationManager.Tr("Couldn't reach the game stores. Check your connection and retry, or use Add anyway."),
            StatusKind.AddError => Helpers.Localization.LocalizationManager.Tr("Couldn't add the game. Please try again."),
            _ => Helpers.Localization.LocalizationManager.Tr("Edit the name if needed, then click Retry Fetch."),
        };

        private string _statusArg;
        /// <summary>
        /// The argument is used only by the Found line, which inserts the matched name into its
        /// template.
        /// </summary>
        private void SetStatus(StatusKind kind, string arg = null)
        {
            _statusKind = kind;
            _statusArg = arg;
            OnChanged(nameof(StatusText));
        }

        private string _coverImagePath = "";
        public string CoverImagePath
        {
            get => _coverImagePath;
            private set { _coverImagePath = value ?? ""; OnChanged(nameof(CoverImagePath)); }
        }

        private string _matchedName = "";
        public string MatchedName
        {
            get => _matchedName;
            private set { _matchedName = value ?? ""; OnChanged(nameof(MatchedName)); OnChanged(nameof(Initial)); }
        }

        private string _releaseText = "";
        public string ReleaseText
        {
            get => _releaseText;
            private set { _releaseText = value ?? ""; OnChanged(nameof(ReleaseText)); OnChanged(nameof(HasReleaseText)); }
        }
        public bool HasReleaseText => !string.IsNullOrWhiteSpace(ReleaseText);

        private string _genre = "";
        public string Genre
        {
            get => _genre;
            private set { _genre = value ?? ""; OnChanged(nameof(Genre)); OnChanged(nameof(HasGenre)); }
        }
        public bool HasGenre => !string.IsNullOrWhiteSpace(Genre);

        private string _developer = "";
        public string Developer
        {
            get => _developer;
            private set { _developer = value ?? ""; OnChanged(nameof(Developer)); OnChanged(nameof(HasDeveloper)); }
        }
        public bool HasDeveloper => !string.IsNullOrWhiteSpace(Developer);

        /// <summary>First-letter fallback shown when no cover art resolves.</summary>
        public string Initial => string.IsNullOrWhiteSpace(MatchedName)
            ? (string.IsNullOrWhiteSpace(Name) ? "?" : char.ToUpperInvariant(Name.Trim()[0]).ToString())
            : char.ToUpperInvariant(MatchedName.Trim()[0]).ToString();

        // --- Localized chrome ---

        public string TitleText => Helpers.Localization.LocalizationManager.Tr("IDENTIFY GAME");
        public string IntroText => Helpers.Localization.LocalizationManager.Tr(
            "We couldn't identify this game automatically. Type its name and click Retry Fetch until the right cover and details show up, then add it.");
        public string FolderLabel => Helpers.Localization.LocalizationManager.Tr("Folder");
        public string FolderPathText => _folderPath;
        public string NameLabel => Helpers.Localization.LocalizationManager.Tr("Game name");
        public string RetryFetchText => Helpers.Localization.LocalizationManager.Tr("Retry Fetch");
        public string SearchingText => Helpers.Localization.LocalizationManager.Tr("Searching...");
        public string AddToLibraryText => Helpers.Localization.LocalizationManager.Tr("Add to Library");
        public string AddAnywayText => Helpers.Localization.LocalizationManager.Tr("Add anyway");
        public string CancelText => Helpers.Localization.LocalizationManager.Tr("Cancel");
        public string ReleaseDateLabel => Helpers.Localization.LocalizationManager.Tr("Release Date");
        public string GenreLabel => Helpers.Localization.LocalizationManager.Tr("Genre");
        public string DeveloperLabel => Helpers.Localization.LocalizationManager.Tr("Developer");

        // --- Commands ---

        public AsyncRelayCommand RetryFetchCommand { get; }
        public AsyncRelayCommand AddToLibraryCommand { get; }
        public AsyncRelayCommand AddAnywayCommand { get; }
        public RelayCommand CancelCommand { get; }

        /// <summary>The GameData that was added (null until a successful add).</summary>
        public GameData ImportedGame { get; private set; }

        /// <summary>Raised when the dialog should close; the flag is true when a game was added.</summary>
        public event EventHandler<bool> CloseRequested;
        public event PropertyChangedEventHandler PropertyChanged;

        // --- Actions ---

        private async Task RetryFetchAsync()
        {
            // A blank name only sets the TypeName status and makes no lookup.
            if (!HasName)
            {
                SetStatus(StatusKind.TypeName);
                return;
            }

            // Busy is set before the first await, so Retry and both Add buttons stay disabled for
            // the whole lookup.
            IsBusy = true;
            SetStatus(StatusKind.Searching);
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the setters below raise
                // their change notifications on the UI thread.
                await EnsureExeAsync().ConfigureAwait(true);
                LocalGameImportService.IdentifyResult result = await _service
                    .IdentifyAsync(Name.Trim(), _folderPath, _bestExePath)
                    .ConfigureAwait(true);

                // The candidate is kept even when the match is not confirmed, so Add anyway can
                // commit it without fetching again.
                _lastCandidate = result.Candidate;
                _lastFetchedName = Name.Trim();
                var game = result.Candidate?.PreparedGame;
                CoverImagePath = game?.CoverImagePath ?? "";
                // Falls back to the typed name when the candidate has none; Initial follows from
                // this value.
                MatchedName = string.IsNullOrWhiteSpace(result.Candidate?.Name) ? Name.Trim() : result.Candidate.Name;
                // Release prefers the full date over the year, and the developer line prefers
                // Developer over Publisher; a blank developer with publisher "X" shows X.
                ReleaseText = game == null ? "" : (!string.IsNullOrWhiteSpace(game.ReleaseDate) ? game.ReleaseDate.Trim()
                    : !string.IsNullOrWhiteSpace(game.ReleaseYear) ? game.ReleaseYear.Trim() : "");
                Genre = (game != null && !string.IsNullOrWhiteSpace(game.Genre)) ? game.Genre.Trim() : "";
                Developer = game == null ? "" : (!string.IsNullOrWhiteSpace(game.Developer) ? game.Developer.Trim()
                    : !string.IsNullOrWhiteSpace(game.Publisher) ? game.Publisher.Trim() : "");
                IsFound = result.Confirmed;
                // A preview shows only when a prepared game exists and has a cover, a release, a
                // genre or a confirmed match; a developer alone is not enough.
                HasPreview = game != null && (!string.IsNullOrWhiteSpace(CoverImagePath) || HasReleaseText || HasGenre || result.Confirmed);

                if (result.Confirmed)
                    SetStatus(StatusKind.Found, MatchedName);
                else
                    SetStatus(StatusKind.NoMatch);
            }
            catch
            {
                // Any exception, including one from resolving the executable, is reported as a
                // connection error, and the earlier preview fields are left as they were.
                SetStatus(StatusKind.ConnectionError);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task CommitAsync(bool requireFound)
        {
            if (!HasName)
            {
                SetStatus(StatusKind.TypeName);
                return;
            }

            IsBusy = true;
            try
            {
                // Make sure a candidate exists even if the user clicked
                // "Add anyway" before any fetch, or after editing the name.
                if (_lastCandidate == null || !string.Equals(_lastFetchedName, Name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // This uses the same trimmed, case-insensitive comparison as the Name setter,
                    // so a kept candidate is reused only for the name it was fetched for.
                    await EnsureExeAsync().ConfigureAwait(true);
                    LocalGameImportService.IdentifyResult result = await _service
                        .IdentifyAsync(Name.Trim(), _folderPath, _bestExePath)
                        .ConfigureAwait(true);
                    _lastCandidate = result.Candidate;
                    _lastFetchedName = Name.Trim();
                    // For Add to Library an unconfirmed refetch stops here with NoMatch. The new
                    // candidate is still kept, so Add anyway can use it next, but the preview
                    // fields are not refreshed on this path.
                    if (requireFound && !result.Confirmed)
                    {
                        IsFound = false;
                        SetStatus(StatusKind.NoMatch);
                        // Each early return clears IsBusy by hand because the method has no
                        // finally block; after a successful commit it stays true while the dialog
                        // closes.
                        IsBusy = false;
                        return;
                    }
                }

                // A lookup that returns no candidate ends the commit with no status change.
                if (_lastCandidate == null)
                {
                    IsBusy = false;
                    return;
                }

                // Commit the prepared candidate verbatim -- its cover /
                // genre / release / developer are what the user just
                // confirmed via Retry Fetch. ImportAsEvmeRenAsync merges
                // into an existing match (or absorbs a ver-* game) when one
                // already exists, so repairing an existing game through this
                // dialog never spawns a duplicate.
                var added = await _service
                    .ImportAsEvmeRenAsync(new[] { _lastCandidate }, _addGame)
                    .ConfigureAwait(true);

                // ImportedGame is the first game the service returns; when it returns none, the
                // close flag is false and the host sees no add.
                ImportedGame = added.FirstOrDefault();
                CloseRequested?.Invoke(this, ImportedGame != null);
            }
            catch
            {
                // A failure during the refetch or the import shows AddError and re-enables the
                // commands, and the dialog stays open.
                SetStatus(StatusKind.AddError);
                IsBusy = false;
            }
        }

        private async Task EnsureExeAsync()
        {
            // The flag is set only after the await completes, so a failed resolution is tried
            // again on the next fetch or commit, while any returned value is reused.
            if (_exeResolved) return;
            _bestExePath = await LocalGameImportService.ResolveBestExeAsync(_folderPath).ConfigureAwait(true);
            _exeResolved = true;
        }

        private void ClearPreview()
        {
            // Clears both the visible preview and the kept candidate, so Add to Library stays
            // disabled until the next fetch.
            CoverImagePath = "";
            MatchedName = "";
            ReleaseText = "";
            Genre = "";
            Developer = "";
            IsFound = false;
            HasPreview = false;
            _lastCandidate = null;
            _lastFetchedName = "";
        }

        private static string GuessNameFromFolder(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath)) return "";
            try
            {
                // Trailing separators are trimmed first so a path ending in a slash still yields
                // its last folder name; a path that Path rejects gives an empty name.
                return Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "";
            }
            catch { return ""; }
        }

        private void RaiseCommandStates()
        {
            // Called after busy, name or found changes, because the command predicates read those
            // values.
            RetryFetchCommand.RaiseCanExecuteChanged();
            AddToLibraryCommand.RaiseCanExecuteChanged();
            AddAnywayCommand.RaiseCanExecuteChanged();
        }

        private void OnChanged(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
