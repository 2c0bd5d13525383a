using System;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.ViewModels.Speedrun;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Controls.Speedrun;

/// <summary>
/// Host for the live camera preview. It owns its view model unless a shared one
/// is handed in, keeps a 16:9 height, and wires the right-click camera menu.
/// </summary>
public partial class SpeedrunWebcamView : UserControl
{
    /// <summary>
    /// Replaced by UseSharedViewModel; from then on this control never disposes it.
    /// </summary>
    private SpeedrunWebcamViewModel _vm;
    private bool _shared;     // set by UseSharedViewModel — the owner disposes it

    public SpeedrunWebcamView()
    {
        InitializeComponent();
        _vm = new SpeedrunWebcamViewModel();
        DataContext = _vm;
    }

    /// <summary>Swap the embedded instance's own VM for one shared with another view
    /// so both render from the same pipeline. The previous own-VM is disposed.</summary>
    public void UseSharedViewModel(SpeedrunWebcamViewModel? shared)
    {
        // Passing null or the current VM is a no-op, so calling this twice cannot dispose the
        // shared instance.
        if (shared == null || ReferenceEquals(_vm, shared)) return;
        // Only a VM this control created is disposed; a VM that was already shared belongs to its
        // owner.
        try { if (!_shared) _vm.Dispose(); } catch { }
        _vm = shared;
        _shared = true;
        DataContext = _vm;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Height tracks Width at 16:9 — recompute once on load.
        ApplyAspect();
        // A shared VM is initialised/disposed by its owner, not here.
        if (_shared) return;
        // async void: exceptions are swallowed here because an unhandled one would reach the
        // dispatcher.
        try { await _vm.InitializeAsync(); }
        catch { /* discovery/playback fail in-state */ }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unloaded can fire while the host still shows the shared VM elsewhere, so only an owned
        // VM is released.
        if (_shared) return;
        try { _vm.Dispose(); } catch { }
    }

    /// <summary>Host pre-shutdown hook — releases the camera synchronously so its
    /// device handle is gone before the app tears down.</summary>
    public void Shutdown()
    {
        if (_shared) return;
        try { _vm.Dispose(); } catch { }
    }

    /// <summary>The right-click device list, exposed so a host can attach it.</summary>
    public System.Windows.Controls.ContextMenu? CameraMenu => CameraContextMenu;

    /// <summary>Height always tracks this control's Width at 16:9.</summary>
    private void OnSizeChanged(object sender, System.Windows.SizeChangedEventArgs e) => ApplyAspect();

    /// <summary>Height = Width × 9 ÷ 16. Run again on size change
    /// and on load (the load pass covers hosts that never resize).</summary>
    private void ApplyAspect()
    {
        double w = ActualWidth;
        // Before the first layout pass ActualWidth is 0; writing Height then would collapse the
        // control.
        if (w <= 0) return;
        // Example: a width of 1000 gives 1000 × 9 ÷ 16 = 562.5, which rounds to 562.
        double target = Math.Round(w * 9.0 / 16.0);
        // Only write when it actually differs — a pointless Height
        // assignment dirties layout.
        if (double.IsNaN(Height) || Math.Abs(Height - target) > 0.5) Height = target;
    }

    /// <summary>Right-click → enumerate cameras fresh, so one plugged in between
    /// opens shows up.</summary>
    private async void CameraMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Fires on every open, so the list is rebuilt each time rather than cached.
        try { await _vm.RefreshDevicesAsync(); } catch { /* enumeration fails in-state */ }
    }

    private void DeviceMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Each menu item's DataContext is the WebcamDevice it was generated for; other items are
        // ignored.
        if (sender is MenuItem mi && mi.DataContext is WebcamDevice device)
            _vm.SelectDevice(device);
    }
}
