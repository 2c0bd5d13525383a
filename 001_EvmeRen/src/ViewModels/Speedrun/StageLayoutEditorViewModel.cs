/*
 * Backs a WPF editor for the speedrun stage look by binding colors, fonts, sizes, side, strip
 * width, background image, custom text and image elements and saved presets onto one
 * StageLayoutTheme held in _theme. Which object _theme points at depends on the active run: the
 * service's global theme when no run is set, the run's own Look, or a clone of the global theme.
 * Property edits go through OnValueChanged, which pushes the theme live and restarts a 600 ms
 * debounce timer whose tick saves either the run's category or the global theme; adding or
 * removing elements, presets and images saves at once. Side and strip width are mirrored into
 * SpeedrunPreferences and reseeded from there whenever the theme is repointed. It also lazily
 * builds a stream editor and a camera and mic view model whose mic changes reach a live stream or
 * recording.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Speedrun;
using Microsoft.Win32;

namespace EvmeRen.ViewModels.Speedrun;

public sealed class StageLayoutEditorViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Clamp bounds used by the setters below and exposed read-only further down as slider limits.
    /// </summary>
    private const int StripWidthMin = 260;
    private const int StripWidthMax = 560;
    private const double SplitsFontSizeMinValue = 8d;
    private const double SplitsFontSizeMaxValue = 48d;
    private const double TimerFontSizeMinValue = 16d;
    private const double TimerFontSizeMaxValue = 96d;
    private const double OpacityMinValue = 0.10d;
    private const double OpacityMaxValue = 1.0d;
    private const double BgImageScaleMinValue = 0.25d;
    private const double BgImageScaleMaxValue = 2.0d;
    /// <summary>
    /// Each edit stops and restarts the timer with this interval, so a save happens only once edits
    /// pause this long.
    /// </summary>
    private const double SaveDebounceMs = 600d;

    private readonly StageThemeService _themeService;
    private readonly SpeedrunDataStore _dataStore;
    private readonly DispatcherTimer _saveTimer;
    /// <summary>
    /// The theme being edited; RepointThemeToActiveRun, ApplyPresetAsync and ResetToDefaultAsync
    /// replace it outright, after which every bound property must be raised again.
    /// </summary>
    private StageLayoutTheme _theme;
    /// <summary>
    /// Null means the global default look is being edited rather than a run's look.
    /// </summary>
    private SpeedrunCategory _activeRun;
    private string _activeRunGameTitle;
    private StreamLayoutEditorViewModel _streamEditor;
    private EvmeRen.ViewModels.Stream.StreamMediaViewModel _media;

    public StageLayoutEditorViewModel(
        StageThemeService themeService,
        SpeedrunDataStore dataStore,
        SpeedrunOverlayStore overlayStore)
    {
        _themeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
        _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
        // overlayStore is needed only to build the preview overlay, so it is checked here but not
        // kept in a field.
        if (overlayStore is null) throw new ArgumentNullException(nameof(overlayStore));

        // Until LoadAsync or SetActiveRun repoints it, the editor works on the service's Current
        // theme.
        _theme = _themeService.Current;
        PreviewOverlay = new SpeedrunOverlayViewModel(null, overlayStore);
        PreviewOverlay.SeedPreviewSample();
        CustomElements = new ObservableCollection<StageCustomElementRowViewModel>();
        Presets = new ObservableCollection<StageThemePreset>();
        UserPresets = new ObservableCollection<StageThemePreset>();
        // Font list from the installed system fonts: blank names dropped, names differing only by
        // case merged, sorted case-insensitively.
        AvailableFontFamilies = new ObservableCollection<string>(
            Fonts.SystemFontFamilies
                .Select(f => f.Source)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase));

        AddTextElementCommand = new AsyncRelayCommand(async _ => await AddTextElementAsync());
        AddImageElementCommand = new AsyncRelayCommand(async _ => await AddImageElementAsync());
        // CanExecute only checks the parameter type; the delete command also refuses built-in
        // presets, the same rule DeletePresetAsync enforces again.
        RemoveElementCommand = new AsyncRelayCommand(
            async p => await RemoveElementAsync(p as StageCustomElementRowViewModel),
            p => p is StageCustomElementRowViewModel);
        SavePresetCommand = new AsyncRelayCommand(async _ => await SavePresetAsync());
        ApplyPresetCommand = new AsyncRelayCommand(
            async p => await ApplyPresetAsync(p as StageThemePreset),
            p => p is StageThemePreset);
        DeletePresetCommand = new AsyncRelayCommand(
            async p => await DeletePresetAsync(p as StageThemePreset),
            p => p is StageThemePreset preset && !preset.IsBuiltIn);
        ResetToDefaultCommand = new AsyncRelayCommand(async _ => await ResetToDefaultAsync());
        ChooseBackgroundImageCommand = new AsyncRelayCommand(async _ => await ChooseBackgroundImageAsync());
        // Enabled only while the theme has a background image path.
        ClearBackgroundImageCommand = new AsyncRelayCommand(
            async _ => await ClearBackgroundImageAsync(),
            _ => HasBackgroundImage);

        // A DispatcherTimer raises Tick on the dispatcher it was created on, so the debounced save
        // runs on the same thread that edits the bound collections.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SaveDebounceMs) };
        _saveTimer.Tick += OnSaveTimerTick;

        // Geometry comes from preferences before the lists are built, so the first render shows
        // the stored side and width.
        SeedGeometryFromPreferences();
        RebuildCustomElements();
        RebuildPresets();
        // On a language change the header text is raised again and both lists are rebuilt, so rows
        // made from localized strings are recreated.
        EvmeRen.Helpers.Localization.LanguageChangeListener.Attach(this, () =>
        {
            OnPropertyChanged(nameof(EditingLookHeader));
            RebuildCustomElements();
            RebuildPresets();
        });
    }

    /// <summary>
    /// Must run after construction: the service is initialized first, then the theme is repointed,
    /// geometry reseeded, bindings raised and lists rebuilt, in that order. ConfigureAwait(true)
    /// keeps the remaining steps on the UI thread, which the observable collections need.
    /// </summary>
    public async Task LoadAsync()
    {
        await _themeService.InitializeAsync().ConfigureAwait(true);
        RepointThemeToActiveRun();
        SeedGeometryFromPreferences();
        RaiseAllThemeProperties();
        RebuildCustomElements();
        RebuildPresets();
    }

    public void SetActiveRun(SpeedrunCategory category, string gameTitle = null, string targetId = null)
    {
        // Flushed before _activeRun and _theme change, because FlushPendingSave reads both fields;
        // flushing afterwards would write the old run's pending edits to the new run or theme.
        FlushPendingSave();
        _activeRun = category;
        _activeRunGameTitle = gameTitle;
        RepointThemeToActiveRun();
        SeedGeometryFromPreferences();
        RaiseAllThemeProperties();
        RebuildCustomElements();
        RebuildPresets();
        // An explicit targetId wins; otherwise the category's TargetId is used, and a null
        // category gives null. The returned task is not awaited, so this method returns before the
        // preview has been seeded.
        PreviewOverlay.SeedPreviewForTargetAsync(targetId ?? category?.TargetId);
    }

    /// <summary>
    /// Picks the object to edit. With no run, _theme is the service's Global object itself, so
    /// edits change it in place. A run with a Look edits that Look. A run without one gets a clone
    /// of Global, or a fresh default when Global is null, and OnValueChanged or a save later stores
    /// that clone as the run's Look.
    /// </summary>
    private void RepointThemeToActiveRun()
    {
        if (_activeRun is null)
        {
            _theme = _themeService.Global;
        }
        else if (_activeRun.Look is not null)
        {
            _theme = _activeRun.Look;
        }
        else
        {
            _theme = (_themeService.Global ?? new StageLayoutTheme()).Clone();
        }
    }

    public StageLayoutTheme CurrentTheme => _theme;

    public SpeedrunOverlayViewModel PreviewOverlay { get; }

    public string EditingLookHeader
    {
        get
        {
            if (_activeRun is null)
                return EvmeRen.Helpers.Localization.LocalizationManager.Instance["Speedrun_Studio_EditingDefault"];

            // Example: game title "Game X" with a blank category name gives the label "Game X  —
            // Any%"; with no game title the label is just the category name.
            var game = _activeRunGameTitle ?? string.Empty;
            var cat = string.IsNullOrWhiteSpace(_activeRun.Name) ? "Any%" : _activeRun.Name;
            var label = string.IsNullOrWhiteSpace(game) ? cat : $"{game}  —  {cat}";
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                EvmeRen.Helpers.Localization.LocalizationManager.Instance["Speedrun_Studio_EditingLookForFmt"],
                label);
        }
    }

    // Colors

    public string BackgroundColorHex
    {
        // Each color setter follows the same pattern: an equal value returns early, so re-binding
        // the same color neither marks the preset Custom nor restarts the save timer.
        get => _theme.BackgroundColor;
        set { if (_theme.BackgroundColor == value) return; _theme.BackgroundColor = value; OnPropertyChanged(); OnValueChanged(); }
    }

    public string TitleColorHex
    {
        get => _theme.TitleColor;
        set { if (_theme.TitleColor == value) return; _theme.TitleColor = value; OnPropertyChanged(); OnValueChanged(); }
    }

    public string SplitNameColorHex
    {
        get => _theme.SplitNameColor;
        set { if (_theme.SplitNameColor == value) return; _theme.SplitNameColor = value; OnPropertyChanged(); OnValueChanged(); }
    }

    public string TimerColorHex
    {
        get => _theme.TimerColor;
        set { if (_theme.TimerColor == value) return; _theme.TimerColor = value; OnPropertyChanged(); OnValueChanged(); }
    }

    public string AccentColorHex
    {
        get => _theme.AccentColor;
        set { if (_theme.AccentColor == value) return; _theme.AccentColor = value; OnPropertyChanged(); OnValueChanged(); }
    }

    public string AheadGainColorHex
    {
        get => _theme.AheadGainColor;
        set { if (_theme.AheadGainColor == value) return; _theme.AheadGainColor = value; OnPropertyChanged(); OnValueChanged(); }
    }

    public string AheadLossColorHex
    {
        get => _theme.AheadLossColor;
        set { if (_theme.AheadLossColor == value) return; _theme.AheadLossColor = value; OnPropertyChanged(); OnValueChanged(); }
    }

    public string BehindGainColorHex
    {
        get => _theme.BehindGainColor;
        set { if (_theme.BehindGainColor == value) return; _theme.BehindGainColor = value; OnPropertyChanged(); OnValueChanged(); }
    }

    public string BehindLossColorHex
    {
        get => _theme.BehindLossColor;
        set { if (_theme.BehindLossColor == value) return; _theme.BehindLossColor = value; OnPropertyChanged(); OnValueChanged(); }
    }

    public string GoldColorHex
    {
        get => _theme.GoldColor;
        set { if (_theme.GoldColor == value) return; _theme.GoldColor = value; OnPropertyChanged(); OnValueChanged(); }
    }

    // Typography & size

    public string SplitsFontFamily
    {
        get => _theme.SplitsFontFamily;
        set
        {
            // Blank font names are ignored and the current family is kept.
            if (string.IsNullOrWhiteSpace(value) || _theme.SplitsFontFamily == value) return;
            _theme.SplitsFontFamily = value;
            OnPropertyChanged();
            OnValueChanged();
        }
    }

    public double SplitsFontSize
    {
        get => _theme.SplitsFontSize;
        set
        {
            // Out-of-range values are clamped before comparison: setting 60 stores 48, and setting
            // 48.005 when 48 is stored counts as no change because of the 0.01 tolerance.
            var clamped = Clamp(value, SplitsFontSizeMinValue, SplitsFontSizeMaxValue);
            if (Math.Abs(_theme.SplitsFontSize - clamped) < 0.01) return;
            _theme.SplitsFontSize = clamped;
            OnPropertyChanged();
            OnValueChanged();
        }
    }

    public double TimerFontSize
    {
        get => _theme.TimerFontSize;
        set
        {
            var clamped = Clamp(value, TimerFontSizeMinValue, TimerFontSizeMaxValue);
            if (Math.Abs(_theme.TimerFontSize - clamped) < 0.01) return;
            _theme.TimerFontSize = clamped;
            OnPropertyChanged();
            OnValueChanged();
        }
    }

    public double BackgroundOpacity
    {
        get => _theme.BackgroundOpacity;
        set
        {
            // Opacity uses a finer 0.001 tolerance, so steps of a hundredth still count as
            // changes.
            var clamped = Clamp(value, OpacityMinValue, OpacityMaxValue);
            if (Math.Abs(_theme.BackgroundOpacity - clamped) < 0.001) return;
            _theme.BackgroundOpacity = clamped;
            OnPropertyChanged();
            OnValueChanged();
        }
    }

    public double StripWidth
    {
        get => _theme.StripWidth;
        set
        {
            // Clamped and rounded to a whole number: 300.6 becomes 301 and 1000 becomes 560. The
            // value also goes straight to preferences so it survives repointing, which reseeds
            // width from there.
            var clamped = (int)Math.Round(Clamp(value, StripWidthMin, StripWidthMax));
            if (_theme.StripWidth == clamped) return;
            _theme.StripWidth = clamped;
            SpeedrunPreferences.StageStripWidth = clamped;
            OnPropertyChanged();
            OnValueChanged();
        }
    }

    // Geometry

    public StageSide SelectedSide
    {
        get => _theme.Side;
        set
        {
            // Choosing the right side needs Pro; for other users the request is dropped without
            // any notification. SeedGeometryFromPreferences does not check IsPro, so Right can
            // still arrive from preferences.
            if (value == StageSide.Right && !IsPro) return;
            if (_theme.Side == value) return;
            _theme.Side = value;
            SpeedrunPreferences.StageSide = value == StageSide.Left ? "Left" : "Right";
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsLeftSide));
            OnPropertyChanged(nameof(IsRightSide));
            OnValueChanged();
        }
    }

    public bool IsLeftSide
    {
        get => _theme.Side == StageSide.Left;
        // Bridge for a pair of radio buttons: only a true assignment acts, and false is ignored
        // because the other button's true already moves the side.
        set { if (value) SelectedSide = StageSide.Left; }
    }

    public bool IsRightSide
    {
        get => _theme.Side == StageSide.Right;
        set { if (value) SelectedSide = StageSide.Right; }
    }

    /// <summary>
    /// Set to "Custom" by OnValueChanged on any edit; applying a preset keeps whatever key the
    /// preset's theme carries.
    /// </summary>
    public string PresetKey => _theme.PresetKey;

    public double StripWidthMinimum => StripWidthMin;
    public double StripWidthMaximum => StripWidthMax;
    public double SplitsFontSizeMin => SplitsFontSizeMinValue;
    public double SplitsFontSizeMax => SplitsFontSizeMaxValue;
    public double TimerFontSizeMin => TimerFontSizeMinValue;
    public double TimerFontSizeMax => TimerFontSizeMaxValue;
    public double OpacityMin => OpacityMinValue;
    public double OpacityMax => OpacityMaxValue;
    public double BackgroundImageScaleMin => BgImageScaleMinValue;
    public double BackgroundImageScaleMax => BgImageScaleMaxValue;

    public ObservableCollection<string> AvailableFontFamilies { get; }

    // Custom elements

    public ObservableCollection<StageCustomElementRowViewModel> CustomElements { get; }

    public bool HasCustomElements => CustomElements.Count > 0;
    public bool HasNoCustomElements => CustomElements.Count == 0;

    // Presets

    public ObservableCollection<StageThemePreset> Presets { get; }

    public bool HasPresets => Presets.Count > 0;

    public ObservableCollection<StageThemePreset> UserPresets { get; }

    public bool HasUserPresets => UserPresets.Count > 0;
    public bool HasNoUserPresets => UserPresets.Count == 0;

    /// <summary>
    /// Shows the number of saved presets against the cap for the current tier, for example "3 / N"
    /// where N comes from SpeedrunLayoutCapGate.CapFor.
    /// </summary>
    public string SplitsLayoutCountLabel =>
        $"{UserPresets.Count} / {EvmeRen.Helpers.SpeedrunLayoutCapGate.CapFor(IsPro)}";

    public string NewPresetName
    {
        get => _newPresetName;
        set { if (_newPresetName == value) return; _newPresetName = value; OnPropertyChanged(); }
    }

    private string _newPresetName = string.Empty;

    // Commands

    public ICommand AddTextElementCommand { get; }
    public ICommand AddImageElementCommand { get; }
    public ICommand RemoveElementCommand { get; }
    public ICommand SavePresetCommand { get; }
    public ICommand ApplyPresetCommand { get; }
    public ICommand DeletePresetCommand { get; }
    public ICommand ResetToDefaultCommand { get; }

    public bool IsPro
    {
        get
        {
            // A missing service provider, a missing entitlements service or any exception all
            // count as not Pro.
            try { return App.Services?.GetService<EntitlementsService>()?.IsPro ?? false; }
            catch { return false; }
        }
    }

    public Visibility ProLockVisibility => IsPro ? Visibility.Collapsed : Visibility.Visible;
    public ICommand ChooseBackgroundImageCommand { get; }
    public ICommand ClearBackgroundImageCommand { get; }

    // Background image

    public string BackgroundImagePath
    {
        get => _theme.BackgroundImagePath;
        set
        {
            if (_theme.BackgroundImagePath == value) return;
            _theme.BackgroundImagePath = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasBackgroundImage));
            OnValueChanged();
        }
    }

    public bool HasBackgroundImage => !string.IsNullOrWhiteSpace(_theme.BackgroundImagePath);

    public double BackgroundImageScale
    {
        // A stored scale of zero or less reads as 1. The setter compares against the raw stored
        // value, so setting 1 over a stored 0 is a change and stores 1.
        get => _theme.BackgroundImageScale <= 0 ? 1d : _theme.BackgroundImageScale;
        set
        {
            var clamped = Clamp(value, BgImageScaleMinValue, BgImageScaleMaxValue);
            if (Math.Abs(_theme.BackgroundImageScale - clamped) < 0.001) return;
            _theme.BackgroundImageScale = clamped;
            OnPropertyChanged();
            OnValueChanged();
        }
    }

    // Command implementations

    private async Task AddTextElementAsync()
    {
        // New text starts at 24,24 with the title color and the splits font family; width and
        // height are left at 0.
        var element = new StageCustomElement
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = "text",
            Text = L("Speedrun_Stage_NewTextDefault"),
            TextColor = _theme.TitleColor,
            FontFamily = _theme.SplitsFontFamily,
            FontSize = 18d,
            X = 24d,
            Y = 24d,
            Width = 0d,
            Height = 0d,
            Opacity = 1d
        };

        // The model list and the row collection are kept in step by adding to both. OnValueChanged
        // starts a debounced save, and PersistAsync then stops that timer and saves immediately.
        _theme.CustomElements.Add(element);
        CustomElements.Add(WrapElement(element));
        OnPropertyChanged(nameof(HasCustomElements));
        OnPropertyChanged(nameof(HasNoCustomElements));
        OnValueChanged();
        await PersistAsync().ConfigureAwait(true);
    }

    private async Task AddImageElementAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = L("Speedrun_Stage_ImagePickerTitle"),
            Filter = L("Speedrun_Stage_ImageFilter"),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        };
        // Cancelling the dialog leaves the theme untouched and saves nothing.
        if (dialog.ShowDialog() != true) return;

        // The picked file is copied into the app's data folder and the copy's path is stored; a
        // failed copy returns null and aborts the add.
        var stored = CopyImageIntoDataImg(dialog.FileName);
        if (string.IsNullOrEmpty(stored)) return;

        var element = new StageCustomElement
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = "image",
            ImagePath = stored,
            X = 24d,
            Y = 24d,
            Width = 160d,
            Height = 0d,
            Opacity = 1d
        };

        _theme.CustomElements.Add(element);
        CustomElements.Add(WrapElement(element));
        OnPropertyChanged(nameof(HasCustomElements));
        OnPropertyChanged(nameof(HasNoCustomElements));
        OnValueChanged();
        await PersistAsync().ConfigureAwait(true);
    }

    private async Task RemoveElementAsync(StageCustomElementRowViewModel row)
    {
        if (row is null) return;

        // The model entry is found by Id; the row is removed from the collection even when no
        // model entry matches.
        var match = _theme.CustomElements.FirstOrDefault(e => e.Id == row.Element.Id);
        if (match is not null) _theme.CustomElements.Remove(match);
        CustomElements.Remove(row);
        OnPropertyChanged(nameof(HasCustomElements));
        OnPropertyChanged(nameof(HasNoCustomElements));
        OnValueChanged();
        await PersistAsync().ConfigureAwait(true);
    }

    private async Task SavePresetAsync()
    {
        // The cap check is based on the number of user presets; when the gate refuses, nothing is
        // added.
        if (!SpeedrunLayoutCapGate.EnsureCanAdd(UserPresets.Count)) return;

        var name = string.IsNullOrWhiteSpace(NewPresetName) ? "My preset" : NewPresetName.Trim();
        // The snapshot's own preset list is emptied so a stored preset does not carry other
        // presets inside it.
        var snapshot = _theme.Clone();
        snapshot.SavedPresets.Clear();

        // Presets live on the theme currently being edited, so a run's look and the global look
        // each keep their own list.
        _theme.SavedPresets.Add(new StageThemePreset
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            IsBuiltIn = false,
            Theme = snapshot
        });
        NewPresetName = string.Empty;
        await PersistAsync().ConfigureAwait(true);
        RebuildPresets();
    }

    private async Task ApplyPresetAsync(StageThemePreset preset)
    {
        if (preset?.Theme is null) return;

        // Any pending debounced save is dropped, since the whole theme is replaced and saved a few
        // lines below.
        _saveTimer.Stop();
        var applied = preset.Theme.Clone();
        // The applied theme takes over the current list of saved presets, so applying a preset
        // never loses or replaces them.
        applied.SavedPresets = new System.Collections.Generic.List<StageThemePreset>(_theme.SavedPresets);

        _theme = applied;
        // The preset's side and width overwrite the preferences here, so preset geometry wins over
        // the stored values. OnValueChanged is not called, so the preset's PresetKey is kept.
        SyncGeometryToPreferences();
        if (_activeRun is not null)
            _themeService.ApplyRunLook(_theme);
        await PersistCurrentAsync().ConfigureAwait(true);
        RaiseAllThemeProperties();
        RebuildCustomElements();
        RebuildPresets();
    }

    private async Task DeletePresetAsync(StageThemePreset preset)
    {
        if (preset is null || preset.IsBuiltIn) return;

        var match = _theme.SavedPresets.FirstOrDefault(p => p.Id == preset.Id);
        if (match is null) return;

        _theme.SavedPresets.Remove(match);
        await PersistAsync().ConfigureAwait(true);
        RebuildPresets();
    }

    private async Task ResetToDefaultAsync()
    {
        _saveTimer.Stop();
        // Reset builds a default theme but carries the saved presets across, as applying a preset
        // does.
        _theme = new StageLayoutTheme
        {
            SavedPresets = new System.Collections.Generic.List<StageThemePreset>(_theme.SavedPresets)
        };
        SyncGeometryToPreferences();
        if (_activeRun is not null)
            _themeService.ApplyRunLook(_theme);
        await PersistCurrentAsync().ConfigureAwait(true);
        RaiseAllThemeProperties();
        RebuildCustomElements();
        RebuildPresets();
    }

    private async Task ChooseBackgroundImageAsync()
    {
        // Pro-only; the command itself has no CanExecute check, so the guard lives here.
        if (!IsPro) return;

        var dialog = new OpenFileDialog
        {
            Title = L("Speedrun_Stage_ImagePickerTitle"),
            Filter = L("Speedrun_Stage_ImageFilter"),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        };
        if (dialog.ShowDialog() != true) return;

        var stored = CopyImageIntoDataImg(dialog.FileName);
        if (string.IsNullOrEmpty(stored)) return;

        // Writes the field directly rather than through the property setter, then raises the same
        // notifications the setter would.
        _theme.BackgroundImagePath = stored;
        OnPropertyChanged(nameof(BackgroundImagePath));
        OnPropertyChanged(nameof(HasBackgroundImage));
        OnValueChanged();
        await PersistAsync().ConfigureAwait(true);
    }

    private async Task ClearBackgroundImageAsync()
    {
        // With no image set, nothing changes and no save is made.
        if (string.IsNullOrWhiteSpace(_theme.BackgroundImagePath)) return;
        _theme.BackgroundImagePath = null;
        OnPropertyChanged(nameof(BackgroundImagePath));
        OnPropertyChanged(nameof(HasBackgroundImage));
        OnValueChanged();
        await PersistAsync().ConfigureAwait(true);
    }

    // Change handling

    private void OnValueChanged()
    {
        // Every edit, from property setters and element rows alike, marks the theme Custom, pushes
        // it live and restarts the debounce.
        _theme.PresetKey = "Custom";
        OnPropertyChanged(nameof(PresetKey));

        if (_activeRun is not null)
        {
            // The run's Look points at the same object being edited, so later saves of the
            // category include these edits.
            _activeRun.Look = _theme;
            _themeService.ApplyRunLook(_theme);
        }
        else
        {
            _themeService.ApplyLive(_theme);
        }
        // Stop then Start restarts the interval: edits at 0, 300 and 500 ms lead to one save at
        // about 1100 ms.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// Stops the timer first so each debounce window saves only once; save failures are caught
    /// inside PersistCurrentAsync.
    /// </summary>
    private async void OnSaveTimerTick(object sender, EventArgs e)
    {
        _saveTimer.Stop();
        await PersistCurrentAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Acts only while a debounced save is pending. Run and theme are captured before the caller
    /// changes them, and the saves are started without being awaited, so the caller goes on at
    /// once; the catch blocks cover only synchronous throws.
    /// </summary>
    private void FlushPendingSave()
    {
        if (!_saveTimer.IsEnabled) return;
        _saveTimer.Stop();
        var runToSave = _activeRun;
        var themeToSave = _theme;
        if (runToSave is not null)
        {
            runToSave.Look = themeToSave;
            try { _dataStore.SaveCategoryAsync(runToSave); }
            catch { /* best-effort flush */ }
        }
        else
        {
            try { _themeService.SaveAsync(themeToSave); }
            catch { /* best-effort flush */ }
        }
    }

    /// <summary>
    /// Used for edits that save at once: the pending tick is cancelled so the same state is not
    /// saved a second time afterwards.
    /// </summary>
    private async Task PersistAsync()
    {
        _saveTimer.Stop();
        await PersistCurrentAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The save target follows the active run: the category when one is set, otherwise the global
    /// theme. Failures are swallowed and not retried, so editing continues either way.
    /// </summary>
    private async Task PersistCurrentAsync()
    {
        if (_activeRun is not null)
        {
            _activeRun.Look = _theme;
            try { await _dataStore.SaveCategoryAsync(_activeRun).ConfigureAwait(true); }
            catch { /* non-blocking */ }
        }
        else
        {
            try { await _themeService.SaveAsync(_theme).ConfigureAwait(true); }
            catch { /* non-blocking */ }
        }
    }

    /// <summary>
    /// Geometry is held in preferences rather than per theme: each repoint overwrites the theme's
    /// side and width. Any stored side other than "Left", null included, gives Right.
    /// </summary>
    private void SeedGeometryFromPreferences()
    {
        _theme.Side = string.Equals(SpeedrunPreferences.StageSide, "Left", StringComparison.OrdinalIgnoreCase)
            ? StageSide.Left
            : StageSide.Right;
        _theme.StripWidth = SpeedrunPreferences.StageStripWidth;
    }

    /// <summary>
    /// Counterpart of SeedGeometryFromPreferences, used when a preset or reset replaces the whole
    /// theme.
    /// </summary>
    private void SyncGeometryToPreferences()
    {
        SpeedrunPreferences.StageSide = _theme.Side == StageSide.Left ? "Left" : "Right";
        SpeedrunPreferences.StageStripWidth = _theme.StripWidth;
    }

    /// <summary>
    /// Rows are rebuilt from the theme's element list; each row gets OnValueChanged, so edits made
    /// through a row update the live view and restart the debounced save.
    /// </summary>
    private void RebuildCustomElements()
    {
        CustomElements.Clear();
        foreach (var element in _theme.CustomElements)
            CustomElements.Add(WrapElement(element));
        OnPropertyChanged(nameof(HasCustomElements));
        OnPropertyChanged(nameof(HasNoCustomElements));
    }

    private StageCustomElementRowViewModel WrapElement(StageCustomElement element) =>
        new(element, OnValueChanged);

    /// <summary>
    /// Presets lists the built-in presets first and then the saved ones; UserPresets holds only the
    /// saved ones and drives the cap label.
    /// </summary>
    private void RebuildPresets()
    {
        Presets.Clear();
        foreach (var preset in _themeService.GetBuiltInPresets())
            Presets.Add(preset);
        foreach (var preset in _theme.SavedPresets)
            Presets.Add(preset);
        OnPropertyChanged(nameof(HasPresets));

        UserPresets.Clear();
        foreach (var preset in _theme.SavedPresets)
            UserPresets.Add(preset);
        OnPropertyChanged(nameof(HasUserPresets));
        OnPropertyChanged(nameof(HasNoUserPresets));
        OnPropertyChanged(nameof(SplitsLayoutCountLabel));
    }

    // Helpers

    private static string CopyImageIntoDataImg(string sourcePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;
            var ext = Path.GetExtension(sourcePath);
            if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
            var sub = ext.TrimStart('.').ToLowerInvariant();
            var destDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", sub);
            Directory.CreateDirectory(destDir);
            var destPath = Path.Combine(destDir, "stage_" + Guid.NewGuid().ToString("N") + ext);
            File.Copy(sourcePath, destPath, overwrite: false);
            return destPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Built only from comparisons, so NaN fails both tests and is returned unchanged.
    /// </summary>
    private static double Clamp(double value, double min, double max) =>
        value < min ? min : value > max ? max : value;

    private static string L(string key) => EvmeRen.Helpers.Localization.LocalizationManager.Instance[key];

    /// <summary>
    /// Needed after _theme is swapped, because none of the setters run then; IsPro and the header
    /// are included so their bindings refresh too.
    /// </summary>
    private void RaiseAllThemeProperties()
    {
        OnPropertyChanged(nameof(BackgroundColorHex));
        OnPropertyChanged(nameof(BackgroundOpacity));
        OnPropertyChanged(nameof(TitleColorHex));
        OnPropertyChanged(nameof(SplitNameColorHex));
        OnPropertyChanged(nameof(TimerColorHex));
        OnPropertyChanged(nameof(AccentColorHex));
        OnPropertyChanged(nameof(AheadGainColorHex));
        OnPropertyChanged(nameof(AheadLossColorHex));
        OnPropertyChanged(nameof(BehindGainColorHex));
        OnPropertyChanged(nameof(BehindLossColorHex));
        OnPropertyChanged(nameof(GoldColorHex));
        OnPropertyChanged(nameof(SplitsFontFamily));
        OnPropertyChanged(nameof(SplitsFontSize));
        OnPropertyChanged(nameof(TimerFontSize));
        OnPropertyChanged(nameof(StripWidth));
        OnPropertyChanged(nameof(SelectedSide));
        OnPropertyChanged(nameof(IsLeftSide));
        OnPropertyChanged(nameof(IsRightSide));
        OnPropertyChanged(nameof(BackgroundImagePath));
        OnPropertyChanged(nameof(HasBackgroundImage));
        OnPropertyChanged(nameof(BackgroundImageScale));
        OnPropertyChanged(nameof(IsPro));
        OnPropertyChanged(nameof(ProLockVisibility));
        OnPropertyChanged(nameof(PresetKey));
        OnPropertyChanged(nameof(CurrentTheme));
        OnPropertyChanged(nameof(EditingLookHeader));
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Created on first access, and the library load is started without being awaited.
    /// </summary>
    public StreamLayoutEditorViewModel StreamEditor
    {
        get
        {
            if (_streamEditor is null)
            {
                _streamEditor = new StreamLayoutEditorViewModel();
                _streamEditor.EnsureLibraryLoadedAsync();
            }
            return _streamEditor;
        }
    }

    /// <summary>
    /// Created once through CreateMedia on first access.
    /// </summary>
    public EvmeRen.ViewModels.Stream.StreamMediaViewModel Media
    {
        get
        {
            if (_media is null) _media = CreateMedia();
            return _media;
        }
    }

    /// <summary>
    /// A camera and mic view model whose mic changes reach a live stream or recording; the Stream
    /// page takes one without building a whole editor.
    /// </summary>
    internal static EvmeRen.ViewModels.Stream.StreamMediaViewModel CreateMedia()
    {
        // Both mic callbacks are attached before InitializeAsync starts.
        var media = new EvmeRen.ViewModels.Stream.StreamMediaViewModel();
        media.MicLiveToggleRequested = OnStageMicLiveToggle;
        media.MicVolumeLiveRequested = OnStageMicVolumeLive;
        media.InitializeAsync();
        return media;
    }

    /// <summary>
    /// Each service is tried in its own try block, so a failure with the stream does not stop the
    /// recording from being updated; each acts only while live or recording.
    /// </summary>
    private static void OnStageMicLiveToggle(bool on)
    {
        try
        {
            var s = App.Services?.GetService<SpeedrunStreamService>();
            if (s?.IsLive ?? false) s.SetMicEnabledLive(on);
        }
        catch { }
        try
        {
            var r = App.Services?.GetService<SpeedrunRecordingService>();
            if (r?.IsRecording ?? false) r.SetMicEnabledLive(on);
        }
        catch { }
    }

    private static void OnStageMicVolumeLive(double v)
    {
        // The volume is clamped to 0..1 before narrowing to float: 1.4 becomes 1f and -0.2 becomes
        // 0f.
        var clamped = (float)(v < 0d ? 0d : v > 1d ? 1d : v);
        try
        {
            var s = App.Services?.GetService<SpeedrunStreamService>();
            if (s?.IsLive ?? false) s.SetMicVolumeLive(clamped);
        }
        catch { }
        try
        {
            var r = App.Services?.GetService<SpeedrunRecordingService>();
            if (r?.IsRecording ?? false) r.SetMicVolumeLive(clamped);
        }
        catch { }
    }

    /// <summary>
    /// Starts in stream mode; IsSplitsMode is always its inverse.
    /// </summary>
    private bool _isStreamMode = true;
    public bool IsStreamMode
    {
        get => _isStreamMode;
        set
        {
            if (_isStreamMode == value) return;
            _isStreamMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsSplitsMode));
            // Entering stream mode touches StreamEditor, which creates it if needed, and starts
            // the library load again.
            if (value) StreamEditor.EnsureLibraryLoadedAsync();
        }
    }

    public bool IsSplitsMode
    {
        get => !_isStreamMode;
        // Only true acts, switching to splits mode; assigning false does nothing.
        set { if (value) IsStreamMode = false; }
    }
}
