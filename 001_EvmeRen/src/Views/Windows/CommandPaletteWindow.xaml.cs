using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models;
using EvmeRen.Models.Input;
using EvmeRen.Services.Core;
using EvmeRen.ViewModels;

namespace EvmeRen.Views.Windows;

/// <summary>
/// The command palette. It lists matching library games and commands from
/// <see cref="CommandPaletteViewModel"/> in one ranked list.
///
/// A focus-taking toolbox window that is created on demand and centred on the launcher
/// window.
/// </summary>
public partial class CommandPaletteWindow : Window
{
    /// <summary>
    /// Holds the one open palette. ToggleInstance opens or closes it, and OnClosed clears it.
    /// </summary>
    private static CommandPaletteWindow? _instance;

    private CommandPaletteViewModel? _vm;
    private bool _closing;
    private bool _loaded;

    /// <summary>
    /// Open the palette if it is closed, close it if open.
    /// </summary>
    public static void ToggleInstance(IEnumerable<GameData> games, Action<GameData> onLaunch, Action<string> onRun)
    {
        // If construction or Show throws, the catch drops the half-built instance so the next
        // toggle can try again.
        try
        {
            // A second toggle while the palette is open closes it instead of opening another.
            if (_instance is not null) { _instance.AnimateClose(); return; }
            // Null arguments become an empty list and no-op callbacks, so the view model never
            // receives null.
            _instance = new CommandPaletteWindow(games ?? Enumerable.Empty<GameData>(), onLaunch ?? (_ => { }), onRun ?? (_ => { }));
            _instance.Show();
        }
        catch { _instance = null; }
    }

    private CommandPaletteWindow(IEnumerable<GameData> games, Action<GameData> onLaunch, Action<string> onRun)
    {
        InitializeComponent();

        _vm = new CommandPaletteViewModel(games, CommandRegistry.All, onLaunch, onRun);
        _vm.CloseRequested += AnimateClose;
        _vm.PropertyChanged += OnVmPropertyChanged;
        DataContext = _vm;

        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        Closed += OnClosed;
        Deactivated += OnDeactivated;
        PreviewKeyDown += OnPreviewKeyDown;
        ResultsList.PreviewMouseLeftButtonUp += OnResultsMouseUp;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // Topmost tool window: kept off Alt-Tab and above the launcher. It must still take
        // focus so typing goes straight into the search box.
        try { LauncherWindowInterop.MarkTopmostToolWindow(this); } catch { /* best effort */ }
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // _loaded is set in finally, even if these steps throw. Until then Deactivated is ignored,
        // so focus shuffling during activation cannot close the palette before it is shown.
        try
        {
            CenterOnActiveScreen();
            // Each activation step has its own try, so one failing call does not skip the focus
            // calls after it.
            try { LauncherWindowInterop.ForceForegroundActivate(this); } catch { /* best effort */ }
            try { Activate(); } catch { /* best effort */ }
            // Both logical and keyboard focus are set so typing lands in the search box at once.
            try { SearchBox.Focus(); } catch { /* best effort */ }
            try { Keyboard.Focus(SearchBox); } catch { /* best effort */ }
            UpdateEmptyState();
        }
        catch { /* never block showing */ }
        finally { _loaded = true; }
    }

    /// <summary>
    /// Centre the palette over the launcher window (or, failing that, the working area) so
    /// it appears where the user is rather than wherever the window was first placed.
    /// </summary>
    private void CenterOnActiveScreen()
    {
        try
        {
            // Anchor 1: the launcher window (any MainWindow in this process).
            double x;
            double y;
            if (Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault() is { } host
                && host.WindowState != WindowState.Minimized
                && host.ActualWidth > 0 && host.ActualHeight > 0)
            {
                x = host.Left + host.ActualWidth / 2;
                y = host.Top + host.ActualHeight / 2;
            }
            else
            {
                // Anchor 2: primary working area.
                var wa = SystemParameters.WorkArea;
                x = wa.Left + wa.Width / 2;
                y = wa.Top + wa.Height / 2;
            }

            // Width and Height are the fixed 640×420 from XAML. Example: host Left 100 and
            // ActualWidth 1200 give x = 700, so left = 700 − 320 = 380.
            double left = x - Width / 2;
            double top = y - Height / 2;

            // Clamp to the virtual screen so a coord computed on a host that's been sent to
            // an edge still lands on a monitor.
            double minX = SystemParameters.VirtualScreenLeft;
            double minY = SystemParameters.VirtualScreenTop;
            double maxX = minX + SystemParameters.VirtualScreenWidth;
            double maxY = minY + SystemParameters.VirtualScreenHeight;
            if (left < minX) left = minX;
            if (top < minY) top = minY;
            // Math.Max keeps the left or top edge on screen when the palette is larger than the
            // virtual screen. Example: a screen spanning 0–1920 and left 1500 give 1500 + 640 >
            // 1920, so left becomes 1280.
            if (left + Width > maxX) left = Math.Max(minX, maxX - Width);
            if (top + Height > maxY) top = Math.Max(minY, maxY - Height);

            Left = left;
            Top = top;
        }
        catch { /* best effort — keep the window's authored position if anything throws. */ }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CommandPaletteViewModel.HasResults)
                            or nameof(CommandPaletteViewModel.IsQueryEmpty)
                            or nameof(CommandPaletteViewModel.SelectedIndex))
        {
            UpdateEmptyState();
            // Selection changes made by the view model also scroll the row into view.
            if (e.PropertyName == nameof(CommandPaletteViewModel.SelectedIndex))
                EnsureSelectedVisible();
        }
    }

    /// <summary>Show the "No matches" placeholder only when there's a query but nothing found.</summary>
    private void UpdateEmptyState()
    {
        if (_vm is null) return;
        EmptyState.Visibility = (!_vm.HasResults && !_vm.IsQueryEmpty) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Keep the keyboard-selected row in view as the user arrows down the list.</summary>
    private void EnsureSelectedVisible()
    {
        try
        {
            if (ResultsList.SelectedItem is not null)
                ResultsList.ScrollIntoView(ResultsList.SelectedItem);
        }
        catch { /* best effort */ }
    }

    // -- Key routing -------------------------------------------------------
    // The ListBox claims arrow/Enter while it has focus, so we intercept at the window's
    // PreviewKeyDown (which runs before the ListBox sees the key) and drive the VM directly.
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is null) return;

        // Only these four keys are handled here; every other key reaches the search box.
        switch (e.Key)
        {
            case Key.Down:
                _vm.MoveSelection(+1);
                EnsureSelectedVisible();
                e.Handled = true;
                break;
            case Key.Up:
                _vm.MoveSelection(-1);
                EnsureSelectedVisible();
                e.Handled = true;
                break;
            case Key.Enter:
                _vm.ActivateSelected();
                e.Handled = true;
                break;
            case Key.Escape:
                e.Handled = true;
                AnimateClose();
                break;
        }
    }

    /// <summary>Clicking a result activates it, same as Enter on the highlighted row.</summary>
    private void OnResultsMouseUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (_vm is null) return;
            // OriginalSource is the innermost element clicked, such as text inside a row, so walk
            // up to its ListBoxItem. VisualTreeHelper.GetParent throws on non-visual elements, and
            // the catch absorbs that.
            var container = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (container?.DataContext is not PaletteResultItem item) return;
            // -1 when the item is no longer in the current results; then nothing is activated.
            int index = _vm.Results.IndexOf(item);
            if (index < 0) return;
            // ActivateSelected takes no argument, so the clicked row must be selected first.
            _vm.SelectedIndex = index;
            _vm.ActivateSelected();
            e.Handled = true;
        }
        catch { /* best effort */ }
    }

    /// <summary>Walk up the visual tree to the nearest ancestor of the given type.</summary>
    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null)
        {
            if (d is T match) return match;
            d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        // Losing focus closes the palette, but not before Loaded has finished and not while it is
        // already closing.
        if (_loaded && !_closing) AnimateClose();
    }

    private void AnimateClose()
    {
        // _closing makes this idempotent. Escape, the view model's CloseRequested and the
        // Deactivated raised by Close itself can all call it, and only the first call closes.
        if (_closing) return;
        _closing = true;
        try
        {
            Close();
        }
        catch { /* ignore */ }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Unhook from the view model so its events no longer reach a closed window.
        if (_vm is not null)
        {
            _vm.CloseRequested -= AnimateClose;
            _vm.PropertyChanged -= OnVmPropertyChanged;
        }
        _vm = null;
        // Clear the static slot only while it still points at this window.
        if (ReferenceEquals(_instance, this)) _instance = null;
    }
}
