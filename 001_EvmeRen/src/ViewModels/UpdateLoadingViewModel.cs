/*
 * Bindable state for an update progress screen. Each setter stores its value and raises
 * PropertyChanged, so the view refreshes as the updater pushes new status, progress and flags.
 */
using System.ComponentModel;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels;

public class UpdateLoadingViewModel : INotifyPropertyChanged
{
    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
    }
    private string _statusText = LocalizationManager.Tr("STARTING");

    public double ProgressPercent
    {
        get => _progressPercent;
        // ProgressText is derived from this field, so its change is raised here as well.
        set { _progressPercent = value; OnPropertyChanged(nameof(ProgressPercent)); OnPropertyChanged(nameof(ProgressText)); }
    }
    private double _progressPercent;

    /// <summary>
    /// F0 rounds to a whole number, so a progress value of 42.6 displays as "43%".
    /// </summary>
    public string ProgressText => $"{_progressPercent:F0}%";

    public bool IsRestartReady
    {
        get => _isRestartReady;
        set { _isRestartReady = value; OnPropertyChanged(nameof(IsRestartReady)); }
    }
    private bool _isRestartReady;

    public bool IsUpdating
    {
        get => _isUpdating;
        set { _isUpdating = value; OnPropertyChanged(nameof(IsUpdating)); }
    }
    private bool _isUpdating;

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
