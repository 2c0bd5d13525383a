/*
 * Shows a keyboard-shortcut sheet that fades in and out over the window. Open sets the open flag,
 * builds the rows, subscribes to keybinding and language changes, fades in, and then moves focus.
 * Close unsubscribes right away and collapses the control only after its fade ends. While open,
 * either change event rebuilds the whole list on the UI thread. The rows are built in code: a
 * category header, then a name-and-gesture row for each command in that category. A fixed block of
 * global hotkeys comes last.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Input;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Input;
using EvmeRen.Services.Core;

namespace EvmeRen.Controls;

/// <summary>
/// In-app shortcut sheet. Rows read the live keybinding store so custom
/// bindings always show; subscribes only while open to avoid leaks.
/// </summary>
public partial class ShortcutCheatsheetOverlay : UserControl
{
    /// <summary>
    /// Logical open state; it flips as soon as Open or Close is called, not when the fade finishes,
    /// so a reopen during a fade-out is detected.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Guards the two event handlers from being added twice or removed when never added.
    /// </summary>
    private bool _subscribed;

    public ShortcutCheatsheetOverlay()
    {
        InitializeComponent();
    }

    public bool IsOpen => _open;

    public void Toggle()
    {
        if (_open) Close();
        else Open();
    }

    /// <summary>
    /// Rows are built before subscribing, so they are current when shown. Clearing the animation
    /// with null lets the local Opacity of 0 take effect before the new fade-in starts.
    /// </summary>
    public void Open()
    {
        if (_open) return;
        _open = true;
        BuildRows();
        Subscribe();

        Visibility = Visibility.Visible;
        Root.BeginAnimation(OpacityProperty, null);
        Root.Opacity = 0;
        Root.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });

        // Focus is deferred to Input priority so the control has become visible first; focus
        // failures are ignored.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try { Focus(); Keyboard.Focus(this); } catch { }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Unsubscribing here stops rebuilds while the sheet fades out. The fade starts from the
    /// current opacity, so closing halfway through a fade-in does not snap back to fully opaque.
    /// </summary>
    public void Close()
    {
        if (!_open) return;
        _open = false;
        Unsubscribe();

        var fade = new DoubleAnimation(Root.Opacity, 0, TimeSpan.FromMilliseconds(140))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        fade.Completed += (_, __) =>
        {
            Root.BeginAnimation(OpacityProperty, null);
            Root.Opacity = 0;
            // If Open ran again before this fade finished, _open is true and the control stays
            // visible.
            if (!_open) Visibility = Visibility.Collapsed;
        };
        Root.BeginAnimation(OpacityProperty, fade);
    }

    private void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;
        KeybindingStore.Changed += OnDependencyChanged;
        LocalizationManager.Instance.PropertyChanged += OnLanguageChanged;
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        _subscribed = false;
        KeybindingStore.Changed -= OnDependencyChanged;
        LocalizationManager.Instance.PropertyChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// The store event may arrive on another thread, so the rebuild is marshalled to the
    /// dispatcher. _open is checked again inside the queued call because the sheet may close before
    /// that call runs.
    /// </summary>
    private void OnDependencyChanged()
    {
        if (Dispatcher.CheckAccess())
        {
            if (_open) BuildRows();
        }
        else Dispatcher.BeginInvoke((Action)(() =>
        {
            if (_open) BuildRows();
        }));
    }

    /// <summary>
    /// Any property change on the localization manager rebuilds the rows, with the same thread
    /// marshalling and open check as OnDependencyChanged.
    /// </summary>
    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (Dispatcher.CheckAccess())
        {
            if (_open) BuildRows();
        }
        else Dispatcher.BeginInvoke((Action)(() =>
        {
            if (_open) BuildRows();
        }));
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            try
            {
                Focus();
                Keyboard.Focus(this);
            }
            catch { }
        }
    }

    /// <summary>
    /// Escape is caught in the preview pass; it closes the sheet and marks the key handled, so
    /// nothing else acts on it.
    /// </summary>
    private void Overlay_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private void Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Close();

    /// <summary>
    /// Marking the click handled stops it from bubbling to ancestor handlers. This keeps a click on
    /// the card from closing the sheet when the card sits inside the backdrop.
    /// </summary>
    private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Clears and rebuilds every row, so each call shows the current gestures and language. The
    /// section order is fixed by the calls below.
    /// </summary>
    private void BuildRows()
    {
        RowsHost.Children.Clear();

        // One section per category; each row's gesture comes from the live keybinding store.
        AddCategory(AppCommandCategory.Navigation, "Cheatsheet_Cat_Navigation");
        AddCategory(AppCommandCategory.Window, "Cheatsheet_Cat_Window");
        AddCategory(AppCommandCategory.Search, "Cheatsheet_Cat_Search");
        AddCategory(AppCommandCategory.Bulk, "Cheatsheet_Cat_Bulk");

        // Global hotkeys are distinct from in-app commands and live outside CommandRegistry.
        AddCategoryHeader(L("Cheatsheet_Cat_Global"));
        // These two hotkeys are read from the preference classes at build time and are described
        // as Win32 modifier flags plus a virtual-key code.
        AddRow(L("Cheatsheet_Global_Overlay"),
            KeyGestureText.DescribeWin32(EvmeRen.Helpers.OverlayPreferences.ShortcutModifiers,
                                         EvmeRen.Helpers.OverlayPreferences.ShortcutVk));
        AddRow(L("Cheatsheet_Global_Launcher"),
            KeyGestureText.DescribeWin32(EvmeRen.Helpers.GSLauncherPreferences.ShortcutModifiers,
                                         EvmeRen.Helpers.GSLauncherPreferences.ShortcutVk));
        // Ctrl+Alt+N
        AddRow(L("Cheatsheet_Global_Note"),
            KeyGestureText.DescribeWin32(3, 78));
        // Ctrl+Shift+M
        AddRow(L("Cheatsheet_Global_Mute"),
            KeyGestureText.DescribeWin32(6, 77));

        // Footnote: these actions do not live in CommandRegistry.All by design.
        var note = new TextBlock
        {
            Text = L("Cheatsheet_GlobalNote"),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = FontScaleService.Scaled(10d),
            Foreground = new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x77)),
            Margin = new Thickness(2, 4, 0, 4),
            TextWrapping = TextWrapping.Wrap,
        };
        RowsHost.Children.Add(note);
    }

    /// <summary>
    /// Walks the whole registry once for each category, keeping registry order within it. A
    /// category with no matching commands still gets its header. Each gesture is read from
    /// KeybindingStore, so a custom binding replaces the default.
    /// </summary>
    private void AddCategory(AppCommandCategory category, string headerKey)
    {
        AddCategoryHeader(L(headerKey));
        foreach (var d in CommandRegistry.All)
        {
            if (d.Category != category) continue;
            var (mods, key) = KeybindingStore.GetGesture(d.Id);
            AddRow(L(d.NameKey), KeyGestureText.Describe(mods, key));
        }
    }

    private void AddCategoryHeader(string text)
    {
        var hdr = new TextBlock
        {
            Text = text.ToUpperInvariant(),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = FontScaleService.Scaled(10d),
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x6F, 0x6F, 0x6F)),
            Margin = new Thickness(2, 14, 0, 6),
        };
        RowsHost.Children.Add(hdr);
    }

    /// <summary>
    /// A star column for the name and an auto column for the chip keep the gesture fully visible;
    /// long names are trimmed with an ellipsis instead.
    /// </summary>
    private void AddRow(string name, string gesture)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameTb = new TextBlock
        {
            Text = name,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = FontScaleService.Scaled(12d),
            Foreground = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 12, 0),
        };
        Grid.SetColumn(nameTb, 0);
        grid.Children.Add(nameTb);

        // neutral chip + green mono text
        var chip = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x16)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0x2E, 0x2E)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(9, 3, 9, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = gesture,
                FontFamily = new FontFamily("Consolas, Courier New, monospace"),
                FontSize = FontScaleService.Scaled(11d),
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53)),
            },
        };
        Grid.SetColumn(chip, 1);
        grid.Children.Add(chip);

        RowsHost.Children.Add(grid);
    }

    /// <summary>
    /// Returns the key itself when the lookup yields null or empty text or throws, so a missing
    /// translation shows its key instead of a blank row.
    /// </summary>
    private static string L(string key)
    {
        try
        {
            var t = LocalizationManager.Instance[key];
            return string.IsNullOrEmpty(t) ? key : t;
        }
        catch
        {
            return key;
        }
    }
}
