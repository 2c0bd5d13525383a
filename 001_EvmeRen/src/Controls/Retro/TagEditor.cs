using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeRen.Controls.Retro;

/// <summary>
/// Edits a list of short labels (genres, tags): each one is a chip whose ✕ removes it, and the
/// box after them adds what is typed on Enter or comma. TagsChanged is raised on every change.
/// </summary>
public class TagEditor : UserControl
{
    private readonly WrapPanel _panel = new();
    private readonly TextBox _input = new() { MinWidth = 90, Margin = new Thickness(2), VerticalContentAlignment = VerticalAlignment.Center };
    private ObservableCollection<string>? _tags;

    public event EventHandler? TagsChanged;

    public TagEditor()
    {
        _input.KeyDown += Input_KeyDown;
        Content = _panel;
        Rebuild();
    }

    public ObservableCollection<string>? Tags
    {
        get => _tags;
        set { _tags = value; Rebuild(); }
    }

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter && e.Key != Key.OemComma) return;
        e.Handled = true;
        var text = _input.Text.Trim().Trim(',');
        _input.Text = string.Empty;
        if (text.Length == 0) return;
        _tags ??= new ObservableCollection<string>();
        if (_tags.Any(t => string.Equals(t, text, StringComparison.OrdinalIgnoreCase))) return;
        _tags.Add(text);
        Rebuild();
        TagsChanged?.Invoke(this, EventArgs.Empty);
        _input.Focus();
    }

    private void Rebuild()
    {
        _panel.Children.Clear();
        foreach (var tag in _tags ?? Enumerable.Empty<string>())
        {
            var chip = new Button
            {
                Content = tag + "  ✕",
                Margin = new Thickness(2),
                Padding = new Thickness(8, 2, 8, 2),
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(0),
                ToolTip = Helpers.Localization.LocalizationManager.Tr("Remove"),
            };
            var value = tag;
            chip.Click += (_, _) =>
            {
                _tags?.Remove(value);
                Rebuild();
                TagsChanged?.Invoke(this, EventArgs.Empty);
            };
            _panel.Children.Add(chip);
        }
        _panel.Children.Add(_input);
    }
}
