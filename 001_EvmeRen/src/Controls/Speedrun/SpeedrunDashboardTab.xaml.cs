/*
 * Shows the game window inside the dashboard tab through a DWM thumbnail drawn onto the main
 * window, and exposes the tab's manual record command to the global record hotkey. The tab binds
 * to its view model on DataContextChanged or, failing that, on Loaded, then listens for gold
 * splits and for changes to the container and window handles. UpdateMirror runs on load,
 * visibility, scroll and stage-size changes, on main-window moves, resizes, state changes and
 * activation, and on those view model changes. Each run either unregisters the thumbnail or
 * registers it and places it over the stage host.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Win32;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.Controls.Speedrun;

/// <summary>
/// Dashboard tab with a DWM-mirror stage that follows the tab layout and
/// shows the game window while the container is open.
/// </summary>
public partial class SpeedrunDashboardTab : UserControl, IRecordHotkeySurface
{
    private SpeedrunDashboardViewModel? _vm;
    /// <summary>
    /// Set once the main window events are hooked; those handlers are never removed, so this flag
    /// keeps repeated calls from stacking them.
    /// </summary>
    private bool _mainWindowHooked;

    private void InitRecordHotkey()
    {
        RefreshRecordHotkeyHint();

        // Registration happens on every Loaded, so a tab that is unloaded and re-hosted is routed
        // to again.
        Loaded += (_, __) =>
        {
            RecordHotkeyRouter.Register(this);
            // Unsubscribing first keeps repeated Loaded events from adding the handler twice.
            RecordHotkeyPreferences.Changed -= OnRecordHotkeyPrefsChanged;
            RecordHotkeyPreferences.Changed += OnRecordHotkeyPrefsChanged;
            RefreshRecordHotkeyHint();
        };

        Unloaded += (_, __) =>
        {
            RecordHotkeyPreferences.Changed -= OnRecordHotkeyPrefsChanged;
            // While a recording is running the tab stays registered, so the hotkey can still reach
            // it after it is unloaded.
            if (!IsRecordingNow)
                RecordHotkeyRouter.Unregister(this);
        };

        Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, RefreshRecordHotkeyHint);
    }

    private void OnRecordHotkeyPrefsChanged()
    {
        // Preference changes may be raised off the UI thread; the hint is then updated through the
        // dispatcher.
        if (Dispatcher.CheckAccess())
            RefreshRecordHotkeyHint();
        else
        {
            try { Dispatcher.BeginInvoke(new Action(RefreshRecordHotkeyHint)); }
            catch { /* ignore */ }
        }
    }

    private void RefreshRecordHotkeyHint()
    {
        try
        {
            if (RecordHotkeyHint == null) return;
            var combo = Helpers.SpeedrunHotkeyText.Describe(
                RecordHotkeyPreferences.ShortcutModifiers,
                RecordHotkeyPreferences.ShortcutVk);
            RecordHotkeyHint.Text = string.Format(
                Helpers.Localization.LocalizationManager.Tr("Hotkey: {0}"),
                combo);
        }
        catch { /* non-critical */ }
    }

    /// <summary>
    /// The router treats the tab as a hotkey target only while it is visible.
    /// </summary>
    public bool IsRecordActive => IsVisible;

    public bool IsRecordingNow => _vm?.IsRecording == true;

    public void ToggleRecord()
    {
        try
        {
            // The command runs only when the view model exists and the command can execute, so a
            // null view model does nothing.
            var cmd = _vm?.ManualRecordCommand;
            if (cmd != null && cmd.CanExecute(null))
                cmd.Execute(null);
        }
        catch { /* ignore */ }
    }

    private readonly DwmThumbnail _mirror = new();

    public SpeedrunDashboardTab()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) =>
        {
            // Binds here only if DataContextChanged has not already done so, which avoids
            // subscribing twice.
            if (_vm == null && DataContext is SpeedrunDashboardViewModel vm)
            {
                _vm = vm;
                _vm.GoldAchieved += OnGoldAchieved;
                _vm.PropertyChanged += OnVmPropertyChanged;
            }
            UpdateMirror();
        };
        IsVisibleChanged += (_, _) => UpdateMirror();
        Unloaded += (_, _) =>
        {
            // During a recording the view model stays attached so recording state is kept; the
            // thumbnail is dropped either way.
            if (!IsRecordingNow)
                Detach();
            _mirror.Unregister();
        };
        InitRecordHotkey();
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // Old handlers are removed before binding the new view model; a non-dashboard context
        // leaves the tab unbound and the mirror hidden.
        Detach();
        if (e.NewValue is SpeedrunDashboardViewModel vm)
        {
            _vm = vm;
            _vm.GoldAchieved += OnGoldAchieved;
            _vm.PropertyChanged += OnVmPropertyChanged;
        }
        UpdateMirror();
    }

    private void Detach()
    {
        if (_vm != null)
        {
            _vm.GoldAchieved -= OnGoldAchieved;
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm = null;
        }
    }

    private void OnGoldAchieved()
    {
        // The pulse is queued on the UI thread because it touches the SobTile element.
        Dispatcher.BeginInvoke(new Action(() => SpeedrunMotion.Pulse(SobTile)));
    }

    private void ArmContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu cm) return;
        // The first menu item is the arm submenu, rebuilt on every open so it lists the current
        // categories.
        if (cm.Items.Count == 0 || cm.Items[0] is not MenuItem arm) return;

        arm.Items.Clear();
        var vm = _vm;
        if (vm == null || vm.Categories.Count == 0)
        {
            arm.Items.Add(new MenuItem
            {
                Header = Helpers.Localization.LocalizationManager.Instance["Speedrun_Arm_NoSplitSets"],
                IsEnabled = false
            });
            return;
        }

        foreach (var category in vm.Categories)
        {
            // A separate local for each iteration is what the click handler stores and later
            // assigns.
            var captured = category;
            var label = string.IsNullOrWhiteSpace(category.Name)
                ? category.Id
                : category.Name;
            var item = new MenuItem
            {
                Header = label.ToUpperInvariant(),
                IsChecked = ReferenceEquals(category, vm.SelectedCategory)
            };
            item.Click += (_, _) =>
            {
                vm.SelectedCategory = captured;
            };
            arm.Items.Add(item);
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three properties change whether or where the game is mirrored, so other
        // changes are ignored.
        if (e.PropertyName is nameof(SpeedrunDashboardViewModel.IsContainerOpen)
            or nameof(SpeedrunDashboardViewModel.ContainerWindowHandle)
            or nameof(SpeedrunDashboardViewModel.GameWindowHandle))
        {
            if (Dispatcher.CheckAccess())
                UpdateMirror();
            else
            {
                _ = Dispatcher.BeginInvoke(new Action(UpdateMirror));
            }
        }
    }

    private void RootScroll_ScrollChanged(object sender, ScrollChangedEventArgs e) => UpdateMirror();

    private void StageMirrorHost_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateMirror();

    private void UpdateMirror()
    {
        try
        {
            HookMainWindow();
            var app = Application.Current;
            var main = app?.MainWindow;
            if (main == null || StageMirrorHost == null || _vm == null)
            {
                _mirror.Unregister();
                return;
            }

            var game = _vm.GameWindowHandle;
            // The mirror is shown only with the container open, a game handle, a visible tab and a
            // stage at least 40 by 40.
            if (!_vm.IsContainerOpen || game == IntPtr.Zero || !IsVisible ||
                StageMirrorHost.ActualWidth < 40 || StageMirrorHost.ActualHeight < 40)
            {
                _mirror.Unregister();
                return;
            }

            var dest = new WindowInteropHelper(main).Handle;
            if (dest == IntPtr.Zero)
            {
                _mirror.Unregister();
                return;
            }

            // If registration fails, the method returns without touching any existing thumbnail.
            if (!_mirror.Register(dest, game))
                return;

            // Convert host bounds (screen DIPs) to main-client offsets.
            var topLeft = StageMirrorHost.PointToScreen(new Point(0, 0));
            var bottomRight = StageMirrorHost.PointToScreen(
                new Point(StageMirrorHost.ActualWidth, StageMirrorHost.ActualHeight));
            var mainOrigin = main.PointToScreen(new Point(0, 0));

            // Offsets are relative to the main window's client origin; a host at screen (300, 200)
            // with the main origin at (100, 50) gives x 200 and y 150.
            int x = (int)Math.Round(topLeft.X - mainOrigin.X);
            int y = (int)Math.Round(topLeft.Y - mainOrigin.Y);
            // Width and height come from the two converted corners, so scaling applied by
            // PointToScreen is included.
            int w = (int)Math.Round(bottomRight.X - topLeft.X);
            int h = (int)Math.Round(bottomRight.Y - topLeft.Y);
            _mirror.SetDestination(x, y, w, h, visible: true);
        }
        catch
        {
            // non-critical
        }
    }

    private void HookMainWindow()
    {
        if (_mainWindowHooked) return;
        var window = Application.Current?.MainWindow;
        if (window == null) return;
        // These lambdas keep the mirror aligned when the main window moves, resizes, minimises or
        // regains focus.
        window.LocationChanged += (_, _) => UpdateMirror();
        window.SizeChanged += (_, _) => UpdateMirror();
        window.StateChanged += (_, _) => UpdateMirror();
        window.Activated += (_, _) => UpdateMirror();
        _mainWindowHooked = true;
    }
}
