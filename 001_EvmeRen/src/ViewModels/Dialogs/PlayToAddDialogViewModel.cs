/*
 * Backs a dialog telling the player that CR, GS and XP are waiting until a played game is added to
 * their library. The host fills in the title, amounts, cover and GameKey. It then reacts either
 * through the optional callbacks or by reading AddRequested and NeverRequested after
 * CloseRequested. Each of the three commands sets its flags, calls its callback inside a
 * catch-all, and then closes.
 */
using System;
using EvmeRen.Commands;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeRen.ViewModels.Dialogs
{
    public sealed class PlayToAddDialogViewModel : INotifyPropertyChanged
    {
        private readonly Action<PlayToAddDialogViewModel> _onAdd;
        private readonly Action<PlayToAddDialogViewModel> _onDismiss;
        private readonly Action<PlayToAddDialogViewModel> _onNever;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private ImageSource _coverImageSource;
        public ImageSource CoverImageSource
        {
            get => _coverImageSource;
            set { _coverImageSource = value; OnChanged(); }
        }

        private string _gameTitle = string.Empty;
        /// <summary>
        /// A null title becomes empty, and ClaimSubline is re-announced because its text includes
        /// the title.
        /// </summary>
        public string GameTitle
        {
            get => _gameTitle;
            set
            {
                _gameTitle = value ?? string.Empty;
                OnChanged();
                OnChanged(nameof(ClaimSubline));
            }
        }

        private long _pendingCr;
        public long PendingCr { get => _pendingCr; set { _pendingCr = value; OnChanged(); } }

        private long _pendingGs;
        public long PendingGs { get => _pendingGs; set { _pendingGs = value; OnChanged(); } }

        private long _pendingXp;
        public long PendingXp { get => _pendingXp; set { _pendingXp = value; OnChanged(); } }

        /// <summary>
        /// Computed on each read, so it always uses the current GameTitle.
        /// </summary>
        public string ClaimSubline => string.Format(Tr("These are waiting — add {0} to your library to receive them."), GameTitle);

        // The game the pending credit belongs to, so a host can decide *when* to show this card
        // rather than firing it the instant the credit lands.
        public string GameKey { get; set; } = string.Empty;

        public ICommand AddCommand { get; }
        public ICommand DismissCommand { get; }
        public ICommand NeverCommand { get; }

        /// <summary>
        /// Add sets AddRequested. Dismiss clears it. Never clears AddRequested and sets
        /// NeverRequested. Dismiss leaves NeverRequested as it was.
        /// </summary>
        public bool AddRequested { get; private set; }
        public bool NeverRequested { get; private set; }

        public event EventHandler CloseRequested;

        public PlayToAddDialogViewModel(
            Action<PlayToAddDialogViewModel> onAdd = null,
            Action<PlayToAddDialogViewModel> onDismiss = null,
            Action<PlayToAddDialogViewModel> onNever = null)
        {
            _onAdd = onAdd;
            _onDismiss = onDismiss;
            _onNever = onNever;

            // The flag is set before the callback runs. CloseRequested fires even if the callback
            // throws, so the dialog always closes.
            AddCommand = new RelayCommand(_ =>
            {
                AddRequested = true;
                try { _onAdd?.Invoke(this); } catch { /* host add/release is best-effort; never crash the dialog */ }
                CloseRequested?.Invoke(this, EventArgs.Empty);
            });

            DismissCommand = new RelayCommand(_ =>
            {
                AddRequested = false;
                try { _onDismiss?.Invoke(this); } catch { /* recording a decline must never crash the dialog */ }
                CloseRequested?.Invoke(this, EventArgs.Empty);
            });

            NeverCommand = new RelayCommand(_ =>
            {
                AddRequested = false;
                NeverRequested = true;
                try { _onNever?.Invoke(this); } catch { /* writing the blocklist must never crash the dialog */ }
                CloseRequested?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// A blank path leaves the cover unchanged. Otherwise the file load is tried first and the
        /// URI load only when it returns null. A null result or an exception also keeps the current
        /// cover.
        /// </summary>
        public void SetCoverFromPath(string path)
        {
            // Load box art from a file path, falling back to treating it as a URI.
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                var bmp = Helpers.Imaging.GatedBitmap.FromFile(path, 460)
                          ?? Helpers.Imaging.GatedBitmap.FromUri(path, 460);
                if (bmp != null) CoverImageSource = bmp;
            }
            catch { /* keep the current cover on failure */ }
        }

        private static string Tr(string s) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(s);
    }
}
