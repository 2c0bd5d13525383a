/*
 * Lets the user choose which executable a game should watch and whether watching is on, and writes
 * that choice back into the GameData passed to the constructor. The constructor builds a
 * de-duplicated candidate list from ExecutablePaths and PrimaryExecutablePath, preselects the
 * primary path or else the first candidate, and copies the current WatchEnabled flag. Browse can
 * add a file from disk to the list and select it. The game is changed only by Save, which raises
 * CloseRequested with true; Cancel raises it with false.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using EvmeRen.Commands;
using EvmeRen.Models;

namespace EvmeRen.ViewModels.Dialogs
{
    public class ConfirmExecutableDialogViewModel : INotifyPropertyChanged
    {
        private readonly GameData _game;
        private string _selectedCandidate;
        private bool _watchEnabled;

        public ConfirmExecutableDialogViewModel(GameData game)
        {
            _game = game ?? throw new ArgumentNullException(nameof(game));
            GameName = _game.Name ?? string.Empty;
            Candidates = new ObservableCollection<string>();
            if (_game.ExecutablePaths != null)
            {
                // Blank entries are skipped and repeated entries dropped by exact string match, so
                // ["a.exe", "", "a.exe"] gives one candidate.
                foreach (string c in _game.ExecutablePaths)
                    if (!string.IsNullOrWhiteSpace(c) && !Candidates.Contains(c)) Candidates.Add(c);
            }
            // The primary path is appended last when no listed path matches it, so a non-blank
            // primary is always an item of the list it is preselected from.
            if (!string.IsNullOrWhiteSpace(_game.PrimaryExecutablePath) && !Candidates.Contains(_game.PrimaryExecutablePath))
                Candidates.Add(_game.PrimaryExecutablePath);

            _selectedCandidate = !string.IsNullOrWhiteSpace(_game.PrimaryExecutablePath)
                ? _game.PrimaryExecutablePath
                : (Candidates.Count > 0 ? Candidates[0] : string.Empty);

            _watchEnabled = _game.WatchEnabled;

            BrowseCommand = new RelayCommand(_ => Browse());
            SaveCommand = new RelayCommand(_ => Save());
            CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, false));
        }

        public string GameName { get; }
        public ObservableCollection<string> Candidates { get; }

        public string SelectedCandidate
        {
            get => _selectedCandidate;
            set { if (_selectedCandidate != value) { _selectedCandidate = value; OnPropertyChanged(nameof(SelectedCandidate)); } }
        }

        public bool WatchEnabled
        {
            get => _watchEnabled;
            set { if (_watchEnabled != value) { _watchEnabled = value; OnPropertyChanged(nameof(WatchEnabled)); } }
        }

        public RelayCommand BrowseCommand { get; }
        public RelayCommand SaveCommand { get; }
        public RelayCommand CancelCommand { get; }

        public event EventHandler<bool> CloseRequested;

        private void Browse()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Executable Files (*.exe)|*.exe|All Files (*.*)|*.*",
                Title = Helpers.Localization.LocalizationManager.Tr("Select Watch-Target Executable"),
                CheckFileExists = true
            };
            try
            {
                if (!string.IsNullOrWhiteSpace(_game.Path))
                {
                    // A Path that is itself a folder is used as is; otherwise its parent directory
                    // is tried. The picker starts there only if that directory exists, and path
                    // errors are swallowed so it still opens.
                    string initialDir = Directory.Exists(_game.Path) ? _game.Path : (Path.GetDirectoryName(_game.Path) ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(initialDir) && Directory.Exists(initialDir))
                        dlg.InitialDirectory = initialDir;
                }
            }
            catch { }

            // A picked file joins the candidates if it is new and becomes the selection;
            // cancelling the picker changes nothing.
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.FileName))
            {
                if (!Candidates.Contains(dlg.FileName))
                    Candidates.Add(dlg.FileName);
                SelectedCandidate = dlg.FileName;
            }
        }

        private void Save()
        {
            // With no selection only the watch flag is saved, and the game's executable fields
            // keep their old values.
            if (!string.IsNullOrWhiteSpace(SelectedCandidate))
            {
                _game.PrimaryExecutablePath = SelectedCandidate;
                _game.ExecutablePaths ??= new System.Collections.Generic.List<string>();
                if (!_game.ExecutablePaths.Contains(SelectedCandidate))
                    _game.ExecutablePaths.Add(SelectedCandidate);
                _game.ExeConfirmed = true;
                // Status becomes INSTALLED only when the chosen file exists at save time; an
                // existing INSTALLED in any casing is left untouched.
                if (File.Exists(SelectedCandidate) && !string.Equals(_game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
                {
                    _game.Status = "INSTALLED";
                }
            }
            _game.WatchEnabled = WatchEnabled;
            CloseRequested?.Invoke(this, true);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
