/*
 * Base for the Stats Insights view models. It supplies PropertyChanged with a SetField helper, and
 * raises an all-properties change on a language switch so bindings re-read every property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels.StatsInsights;

public abstract class StatsInsightsObservableObject : INotifyPropertyChanged
{
    protected StatsInsightsObservableObject()
    {
        // PropertyChangedEventManager holds the handler weakly, so the localization singleton does
        // not keep these view models alive.
        PropertyChangedEventManager.AddHandler(LocalizationManager.Instance, OnAppLanguageChanged, nameof(LocalizationManager.CurrentLanguage));
    }

    private void OnAppLanguageChanged(object? sender, PropertyChangedEventArgs e) => OnPropertyChanged(string.Empty);

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
