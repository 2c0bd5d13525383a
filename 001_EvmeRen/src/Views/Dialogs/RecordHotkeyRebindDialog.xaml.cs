/*
 * Captures one key chord, turns the WPF modifier state into Win32 hotkey flag bits, and saves the
 * chord through RecordHotkeyPreferences when the user presses Enter or Save. The key handler fills
 * the three capture fields, and Commit reads them only while _hasCapture is set. Escape closes the
 * dialog without saving anything.
 */
using System;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Captures a keyboard chord and saves it as the global record hotkey.
    /// </summary>
    public partial class RecordHotkeyRebindDialog : Window
    {
        /// <summary>
        /// The last valid chord; these two values mean something only while _hasCapture is true.
        /// </summary>
        private int _capturedMods;
        private int _capturedVk;
        private bool _hasCapture;

        public RecordHotkeyRebindDialog()
        {
            InitializeComponent();
            // Before any key is pressed, the dialog shows the binding that is saved now.
            ComboText.Text = SpeedrunHotkeyText.Describe(
                RecordHotkeyPreferences.ShortcutModifiers,
                RecordHotkeyPreferences.ShortcutVk);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer down, so the exception is
            // swallowed and the window stays put.
            try { DragMove(); } catch (Exception) { }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // When Alt is held, WPF reports the key as Key.System and puts the real key in
            // SystemKey; Alt+R arrives as System with SystemKey R.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (key == Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }

            // Enter commits only when a chord exists; otherwise it falls through and can itself be
            // captured, for example as Ctrl+Enter.
            if (key == Key.Enter && _hasCapture)
            {
                e.Handled = true;
                Commit();
                return;
            }

            // A press of a modifier alone is swallowed, so holding Ctrl neither clears nor sets a
            // chord until a non-modifier key arrives.
            if (key == Key.LeftCtrl || key == Key.RightCtrl ||
                key == Key.LeftShift || key == Key.RightShift ||
                key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LWin || key == Key.RWin ||
                key == Key.System)
            {
                e.Handled = true;
                return;
            }

            // The flags are OR-ed together, so Ctrl+Shift gives 0x0002 | 0x0004 = 0x0006; the
            // Windows key is never added to the mask.
            int mods = 0;
            ModifierKeys active = Keyboard.Modifiers;
            if ((active & ModifierKeys.Control) != 0) mods |= 0x0002; // MOD_CONTROL
            if ((active & ModifierKeys.Shift) != 0) mods |= 0x0004;   // MOD_SHIFT
            if ((active & ModifierKeys.Alt) != 0) mods |= 0x0001;     // MOD_ALT

            int vk = KeyInterop.VirtualKeyFromKey(key);
            // A zero virtual-key code means the key has no mapping, so nothing is captured and any
            // earlier chord is kept.
            if (vk == 0)
            {
                HintText.Text = LocalizationManager.Instance["Speedrun_Hotkey_NeedKey"];
                e.Handled = true;
                return;
            }

            // A bare key is rejected and also drops any earlier capture, which disables Save.
            if (mods == 0)
            {
                HintText.Text = LocalizationManager.Instance["Hold Ctrl, Shift or Alt with your key."];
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
            // Enter and Save both reach this method, so the guard stops saving an empty chord.
            if (!_hasCapture) return;
            RecordHotkeyPreferences.SetBinding(_capturedMods, _capturedVk);
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
