using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvmeRen.ViewModels.Retro;

/// <summary>
/// The console hover-detail popup: display name, logo, maker, release and the flagship game, whose
/// cover can arrive after the popup is shown.
/// </summary>
public class ConsoleInfoViewModel : INotifyPropertyChanged
{
    private string? _flagshipCoverPath;

    public string FullName { get; set; } = string.Empty;
    public string? ConsoleImagePath { get; set; }
    public string Manufacturer { get; set; } = string.Empty;
    public string ReleaseYearText { get; set; } = string.Empty;
    public string ReleaseDateText { get; set; } = string.Empty;
    public string FlagshipTitle { get; set; } = string.Empty;
    public string History { get; set; } = string.Empty;

    public string? FlagshipCoverPath
    {
        get => _flagshipCoverPath;
        set { _flagshipCoverPath = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
