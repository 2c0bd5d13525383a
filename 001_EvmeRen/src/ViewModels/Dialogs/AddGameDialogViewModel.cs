using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Commands;
using EvmeRen.Models;
using EvmeRen.Services.Platform;
using EvmeRen.Views;

namespace EvmeRen.ViewModels.Dialogs
{
    /// <summary>
    /// The "Add a Game Manually" window's state + logic. Lets the user name a game
    /// and pick a row image + a large image; building uses the existing
    /// ManualGameCreationService so a manual game is byte-for-byte the same shape
    /// as a scanner-detected one.
    /// </summary>
    public sealed class AddGameDialogViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private readonly Func<GameData, Task<bool>> _addGame;

        // identity (required)
        private string _name = "";
        private string _developer = "";
        private string _publisher = "";
        private string _genre = "";
        private string _releaseYear = "";
        private string _description = "";
        /// <summary>The 400-wide row image (where it goes + its filename base).</summary>
        private string _rowImagePath = "";
        /// <summary>The 800-wide large image.</summary>
        private string _largeImagePath = "";
        private string _errorText = "";

        public AddGameDialogViewModel(Func<GameData, Task<bool>> addGame)
        {
            // A null callback becomes one that always reports failure, so Add shows the
            // duplicate-name message instead of throwing.
            _addGame = addGame ?? (_ => Task.FromResult(false));

            PickRowImageCommand = new RelayCommand(_ => PickRowImageRequested?.Invoke(this, EventArgs.Empty));
            PickLargeImageCommand = new RelayCommand(_ => PickLargeImageRequested?.Invoke(this, EventArgs.Empty));
            AddCommand = new AsyncRelayCommand(_ => AddThisGameAsync(), _ => CanAdd && !IsBusy);
            CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, false));
        }

        // ---------- identity ----------

        /// <summary>The game's name (required).</summary>
        public string Name
        {
            get => _name;
            set
            {
                _name = value ?? "";
                Changed(nameof(Name));
                // Every field setter re-raises CanAdd and clears any shown error, so editing after
                // a failure hides the stale message.
                RaiseCanAdd();
            }
        }

        public string Developer
        {
            get => _developer;
            set
            {
                _developer = value ?? "";
                Changed(nameof(Developer));
                RaiseCanAdd();
            }
        }

        public string Publisher
        {
            get => _publisher;
            set
            {
                _publisher = value ?? "";
                Changed(nameof(Publisher));
                RaiseCanAdd();
            }
        }

        public string Genre
        {
            get => _genre;
            set
            {
                _genre = value ?? "";
                Changed(nameof(Genre));
                RaiseCanAdd();
            }
        }

        public string ReleaseYear
        {
            get => _releaseYear;
            set
            {
                _releaseYear = value ?? "";
                Changed(nameof(ReleaseYear));
                RaiseCanAdd();
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                _description = value ?? "";
                Changed(nameof(Description));
                RaiseCanAdd();
            }
        }

        /// <summary>Full path of the chosen 400-wide row image.</summary>
        public string RowImagePath => _rowImagePath;

        /// <summary>Full path of the chosen 800-wide large image.</summary>
        public string LargeImagePath => _largeImagePath;

        /// <summary>A small thumbnail of the chosen row image, or null until one is picked.</summary>
        private BitmapImage? _rowImagePreview;
        public BitmapImage? RowImagePreview
        {
            get => _rowImagePreview;
            private set
            {
                _rowImagePreview = value;
                Changed(nameof(RowImagePreview));
                Changed(nameof(HasRowImage));
                Changed(nameof(NoRowImage));
            }
        }

        /// <summary>A small thumbnail of the chosen large image, or null until one is picked.</summary>
        private BitmapImage? _largeImagePreview;
        public BitmapImage? LargeImagePreview
        {
            get => _largeImagePreview;
            private set
            {
                _largeImagePreview = value;
                Changed(nameof(LargeImagePreview));
                Changed(nameof(HasLargeImage));
                Changed(nameof(NoLargeImage));
            }
        }

        /// <summary>
        /// Both the path and a decoded preview are needed; a file that fails to decode does not
        /// count as picked.
        /// </summary>
        public bool HasRowImage => !string.IsNullOrWhiteSpace(_rowImagePath) && _rowImagePreview != null;
        public bool HasLargeImage => !string.IsNullOrWhiteSpace(_largeImagePath) && _largeImagePreview != null;

        // Opposites of the two flags above — kept as explicit derived properties
        // (rather than relying on WPF's framework ! converter) so the DataTrigger
        // that shows the red Pick button is unambiguous and always re-evaluates.
        public bool NoRowImage => !HasRowImage;
        public bool NoLargeImage => !HasLargeImage;

        /// <summary>True while the build/add is in progress (disables the buttons).</summary>
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            // Also re-raises CanAdd because the Add command's canExecute depends on IsBusy.
            private set { _isBusy = value; Changed(nameof(IsBusy)); RaiseCanAdd(); }
        }

        /// <summary>The game that was built + added, or null if the user cancelled. Read after CloseRequested(true).</summary>
        public GameData? AddedGame { get; private set; }

        // ---------- gating ----------

        /// <summary>Name + BOTH images + all metadata are required.</summary>
        public bool CanAdd =>
            !string.IsNullOrWhiteSpace(Name)
            && !string.IsNullOrWhiteSpace(Developer)
            && !string.IsNullOrWhiteSpace(Publisher)
            && !string.IsNullOrWhiteSpace(Genre)
            && !string.IsNullOrWhiteSpace(ReleaseYear)
            && !string.IsNullOrWhiteSpace(Description)
            && HasRowImage
            && HasLargeImage;

        /// <summary>Commands the window binds to.</summary>
        public RelayCommand PickRowImageCommand { get; }
        public RelayCommand PickLargeImageCommand { get; }
        public AsyncRelayCommand AddCommand { get; }
        public RelayCommand CancelCommand { get; }

        /// <summary>The code-behind opens its own file-picker window in response.</summary>
        public event EventHandler? PickRowImageRequested;
        public event EventHandler? PickLargeImageRequested;

        /// <summary>
        /// Raised when the dialog should close. The bool is true when a game was
        /// added (window's DialogResult = true), false when cancelled.
        /// </summary>
        public event EventHandler<bool>? CloseRequested;

        /// <summary>Called by the code-behind once the user picked a row image file.</summary>
        public void SetRowImage(string sourcePath)
        {
            // An empty or missing path is ignored and the earlier choice, if any, is kept.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return;
            _rowImagePath = sourcePath;
            Changed(nameof(RowImagePath));
            // The preview is decoded 400 px wide; a null result leaves HasRowImage false and so
            // blocks Add.
            RowImagePreview = LoadPreview(sourcePath, 400);
            RaiseCanAdd();
        }

        /// <summary>Called by the code-behind once the user picked a large image file.</summary>
        public void SetLargeImage(string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return;
            _largeImagePath = sourcePath;
            Changed(nameof(LargeImagePath));
            LargeImagePreview = LoadPreview(sourcePath, 800);
            RaiseCanAdd();
        }

        private async Task AddThisGameAsync()
        {
            // Checked again because the command may run before canExecute is re-queried.
            if (!CanAdd || IsBusy) return;
            IsBusy = true;
            try
            {
                // Build the game (copies the two chosen images into the art folders),
                // then hand it to the shell — it persists + refreshes the library.
                GameData? game = await Task.Run(() =>
                    ManualGameCreationService.CreateManualGame(
                        Name, Developer, Publisher, Genre, ReleaseYear, Description,
                        _rowImagePath, _largeImagePath));

                // A null build result re-enables the dialog without showing any error.
                if (game == null) { IsBusy = false; return; }

                bool added = await _addGame(game);
                if (added)
                {
                    AddedGame = game;
                    // AddedGame is set before CloseRequested so the handler can read it.
                    CloseRequested?.Invoke(this, true);
                }
                else
                {
                    // Set after IsBusy, whose RaiseCanAdd clears any error; setting ErrorText directly
                    // skips RaiseCanAdd, so the message stays until the next field edit.
                    IsBusy = false;
                    ErrorText = LocalizationManager.Tr("A game with this name is already in your library. Try a different name.");
                }
            }
            catch
            {
                IsBusy = false;
                ErrorText = LocalizationManager.Tr("Something went wrong adding this game. Please try again.");
            }
        }

        /// <summary>Short error shown under the fields (e.g. duplicate name). Empty when fine.</summary>
        public string ErrorText
        {
            get => _errorText;
            private set { _errorText = value ?? ""; Changed(nameof(ErrorText)); Changed(nameof(HasError)); }
        }

        public bool HasError => !string.IsNullOrWhiteSpace(_errorText);

        /// <summary>Decode a downscaled, frozen preview of a picked image.</summary>
        private static BitmapImage? LoadPreview(string path, int decodePixelWidth)
        {
            try
            {
                // Any failure to open or decode returns null rather than throwing into the setter.
                return ImageDecodeGate.Run(() =>
                {
                    try
                    {
                        var bmp = new BitmapImage();
                        using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            bmp.BeginInit();
                            // IgnoreImageCache forces a fresh decode when the same path is picked
                            // again after the file changed.
                            bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                            // OnLoad reads the whole stream during EndInit, so the file can be
                            // closed right after and is not kept locked.
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            if (decodePixelWidth > 0) bmp.DecodePixelWidth = decodePixelWidth;
                            bmp.StreamSource = fs;
                            bmp.EndInit();
                        }
                        // Frozen so the bitmap can be used on the UI thread even if the gate
                        // decoded it elsewhere.
                        bmp.Freeze();
                        return bmp;
                    }
                    catch { return null; }
                });
            }
            catch { return null; }
        }

        private void RaiseCanAdd()
        {
            Changed(nameof(CanAdd));
            // Forces WPF to re-run canExecute at once; without it the Add button could stay
            // disabled after the last field is filled.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            if (HasError) ErrorText = "";
        }

        private void Changed(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
