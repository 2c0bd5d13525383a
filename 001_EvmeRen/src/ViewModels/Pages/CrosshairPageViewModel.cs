using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models.Crosshair;
using EvmeRen.Services.Career;
using EvmeRen.Services.Crosshair;
using EvmeRen.Services.Overlay;
using EvmeRen.Views.Dialogs;
using EvmeRen.Views.Windows;
using System.Windows.Threading;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// Backs the Crosshair Overlay page: a gallery of ready-made reticles, a small set of
/// customise knobs, and a library of the user's saved crosshairs.
///
/// <para>Two views one edit buffer. The gallery and the Customize panel edit the SAME
/// <see cref="EditingSpec"/> object, and the On-screen preview re-reads that object every time
/// <see cref="PreviewTick"/> advances. Picking a reticle seeds the buffer and lets you tweak
/// it; the tweak is what you see and what the overlay draws.</para>
///
/// <para>Persistence. Every knob change debounces a save into the ACTIVE saved crosshair, so a
/// tweak survives a restart; while you are on a gallery pick the active saved crosshair is only
/// written once a committed command copies the buffer in. The enable toggle writes through at
/// once, like every other switch.</para>
/// </summary>
public class CrosshairPageViewModel : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	protected void OnPropertyChanged([CallerMemberName] string? name = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	/// <summary>Category filter value meaning "show everything".</summary>
	public const string AllCategories = "All";

	private readonly CrosshairLibraryService? _library;
	private readonly CrosshairOverlayController? _overlay;

	public RelayCommand NewCrosshairCommand { get; }
	public RelayCommand SelectCrosshairCommand { get; }
	public RelayCommand AddReticleToLibraryCommand { get; }
	/// <summary>
	/// Each library command takes the saved crosshair id as its parameter; a null or blank id is
	/// ignored by the handler.
	/// </summary>
	public RelayCommand RenameCrosshairCommand { get; }
	public RelayCommand DuplicateCrosshairCommand { get; }
	public RelayCommand DeleteCrosshairCommand { get; }
	public RelayCommand SelectCategoryCommand { get; }
	public RelayCommand SelectColorCommand { get; }
	public RelayCommand PickCustomColorCommand { get; }
	public RelayCommand ResetCustomizeCommand { get; }
	public RelayCommand ChooseMonitorCommand { get; }

	public CrosshairPageViewModel()
	{
		try
		{
			// Services are resolved once; if either is missing, every library and overlay action
			// becomes a no-op through the null checks below.
			_library = App.Services?.GetService<CrosshairLibraryService>();
			_overlay = App.Services?.GetService<CrosshairOverlayController>();
		}
		catch { }

		// Commands.
		NewCrosshairCommand         = new RelayCommand(_ => NewCrosshair());
		SelectCrosshairCommand      = new RelayCommand(p => SelectCrosshair(p as string));
		AddReticleToLibraryCommand  = new RelayCommand(p => AddReticleToLibrary(p as string));
		RenameCrosshairCommand      = new RelayCommand(p => RenameCrosshair(p as string));
		DuplicateCrosshairCommand   = new RelayCommand(p => DuplicateCrosshair(p as string));
		DeleteCrosshairCommand      = new RelayCommand(p => DeleteCrosshair(p as string));
		SelectCategoryCommand       = new RelayCommand(p => SelectedCategory = p as string ?? AllCategories);
		SelectColorCommand          = new RelayCommand(p => SelectColor(p as string));
		PickCustomColorCommand      = new RelayCommand(_ => PickCustomColor());
		ResetCustomizeCommand       = new RelayCommand(_ => ResetCustomize());
		ChooseMonitorCommand        = new RelayCommand(p => ChooseMonitor(p));

		// The headline strings are bound from this page directly; one listener re-raises
		// them on a language change.
		LanguageChangeListener.Attach(this, () =>
		{
			// An empty property name tells WPF bindings that every property changed, which
			// re-reads all localised strings at once.
			OnPropertyChanged(string.Empty);
			// The guard line is built text rather than a bound key, so it has to be re-rendered in
			// the new language from the stored verdict.
			UpdateGuardStatus(_lastGuardVerdict);
		});

		BuildCategories();
		BuildGallery();
		ApplyFilter();
		ReloadLibrary();
		BuildMonitorOptions();

		// Raised after ReloadLibrary has already filled the list, so the first state was set by
		// its own notifications; this keeps the flags in step with later edits.
		SavedCrosshairs.CollectionChanged += (s, e) =>
		{
			OnPropertyChanged(nameof(HasItems));
			OnPropertyChanged(nameof(IsEmpty));
		};

		if (_library != null) _library.Changed += OnLibraryChanged;
		if (_overlay != null)
		{
			_overlay.GuardVerdictChanged += OnGuardVerdictChanged;
			// Seeds the guard line at once so a page opened mid-game shows the current reason
			// without waiting for the next verdict change.
			UpdateGuardStatus(_overlay.LastGuardVerdict);
		}

		// The shared enable/monitor writers can fire from the tray or another window while
		// this page is open - keep the displayed state in step.
		CrosshairPreferences.Changed += OnCrosshairPrefsChanged;
	}

	/// <summary>Stop tracking the library / guard service when the page goes away.</summary>
	public void Detach()
	{
		// A debounced Customize save still pending at the moment of navigation would be lost
		// when the dispatcher timer is destroyed - flush it so the last tweak is preserved.
		try
		{
			// IsEnabled is true only while a save is waiting out the debounce, so an idle page
			// writes nothing on leave.
			if (_saveTimer is not null && _saveTimer.IsEnabled)
			{
				_saveTimer.Stop();
				// PersistActive applies its own guards, so a pending tweak of a gallery pick is
				// still not written into the saved crosshair.
				PersistActive();
			}
		}
		catch { }

		// Unsubscribing matters because the library, overlay and preferences outlive the page;
		// without it they would keep this view-model alive and keep calling into it.
		if (_library != null) _library.Changed -= OnLibraryChanged;
		if (_overlay != null) _overlay.GuardVerdictChanged -= OnGuardVerdictChanged;
		try { CrosshairPreferences.Changed -= OnCrosshairPrefsChanged; } catch { }
	}

	/// <summary>
	/// Preferences can change on another thread or window, so the notifications are marshalled to
	/// the UI thread.
	/// </summary>
	private void OnCrosshairPrefsChanged() => RunOnUi(() =>
	{
		OnPropertyChanged(nameof(CrosshairEnabled));
		OnPropertyChanged(nameof(CrosshairEnabledLabel));
	});

	// ----------------------------------------------------------------------------------
	// Gallery
	// ----------------------------------------------------------------------------------

	/// <summary>Chip list: "All" followed by the catalogue categories.</summary>
	public ObservableCollection<CategoryChip> Categories { get; } = new();

	private string _selectedCategory = AllCategories;
	public string SelectedCategory
	{
		get => _selectedCategory;
		set
		{
			// Null or empty is ignored so the chip list never ends up with no selection; the
			// command passes AllCategories for a null parameter instead.
			if (_selectedCategory == value || string.IsNullOrEmpty(value)) return;
			_selectedCategory = value;
			// Chip flags are set here rather than bound, so exactly one chip is marked selected.
			foreach (var c in Categories) c.IsSelected = c.Name == value;
			OnPropertyChanged(nameof(SelectedCategory));
			ApplyFilter();
		}
	}

	private string _searchText = string.Empty;
	public string SearchText
	{
		get => _searchText;
		set
		{
			if (_searchText == value) return;
			_searchText = value;
			OnPropertyChanged(nameof(SearchText));
			ApplyFilter();
			SearchActivityReporter.Report("crosshair", _searchText);
		}
	}

	/// <summary>Every reticle as a tile, built once - filtering just picks a subset.</summary>
	private readonly System.Collections.Generic.List<ReticleTile> _allTiles = new();

	public ObservableCollection<ReticleTile> GalleryTiles { get; } = new();

	private void BuildCategories()
	{
		Categories.Clear();
		Categories.Add(new CategoryChip(AllCategories, isSelected: true));
		foreach (var name in ReticleCatalog.Categories) Categories.Add(new CategoryChip(name, false));
	}

	private void BuildGallery()
	{
		_allTiles.Clear();
		foreach (var def in ReticleCatalog.All)
		{
			// Each tile carries its own ready-made spec so the gallery shows that reticle's real
			// character. The tile's Id is its catalogue id and equals the spec's ReticleId.
			var spec = new CrosshairSpec();
			// Each tile gets its own spec object, so later edits of the shared buffer do not alter
			// what the tiles draw.
			ReticleSpecSeeder.Seed(spec, def);
			_allTiles.Add(new ReticleTile(def.Id, def.Name, def.Description, def.Category, spec));
		}
	}

	private void ApplyFilter()
	{
		GalleryTiles.Clear();
		var terms = SearchTerms.Parse(_searchText);
		foreach (var tile in _allTiles)
		{
			// A tile must pass both the category and the search terms to be listed.
			bool catOk = _selectedCategory == AllCategories || tile.Category == _selectedCategory;
			if (!catOk) continue;
			if (!terms.Matches(tile.Name, tile.Description))
				continue;
			GalleryTiles.Add(tile);
		}
		// The highlight follows the edit buffer's reticle, which may sit outside the list filters.
		OnPropertyChanged(nameof(SelectedReticleId));
	}

	// ----------------------------------------------------------------------------------
	// Saved crosshairs
	// ----------------------------------------------------------------------------------

	public ObservableCollection<SavedCrosshairRow> SavedCrosshairs { get; } = new();
	public bool HasItems => SavedCrosshairs.Count > 0;
	public bool IsEmpty => SavedCrosshairs.Count == 0;

	/// <summary>Rebuild the saved list from the library and adopt its active crosshair.</summary>
	private void ReloadLibrary()
	{
		if (_library == null) return;

		SavedCrosshairs.Clear();
		foreach (var saved in _library.All)
			SavedCrosshairs.Add(new SavedCrosshairRow(saved.Id, saved.Name, saved.Spec));

		OnPropertyChanged(nameof(HasItems));
		OnPropertyChanged(nameof(IsEmpty));

		var active = _library.Active;
		// While a gallery pick is on screen the buffer holds that pick, so it is not replaced here.
		if (active?.Spec != null && !_galleryEquipped)
		{
			// The flag must be set before EditingSpec and the knob notifications, because a
			// two-way binding that writes back during RaiseAllKnobs would otherwise reach Nudge
			// and queue a save of the value just loaded. The finally clears it even if a handler
			// throws.
			_suppressPersist = true;
			try
			{
				// Copy, never the library's own object - the buffer is mutated by every knob.
				EditingSpec = CrosshairLibraryService.CloneSpec(active.Spec);
				RaiseAllKnobs();
				PreviewTick++;
			}
			finally { _suppressPersist = false; }
		}
		RefreshEquipVisuals();
	}

	/// <summary>
	/// Show exactly one "equipped" thing at a time. Highlight the saved row only while a saved
	/// crosshair really is the one driving the sight; otherwise highlight the gallery tile the
	/// open spec was seeded from. Both flags hang off one helper so the two circles the user
	/// actually sees on screen cannot both claim equipped.
	/// </summary>
	private void RefreshEquipVisuals()
	{
		// Both ids fall back to empty so the ordinal comparisons below never get null.
		var activeId = _library?.Active?.Id ?? string.Empty;
		var specReticle = _editingSpec.ReticleId ?? string.Empty;

		foreach (var row in SavedCrosshairs)
			row.IsActive = !_galleryEquipped && string.Equals(row.Id, activeId, StringComparison.Ordinal);

		foreach (var tile in _allTiles)
			tile.IsEquipped = _galleryEquipped && string.Equals(tile.Id, specReticle, StringComparison.Ordinal);
	}

	private void OnLibraryChanged() => RunOnUi(ReloadLibrary);

	// ----------------------------------------------------------------------------------
	// The edit buffer - shared by the gallery and Customize
	// ----------------------------------------------------------------------------------

	private CrosshairSpec _editingSpec = new();

	/// <summary>The crosshair being designed. One object both tabs edit.</summary>
	public CrosshairSpec EditingSpec
	{
		get => _editingSpec;
		private set { _editingSpec = value; OnPropertyChanged(nameof(EditingSpec)); }
	}

	private int _previewTick;

	/// <summary>
	/// Bumped after any knob or reticle change so the on-screen preview re-reads
	/// <see cref="EditingSpec"/> and re-renders.
	/// </summary>
	public int PreviewTick
	{
		get => _previewTick;
		private set { _previewTick = value; OnPropertyChanged(nameof(PreviewTick)); }
	}

	/// <summary>Human name of the reticle feeding the preview and the on-screen mark.</summary>
	public string SelectedReticleName
		=> ReticleCatalog.ById(_editingSpec.ReticleId)?.Name ?? ReticleCatalog.Fallback.Name;

	// ----- guard line under the preview ------------------------------------------------

	private string _guardStatus = string.Empty;

	/// <summary>Why the mark is hidden for the current game, formatted for the page - empty when showing.</summary>
	public string GuardStatus
	{
		get => _guardStatus;
		private set
		{
			_guardStatus = value;
			OnPropertyChanged(nameof(GuardStatus));
			OnPropertyChanged(nameof(HasGuardStatus));
		}
	}

	/// <summary>Whether there is a "why it is hidden" line to show - drives the BooleanToVisibility.</summary>
	public bool HasGuardStatus => !string.IsNullOrEmpty(_guardStatus);

	private GuardVerdict? _lastGuardVerdict;

	/// <summary>
	/// Render the verdict for display. Names the protected game in plain words and, for a
	/// Tier-3 game that left the override enabled, says so.
	/// </summary>
	private void UpdateGuardStatus(GuardVerdict? verdict)
	{
		_lastGuardVerdict = verdict;
		// Any verdict that is missing, unguarded or has no title clears the line, which hides it
		// through HasGuardStatus.
		if (verdict == null || !verdict.IsGuarded || verdict.Title == null)
		{
			GuardStatus = string.Empty;
			return;
		}

		var basis = CrosshairGuardReasonText.Describe(verdict.Title);
		// The extra sentence is added only for a Tier3 verdict whose override is allowed; every
		// other guarded case shows the basis text alone.
		GuardStatus = verdict.Tier == GuardTier.Tier3 && CrosshairGuardService.IsOverrideAllowed(verdict)
			? $"{basis} {Tr("You have chosen to show it here anyway.")}"
			: basis;
	}

	private void OnGuardVerdictChanged(GuardVerdict verdict)
		=> RunOnUi(() => UpdateGuardStatus(verdict));

	/// <summary>
	/// Apply a knob change: bump the on-screen preview at once, push the spec to the overlay
	/// and debounce the save.
	/// </summary>
	private void Nudge()
	{
		PreviewTick++;
		// The preview is bumped even while loading from the library, but the overlay push and the
		// save are skipped so a reload does not write itself back.
		if (_suppressPersist) return;
		try { _overlay?.ApplySpec(_editingSpec); } catch { }
		QueueSave();
	}

	// ----- persistence -----------------------------------------------------------------

	/// <summary>
	/// Set while the view-model is copying the edit buffer in FROM the library,
	/// so those knob writes do not turn around and re-save the very thing just loaded.
	/// </summary>
	private bool _suppressPersist;

	/// <summary>
	/// True while the on-screen crosshair is a gallery pick; the active saved crosshair is not
	/// written on each tweak, so <see cref="RefreshEquipVisuals"/> must not claim it is still
	/// the equipped one. Cleared once a committed command copies the buffer into the library.
	/// </summary>
	private bool _galleryEquipped;

	private DispatcherTimer? _saveTimer;
	private const int SaveDebounceMs = 400;

	/// <summary>
	/// Debounce the write into the active saved crosshair, so a drag does not write the settings
	/// file a few dozen times a second.
	/// </summary>
	private void QueueSave()
	{
		// The same guards as PersistActive, so no timer is started when nothing could be written.
		if (_library == null || _suppressPersist) return;
		try
		{
			if (_saveTimer == null)
			{
				// Created once and reused; the tick stops the timer before saving so each burst of
				// changes writes once. It uses the application dispatcher when there is one, so it
				// ticks on the UI thread that owns the buffer.
				_saveTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(SaveDebounceMs), DispatcherPriority.Background,
					(s, e) =>
					{
						_saveTimer?.Stop();
						PersistActive();
					}, (System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher));
			}
			// Stop then Start restarts the interval, so a save fires only once no knob has moved
			// for the full debounce period. Example: ticks every 100 ms for two seconds give one
			// save about 400 ms after the last one.
			_saveTimer.Stop();
			_saveTimer.Start();
		}
		catch
		{
			// Last resort: write straight through rather than lose the change.
			PersistActive();
		}
	}

	/// <summary>Write the edit buffer into the active saved crosshair and save it.</summary>
	private void PersistActive()
	{
		if (_library == null || _suppressPersist) return;
		// The gallery and the active saved crosshair are two different things - do not overwrite
		// the saved one with a transient gallery pick until the user commits to it.
		if (_galleryEquipped) return;
		try
		{
			var active = _library.Active;
			if (active == null) return;
			active.Spec = CrosshairLibraryService.CloneSpec(_editingSpec);
			_library.Save(active);
		}
		catch { }
	}

	private static void RunOnUi(Action action)
	{
		try
		{
			var d = System.Windows.Application.Current?.Dispatcher;
			// With no application dispatcher the action runs on the calling thread.
			if (d == null) { action(); return; }
			// Runs inline on the UI thread so callers there see the effect at once; from other
			// threads it is queued with BeginInvoke and does not block the caller.
			if (d.CheckAccess()) action();
			else d.BeginInvoke(action);
		}
		catch { }
	}

	// ----- numeric knobs ---------------------------------------------------------------
	// Every setter clamps before writing, then nudges the preview - so a knob can never
	// be driven out of range, even by code.

	public double Thickness
	{
		get => _editingSpec.Thickness;
		set { _editingSpec.Thickness = Clamp(value, 0.5, 10.0); OnPropertyChanged(nameof(Thickness)); Nudge(); }
	}

	public double Length
	{
		get => _editingSpec.Length;
		set { _editingSpec.Length = Clamp(value, 1.0, 60.0); OnPropertyChanged(nameof(Length)); Nudge(); }
	}

	public double Gap
	{
		get => _editingSpec.Gap;
		set { _editingSpec.Gap = Clamp(value, 0.0, 40.0); OnPropertyChanged(nameof(Gap)); Nudge(); }
	}

	public bool OutlineEnabled
	{
		get => _editingSpec.OutlineEnabled;
		set { _editingSpec.OutlineEnabled = value; OnPropertyChanged(nameof(OutlineEnabled)); Nudge(); }
	}

	public double OutlineThickness
	{
		get => _editingSpec.OutlineThickness;
		set { _editingSpec.OutlineThickness = Clamp(value, 0.5, 5.0); OnPropertyChanged(nameof(OutlineThickness)); Nudge(); }
	}

	public double OutlineOpacity
	{
		get => _editingSpec.OutlineOpacity;
		set { _editingSpec.OutlineOpacity = Clamp(value, 0.0, 1.0); OnPropertyChanged(nameof(OutlineOpacity)); Nudge(); }
	}

	/// <summary>
	/// Fade of the <b>whole</b> reticle - bars, dot and outline together.
	/// </summary>
	public double SpecOpacity
	{
		get => _editingSpec.Opacity;
		set { _editingSpec.Opacity = Clamp(value, 0.05, 1.0); OnPropertyChanged(nameof(SpecOpacity)); Nudge(); }
	}

	public bool DotEnabled
	{
		get => _editingSpec.DotEnabled;
		set { _editingSpec.DotEnabled = value; OnPropertyChanged(nameof(DotEnabled)); Nudge(); }
	}

	public double DotSize
	{
		get => _editingSpec.DotSize;
		set { _editingSpec.DotSize = Clamp(value, 0.5, 12.0); OnPropertyChanged(nameof(DotSize)); Nudge(); }
	}

	public double Rotation
	{
		get => _editingSpec.Rotation;
		set
		{
			// C# remainder keeps the sign of the dividend, so a negative angle comes out negative
			// here and the next line lifts it into range. Example: -30 % 360 is -30, which becomes
			// 330; 725 becomes 5. The stored rotation is always in [0, 360).
			double r = value % 360.0;
			if (r < 0) r += 360.0;
			_editingSpec.Rotation = r;
			OnPropertyChanged(nameof(Rotation));
			Nudge();
		}
	}

	public double SpecScale
	{
		get => _editingSpec.Scale;
		set { _editingSpec.Scale = Clamp(value, 0.25, 4.0); OnPropertyChanged(nameof(SpecScale)); Nudge(); }
	}

	// ----- color -----------------------------------------------------------------------

	public ObservableCollection<ColorPreset> ColorPresets { get; } = new()
	{
		new ColorPreset("Green", "#FF00FF00"),
		new ColorPreset("Cyan", "#FF00FFFF"),
		new ColorPreset("Yellow", "#FFFFFF00"),
		new ColorPreset("Magenta", "#FFFF00FF"),
		new ColorPreset("Red", "#FFFF0000"),
		new ColorPreset("Orange", "#FFFF8000"),
		new ColorPreset("Sky Blue", "#FF0080FF"),
		new ColorPreset("White", "#FFFFFFFF"),
	};

	public string PrimaryColorHex
	{
		get => _editingSpec.PrimaryColorHex;
		set { _editingSpec.PrimaryColorHex = value; OnPropertyChanged(nameof(PrimaryColorHex)); Nudge(); }
	}

	public string SecondaryColorHex
	{
		get => _editingSpec.SecondaryColorHex;
		set { _editingSpec.SecondaryColorHex = value; OnPropertyChanged(nameof(SecondaryColorHex)); Nudge(); }
	}

	public string OutlineColorHex
	{
		get => _editingSpec.OutlineColorHex;
		set { _editingSpec.OutlineColorHex = value; OnPropertyChanged(nameof(OutlineColorHex)); Nudge(); }
	}

	public double GradientAngle
	{
		get => _editingSpec.GradientAngle;
		// Wrap at a full turn.
		set { _editingSpec.GradientAngle = value % 360.0; OnPropertyChanged(nameof(GradientAngle)); Nudge(); }
	}

	public double CycleSeconds
	{
		get => _editingSpec.CycleSeconds;
		set { _editingSpec.CycleSeconds = Clamp(value, 1.0, 30.0); OnPropertyChanged(nameof(CycleSeconds)); Nudge(); }
	}

	/// <summary>Radio-style selector backing the colour-mode buttons.</summary>
	public string SelectedColorMode
	{
		get => _editingSpec.ColorMode.ToString();
		set
		{
			// Any unknown text falls back to Solid, so the mode is always one of the three values.
			var mode = value switch
			{
				"LinearGradient" => CrosshairColorMode.LinearGradient,
				"AnimatedCycle"  => CrosshairColorMode.AnimatedCycle,
				_                => CrosshairColorMode.Solid,
			};
			// Re-selecting the current mode returns early so it does not bump the preview or queue
			// a save.
			if (_editingSpec.ColorMode == mode) return;
			_editingSpec.ColorMode = mode;
			OnPropertyChanged(nameof(SelectedColorMode));
			OnPropertyChanged(nameof(IsGradientMode));
			OnPropertyChanged(nameof(IsAnimatedMode));
			Nudge();
		}
	}

	/// <summary>
	/// Gradient mode covers both the linear and animated modes, since both use the secondary
	/// colour.
	/// </summary>
	public bool IsGradientMode => _editingSpec.ColorMode != CrosshairColorMode.Solid;
	public bool IsAnimatedMode => _editingSpec.ColorMode == CrosshairColorMode.AnimatedCycle;

	// ----- overlay preferences ---------------------------------------------------------

	public bool CrosshairEnabled
	{
		get => CrosshairPreferences.Enabled;
		set
		{
			// Same-value writes are skipped so setting the shared preference does not fire its
			// Changed event again.
			if (CrosshairPreferences.Enabled == value) return;
			CrosshairPreferences.Enabled = value;
			OnPropertyChanged(nameof(CrosshairEnabled));
			OnPropertyChanged(nameof(CrosshairEnabledLabel));
		}
	}

	/// <summary>
	/// Human word for the enable state, for the chip on the page header.
	/// </summary>
	public string CrosshairEnabledLabel => CrosshairPreferences.Enabled ? Tr("On") : Tr("Off");

	public bool GameOnly
	{
		get => CrosshairPreferences.GameOnly;
		set { if (CrosshairPreferences.GameOnly != value) { CrosshairPreferences.GameOnly = value; OnPropertyChanged(nameof(GameOnly)); } }
	}

	public bool FollowCursorMonitor
	{
		get => CrosshairPreferences.FollowCursorMonitor;
		set
		{
			if (CrosshairPreferences.FollowCursorMonitor == value) return;
			CrosshairPreferences.FollowCursorMonitor = value;
			OnPropertyChanged(nameof(FollowCursorMonitor));
			OnPropertyChanged(nameof(MonitorPickerEnabled));
			OnPropertyChanged(nameof(CanClickMonitors));
		}
	}

	public bool ShowOnAllMonitors
	{
		get => CrosshairPreferences.ShowOnAllMonitors;
		set
		{
			if (CrosshairPreferences.ShowOnAllMonitors == value) return;
			CrosshairPreferences.ShowOnAllMonitors = value;
			OnPropertyChanged(nameof(ShowOnAllMonitors));
			OnPropertyChanged(nameof(MonitorPickerEnabled));
			OnPropertyChanged(nameof(CanClickMonitors));
		}
	}

	/// <summary>The screens of the current display layout, for the monitor map.</summary>
	public ObservableCollection<MonitorOption> Monitors { get; } = new();

	/// <summary>
	/// The map is a control like any other - it is dimmed and locked while a mode it
	/// overrides is on, so the user can see immediately why picking a screen does nothing
	/// rather than discovering that the crosshair ignored the click.
	/// </summary>
	public bool MonitorPickerEnabled => !CrosshairPreferences.ShowOnAllMonitors
		&& !CrosshairPreferences.FollowCursorMonitor;

	public bool HasMultipleMonitors => Monitors.Count > 1;

	/// <summary>
	/// Whether the screens themselves should respond to a click. Stricter than
	/// <see cref="MonitorPickerEnabled"/>: one screen has nothing to choose between.
	/// Kept separate so the page can dim the map with the mode toggles, independently of
	/// whether a click would be meaningful.
	/// </summary>
	public bool CanClickMonitors => HasMultipleMonitors && MonitorPickerEnabled;

	/// <summary>
	/// Refresh the monitor map from the current display layout. Each caption is built here
	/// from one format string.
	/// </summary>
	public void BuildMonitorOptions()
	{
		Monitors.Clear();
		var apps = GameWindowProbe.GetAllMonitors();
		int chosen = CrosshairPreferences.ChosenMonitorIndex;
		// The option index is the position in this enumeration, and ChosenMonitorIndex is matched
		// against it, not against the Windows display number shown in the caption.
		for (int i = 0; i < apps.Count; i++)
		{
			var m = apps[i];
			string caption = string.Format(System.Globalization.CultureInfo.CurrentCulture,
				"{0} {1}  ({2}x{3})", Tr("Display"), m.WindowsNumber,
				(int)m.WorkArea.Width, (int)m.WorkArea.Height);
			if (m.IsPrimary) caption += "  " + Tr("(primary)");
			Monitors.Add(new MonitorOption(i, m.WindowsNumber, m.IsPrimary, caption, i == chosen));
		}
		OnPropertyChanged(nameof(HasMultipleMonitors));
		OnPropertyChanged(nameof(CanClickMonitors));
	}

	private void ChooseMonitor(object? indexParam)
	{
		// Store the picked screen and move the selection highlight to it.
		if (indexParam == null) return;
		// The parameter may come as a number or as a string from markup, so it is parsed from its
		// text form; anything that is not an integer is ignored.
		if (!int.TryParse(indexParam.ToString(), out int index)) return;
		CrosshairPreferences.ChosenMonitorIndex = index;
		// Only the highlight moves; the list is not rebuilt, so captions stay as they were.
		foreach (var mo in Monitors) mo.IsSelected = mo.Index == index;
	}

	// ----- search / selection ----------------------------------------------------------

	/// <summary>
	/// The gallery's single-selection state. The tile ids are the catalogue ids, which
	/// equal the active <see cref="CrosshairSpec.ReticleId"/> when they match.
	/// </summary>
	public string SelectedReticleId
	{
		get => _editingSpec.ReticleId;
		set
		{
			// Blank ids and the current reticle are ignored, so a list re-selecting the same tile
			// does not reseed and discard the user's tweaks.
			if (string.IsNullOrWhiteSpace(value) || value == _editingSpec.ReticleId) return;
			SelectReticle(value);
		}
	}

	// ----- commands --------------------------------------------------------------------

	/// <summary>Preset swatch: set the primary colour, keeping the rest of the look.</summary>
	private void SelectColor(string? hex)
	{
		if (string.IsNullOrWhiteSpace(hex)) return;
		PrimaryColorHex = hex;
	}

	/// <summary>Click a gallery tile: make it the reticle under edit and preview it.</summary>
	private void SelectReticle(string? id)
	{
		if (string.IsNullOrWhiteSpace(id)) return;
		var def = ReticleCatalog.ById(id);
		if (def == null) return;

		// Seeding writes into the existing buffer object rather than replacing it, so EditingSpec
		// keeps the same reference and only the knob notifications and preview tick announce the
		// change.
		ReticleSpecSeeder.Seed(_editingSpec, def);

		RaiseAllKnobs();
		OnPropertyChanged(nameof(SelectedReticleName));
		// Set before RefreshEquipVisuals so the highlight moves from the saved row to this tile,
		// and before Nudge so the debounced save skips the active saved crosshair.
		_galleryEquipped = true;
		RefreshEquipVisuals();
		Nudge();
	}

	/// <summary>
	/// Put the edit buffer back to the reticle's own seeded look - abandon every customise
	/// change and start from the reticle.
	/// </summary>
	private void ResetCustomize()
	{
		// An id not in the catalogue resets to the fallback reticle, so the command always
		// produces a seeded look.
		var def = ReticleCatalog.ById(_editingSpec.ReticleId) ?? ReticleCatalog.Fallback;
		ReticleSpecSeeder.Seed(_editingSpec, def);
		RaiseAllKnobs();
		Nudge();
	}

	/// <summary>Tell every two-way knob to re-read the buffer after a whole-spec reseed.</summary>
	private void RaiseAllKnobs()
	{
		OnPropertyChanged(nameof(Thickness));
		OnPropertyChanged(nameof(Length));
		OnPropertyChanged(nameof(Gap));
		OnPropertyChanged(nameof(OutlineEnabled));
		OnPropertyChanged(nameof(OutlineThickness));
		OnPropertyChanged(nameof(OutlineOpacity));
		OnPropertyChanged(nameof(SpecOpacity));
		OnPropertyChanged(nameof(DotEnabled));
		OnPropertyChanged(nameof(DotSize));
		OnPropertyChanged(nameof(Rotation));
		OnPropertyChanged(nameof(SpecScale));
		OnPropertyChanged(nameof(PrimaryColorHex));
		OnPropertyChanged(nameof(SecondaryColorHex));
		OnPropertyChanged(nameof(OutlineColorHex));
		OnPropertyChanged(nameof(GradientAngle));
		OnPropertyChanged(nameof(CycleSeconds));
		OnPropertyChanged(nameof(SelectedColorMode));
		OnPropertyChanged(nameof(IsGradientMode));
		OnPropertyChanged(nameof(IsAnimatedMode));
		OnPropertyChanged(nameof(IsSolidMode));
		OnPropertyChanged(nameof(IsLinearMode));
		OnPropertyChanged(nameof(IsCycleMode));
		OnPropertyChanged(nameof(SelectedReticleId));
		OnPropertyChanged(nameof(SelectedReticleName));
	}

	/// <summary>
	/// Radio bindings. <see cref="System.Windows.Controls.Primitives.ToggleButton.IsChecked"/> is
	/// bidirectional and writes back through a TwoWay binding, so each mode needs its own non-null
	/// property: the setter ignores <c>false</c> (which is half of toggling every OTHER radio off)
	/// and routes <c>true</c> through the existing string setter.
	/// </summary>
	public bool IsSolidMode
	{
		get => _editingSpec.ColorMode == CrosshairColorMode.Solid;
		// Only true is acted on: when the user picks another radio, WPF writes false here and that
		// must not reset the mode.
		set { if (value) SelectedColorMode = "Solid"; }
	}

	/// <inheritdoc cref="IsSolidMode"/>
	public bool IsLinearMode
	{
		get => _editingSpec.ColorMode == CrosshairColorMode.LinearGradient;
		set { if (value) SelectedColorMode = "LinearGradient"; }
	}

	/// <inheritdoc cref="IsSolidMode"/>
	public bool IsCycleMode
	{
		get => _editingSpec.ColorMode == CrosshairColorMode.AnimatedCycle;
		set { if (value) SelectedColorMode = "AnimatedCycle"; }
	}

	private static double Clamp(double v, double min, double max)
	{
		// NaN and infinities would pass both comparisons below unchanged or pin to one end, so
		// they are mapped to the minimum first. Example: Clamp(NaN, 0.5, 10.0) gives 0.5, and
		// Clamp(12, 0.5, 10.0) gives 10.
		if (double.IsNaN(v) || double.IsInfinity(v)) return min;
		return v < min ? min : (v > max ? max : v);
	}

	// ----------------------------------------------------------------------------------
	// Saved library actions
	// ----------------------------------------------------------------------------------

	/// <summary>Save the CURRENT spec as a new crosshair under a name the user picks.</summary>
	private void NewCrosshair()
	{
		if (_library == null) return;
		var name = PromptForName(Tr("Name your new crosshair"), Tr("New Crosshair"));
		if (name is null) return;
		// Copy the buffer itself - not a re-seed from the catalogue - so a crosshair built by
		// tweaking a reticle through Customize is exactly what gets saved.
		var spec = CrosshairLibraryService.CloneSpec(_editingSpec);
		// Cleared before Create so that the library's Changed event, which reloads the page,
		// already sees the buffer as committed and highlights the saved row.
		_galleryEquipped = false;
		_library.Create(name, spec);
	}

	/// <summary>Equip a saved crosshair: its settings load and the overlay redraws.</summary>
	private void SelectCrosshair(string? id)
	{
		if (_library == null || string.IsNullOrWhiteSpace(id)) return;
		// Cleared before SetActive for the same reason: the reload triggered by the library
		// highlights the newly active saved row, not a gallery tile.
		_galleryEquipped = false;
		_library.SetActive(id);
	}

	/// <summary>
	/// Add a gallery reticle to the library, freshly seeded from its catalogue entry and
	/// named after the reticle.
	/// </summary>
	private void AddReticleToLibrary(string? reticleId)
	{
		if (_library == null || string.IsNullOrWhiteSpace(reticleId)) return;
		var def = ReticleCatalog.ById(reticleId);
		if (def == null) return;

		var spec = new CrosshairSpec();
		// A fresh spec from the catalogue rather than a copy of the buffer, so the saved entry has
		// the reticle's own look whatever is being tweaked.
		ReticleSpecSeeder.Seed(spec, def);
		_galleryEquipped = false;
		_library.Create(def.Name, spec);
	}

	private void RenameCrosshair(string? id)
	{
		if (_library == null || string.IsNullOrWhiteSpace(id)) return;
		// The current name is read from the row to prefill the dialog; an id not in the list does
		// nothing.
		var row = SavedCrosshairs.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));
		if (row == null) return;

		var name = PromptForName(Tr("Rename this crosshair"), row.Name);
		if (name is null) return;
		_library.Rename(id, name);
	}

	private void DuplicateCrosshair(string? id)
	{
		if (_library == null || string.IsNullOrWhiteSpace(id)) return;
		_galleryEquipped = false;
		_library.Duplicate(id);
	}

	private void DeleteCrosshair(string? id)
	{
		if (_library == null || string.IsNullOrWhiteSpace(id)) return;
		var row = SavedCrosshairs.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));
		if (row == null) return;

		// The last saved crosshair must not be deletable; say so in a short dialog rather
		// than doing nothing.
		if (SavedCrosshairs.Count <= 1)
		{
			DarkMessageBox.Show(
				Tr("This is your last crosshair, so it cannot be deleted. Make another one first, then delete this."),
				Tr("Keep at least one crosshair"), System.Windows.MessageBoxButton.OK,
				System.Windows.MessageBoxImage.Information);
			return;
		}

		var r = DarkMessageBox.Show(
			$"{Tr("Delete this crosshair? This cannot be undone.")}",
			Tr("Delete crosshair"), System.Windows.MessageBoxButton.YesNo,
			System.Windows.MessageBoxImage.Question);
		// Anything but Yes, including closing the box, keeps the crosshair.
		if (r != System.Windows.MessageBoxResult.Yes) return;
		_galleryEquipped = false;
		_library.Delete(id);
	}

	// ----- dialogs ---------------------------------------------------------------------

	/// <summary>Open the full colour picker for the primary colour.</summary>
	private void PickCustomColor()
	{
		try
		{
			var current = ParseHex(PrimaryColorHex);
			var dialog = new CustomColorDialog(current) { Owner = ActiveWindow() };
			dialog.ShowDialog();
			// Cancel leaves the primary colour as it was and does not nudge the preview.
			if (!dialog.Confirmed) return; // Cancel / Esc / title-bar X - no change

			var c = dialog.SelectedColor;
			// Main-app hex form is #AARRGGBB.
			PrimaryColorHex = $"#FF{c.R:X2}{c.G:X2}{c.B:X2}";
		}
		catch { }
	}

	/// <summary>
	/// One-field naming modal. Returns the trimmed name, or <c>null</c> when the user
	/// cancels or leaves the name blank - the caller does nothing in either case, so a
	/// dismissed dialog can never create a nameless crosshair.
	/// </summary>
	private static string? PromptForName(string title, string current)
	{
		try
		{
			var dialog = new TextInputDialog(title, Tr("Crosshair name"), current) { Owner = ActiveWindow() };
			// A cancelled or closed dialog returns null without a message; only a blank confirmed
			// name gets the hint box.
			if (dialog.ShowDialog() != true) return null;
			var name = dialog.InputValue ?? string.Empty;
			if (string.IsNullOrWhiteSpace(name))
			{
				DarkMessageBox.Show(Tr("Please give your crosshair a name."), Tr("Name needed"),
					System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
				return null;
			}
			// Trimmed only after the blank check, so "  A  " is saved as "A" and "   " is refused.
			return name.Trim();
		}
		catch
		{
			return null;
		}
	}

	/// <summary>The foreground app window, used to keep dialogs centred on it.</summary>
	private static System.Windows.Window? ActiveWindow()
	{
		try
		{
			var app = System.Windows.Application.Current;
			if (app == null) return null;
			foreach (System.Windows.Window w in app.Windows)
				if (w.IsActive) return w;
			return app.MainWindow;
		}
		catch { return null; }
	}

	private static System.Windows.Media.Color ParseHex(string hex)
	{
		try
		{
			// A blank hex falls back to opaque green, and an unparseable one lands on the same
			// green below, so the colour dialog always opens with a valid colour.
			var obj = System.Windows.Media.ColorConverter.ConvertFromString(
				string.IsNullOrWhiteSpace(hex) ? "#FF00FF00" : hex);
			if (obj is System.Windows.Media.Color c) return c;
		}
		catch { }
		return System.Windows.Media.Color.FromRgb(0, 255, 0);
	}

	private static string Tr(string s) => LocalizationManager.Tr(s);
}
