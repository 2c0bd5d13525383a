using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Speedrun;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.ViewModels.Speedrun
{
    /// <summary>
    /// One row of the Speedrun page's target list: the target's title, kind, run badges and a small
    /// cover thumbnail that the page can release while it is hidden.
    /// </summary>
    public sealed class SpeedrunTargetRowViewModel : INotifyPropertyChanged
    {
        private const int ThumbnailWidth = 96;
        private readonly Func<string, Task<bool>>? _toggleFavorite;
        private BitmapImage? _thumbnail;

        public SpeedrunTargetRowViewModel(SpeedrunTarget target, Func<string, Task<bool>>? toggleFavorite)
        {
            Target = target ?? throw new ArgumentNullException(nameof(target));
            _toggleFavorite = toggleFavorite;
            _thumbnail = SpeedrunArtImageLoader.Load(target, SpeedrunArtSlot.Portrait, ThumbnailWidth);
            ToggleFavoriteCommand = new AsyncRelayCommand(_ => ToggleFavoriteAsync());
        }

        public SpeedrunTarget Target { get; }

        public string Title => Target.Title;
        public SpeedrunTargetKind Kind => Target.Kind;
        public string PlatformKey => Target.PlatformKey;
        public bool HasPb => Target.HasPb;
        public bool HasGold => Target.HasGold;
        public bool InProgress => Target.InProgress;
        public int AttemptCount => Target.AttemptCount;
        public bool IsFavorite => Target.IsFavorite;

        /// <summary>The personal best as "m:ss.fff", or the placeholder when there is none.</summary>
        public string PbText => SpeedrunTimeFormat.Format(Target.PbMs);

        public BitmapImage? Thumbnail
        {
            get => _thumbnail;
            private set { _thumbnail = value; OnPropertyChanged(); }
        }

        public ICommand ToggleFavoriteCommand { get; }

        private async Task ToggleFavoriteAsync()
        {
            if (_toggleFavorite is null) return;
            // The service answers with the favourite state after the toggle (unchanged when the
            // free-tier limit blocked it).
            Target.IsFavorite = await _toggleFavorite(Target.Id).ConfigureAwait(true);
            OnPropertyChanged(nameof(IsFavorite));
        }

        public void ReleaseThumbnail() => Thumbnail = null;

        public void RestoreThumbnail()
        {
            if (_thumbnail is null) Thumbnail = SpeedrunArtImageLoader.Load(Target, SpeedrunArtSlot.Portrait, ThumbnailWidth);
        }

        public override string ToString() => Title;

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>One configured run (a target's category) in the page's "My Runs" list.</summary>
    public sealed class SpeedrunRunEntryViewModel
    {
        public SpeedrunRunEntryViewModel(SpeedrunCategory category, string targetTitle)
        {
            TargetId = category.TargetId;
            CategoryId = category.Id;
            CategoryName = category.Name;
            TargetTitle = targetTitle ?? string.Empty;
        }

        public string TargetId { get; }
        public string CategoryId { get; }
        public string CategoryName { get; }
        public string TargetTitle { get; }

        public string DisplayName => string.IsNullOrWhiteSpace(CategoryName) ? TargetTitle : $"{TargetTitle} - {CategoryName}";

        public override string ToString() => DisplayName;
    }
}
