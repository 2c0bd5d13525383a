using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.Controls.Speedrun;

/// <summary>
/// Visual picker over <see cref="StageThemePreset"/>s. Renders one card per
/// preset inside an ItemsControl; the card whose preset name matches
/// <see cref="SelectedKey"/> is marked as selected.
///
/// Hosts bind <see cref="ItemsSource"/> (the presets to display),
/// <see cref="SelectCommand"/> (invoked with the clicked preset), and
/// <see cref="SelectedKey"/> (the active preset's name) — this control never
/// reaches into the page VM directly.
/// </summary>
public partial class StageThemeGallery : UserControl
{
    /// <summary>
    /// Cards live in a private collection, so selection flags can change without touching the
    /// host's presets.
    /// </summary>
    private readonly ObservableCollection<StageThemeGalleryItemViewModel> _items = new();

    public StageThemeGallery()
    {
        InitializeComponent();
        // Set in code so the card list never depends on the host's ItemsSource binding directly.
        CardsHost.ItemsSource = _items;
    }

    // ---- Dependency properties ------------------------------------------------

    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(
            nameof(ItemsSource),
            typeof(IEnumerable),
            typeof(StageThemeGallery),
            new PropertyMetadata(null, OnItemsSourceChanged));

    public static readonly DependencyProperty SelectCommandProperty =
        DependencyProperty.Register(
            nameof(SelectCommand),
            typeof(ICommand),
            typeof(StageThemeGallery),
            new PropertyMetadata(null));

    public static readonly DependencyProperty SelectedKeyProperty =
        DependencyProperty.Register(
            nameof(SelectedKey),
            typeof(string),
            typeof(StageThemeGallery),
            new PropertyMetadata(null, OnSelectedKeyChanged));

    /// <summary>The presets to render; non-<see cref="StageThemePreset"/>
    /// members are skipped.</summary>
    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>Invoked with the chosen <see cref="StageThemePreset"/> when a
    /// card is clicked.</summary>
    public ICommand? SelectCommand
    {
        get => (ICommand?)GetValue(SelectCommandProperty);
        set => SetValue(SelectCommandProperty, value);
    }

    /// <summary>The active preset's <see cref="StageThemePreset.Name"/>; the
    /// card whose preset name matches this is marked as selected.</summary>
    public string? SelectedKey
    {
        get => (string?)GetValue(SelectedKeyProperty);
        set => SetValue(SelectedKeyProperty, value);
    }

    // ---- Item building / refresh ----------------------------------------------

    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Handlers move from the old source to the new one; without the unsubscribe a replaced
        // collection would keep rebuilding this gallery.
        var gallery = (StageThemeGallery)d;
        // Follow changes of an observable source so the cards stay in step.
        if (e.OldValue is INotifyCollectionChanged oldObs)
            oldObs.CollectionChanged -= gallery.OnSourceCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged obs)
            obs.CollectionChanged += gallery.OnSourceCollectionChanged;
        // A plain IEnumerable is read only here, so later changes to a non-observable source go
        // unseen.
        gallery.Rebuild();
    }

    /// <summary>
    /// Any change (add, remove, move, reset) triggers a full rebuild instead of patching the cards.
    /// </summary>
    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => Rebuild();

    private static void OnSelectedKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((StageThemeGallery)d).RefreshSelection();

    /// <summary>Rebuild the visible card list from <see cref="ItemsSource"/>,
    /// then recompute which one is selected.</summary>
    private void Rebuild()
    {
        // Cards are recreated from scratch, so selection state is always recomputed and never
        // carried over.
        _items.Clear();

        if (ItemsSource != null)
        {
            foreach (var entry in ItemsSource)
            {
                if (entry is StageThemePreset preset)
                    _items.Add(new StageThemeGalleryItemViewModel(preset));
            }
        }

        // New cards start unselected; this reapplies the current key to them.
        RefreshSelection();
    }

    /// <summary>Recompute each card's <see cref="StageThemeGalleryItemViewModel.IsSelected"/>
    /// flag from the current <see cref="SelectedKey"/>.</summary>
    private void RefreshSelection()
    {
        string? key = SelectedKey;
        foreach (var item in _items)
        {
            // A null key selects nothing. Matching ignores case, so "Neon" selects a preset named
            // "NEON"; if names differ only by case, several cards light up.
            item.IsSelected = key != null
                && string.Equals(item.Preset.Name, key, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
