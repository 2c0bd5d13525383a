using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;

namespace EvmeRen.ViewModels
{
    /// <summary>
    /// GS launcher mode. State machine: Off → TargetGreen (pick the slot to fill) → Off.
    /// </summary>
    public class GSLauncherViewModel : INotifyPropertyChanged
    {
        private enum EditState { Off, TargetGreen }

        private EditState _edit = EditState.Off;
        /// <summary>
        /// Overwritten in LoadSlots before the view reads it.
        /// </summary>
        private LauncherSlotDirection _selected = LauncherSlotDirection.Up;
        private string _hubHint = string.Empty;

        public GSLauncherViewModel()
        {
            UpSlot = new GSLauncherSlotViewModel(LauncherSlotDirection.Up, this);
            DownSlot = new GSLauncherSlotViewModel(LauncherSlotDirection.Down, this);
            LeftSlot = new GSLauncherSlotViewModel(LauncherSlotDirection.Left, this);
            RightSlot = new GSLauncherSlotViewModel(LauncherSlotDirection.Right, this);

            CloseCommand = new RelayCommand(() => CloseRequested?.Invoke());
            HubCommand = new RelayCommand(() => RestoreMainRequested?.Invoke());

            // Loaded before subscribing, so the first load runs on the constructing thread and not
            // through OnPrefsChanged.
            LoadSlots();
            // Static event: the subscription keeps this view model alive until Cleanup removes it.
            GSLauncherPreferences.Changed += OnPrefsChanged;
            LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
        }

        public GSLauncherSlotViewModel UpSlot { get; }
        public GSLauncherSlotViewModel DownSlot { get; }
        public GSLauncherSlotViewModel LeftSlot { get; }
        public GSLauncherSlotViewModel RightSlot { get; }

        public ICommand CloseCommand { get; }
        public ICommand HubCommand { get; }

        public event Action CloseRequested;
        public event Action RestoreMainRequested;
        public event Action<LauncherSlotDirection> BrowseRequested;
        /// <summary>Show this slot's library game by its id. Host wires.</summary>
        public event Action<string> ShowGameRequested;
        /// <summary>Custom-name dialog for this slot (host owns the dialog + ApplySlotName).</summary>
        public event Action<LauncherSlotDirection> ChangeNameRequested;
        /// <summary>Fired with (slot, logo) when a slot launches. The logo is the library logo,
        /// resolved up front, or the slot thumbnail.</summary>
        public event Action<GSLauncherSlotViewModel, System.Windows.Media.ImageSource> LaunchingStarted;

        public bool IsEditMode => _edit != EditState.Off;

        public bool HubHintVisible => !string.IsNullOrEmpty(_hubHint);

        public string HubHint
        {
            get => _hubHint;
            private set
            {
                _hubHint = value ?? string.Empty;
                OnPropertyChanged(nameof(HubHint));
                OnPropertyChanged(nameof(HubHintVisible));
            }
        }

        public GSLauncherSlotViewModel SlotFor(LauncherSlotDirection d) => d switch
        {
            LauncherSlotDirection.Up => UpSlot,
            LauncherSlotDirection.Down => DownSlot,
            LauncherSlotDirection.Left => LeftSlot,
            LauncherSlotDirection.Right => RightSlot,
            _ => UpSlot
        };

        public void LoadSlots()
        {
            UpSlot.LoadFrom(GSLauncherPreferences.GetSlot(LauncherSlotDirection.Up));
            DownSlot.LoadFrom(GSLauncherPreferences.GetSlot(LauncherSlotDirection.Down));
            LeftSlot.LoadFrom(GSLauncherPreferences.GetSlot(LauncherSlotDirection.Left));
            RightSlot.LoadFrom(GSLauncherPreferences.GetSlot(LauncherSlotDirection.Right));

            // Default selection: first configured in reading order, else the default direction.
            var order = new[] { LauncherSlotDirection.Up, LauncherSlotDirection.Right, LauncherSlotDirection.Down, LauncherSlotDirection.Left };
            // If no slot is configured, FirstOrDefault returns the enum's default value, taken
            // here to be the intended default direction.
            _selected = order.FirstOrDefault(d => SlotFor(d).HasGame);
            UpdateSelectionVisual();
            // Runs after every load, including loads triggered by its own saves; the _healing flag
            // stops these from overlapping.
            HealMissingThumbnails();
        }

        // ── Missing-artwork self-heal ──
        // A slot assigned while the library wasn't ready, or whose artwork file is gone, would
        // stay blank otherwise. Configured slots without an existing thumbnail are resolved in
        // the background; a new path is persisted, and the preference change reloads the slots.
        private bool _healing;

        private void HealMissingThumbnails()
        {
            // A reload raised while a heal runs does not start a second one, so slots whose
            // artwork is still missing wait until a later load.
            if (_healing) return;
            // The library snapshot is taken on the calling thread; the guard stops the reload
            // raised by a heal from starting another heal while one runs.
            System.Collections.Generic.List<GameData> library;
            try
            {
                // Resolved on the calling thread, which is the UI thread when the load is
                // marshaled, before the work moves to the thread pool.
                var svc = App.Services.GetService<GSLauncherWindowController>();
                library = svc?.GetLibrarySnapshot()?.Where(g => g != null).ToList()
                          ?? new System.Collections.Generic.List<GameData>();
            }
            catch { library = new System.Collections.Generic.List<GameData>(); }

            // Set before Task.Run so a synchronous Changed during the background work sees the
            // guard.
            _healing = true;
            Task.Run(async () =>
            {
                try
                {
                    // Reads preferences afresh rather than the view models, so it works on the
                    // stored state even when it runs off the UI thread.
                    foreach (LauncherSlotDirection d in Enum.GetValues(typeof(LauncherSlotDirection)))
                    {
                        var slot = GSLauncherPreferences.GetSlot(d);
                        if (!slot.IsConfigured) continue;

                        bool existing = ThumbExists(slot.ThumbnailPath);
                        if (existing) continue;

                        string newThumb = await GSLauncherThumbnailResolver.EnsureSlotThumbnailAsync(slot, library);
                        // Saved only when the resolver returns a different non-blank path;
                        // otherwise nothing is written, which avoids a reload loop.
                        if (!string.IsNullOrWhiteSpace(newThumb)
                            && !string.Equals(newThumb, slot.ThumbnailPath, StringComparison.OrdinalIgnoreCase))
                        {
                            slot.ThumbnailPath = newThumb;
                            GSLauncherPreferences.SetSlot(slot);
                        }
                    }
                }
                catch { }
                finally { _healing = false; }
                // The preference save above raises Changed → marshaled LoadSlots reloads.
            });
        }

        private static bool ThumbExists(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                // Same resolution rule as the slot's LoadThumb, so both agree on whether a
                // relative thumbnail exists.
                string p = System.IO.Path.IsPathRooted(path)
                    ? path
                    : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                return System.IO.File.Exists(p);
            }
            catch { return false; }
        }

        /// <summary>
        /// Selects a direction even when that slot is empty; activating it then starts edit mode.
        /// </summary>
        public void MoveSelection(LauncherSlotDirection d) { _selected = d; UpdateSelectionVisual(); }

        /// <summary>Activates the selected slot: a configured slot launches, an empty one enters
        /// edit mode.</summary>
        public void ActivateSelected() => OnSlotActivated(SlotFor(_selected));

        private void UpdateSelectionVisual()
        {
            UpSlot.IsSelected = _selected == LauncherSlotDirection.Up;
            DownSlot.IsSelected = _selected == LauncherSlotDirection.Down;
            LeftSlot.IsSelected = _selected == LauncherSlotDirection.Left;
            RightSlot.IsSelected = _selected == LauncherSlotDirection.Right;
        }

        // ── parameterized command paths ──
        internal void ActivateSlot(GSLauncherSlotViewModel slot) => OnSlotActivated(slot);
        internal void ChangeSlot(GSLauncherSlotViewModel slot) => OnSlotChange(slot);
        internal void ClearSlot(GSLauncherSlotViewModel slot) => OnSlotClear(slot);

        internal void ShowGame(GSLauncherSlotViewModel slot)
        {
            if (slot?.Slot == null) return;
            // Without a library id the request is silently dropped.
            if (slot.CanShowGame) ShowGameRequested?.Invoke(slot.Slot.GameId);
        }

        internal void ChangeName(GSLauncherSlotViewModel slot)
        {
            if (slot == null) return;
            ChangeNameRequested?.Invoke(slot.Direction);
        }

        internal void OpenFolder(GSLauncherSlotViewModel slot)
        {
            if (slot?.Slot == null) return;
            try
            {
                GameData game = null;
                if (!string.IsNullOrEmpty(slot.Slot.GameId))
                {
                    try
                    {
                        var svc = App.Services.GetService<GSLauncherWindowController>();
                        // A null snapshot makes FirstOrDefault throw; the inner catch turns that
                        // into the executable-path fallback.
                        game = svc?.GetLibrarySnapshot()
                            .FirstOrDefault(g => g != null
                                && string.Equals(g.ID, slot.Slot.GameId, StringComparison.OrdinalIgnoreCase));
                    }
                    catch { }
                }
                // A matched library game is opened by its record; otherwise the stored executable
                // path is used.
                if (game != null) GameFolderOpener.Reveal(game);
                else GameFolderOpener.Reveal(slot.Slot.ExePath);
            }
            catch { }
        }

        /// <summary>Apply the custom launcher name (no executable is modified).</summary>
        internal void ApplySlotName(LauncherSlotDirection dir, string newName)
        {
            try
            {
                var slot = GSLauncherPreferences.GetSlot(dir);
                // Naming an empty slot is ignored, so a name cannot create a configured slot.
                if (!slot.IsConfigured) return;
                slot.DisplayName = newName ?? string.Empty;
                GSLauncherPreferences.SetSlot(slot);
                // Preferences.Changed marshals a VM reload.
            }
            catch { }
        }

        // ──────────────────────────────────────────────────────────
        // Interactions
        // ──────────────────────────────────────────────────────────

        private void OnSlotActivated(GSLauncherSlotViewModel slot)
        {
            if (slot == null) return;

            if (_edit == EditState.Off)
            {
                // Outside edit mode, a filled slot launches at once and never enters edit mode.
                if (slot.HasGame) LaunchSlot(slot);      // filled slot = its game, one click
                else
                {
                    _edit = EditState.TargetGreen;
                    SetGreen(slot.Direction);
                    HubHint = LocalizationManager.Tr("Click the green slot to choose a game");
                    RaiseEditChanged();
                }
                return;
            }
            // TargetGreen: green slot → browse; any other slot → retarget
            if (slot.IsEditTarget) BrowseRequested?.Invoke(slot.Direction);
            else SetGreen(slot.Direction);
        }

        private void OnSlotChange(GSLauncherSlotViewModel slot)
        {
            if (slot == null) return;
            // Edit mode is cleared first, so a "change" from the context menu never leaves a stale
            // green target.
            ExitEdit();
            BrowseRequested?.Invoke(slot.Direction);
        }

        private void OnSlotClear(GSLauncherSlotViewModel slot)
        {
            if (slot == null) return;
            // Clearing goes through preferences only; the visible slot updates when the Changed
            // reload arrives.
            try { GSLauncherPreferences.ClearSlot(slot.Direction); }
            catch { /* ignore */ }
        }

        private void SetGreen(LauncherSlotDirection d)
        {
            UpSlot.IsEditTarget = d == LauncherSlotDirection.Up;
            DownSlot.IsEditTarget = d == LauncherSlotDirection.Down;
            LeftSlot.IsEditTarget = d == LauncherSlotDirection.Left;
            RightSlot.IsEditTarget = d == LauncherSlotDirection.Right;
        }

        /// <summary>Leave edit mode and clear the green target.</summary>
        public void ExitEdit()
        {
            _edit = EditState.Off;
            HubHint = string.Empty;
            UpSlot.IsEditTarget = DownSlot.IsEditTarget = LeftSlot.IsEditTarget = RightSlot.IsEditTarget = false;
            RaiseEditChanged();
        }

        private void RaiseEditChanged() => OnPropertyChanged(nameof(IsEditMode));

        // ──────────────────────────────────────────────────────────
        // Launch
        // ──────────────────────────────────────────────────────────

        internal void LaunchSlot(GSLauncherSlotViewModel slot)
        {
            if (slot == null) return;
            // Resolve the logo up front so the host has it when the launch starts.
            LaunchingStarted?.Invoke(slot, ResolveLaunchLogo(slot));
        }

        /// <summary>
        /// Library logo for this slot's library-backed game; falls back to the slot's own
        /// thumbnail for manual/no-data slots.
        /// </summary>
        private System.Windows.Media.ImageSource ResolveLaunchLogo(GSLauncherSlotViewModel slot)
        {
            try
            {
                if (slot != null && slot.CanShowGame)
                {
                    GameData game = null;
                    try
                    {
                        var svc = App.Services.GetService<GSLauncherWindowController>();
                        // Same null-snapshot behaviour as OpenFolder: a throw here falls through
                        // to the thumbnail.
                        game = svc?.GetLibrarySnapshot()
                            .FirstOrDefault(g => g != null
                                && string.Equals(g.ID, slot.Slot.GameId, StringComparison.OrdinalIgnoreCase));
                    }
                    catch { }

                    if (game != null && !string.IsNullOrWhiteSpace(game.Name))
                    {
                        // The logo is looked up by game name, not by id.
                        var logo = Services.Platform.ImageStorageService.LoadLogoFromImgFolder(game.Name);
                        if (logo != null) return logo;
                    }
                }
            }
            catch
            {
                // Any failure -> the slot thumbnail below.
            }

            // The thumbnail may be null, so hosts must accept no logo.
            return slot?.Thumbnail;
        }

        internal void PerformLaunch(GSLauncherSlotViewModel slot)
        {
            try
            {
                if (slot == null) return;
                var launcher = App.Services.GetService<GSLauncherLaunchService>();
                // Not awaited; the window asks to close at once, and a launch failure is not
                // reported here. Nothing happens when the launch service is missing.
                if (launcher != null) { _ = launcher.LaunchAsync(slot.Slot); CloseRequested?.Invoke(); }
            }
            catch { /* ignore */ }
        }

        public async Task ApplyBrowsedExeAsync(LauncherSlotDirection direction, string exePath)
        {
            try
            {
                // The library snapshot lets the resolver match the picked executable to a library game.
                System.Collections.Generic.IEnumerable<GameData> library = null;
                try
                {
                    var svc = App.Services.GetService<GSLauncherWindowController>();
                    library = svc?.GetLibrarySnapshot();
                }
                catch { }

                // With no library snapshot the resolver gets null and has no library game to match
                // against.
                var slot = await GSLauncherThumbnailResolver.ResolveFromExeAsync(
                    exePath, direction, library);

                // The immediate LoadFrom below covers the gap until the Changed reload runs,
                // possibly later through BeginInvoke.
                GSLauncherPreferences.SetSlot(slot);   // raises Changed → VM auto-reload
                // Authoritative immediate refresh too (Changed may marshal via BeginInvoke).
                SlotFor(direction).LoadFrom(slot);
            }
            catch { /* ignore */ }
            finally { ExitEdit(); }
        }

        private void OnPrefsChanged()
        {
            // Without an application dispatcher the reload runs on the raising thread.
            var d = Application.Current?.Dispatcher;
            // BeginInvoke: never deadlock against a picker/resolution path already on the UI thread.
            if (d != null && !d.CheckAccess())
                try { d.BeginInvoke(new Action(LoadSlots)); } catch { }
            else
                try { LoadSlots(); } catch { }
        }

        /// <summary>Detach from global preference events (mode stop).</summary>
        public void Cleanup()
        {
            // Call when the mode stops; otherwise preference changes keep reloading a closed
            // launcher.
            try { GSLauncherPreferences.Changed -= OnPrefsChanged; }
            catch { }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
