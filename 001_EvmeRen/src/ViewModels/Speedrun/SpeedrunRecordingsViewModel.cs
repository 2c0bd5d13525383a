using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.ViewModels.Speedrun
{
    /// <summary>
    /// The Recordings sub-tab: every run video in the recordings folder, newest first, with the
    /// attempt it is bound to. A recording can be opened, kept past the retention window
    /// (the attempt's Notable flag) or deleted.
    /// </summary>
    public sealed class SpeedrunRecordingsViewModel : INotifyPropertyChanged
    {
        private readonly SpeedrunDataStore _dataStore;
        private bool _isLoading;

        public SpeedrunRecordingsViewModel(SpeedrunDataStore dataStore)
        {
            _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
            OpenCommand = new RelayCommand(p => { if (p is SpeedrunRecordingItem i) Open(i.Path); });
            OpenFolderCommand = new RelayCommand(_ => Open(Folder));
            ToggleKeepCommand = new AsyncRelayCommand(p => p is SpeedrunRecordingItem i ? ToggleKeepAsync(i) : Task.CompletedTask);
            DeleteCommand = new AsyncRelayCommand(p => p is SpeedrunRecordingItem i ? DeleteAsync(i) : Task.CompletedTask);
        }

        public ObservableCollection<SpeedrunRecordingItem> Items { get; } = new();

        public bool HasItems => Items.Count > 0;
        public bool IsEmpty => Items.Count == 0 && !_isLoading;

        public bool IsLoading
        {
            get => _isLoading;
            private set { _isLoading = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsEmpty)); }
        }

        public ICommand OpenCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand ToggleKeepCommand { get; }
        public ICommand DeleteCommand { get; }

        private static string Folder
        {
            get
            {
                var store = App.Services?.GetService<SpeedrunRecordingStore>();
                string? root = store?.Current.StorageRoot;
                return string.IsNullOrWhiteSpace(root) ? SpeedrunRecordingService.GetRecordingsFolder() : root;
            }
        }

        public async Task LoadAsync()
        {
            IsLoading = true;
            try
            {
                await _dataStore.EnsureLoadedAsync().ConfigureAwait(true);
                var byPath = _dataStore.GetAllAttempts()
                    .Where(a => !string.IsNullOrEmpty(a.RecordingPath))
                    .GroupBy(a => a.RecordingPath!, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                string folder = Folder;
                var files = await Task.Run(() =>
                {
                    try
                    {
                        return Directory.Exists(folder)
                            ? Directory.EnumerateFiles(folder, "*.mp4").Select(f => new FileInfo(f)).ToList()
                            : new List<FileInfo>();
                    }
                    catch { return new List<FileInfo>(); }
                }).ConfigureAwait(true);
                Items.Clear();
                foreach (var f in files.OrderByDescending(f => f.LastWriteTimeUtc))
                {
                    byPath.TryGetValue(f.FullName, out var attempt);
                    Items.Add(new SpeedrunRecordingItem(f.FullName, f.Length, f.LastWriteTime, attempt));
                }
            }
            finally
            {
                IsLoading = false;
                OnPropertyChanged(nameof(HasItems));
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        private static void Open(string path)
        {
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
        }

        private async Task ToggleKeepAsync(SpeedrunRecordingItem item)
        {
            // Only a recording bound to an attempt can be kept; retention spares Notable attempts.
            if (item.Attempt is null) return;
            item.Attempt.IsNotable = !item.Attempt.IsNotable;
            await _dataStore.UpdateAttemptAsync(item.Attempt).ConfigureAwait(true);
            item.Refresh();
        }

        private async Task DeleteAsync(SpeedrunRecordingItem item)
        {
            try { File.Delete(item.Path); } catch { return; }
            if (item.Attempt is not null)
            {
                item.Attempt.RecordingPath = null;
                item.Attempt.RecordingSha256 = null;
                await _dataStore.UpdateAttemptAsync(item.Attempt).ConfigureAwait(true);
            }
            Items.Remove(item);
            OnPropertyChanged(nameof(HasItems));
            OnPropertyChanged(nameof(IsEmpty));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>One recording file and the attempt bound to it (null for a stream VOD or an unbound file).</summary>
    public sealed class SpeedrunRecordingItem : INotifyPropertyChanged
    {
        public SpeedrunRecordingItem(string path, long sizeBytes, DateTime writtenLocal, SpeedrunAttempt? attempt)
        {
            Path = path;
            SizeBytes = sizeBytes;
            WrittenLocal = writtenLocal;
            Attempt = attempt;
        }

        public string Path { get; }
        public long SizeBytes { get; }
        public DateTime WrittenLocal { get; }
        public SpeedrunAttempt? Attempt { get; }

        public string FileName => System.IO.Path.GetFileName(Path);
        public string DateText => WrittenLocal.ToString("g", CultureInfo.CurrentCulture);
        public string SizeText => (SizeBytes / (1024d * 1024d)).ToString("0.0", CultureInfo.CurrentCulture) + " MB";
        public string TimeText => SpeedrunTimeFormat.Format(Attempt?.FinalRtaMs);
        public bool IsBound => Attempt is not null;
        public bool IsKept => Attempt?.IsNotable == true;

        public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsKept)));

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
