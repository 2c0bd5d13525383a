using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Input;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs;

/// <summary>
/// Captures a new key combination for one app command and saves it as that command's override.
/// A combination another command already uses is refused; Escape closes without saving.
/// </summary>
public sealed class KeybindingRebindDialog : Window
{
    private readonly string _commandId;
    private readonly TextBlock _combo;
    private readonly TextBlock _hint;
    private readonly Button _save;
    private ModifierKeys _mods;
    private Key _key = Key.None;

    public KeybindingRebindDialog(string commandId, string commandName)
    {
        _commandId = commandId;
        Title = commandName;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x16));

        var current = KeybindingStore.GetGesture(commandId);
        var panel = new StackPanel { Margin = new Thickness(24), MinWidth = 320 };
        panel.Children.Add(new TextBlock { Text = commandName, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
        panel.Children.Add(new TextBlock { Text = LocalizationManager.Tr("Press the new key combination."), Foreground = Brushes.LightGray, Margin = new Thickness(0, 6, 0, 12) });
        _combo = new TextBlock { Text = KeyGestureText.Describe(current.mods, current.key), FontSize = 18, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(_combo);
        _hint = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(200, 58, 58)), Margin = new Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(_hint);
        _save = new Button { Content = LocalizationManager.Tr("Save"), MinWidth = 90, IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) };
        _save.Click += (_, _) => Commit();
        var cancel = new Button { Content = LocalizationManager.Tr("Cancel"), MinWidth = 90 };
        cancel.Click += (_, _) => Close();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(_save);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        Content = panel;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        // With Alt held WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape) { Close(); return; }
        if (key == Key.Enter && _key != Key.None) { Commit(); return; }
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin) return;

        var mods = Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);
        _combo.Text = KeyGestureText.Describe(mods, key);
        var taken = KeybindingStore.IsTaken(_commandId, mods, key);
        if (taken != null)
        {
            _hint.Text = LocalizationManager.Tr("Already in use - pick another");
            _key = Key.None;
            _save.IsEnabled = false;
            return;
        }
        _hint.Text = string.Empty;
        _mods = mods;
        _key = key;
        _save.IsEnabled = true;
    }

    private void Commit()
    {
        if (_key == Key.None) return;
        KeybindingStore.SetGesture(_commandId, _mods, _key);
        DialogResult = true;
    }
}
