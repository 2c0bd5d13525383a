/*
 * Builds and refreshes the Basic overlay's rows from the layout preferences and a metrics source.
 * Construction subscribes to source updates and preference changes, then runs Rebuild, which
 * resets background, font size and corner, recreates Items, and fills them from the source's
 * current snapshot. A language change also reruns Rebuild. A metrics update only rewrites Value on
 * the existing rows through ApplyValues. Every handler goes through RunOnUi, so rows and
 * properties are touched on the dispatcher thread when one exists.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Overlay;
using EvmeRen.Models.Overlay;
using EvmeRen.Services.Overlay;

namespace EvmeRen.ViewModels.Overlay;

/// <summary>Presenter for the always-on Basic overlay: simple labelled text rows only, no graphics.</summary>
public sealed class BasicOverlayViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IBasicMetricsSource _source;

    public ObservableCollection<BasicOverlayItemViewModel> Items { get; } = new();

    private Brush _backgroundBrush = Brushes.Black;
    public Brush BackgroundBrush { get => _backgroundBrush; private set => Set(ref _backgroundBrush, value); }

    private double _fontSize = 15d;
    public double FontSize { get => _fontSize; private set => Set(ref _fontSize, value); }

    private string _corner = "TopLeft";
    public string Corner { get => _corner; private set => Set(ref _corner, value); }

    public BasicOverlayViewModel(IBasicMetricsSource source)
    {
        _source = source;
        _source.Updated += OnMetricsUpdated;
        BasicOverlayPreferences.Changed += OnPrefsChanged;
        Rebuild();
        // Rerunning Rebuild on a language change recreates the rows, so labels pass through Tr
        // again in the new language.
        LanguageChangeListener.Attach(this, () => RunOnUi(Rebuild));
    }

    private void OnPrefsChanged() => RunOnUi(Rebuild);

    private void OnMetricsUpdated(BasicMetricsSnapshot snapshot) => RunOnUi(() => ApplyValues(snapshot));

    private void Rebuild()
    {
        // The cast truncates, so an opacity of 0.5 gives 127.5 and then alpha 127.
        byte alpha = (byte)(BasicOverlayPreferences.BackgroundOpacity * 255);
        var bg = new SolidColorBrush(Color.FromArgb(alpha, 0x08, 0x08, 0x0A));
        // A frozen brush is immutable and can be used from any thread.
        bg.Freeze();
        BackgroundBrush = bg;
        // A FontScale of 1.2 gives 15 × 1.2 = 18.
        FontSize = 15d * BasicOverlayPreferences.FontScale;
        Corner = BasicOverlayPreferences.Corner;

        // Both brushes are built once per rebuild and shared by every row.
        Brush labelBrush = MetalBrushFactory.Build(BasicOverlayPreferences.LabelColor, BasicOverlayPreferences.LabelMetal);
        Brush valueBrush = MetalBrushFactory.Build(BasicOverlayPreferences.ValueColor, BasicOverlayPreferences.ValueMetal);
        // Clearing and re-adding makes the row order follow GetLayout exactly.
        Items.Clear();
        foreach (BasicOverlayLayoutItem item in BasicOverlayPreferences.GetLayout())
        {
            if (!item.Enabled) continue; // disabled rows are intentionally not shown in Basic
            var def = BasicOverlayCatalog.ByKey(item.Key);
            // Layout keys the catalog doesn't know are silently dropped.
            if (def == null) continue;
            Items.Add(new BasicOverlayItemViewModel(def.Key)
            {
                Label = LocalizationManager.Tr(def.ShortLabel),
                LabelBrush = labelBrush,
                ValueBrush = valueBrush,
                Value = "--",
            });
        }

        // Filling values right away keeps new rows from showing "--" until the next source update.
        ApplyValues(_source.Current);
    }

    private void ApplyValues(BasicMetricsSnapshot snapshot)
    {
        if (snapshot == null) return;
        string unit = BasicOverlayPreferences.TempUnit;
        foreach (BasicOverlayItemViewModel item in Items)
            item.Value = BasicOverlayFormatter.FormatValue(item.Key, snapshot, unit);
    }

    private static void RunOnUi(Action action)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // With no application dispatcher, or when already on its thread, the action runs inline.
        // Otherwise it is queued asynchronously.
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    public void Dispose()
    {
        // Each unsubscribe is wrapped separately, so a failure in the first still lets the second
        // run.
        try { _source.Updated -= OnMetricsUpdated; } catch { }
        try { BasicOverlayPreferences.Changed -= OnPrefsChanged; } catch { }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
