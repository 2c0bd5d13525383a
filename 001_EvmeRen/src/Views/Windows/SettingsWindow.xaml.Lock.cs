/*
 * Builds two Settings sections: the speedrun heart-rate source picker and the keyboard-shortcut
 * tab. The heart-rate part resolves its services from App.Services, loads the stored config into
 * the controls, and subscribes to service events. Those events are marshalled onto the UI thread
 * before status text changes. The keyboard part reads the Power User gate into _keyboardUnlocked.
 * It then rebuilds the shortcut list as code-made rows, and the Change and Reset handlers check
 * the lock again. The _hrLoading and _loadingKeyboardToggle flags mark programmatic control
 * updates, so the change handlers skip them instead of writing the value back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Views.Dialogs;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Input;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Input;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.Views.Windows;

public partial class SettingsWindow
{
    // ===== Speedrun heart-rate strap (Bluetooth LE or Pulsoid) — Settings rows =====
    private async Task SeedHeartRateAsync()
    {
        // Any exception here is swallowed; the catch only clears _hrLoading so the source combo is
        // not left ignoring the user.
        try
        {
            // Each service is resolved only while its field is still null, so calling this again
            // reuses the same instances.
            _hrService ??= App.Services.GetService<HeartRateService>();
            _hrStore ??= App.Services.GetService<HeartRateStore>();
            _hrBle ??= App.Services.GetService<HeartRateBleService>();
            _hrPulsoid ??= App.Services.GetService<PulsoidHeartRateService>();
            // Pulsoid is not in this check, so the section still seeds and subscribes when only
            // the Pulsoid service is missing; the Pulsoid connect handler checks it on its own.
            if (_hrService == null || _hrStore == null || _hrBle == null) return;

            // The store must finish loading before Current is read; otherwise the controls would
            // show defaults instead of the saved source and strap name.
            await _hrStore.EnsureLoadedAsync();
            var cfg = _hrStore.Current;
            // _hrLoading makes SpeedrunHrSource_Changed ignore the SelectedIndex set below, so
            // seeding the combo does not call SwitchSourceAsync.
            _hrLoading = true;
            // Combo positions are the numeric HeartRateSource values, the same mapping
            // SpeedrunHrSource_Changed casts back.
            SrHrSourceCombo.SelectedIndex = (int)cfg.Source;
            // A blank or whitespace stored name falls back to the localized no-strap text.
            SrHrDeviceText.Text = string.IsNullOrWhiteSpace(cfg.LastBluetoothName)
                ? LocalizationManager.Instance["Speedrun_Hr_NoStrap"]
                : cfg.LastBluetoothName;
            // Rows are shown for the stored source directly, since the change handler is muted
            // during seeding.
            UpdateHrRowVisibility(cfg.Source);
            _hrLoading = false;

            // Shows the service's current state at once rather than waiting for its next event.
            UpdateHrStatus(_hrService.State, _hrService.CurrentBpm);
            // _hrSubscribed keeps repeated seeding from attaching the same handlers twice, which
            // would run every update twice.
            if (!_hrSubscribed)
            {
                _hrService.StateChanged += OnHrStateChanged;
                _hrService.HeartRateChanged += OnHrBpmChanged;
                _hrBle.DeviceConnected += OnHrDeviceConnected;
                _hrSubscribed = true;
            }
        }
        catch { _hrLoading = false; }
    }

    /// <summary>
    /// Detaches the three heart-rate handlers that SeedHeartRateAsync attached; does nothing if
    /// they were never attached.
    /// </summary>
    private void UnhookHeartRate()
    {
        if (!_hrSubscribed) return;
        // The flag is cleared before detaching, so a later SeedHeartRateAsync can subscribe again
        // even if a detach throws.
        _hrSubscribed = false;
        // Each removal has its own try, so one failure does not leave the other handlers attached.
        try { if (_hrService != null) _hrService.StateChanged -= OnHrStateChanged; } catch {}
        try { if (_hrService != null) _hrService.HeartRateChanged -= OnHrBpmChanged; } catch {}
        try { if (_hrBle != null) _hrBle.DeviceConnected -= OnHrDeviceConnected; } catch {}
    }

    /// <summary>
    /// Handles user picks in the source combo and ignores programmatic ones made while _hrLoading
    /// is set.
    /// </summary>
    private void SpeedrunHrSource_Changed(object sender, SelectionChangedEventArgs e)
    {
        // _hrService is null when seeding has not run or could not resolve the service.
        if (_hrLoading || _hrService == null) return;
        // SelectedIndex is -1 when nothing is selected; Math.Max turns that into 0 so the cast
        // always yields a defined enum value.
        var source = (HeartRateSource)Math.Max(0, SrHrSourceCombo.SelectedIndex);
        UpdateHrRowVisibility(source);
        // The switch is fire-and-forget, so the handler does not wait for the service; failures
        // are not observed here.
        _ = _hrService.SwitchSourceAsync(source);
    }

    /// <summary>
    /// Forces the Bluetooth source before scanning, so a strap found by the scan feeds the active
    /// source.
    /// </summary>
    private async void SpeedrunHrScan_Click(object sender, RoutedEventArgs e)
    {
        if (_hrService == null || _hrBle == null) return;
        try
        {
            // The two awaits run in order: the scan starts only after the source switch completes,
            // and any exception from either is swallowed.
            await _hrService.SwitchSourceAsync(HeartRateSource.Bluetooth);
            await _hrBle.StartScanAsync();
        }
        catch { }
    }

    /// <summary>
    /// Validates a Pulsoid token, stores it, and makes Pulsoid the active source, reporting each
    /// step in the status text.
    /// </summary>
    private async void SpeedrunHrPulsoidConnect_Click(object sender, RoutedEventArgs e)
    {
        if (_hrService == null || _hrStore == null || _hrPulsoid == null) return;
        // Null or whitespace-only input becomes an empty token and is rejected before any network
        // call.
        var token = SrHrPulsoidToken.Password?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(token)) { SetHrStatusText("Speedrun_Hr_Status_EnterToken"); return; }
        try
        {
            SetHrStatusText("Speedrun_Hr_Status_Connecting");
            var ok = await _hrPulsoid.ValidateTokenAsync(token);
            // A rejected token stops here with nothing saved and the source unchanged.
            if (!ok) { SetHrStatusText("Speedrun_Hr_Status_InvalidToken"); return; }

            // The current config is loaded only to copy its Bluetooth fields into the new one, so
            // saving the token keeps the last paired strap.
            await _hrStore.EnsureLoadedAsync();
            var cur = _hrStore.Current;
            await _hrStore.SaveAsync(new HeartRateConfig
            {
                Source = HeartRateSource.Pulsoid,
                LastBluetoothAddress = cur.LastBluetoothAddress,
                LastBluetoothName = cur.LastBluetoothName,
                PulsoidToken = token
            });
            // The switch comes after SaveAsync, so the service runs once the token and source are
            // stored.
            await _hrService.SwitchSourceAsync(HeartRateSource.Pulsoid);
            // Index 2 is set under _hrLoading so the change handler does not call
            // SwitchSourceAsync a second time; it must match the numeric value of
            // HeartRateSource.Pulsoid for the combo and the service to agree.
            _hrLoading = true;
            SrHrSourceCombo.SelectedIndex = 2;
            _hrLoading = false;
            UpdateHrRowVisibility(HeartRateSource.Pulsoid);
        }
        catch { SetHrStatusText("Speedrun_Hr_Status_InvalidToken"); }
    }

    /// <summary>
    /// Service events can come from any thread, so each handler routes its UI work through
    /// RunOnHrUi.
    /// </summary>
    private void OnHrStateChanged(HeartRateState state)
        => RunOnHrUi(() => UpdateHrStatus(state, _hrService?.CurrentBpm));
    /// <summary>
    /// A heart-rate reading is shown as Connected with that value, whatever state the service
    /// reported last.
    /// </summary>
    private void OnHrBpmChanged(int bpm)
        => RunOnHrUi(() => UpdateHrStatus(HeartRateState.Connected, bpm));
    /// <summary>
    /// A blank device name keeps the name already shown instead of clearing it.
    /// </summary>
    private void OnHrDeviceConnected(ulong address, string name)
        => RunOnHrUi(() => { if (!string.IsNullOrWhiteSpace(name)) SrHrDeviceText.Text = name; });

    /// <summary>
    /// Shows at most one of the two rows; any source other than Bluetooth or Pulsoid hides both.
    /// </summary>
    private void UpdateHrRowVisibility(HeartRateSource source)
    {
        SrHrBleRow.Visibility = source == HeartRateSource.Bluetooth ? Visibility.Visible : Visibility.Collapsed;
        SrHrPulsoidRow.Visibility = source == HeartRateSource.Pulsoid ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Maps a service state to a localized status key; any state not listed falls to the Off text.
    /// </summary>
    private void UpdateHrStatus(HeartRateState state, int? bpm)
    {
        switch (state)
        {
            case HeartRateState.Scanning: SetHrStatusText("Speedrun_Hr_Status_Scanning"); break;
            case HeartRateState.Connecting: SetHrStatusText("Speedrun_Hr_Status_Connecting"); break;
            case HeartRateState.Connected:
                // When connected, the reading is passed as the format argument when present; with
                // no reading yet, plain Connected is shown.
                if (bpm.HasValue) SetHrStatusText("Speedrun_Hr_Status_Bpm", bpm.Value);
                else SetHrStatusText("Speedrun_Hr_Status_Connected");
                break;
            case HeartRateState.NoContact: SetHrStatusText("Speedrun_Hr_Status_NoContact"); break;
            case HeartRateState.Reconnecting: SetHrStatusText("Speedrun_Hr_Status_Reconnecting"); break;
            case HeartRateState.BluetoothOff: SetHrStatusText("Speedrun_Hr_Status_BluetoothOff"); break;
            case HeartRateState.NoAdapter: SetHrStatusText("Speedrun_Hr_Status_NoAdapter"); break;
            default: SetHrStatusText("Speedrun_Hr_Status_Off"); break;
        }
    }

    /// <summary>
    /// Runs the action at once on the UI thread; from another thread it is queued with BeginInvoke
    /// and not awaited, and errors from queuing are swallowed.
    /// </summary>
    private void RunOnHrUi(Action a)
    {
        if (!Dispatcher.CheckAccess()) { try { Dispatcher.BeginInvoke(a); } catch { } }
        else a();
    }

    // ===== Keyboard tab lock (Power User feature gate) =====
    private void InitKeyboardLock()
    {
        // _keyboardLockWired makes this run once per window, so later calls do not add a second
        // gate subscription.
        if (_keyboardLockWired) return;
        _keyboardLockWired = true;
        RefreshKeyboardLock();

        // Keep the bar in sync if the gate changes while Settings is open
        // (purchase/grant/restore while the window is open).
        try
        {
            // The gate is stored in a field so SyncKeyboardEnabledToggle and
            // KeyboardEnabled_Toggled reuse it.
            _powerUserGate = App.Services?.GetService<PowerUserGate>();
            if (_powerUserGate != null)
            {
                _powerUserGate.Changed += OnPowerUserGateChanged;
                // The Closed handler detaches from the gate, so a closed window no longer receives
                // its Changed events.
                Closed += (_, _) =>
                {
                    try { _powerUserGate.Changed -= OnPowerUserGateChanged; } catch { }
                };
            }
        }
        catch { }
    }

    /// <summary>
    /// Gate changes may be raised off the UI thread, so the lock refresh and list rebuild are
    /// marshalled with BeginInvoke when needed.
    /// </summary>
    private void OnPowerUserGateChanged()
    {
        if (Dispatcher.CheckAccess())
        {
            // The refresh must run before the rebuild, since the rows read _keyboardUnlocked when
            // they are created.
            RefreshKeyboardLock();
            RebuildKeyboardListIfVisible();
        }
        else
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshKeyboardLock();
                RebuildKeyboardListIfVisible();
            }));
        }
    }

    /// <summary>
    /// A hidden tab is not rebuilt; Keyboard_Click rebuilds the list the next time the tab opens.
    /// </summary>
    private void RebuildKeyboardListIfVisible()
    {
        if (KeyboardContent != null && KeyboardContent.Visibility == Visibility.Visible)
            BuildKeyboardList();
    }

    // Unlocked ⇒ cover hidden (clean, nothing blurs); locked ⇒ cover up.
    private void RefreshKeyboardLock()
    {
        // Any exception leaves the previous lock visuals in place.
        try
        {
            bool unlocked = _vm.IsPowerUserKBUnlocked();
            // _keyboardUnlocked is the value read by the row builder, the toggle sync and the
            // enable visuals; KeyboardLocked() reads the overlay set just below, so both views of
            // the lock come from this one call.
            _keyboardUnlocked = unlocked;
            if (KeyboardLockOverlay != null) KeyboardLockOverlay.Visibility = unlocked ? Visibility.Collapsed : Visibility.Visible;
            if (KeyboardMasterLock != null) KeyboardMasterLock.Visibility = unlocked ? Visibility.Collapsed : Visibility.Visible;
            if (KeyboardLockPriceText != null) KeyboardLockPriceText.Text = _vm.GetPowerUserKBPriceLine();
            // The note shows only when access is unlocked but not permanently owned; permanent
            // owners and locked users do not see it.
            if (KeyboardProNoteText != null) KeyboardProNoteText.Visibility = (unlocked && !_vm.IsPowerUserKBPermanentlyOwned()) ? Visibility.Visible : Visibility.Collapsed;
            SyncKeyboardEnabledToggle();
        }
        catch { }
    }

    // Load the toggle's stored IsChecked; the toggle is only usable once unlocked.
    private void SyncKeyboardEnabledToggle()
    {
        try
        {
            // The gate is resolved here as well, since this can run before InitKeyboardLock has
            // stored it.
            _powerUserGate ??= App.Services?.GetService<PowerUserGate>();
            // With no gate available, the toggle shows as on.
            bool enabled = _powerUserGate?.IsKeyboardControlEnabled ?? true;
            if (KeyboardEnabledToggle != null)
            {
                // _loadingKeyboardToggle stops KeyboardEnabled_Toggled from writing this
                // programmatic IsChecked back to the gate.
                _loadingKeyboardToggle = true;
                KeyboardEnabledToggle.IsChecked = enabled;
                KeyboardEnabledToggle.IsEnabled = _keyboardUnlocked;   // un-paid: toggle greyed away
                _loadingKeyboardToggle = false;
            }
            ApplyKeyboardEnabledVisual(enabled);
        }
        catch { _loadingKeyboardToggle = false; }
    }

    // Dim the rows + reset button when OFF so the user sees at a glance that
    // the shortcuts are disabled, not deleted.
    private void ApplyKeyboardEnabledVisual(bool enabled)
    {
        // The list dims only when unlocked and switched off. When locked it stays at full opacity:
        // locked and off gives 1.0, unlocked and off gives 0.45.
        if (KeyboardListPanel != null) KeyboardListPanel.Opacity = (!_keyboardUnlocked || enabled) ? 1.0 : 0.45;
        if (KeyboardResetAllButton != null)
        {
            // Reset All works only when both unlocked and enabled, so any other combination greys
            // it to 0.45.
            bool active = enabled && _keyboardUnlocked;
            KeyboardResetAllButton.IsEnabled = active;
            KeyboardResetAllButton.Opacity = active ? 1.0 : 0.45;
        }
    }

    private void KeyboardEnabled_Toggled(object sender, RoutedEventArgs e)
    {
        // Ignores the IsChecked changes made by SyncKeyboardEnabledToggle.
        if (_loadingKeyboardToggle) return;
        // While locked, a click is undone by reloading the stored value into the toggle, and
        // nothing is written to the gate.
        if (!_keyboardUnlocked) { SyncKeyboardEnabledToggle(); return; }   // locked — resync
        bool enabled = KeyboardEnabledToggle?.IsChecked == true;
        _powerUserGate ??= App.Services?.GetService<PowerUserGate>();
        // Without a gate the new value is not stored, but the visuals below still follow the
        // toggle.
        if (_powerUserGate != null) _powerUserGate.IsKeyboardControlEnabled = enabled;
        ApplyKeyboardEnabledVisual(enabled);
    }


    /* ==================== Keyboard tab (remapped shortcuts editor) ==================== */
    // Lists every remappable command with its current gesture and Change/Reset
    // controls, built from CommandRegistry / KeybindingStore.
    private void Keyboard_Click(object sender, RoutedEventArgs e)
    {
        // The order matters: the lock is refreshed before BuildKeyboardList, so the rows are built
        // with the current unlock state.
        HighlightButton(KeyboardButton);
        HideAllContentPanels();
        KeyboardContent.Visibility = Visibility.Visible;
        RefreshKeyboardLock();
        RefreshRecordHotkeyRow();
        BuildKeyboardList();
    }

    // Locked-state CTA click → close Settings and navigate the main window to the Store
    // page pre-opened on the keyboard-control item.
    private void KeyboardStoreButton_Click(object sender, RoutedEventArgs e)
    {
        // Settings closes before navigation; if no MainWindow is open, the click only closes this
        // window.
        Close();
        var target = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        target?.NavigateToStorePage("poweruser_kb_control");
    }

    /// <summary>
    /// Clears and rebuilds the whole list on each call, so every row reflects the store at that
    /// moment.
    /// </summary>
    private void BuildKeyboardList()
    {
        if (KeyboardListPanel == null) return;
        KeyboardListPanel.Children.Clear();

        // Sections appear in this fixed order, and each lists its commands in registry order.
        AddKeyboardCategory(AppCommandCategory.Navigation, "Cheatsheet_Cat_Navigation");
        AddKeyboardCategory(AppCommandCategory.Window, "Cheatsheet_Cat_Window");
        AddKeyboardCategory(AppCommandCategory.Search, "Cheatsheet_Cat_Search");
        AddKeyboardCategory(AppCommandCategory.Bulk, "Cheatsheet_Cat_Bulk");

        // Global (process-wide) hotkeys — read-only, not remappable.
        AddKeyboardCategoryHeader(LocStr("Cheatsheet_Cat_Global"));
        // Global rows take their gestures from the stored preferences or fixed modifier and key
        // pairs, and have no Change or Reset buttons.
        AddGlobalRow(LocStr("Cheatsheet_Global_Overlay"), KeyGestureText.DescribeWin32(OverlayPreferences.ShortcutModifiers, OverlayPreferences.ShortcutVk));
        AddGlobalRow(LocStr("Cheatsheet_Global_Launcher"), KeyGestureText.DescribeWin32(GSLauncherPreferences.ShortcutModifiers, GSLauncherPreferences.ShortcutVk));
        AddGlobalRow(LocStr("Cheatsheet_Global_Note"), KeyGestureText.DescribeWin32(3, 78));
        AddGlobalRow(LocStr("Cheatsheet_Global_Mute"), KeyGestureText.DescribeWin32(6, 77));

        // A closing note below all categories, built the same way on every rebuild.
        KeyboardListPanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = LocStr("Settings_Keyboard_GlobalNote"),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = FontScaleService.Scaled(11),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88)),
            Margin = new System.Windows.Thickness(2, 6, 0, 2),
            TextWrapping = System.Windows.TextWrapping.Wrap
        });
    }

    // A named command category rendered from the live CommandRegistry — the registry IS the
    // list, so nothing here is hand-duplicated and a newly-registered command can't be missed
    // (Cheatsheet-parity).
    private void AddKeyboardCategory(AppCommandCategory category, string headerKey)
    {
        // Commands whose Category is not the given one are skipped, so each category pass walks
        // the whole registry.
        AddKeyboardCategoryHeader(LocStr(headerKey));
        foreach (var d in CommandRegistry.All)
        {
            if (d.Category != category) continue;
            AddCommandRow(d);
        }
    }

    /// <summary>
    /// Header styling is shared by the registry categories and the global section.
    /// </summary>
    private void AddKeyboardCategoryHeader(string text)
    {
        KeyboardListPanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = FontScaleService.Scaled(10),
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6F, 0x6F, 0x6F)),
            Margin = new System.Windows.Thickness(2, 14, 0, 6)
        });
    }

    // One command row: [label ...... keycap][ Change ][ Reset ]. The keycap mirrors
    // the effective (possibly remapped) gesture; Reset only lights up when it has an override.
    private void AddCommandRow(AppCommandDescriptor d)
    {
        // GetGesture returns the gesture in effect for the command, so a remapped command shows
        // its override.
        var (mods, vk) = KeybindingStore.GetGesture(d.Id);
        // Four columns: a stretching label, then auto-sized keycap, Change and Reset, so long
        // names trim with an ellipsis instead of pushing the buttons out.
        var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        var label = new System.Windows.Controls.TextBlock
        {
            Text = LocStr(d.NameKey),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = FontScaleService.Scaled(12),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDD, 0xDD, 0xDD)),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Margin = new System.Windows.Thickness(0, 0, 12, 0)
        };
        System.Windows.Controls.Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        var keycap = MakeKeycap(KeyGestureText.Describe(mods, vk), System.Windows.Media.Color.FromRgb(0x00, 0xC8, 0x53), 0x16, 0x2E);
        System.Windows.Controls.Grid.SetColumn(keycap, 1);
        grid.Children.Add(keycap);

        // Both buttons carry the command id in Tag; the handlers read it from there instead of
        // capturing the descriptor.
        var change = MakeRowButton(LocStr("Settings_Keyboard_Change"), d.Id);
        change.Click += KeyboardChange_Click;
        // Locked rows build Change disabled and dimmed, on top of the handler's own lock check.
        change.IsEnabled = _keyboardUnlocked;
        change.Opacity = _keyboardUnlocked ? 1.0 : 0.4;
        System.Windows.Controls.Grid.SetColumn(change, 2);
        grid.Children.Add(change);

        // Reset is enabled only when the command has an override and the tab is unlocked.
        bool canReset = KeybindingStore.HasOverride(d.Id) && _keyboardUnlocked;
        var reset = MakeRowButton(LocStr("Settings_Keyboard_Reset"), d.Id);
        reset.IsEnabled = canReset;
        reset.Opacity = canReset ? 1.0 : 0.4;
        reset.Click += KeyboardReset_Click;
        System.Windows.Controls.Grid.SetColumn(reset, 3);
        grid.Children.Add(reset);

        if (!_keyboardUnlocked)
        {
            // The padlock shares column 2 with the Change button and aligns right, so it sits over
            // that button's area on locked rows.
            var padlock = MakeGoldLock(15);
            padlock.Margin = new System.Windows.Thickness(0, 0, 4, 0);
            System.Windows.Controls.Grid.SetColumn(padlock, 2);
            grid.Children.Add(padlock);
        }

        KeyboardListPanel.Children.Add(grid);
    }

    // A process-wide gesture that is NOT a CommandRegistry entry — read-only display.
    private void AddGlobalRow(string name, string gesture)
    {
        // Two columns only, because global gestures cannot be changed here.
        var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        var label = new System.Windows.Controls.TextBlock
        {
            Text = name,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = FontScaleService.Scaled(12),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xAA, 0xAA, 0xAA)),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Margin = new System.Windows.Thickness(0, 0, 12, 0)
        };
        System.Windows.Controls.Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        // Uses a grey text colour and darker fill than command keycaps, setting the read-only rows
        // apart.
        var keycap = MakeKeycap(gesture, System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88), 0x12, 0x26);
        System.Windows.Controls.Grid.SetColumn(keycap, 1);
        grid.Children.Add(keycap);

        KeyboardListPanel.Children.Add(grid);
    }

    // Same gold-metal padlock + lock-tooltip treatment as the Settings list's GoldLockMask,
    // applied per keyboard row so locked rows surface the same affordance.
    private System.Windows.Controls.Border MakeGoldLock(double size)
    {
        // FindResource throws when a key is missing; the as casts yield null only when the
        // resource has another type.
        var geom = new System.Windows.Shapes.Path
        {
            Data = FindResource("KeyboardPadlockGeometry") as System.Windows.Media.Geometry,
            Fill = FindResource("KeyboardGoldMetalBrush") as System.Windows.Media.Brush,
            Stretch = System.Windows.Media.Stretch.Uniform
        };
        // The transparent background makes the whole border hit-testable, so the tooltip appears
        // over its full area, not only over the padlock shape.
        var mask = new System.Windows.Controls.Border
        {
            Background = System.Windows.Media.Brushes.Transparent,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = LocStr("SettingsWindow_KeyboardLockDesc")
        };
        // The Viewbox scales the geometry evenly into a size-by-size square, so one size argument
        // sets the padlock's width and height.
        var vb = new System.Windows.Controls.Viewbox { Width = size, Height = size, Child = geom };
        mask.Child = vb;
        return mask;
    }

    // XAML-style keycap (matches the cheatsheet .key: dark background, 1px border, monospace,
    // rounded corner) with the physical gesture letter (Describe), not e.Key — layout-independent.
    // The gesture text is centered inside the keycap.
    private static System.Windows.Controls.Border MakeKeycap(string gesture, System.Windows.Media.Color textColor, byte bgByte, byte borderByte)
    {
        // One byte is used for all three channels, so bgByte and borderByte always give neutral
        // greys.
        var border = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(bgByte, bgByte, bgByte)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(borderByte, borderByte, borderByte)),
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(3),
            Padding = new System.Windows.Thickness(9, 3, 9, 3),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            MinWidth = 96
        };
        // MinWidth 96 on the border keeps short gestures from making small keycaps.
        border.Child = new System.Windows.Controls.TextBlock
        {
            Text = gesture,
            FontFamily = new System.Windows.Media.FontFamily("Consolas, Courier New, monospace"),
            FontSize = FontScaleService.Scaled(11),
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(textColor),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            TextAlignment = System.Windows.TextAlignment.Center
        };
        return border;
    }

    // Per-row Change/Reset styled via the shared MiddleColumnButtonStyle.
    private System.Windows.Controls.Button MakeRowButton(string text, string commandId)
    {
        // Tag holds the command id that KeyboardChange_Click and KeyboardReset_Click read back.
        var b = new System.Windows.Controls.Button
        {
            Content = text,
            Tag = commandId,
            Margin = new System.Windows.Thickness(8, 0, 0, 0),
            MinWidth = 84,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // FindResource throws on a missing key; the pattern check only skips a resource that is
        // not a Style.
        if (FindResource("MiddleColumnButtonStyle") is System.Windows.Style style) b.Style = style;
        return b;
    }

    // Belt-and-braces: the row buttons are disabled while locked, but also guard the handlers
    // so a stray invocation (e.g., keyboard focus, programmatic call) can't change a binding
    // when the user hasn't paid.
    private bool KeyboardLocked() => KeyboardLockOverlay != null && KeyboardLockOverlay.Visibility == Visibility.Visible;

    /// <summary>
    /// Opens the modal rebind dialog and rebuilds once it closes, so the row shows whatever the
    /// dialog stored.
    /// </summary>
    private void KeyboardChange_Click(object sender, RoutedEventArgs e)
    {
        if (KeyboardLocked()) return;
        // Ignores senders without a string Tag; only buttons from MakeRowButton carry one.
        if (sender is not System.Windows.Controls.Button b || b.Tag is not string commandId) return;
        var d = CommandRegistry.ById(commandId);
        // An id no longer in the registry does nothing.
        if (d == null) return;
        var dialog = new Dialogs.KeybindingRebindDialog(commandId, LocStr(d.NameKey)) { Owner = this };
        // ShowDialog blocks until the dialog closes, so the rebuild below runs after any change is
        // saved.
        dialog.ShowDialog();
        BuildKeyboardList();
    }

    /// <summary>
    /// Clears the override for one command, then rebuilds so its keycap shows the default gesture
    /// and Reset greys out.
    /// </summary>
    private void KeyboardReset_Click(object sender, RoutedEventArgs e)
    {
        if (KeyboardLocked()) return;
        if (sender is not System.Windows.Controls.Button b || b.Tag is not string commandId) return;
        KeybindingStore.ResetGesture(commandId);
        BuildKeyboardList();
    }

    private void KeyboardResetAll_Click(object sender, RoutedEventArgs e)
    {
        if (KeyboardLocked()) return;
        var res = Dialogs.DarkMessageBox.Show(
            LocStr("Settings_Keyboard_ResetAllConfirm"), LocStr("Settings_Keyboard_ResetAllTitle"),
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes leaves every binding as it is.
        if (res == MessageBoxResult.Yes)
        {
            // Clears every override at once; the rebuild then shows defaults for all commands.
            KeybindingStore.ResetAll();
            BuildKeyboardList();
        }
    }

    // ---------- Record hotkey ----------

    private void RefreshRecordHotkeyRow()
    {
        // If the preferences cannot be read, the keycap keeps its earlier text.
        try
        {
            if (RecordHotkeyKeycapText != null)
                RecordHotkeyKeycapText.Text = KeyGestureText.DescribeWin32(RecordHotkeyPreferences.ShortcutModifiers, RecordHotkeyPreferences.ShortcutVk);
        }
        catch { }
    }

    private void RecordHotkeyChange_Click(object sender, RoutedEventArgs e)
    {
        // Modal like the shortcut dialog; the keycap is re-read once it closes.
        var dialog = new Dialogs.RecordHotkeyRebindDialog { Owner = this };
        dialog.ShowDialog();
        RefreshRecordHotkeyRow();
    }

    private void RecordHotkeyReset_Click(object sender, RoutedEventArgs e)
    {
        // Restores the default record hotkey, then refreshes the keycap from the preferences.
        RecordHotkeyPreferences.ResetToDefault();
        RefreshRecordHotkeyRow();
    }

    /// <summary>
    /// Returns the key itself when the lookup yields null or empty text or throws, so a missing key
    /// "Settings_Keyboard_Change" shows that literal text instead of a blank label.
    /// </summary>
    private static string LocStr(string key)
    {
        try
        {
            var s = LocalizationManager.Instance[key];
            return string.IsNullOrEmpty(s) ? key : s;
        }
        catch { return key; }
    }

    /// <summary>
    /// Built on first access and then cached in a static field, so every later read returns the
    /// same template.
    /// </summary>
    internal static System.Windows.Controls.ControlTemplate LanguagePillTemplate
        => _languagePillTemplate ??= BuildLanguagePillTemplate();
}
