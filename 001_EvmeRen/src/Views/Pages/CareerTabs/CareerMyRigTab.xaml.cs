/*
 * Shows the user's PC specs, leaderboard rank, benchmark and a shareable PC card on the career
 * profile. On first load it mounts the rig layout, copies the owner name from an ancestor's
 * CareerProfilePageViewModel and loads the photo. It then gathers specs on a worker thread and
 * hands them to MyRigViewModel. The rank watch runs only while the control is visible and stops on
 * unload. Benchmark and share-preview overlays are built once, mounted into OverlayHost and
 * reused. Sharing renders a PNG into _pendingCardPng, which the preview's copy request reads and
 * its close clears.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Controls;
using EvmeRen.Controls.Rig;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Rig;
using EvmeRen.Models.Rig;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using EvmeRen.Views.Dialogs;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Views.Pages.CareerTabs;

public partial class CareerMyRigTab : UserControl
{
    /// <summary>
    /// Bound as DataContext; specs, rank, photo and owner name all live here and are read by the
    /// card renderer.
    /// </summary>
    private readonly MyRigViewModel _vm = new();
    /// <summary>
    /// Set on the first Loaded so that later Loaded events, such as when the tab is re-added to the
    /// tree, don't gather specs or swap the layout again.
    /// </summary>
    private bool _read;
    /// <summary>
    /// True while a spec read is running (initial load or after a benchmark); sharing is refused
    /// while it is set.
    /// </summary>
    private bool _gathering;

    /// <summary>
    /// Set on mouse-down over the rank element and cleared on leave, so the click opens rankings
    /// only when the press began there and the pointer never left.
    /// </summary>
    private bool _rankPressStarted;
    /// <summary>
    /// Built on the first benchmark click and kept so the same instance and its Closed handler are
    /// reused.
    /// </summary>
    private BenchmarkOverlay? _benchmarkOverlay;
    private RigSharePreviewOverlay? _sharePreviewOverlay;

    /// <summary>
    /// PNG of the last rendered card, set just before the preview opens; cleared on render failure,
    /// on overlay failure and when the preview closes.
    /// </summary>
    private byte[]? _pendingCardPng;

    public CareerMyRigTab()
    {
        InitializeComponent();
        DataContext = _vm;
        Loaded += OnLoaded;
        IsVisibleChanged += OnRankVisibilityChanged;
        Unloaded += OnRankUnloaded;
    }

    private void OnRankVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
            _vm.StartRankWatch();
        else
            _vm.StopRankWatch();
    }

    private void OnRankUnloaded(object sender, RoutedEventArgs e) => _vm.StopRankWatch();

    /// <summary>
    /// Spec gathering runs on the thread pool so the UI stays responsive, and the result is applied
    /// through the dispatcher. Any failure is swallowed, which leaves the specs unloaded without a
    /// message.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_read) return;
        _read = true;

        LayoutHost.Content = new RigLayouts.RigLayoutFusion();

        ApplyOwnerName();

        _vm.LoadPhoto();

        try
        {
            _gathering = true;
            var specs = await Task.Run(() => new RigSpecsGatherer().Gather());
            await Dispatcher.InvokeAsync(() => _vm.Load(specs));
        }
        catch
        {
        }
        finally
        {
            // Cleared even on failure so that sharing is not blocked forever; HasSomethingToShare
            // then decides whether there is anything to share.
            _gathering = false;
        }
    }

    private void ApplyOwnerName()
    {
        try
        {
            // Climbs the visual parent first and falls back to the logical parent, so the walk can
            // continue past elements with no visual parent; the first ancestor whose DataContext
            // is the profile view model wins, and a null DisplayName becomes an empty string.
            for (FrameworkElement? f = this; f != null; f = (VisualTreeHelper.GetParent(f) as FrameworkElement) ?? LogicalTreeHelper.GetParent(f) as FrameworkElement)
            {
                if (f.DataContext is CareerProfilePageViewModel vm)
                {
                    _vm.OwnerName = vm.DisplayName ?? "";
                    return;
                }
            }
        }
        catch { }
    }

    private void OnLeaderboardRankClick(object sender, MouseButtonEventArgs e)
    {
        if (!_rankPressStarted)
            return;

        _rankPressStarted = false;
        try
        {
            // Marked handled so the click does not bubble on after opening the "best_rig"
            // rankings.
            e.Handled = true;
            (Application.Current?.MainWindow as MainWindow)?.OpenRankings("best_rig");
        }
        catch { }
    }

    private void OnLeaderboardRankPress(object sender, MouseButtonEventArgs e)
    {
        _rankPressStarted = true;
    }

    private void OnLeaderboardRankLeave(object sender, MouseEventArgs e)
    {
        _rankPressStarted = false;
    }

    private void OnBenchmarkClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_benchmarkOverlay == null)
            {
                var overlay = new BenchmarkOverlay();
                // If mounting fails the overlay is not cached, so the next click builds and mounts
                // a new one.
                if (!OverlayHost.Mount(overlay, 99030))
                {
                    DarkMessageBox.Show(
                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("The benchmark could not be opened. Please try again."),
                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("Benchmark"),
                        MessageBoxButton.OK,
                        MessageBoxImage.None);
                    return;
                }
                // Subscribed once, because the overlay is created once; each close starts a
                // fire-and-forget refresh.
                overlay.Closed += (_, __) => _ = RefreshAfterBenchmarkAsync();
                _benchmarkOverlay = overlay;
            }

            _benchmarkOverlay.Present();
        }
        catch { }
    }

    /// <summary>
    /// Re-reads the specs so a new benchmark result shows up, then refreshes the rank in its own
    /// try, so the rank still refreshes when gathering fails.
    /// </summary>
    private async Task RefreshAfterBenchmarkAsync()
    {
        try
        {
            _gathering = true;
            var specs = await Task.Run(() => new RigSpecsGatherer().Gather());
            await Dispatcher.InvokeAsync(() => _vm.Load(specs));
        }
        catch
        {
        }
        finally
        {
            _gathering = false;
        }

        try { await _vm.RefreshRankAsync(); }
        catch { }
    }

    private void OnShareRigClick(object sender, RoutedEventArgs e)
    {
        Cursor previous = Mouse.OverrideCursor;
        try
        {
            if (_gathering || !HasSomethingToShare())
            {
                DarkMessageBox.Show(
                    EvmeRen.Helpers.Localization.LocalizationManager.Tr("Still reading your PC. Try again in a moment."),
                    EvmeRen.Helpers.Localization.LocalizationManager.Tr("PC card"),
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
                return;
            }

            // Wait cursor during the synchronous render; the finally restores the previous
            // override rather than clearing it.
            Mouse.OverrideCursor = Cursors.Wait;
            var png = RigShareCardRenderer.Render(_vm);
            if (png == null || png.Length == 0)
            {
                // Dropped so that a later copy cannot pick up an older card.
                _pendingCardPng = null;
                DarkMessageBox.Show(
                    EvmeRen.Helpers.Localization.LocalizationManager.Tr("Your PC card could not be created. Please try again."),
                    EvmeRen.Helpers.Localization.LocalizationManager.Tr("PC card"),
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
                return;
            }

            _pendingCardPng = png;
            var overlay = EnsureSharePreviewOverlay();
            if (overlay == null)
            {
                _pendingCardPng = null;
                DarkMessageBox.Show(
                    EvmeRen.Helpers.Localization.LocalizationManager.Tr("Your PC card could not be created. Please try again."),
                    EvmeRen.Helpers.Localization.LocalizationManager.Tr("PC card"),
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
                return;
            }
            overlay.ShowForElement(ShareRigButton, DecodeForPreview(png));
        }
        catch { }
        finally
        {
            Mouse.OverrideCursor = previous;
        }
    }

    /// <summary>
    /// Runs when the preview asks to copy: it copies to the clipboard, then saves to the Pictures
    /// folder and inside the app. An exception stops the remaining steps, and flags keep what was
    /// reached. Example: copy fails, Pictures save returns null, app save succeeds, so the user
    /// sees "could not be copied, but it was saved".
    /// </summary>
    private void OnCopyRigCardClick(object? sender, EventArgs e)
    {
        var png = _pendingCardPng;
        if (png == null || png.Length == 0) return;

        bool copied = false;
        string? path = null;
        string? appPath = null;
        try
        {
            copied = RigShareCardRenderer.CopyToClipboard(png);

            // One timestamp is shared so both saved files are stamped with the same time.
            DateTime now = DateTime.Now;
            path = RigShareCardRenderer.Save(png, now);
            appPath = RigShareCardRenderer.SaveToApp(png, now);
        }
        catch { }

        // The preview is hidden whether or not the copy worked; the outcome is reported afterwards
        // as a toast or notification.
        try { _sharePreviewOverlay?.Hide(); } catch { }

        if (copied)
        {
            RigCardToastNotifier.ShowCopiedToClipboard(path != null);
        }
        else
        {
            string msg = path != null
                ? LocalizationManager.Tr("Your PC card could not be copied, but it was saved to your Pictures folder.")
                : appPath != null
                    ? LocalizationManager.Tr("Your PC card could not be copied, but it was saved.")
                    : LocalizationManager.Tr("Your PC card could not be copied. Please try again.");
            (Application.Current?.MainWindow as MainWindow)?.ShowNotificationText(msg);
        }
    }

    /// <summary>
    /// Returns the cached overlay, or mounts a new one and wires copy and close; on mount failure
    /// it returns null without caching, so the next share retries.
    /// </summary>
    private RigSharePreviewOverlay? EnsureSharePreviewOverlay()
    {
        try
        {
            if (_sharePreviewOverlay != null) return _sharePreviewOverlay;
            var overlay = new RigSharePreviewOverlay();
            if (!OverlayHost.Mount(overlay, 99028)) return null;
            overlay.CopyRequested += OnCopyRigCardClick;
            overlay.Closed += (_, __) => _pendingCardPng = null;
            _sharePreviewOverlay = overlay;
            return _sharePreviewOverlay;
        }
        catch { return null; }
    }

    /// <summary>
    /// True if a CPU name, a GPU name, at least one drive or a positive rig score is present; no
    /// specs or any exception gives false.
    /// </summary>
    private bool HasSomethingToShare()
    {
        try
        {
            var vm = _vm.Specs;
            if (vm == null) return false;
            return !string.IsNullOrWhiteSpace(vm.CpuName)
                || !string.IsNullOrWhiteSpace(vm.GpuName)
                || vm.Drives.Count > 0
                || vm.RigScore > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// OnLoad makes EndInit read the whole stream, so disposing the MemoryStream afterwards is
    /// fine; Freeze makes the bitmap immutable and usable across threads. Returns null when the
    /// bytes don't decode.
    /// </summary>
    private static BitmapImage? DecodeForPreview(byte[] png)
    {
        try
        {
            var img = new BitmapImage();
            using (var ms = new MemoryStream(png))
            {
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                img.StreamSource = ms;
                img.EndInit();
            }
            img.Freeze();
            return img;
        }
        catch { return null; }
    }
}
