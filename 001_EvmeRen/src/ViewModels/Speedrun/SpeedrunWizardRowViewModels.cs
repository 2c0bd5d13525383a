using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.ViewModels.Speedrun;

/// <summary>A game the setup wizard offers in its first step.</summary>
public sealed class SpeedrunWizardGameViewModel
{
    public SpeedrunWizardGameViewModel(SpeedrunTarget target)
    {
        Target = target ?? throw new ArgumentNullException(nameof(target));
    }

    public SpeedrunTarget Target { get; }

    public string Title => Target.Title;
    public string PlatformKey => Target.PlatformKey;
    public bool IsRom => Target.Kind == SpeedrunTargetKind.Rom;

    public override string ToString() => Title;
}

/// <summary>One split row the wizard's split step edits, by name only.</summary>
public sealed class SpeedrunWizardSplitViewModel : INotifyPropertyChanged
{
    private string _name;

    public SpeedrunWizardSplitViewModel(string name)
    {
        _name = name ?? string.Empty;
    }

    public string Name
    {
        get => _name;
        set { if (_name == value) return; _name = value ?? string.Empty; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
