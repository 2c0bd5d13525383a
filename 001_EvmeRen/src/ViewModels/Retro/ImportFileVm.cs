/*
 * Holds the data for a file-import list and the console choices offered for it. ImportFileItem
 * carries one file's details. ConsoleOption pairs a platform with its display name, and uses a
 * null platform for the shared Auto choice.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using EvmeRen.Models.Retro;

namespace EvmeRen.ViewModels.Retro;

public class ImportFileItem : INotifyPropertyChanged
{
    public string FilePath { get; set; } = string.Empty;
    public string FileName => Path.GetFileName(FilePath);
    public string CleanTitle { get; set; } = string.Empty;
    public RegionCode Region { get; set; }
    
    private string _platformId = string.Empty;
    /// <summary>
    /// Only PlatformId and IsSelected raise PropertyChanged; changing any other property sends no
    /// notification.
    /// </summary>
    public string PlatformId
    {
        get => _platformId;
        set { _platformId = value; OnPropertyChanged(); }
    }

    public string DetectedPlatformId { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public long FileSizeBytes { get; set; }
    public bool IsDuplicate { get; set; }

    private bool _isSelected = true;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

public class ConsoleOption
{
    public EvmeRen.Models.Retro.RetroPlatform? Platform { get; }
    public bool IsAuto => Platform == null;
    public string DisplayName => Platform?.Name ?? "Auto (per-file detection)";

    private ConsoleOption() { }
    public ConsoleOption(EvmeRen.Models.Retro.RetroPlatform platform) => Platform = platform;
    /// <summary>
    /// Auto is built with the private constructor, so its Platform is null, IsAuto is true and it
    /// shows the per-file detection label.
    /// </summary>
    public static readonly ConsoleOption Auto = new ConsoleOption();
}
