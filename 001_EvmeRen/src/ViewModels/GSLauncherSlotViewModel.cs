/*
 * View model for one of the four directional launcher slots. It holds a fixed direction, the
 * GSLauncherSlot record currently loaded from preferences, a decoded thumbnail, and the selection
 * and edit-target flags. Every command forwards to the parent GSLauncherViewModel with this
 * instance, so launch, browse, rename and clear logic lives in the parent. LoadFrom swaps in a new
 * record, forces its direction back to this slot's, reloads the artwork and raises the properties
 * derived from the record.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using EvmeRen.Commands;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;

namespace EvmeRen.ViewModels
{
    /// <summary>
    /// View model for one directional launcher slot: its name, artwork and commands.
    /// </summary>
    public class GSLauncherSlotViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly GSLauncherViewModel _parent;
        private GSLauncherSlot _slot;
        private bool _isSelected;
        private bool _isEditTarget;
        private BitmapImage _thumbnail;

        public GSLauncherSlotViewModel(LauncherSlotDirection direction, GSLauncherViewModel parent)
        {
            Direction = direction;
            _parent = parent;
            // Starts with a blank record for this direction, so DisplayName, HasGame and
            // CanShowGame can be read before the first LoadFrom.
            _slot = new GSLauncherSlot { Direction = direction };

            // Each lambda captures this instance, so the parent can tell which slot raised the
            // command and read its current record at that moment.
            ActivateCommand = new RelayCommand(() => _parent.ActivateSlot(this));
            LaunchCommand = new RelayCommand(() => _parent.LaunchSlot(this));
            ShowGameCommand = new RelayCommand(() => _parent.ShowGame(this));
            ChangeCommand = new RelayCommand(() => _parent.ChangeSlot(this));
            ChangeNameCommand = new RelayCommand(() => _parent.ChangeName(this));
            OpenFolderCommand = new RelayCommand(() => _parent.OpenFolder(this));
            ClearCommand = new RelayCommand(() => _parent.ClearSlot(this));
        }

        /// <summary>Direction is a ctor param — never settable through LoadFrom.</summary>
        public LauncherSlotDirection Direction { get; }
        public ICommand ActivateCommand { get; }
        public ICommand LaunchCommand { get; }
        public ICommand ShowGameCommand { get; }
        public ICommand ChangeCommand { get; }
        public ICommand ChangeNameCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand ClearCommand { get; }

        public GSLauncherSlot Slot => _slot;
        public string DisplayName => _slot.DisplayName ?? string.Empty;
        public bool HasGame => _slot.IsConfigured;
        public bool IsEmpty => !HasGame;
        /// <summary>
        /// Both conditions must hold. A slot with SourceKind "Library" and a non-blank GameId
        /// passes, since the comparison ignores case; a slot with another source kind, or with a
        /// blank id, does not.
        /// </summary>
        public bool CanShowGame => string.Equals(_slot.SourceKind, "library", StringComparison.OrdinalIgnoreCase)
                                   && !string.IsNullOrWhiteSpace(_slot.GameId);

        /// <summary>
        /// The default arm returns the up arrow for any value outside the four named directions.
        /// </summary>
        public string ArrowGlyph => Direction switch
        {
            LauncherSlotDirection.Up => "▲",
            LauncherSlotDirection.Down => "▼",
            LauncherSlotDirection.Left => "◀",
            LauncherSlotDirection.Right => "▶",
            _ => "▲"
        };

        public BitmapImage Thumbnail
        {
            get => _thumbnail;
            // Unlike IsSelected and IsEditTarget, this setter raises its notification on every
            // assignment, even when the value is unchanged.
            private set { _thumbnail = value; OnPropertyChanged(nameof(Thumbnail)); }
        }

        /// <summary>True while this slot holds the keyboard selection.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        }

        public bool IsEditTarget
        {
            get => _isEditTarget;
            set { if (_isEditTarget != value) { _isEditTarget = value; OnPropertyChanged(nameof(IsEditTarget)); } }
        }

        /// <summary>Reload from persisted preferences; direction stays this instance's constant.</summary>
        public void LoadFrom(GSLauncherSlot slot)
        {
            // A null record is replaced with a blank one. A non-null record is used as passed in,
            // and the next line overwrites its Direction on that object itself.
            _slot = slot ?? new GSLauncherSlot { Direction = Direction };
            _slot.Direction = Direction;   // enforce the slot's design position
            // The Thumbnail setter raises its own notification; the four derived properties read
            // _slot, so they are raised by hand below.
            Thumbnail = LoadThumb(_slot.ThumbnailPath);
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(HasGame));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CanShowGame));
        }

        private static BitmapImage LoadThumb(string path)
        {
            // A blank or whitespace path leaves the slot with a null Thumbnail.
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Relative paths resolve against the app folder.
            string resolved = Path.IsPathRooted(path)
                ? path
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            // Decodes the image at a width of 200, per the decodeWidth argument.
            return GatedBitmap.FromFile(resolved, decodeWidth: 200);
        }

        private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
