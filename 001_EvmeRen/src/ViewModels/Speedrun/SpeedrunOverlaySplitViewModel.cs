using EvmeRen.Helpers;
using EvmeRen.Models.Speedrun;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvmeRen.ViewModels.Speedrun;

/// <summary>
/// One split row in the compact in-game overlay (speedrun.md §6.8.1): name, comparison time,
/// (when racing) the run's own elapsed time plus delta. No placement / live indicator — that's
/// the detailed panel's job (§6.8.2). Rebuilt per run from <see cref="SpeedrunSplitLiveState"/>
/// snapshots; per-instance INotifyPropertyChanged so the overlay row updates cheaply.
/// </summary>
public sealed class SpeedrunOverlaySplitViewModel : INotifyPropertyChanged
{
    private string _comparisonText = "—";
    private string _timeText = "—";
    private string _deltaText = string.Empty;
    private SpeedrunDeltaKind _deltaKind;
    private bool _isCurrent;
    private bool _hasDelta;
    private bool _isReached;

    public SpeedrunOverlaySplitViewModel(string name) => Name = name;

    public string Name { get; }

    public string ComparisonText
    {
        get => _comparisonText;
        set { if (_comparisonText != value) { _comparisonText = value; OnPropertyChanged(nameof(ComparisonText)); } }
    }

    public string TimeText
    {
        get => _timeText;
        set { if (_timeText != value) { _timeText = value; OnPropertyChanged(nameof(TimeText)); } }
    }

    public string DeltaText
    {
        get => _deltaText;
        set { if (_deltaText != value) { _deltaText = value; OnPropertyChanged(nameof(DeltaText)); } }
    }

    public SpeedrunDeltaKind DeltaKind
    {
        get => _deltaKind;
        set { if (_deltaKind != value) { _deltaKind = value; OnPropertyChanged(nameof(DeltaKind)); } }
    }

    public bool IsCurrent
    {
        get => _isCurrent;
        set { if (_isCurrent != value) { _isCurrent = value; OnPropertyChanged(nameof(IsCurrent)); } }
    }

    public bool HasDelta
    {
        get => _hasDelta;
        set { if (_hasDelta != value) { _hasDelta = value; OnPropertyChanged(nameof(HasDelta)); } }
    }

    /// <summary>True once this split has been passed this run (drives the reached-row treatment).</summary>
    public bool IsReached
    {
        get => _isReached;
        set { if (_isReached != value) { _isReached = value; OnPropertyChanged(nameof(IsReached)); } }
    }

    /// <summary>
    /// Apply a published snapshot: comparison time, plus — when racing — the run's own
    /// elapsed time and delta.
    /// </summary>
    public void Update(SpeedrunSplitLiveState s)
    {
        ComparisonText = SpeedrunTimeFormat.Format(s.ComparisonCumulativeMs);
        // Without an own time yet, the comparison figure fills the TimeText slot; the delta
        // sub-label appears only when DeltaMs is non-null.
        TimeText = s.LiveCumulativeMs.HasValue
            ? SpeedrunTimeFormat.Format(s.LiveCumulativeMs)
            : SpeedrunTimeFormat.Format(s.ComparisonCumulativeMs);
        HasDelta = s.DeltaMs.HasValue;
        DeltaText = s.DeltaMs.HasValue ? SpeedrunTimeFormat.FormatDelta(s.DeltaMs) : string.Empty;
        DeltaKind = s.DeltaKind;
        IsCurrent = s.IsCurrent;
        IsReached = s.IsReached;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
