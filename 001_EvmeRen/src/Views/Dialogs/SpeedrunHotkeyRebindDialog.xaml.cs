/*
 * Captures a single key combination for one speedrun hotkey action and saves it to the hotkey
 * preferences. Each key press arrives through the preview key-down handler. Escape closes the
 * dialog, Enter saves an existing capture, and lone modifier keys are swallowed. Any other key
 * becomes a flag mask plus virtual-key pair, which is rejected if the hotkey service is ready and
 * cannot register it, or if another action already owns it. Commit writes the accepted pair and
 * closes; closing any other way leaves the preferences unchanged.
 */
using System.Windows;
using System.Windows.Input;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.Views.Dialogs;

public partial class SpeedrunHotkeyRebindDialog : Window
{
    private readonly SpeedrunHotkeyAction _action;
    /// <summary>
    /// May be null; every use is guarded by a pattern check.
    /// </summary>
    private readonly SpeedrunHotkeyService? _hotkeyService;
    private int _capturedMods;
    private int _capturedVk;
    /// <summary>
    /// Gates both Enter and Save; cleared when a new combo is rejected, so an earlier accepted
    /// combo can no longer be committed.
    /// </summary>
    private bool _hasCapture;

    public SpeedrunHotkeyRebindDialog(SpeedrunHotkeyAction action, string actionDisplayName)
    {
        InitializeComponent();
        _action = action;
        _hotkeyService = App.Services.GetService<SpeedrunHotkeyService>();
        ActionNameText.Text = actionDisplayName;
        ComboText.Text = SpeedrunHotkeyText.Describe(SpeedrunHotkeyPreferences.Get(action));
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            DragMove();
        }
        catch
        {
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey, so Alt+F is read
        // as F.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }

        // Enter with no capture yet falls through and is itself captured as the hotkey.
        if (key == Key.Enter && _hasCapture)
        {
            e.Handled = true;
            Commit();
            return;
        }

        // A modifier alone is not a combo; it is swallowed and any earlier capture is kept.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin or Key.System)
        {
            e.Handled = true;
            return;
        }

        var mods = 0;
        var keyMods = Keyboard.Modifiers;
        // Each modifier sets its own bit, so Ctrl+Shift yields 0x0006.
        if ((keyMods & ModifierKeys.Control) != 0) mods |= 0x0002;
        if ((keyMods & ModifierKeys.Alt) != 0) mods |= 0x0001;
        if ((keyMods & ModifierKeys.Shift) != 0) mods |= 0x0004;

        var vk = KeyInterop.VirtualKeyFromKey(key);
        // Keys with no virtual-key mapping give 0 and cannot be bound.
        if (vk == 0)
        {
            HintText.Text = LocalizationManager.Instance["Speedrun_Hotkey_NeedKey"];
            e.Handled = true;
            return;
        }

        // Skipped when the service is missing or not ready, leaving only the check against other
        // actions.
        if (_hotkeyService is { IsReady: true } && !_hotkeyService.CanRegister(mods, vk))
        {
            HintText.Text = LocalizationManager.Instance["Speedrun_Hotkey_Taken"];
            SaveButton.IsEnabled = false;
            _hasCapture = false;
            e.Handled = true;
            return;
        }

        if (SpeedrunHotkeyPreferences.IsComboTakenByOtherAction(_action, mods, vk))
        {
            HintText.Text = LocalizationManager.Instance["Speedrun_Hotkey_Taken"];
            SaveButton.IsEnabled = false;
            _hasCapture = false;
            e.Handled = true;
            return;
        }

        _capturedMods = mods;
        _capturedVk = vk;
        _hasCapture = true;
        ComboText.Text = SpeedrunHotkeyText.Describe(mods, vk);
        HintText.Text = string.Empty;
        SaveButton.IsEnabled = true;
        e.Handled = true;
    }

    private void Save_Click(object sender, RoutedEventArgs e) => Commit();

    private void Commit()
    {
        if (!_hasCapture) return;
        SpeedrunHotkeyPreferences.Set(_action, _capturedMods, _capturedVk);
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
