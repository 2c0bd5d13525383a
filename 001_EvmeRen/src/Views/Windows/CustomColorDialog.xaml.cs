/*
 * Keeps a colour wheel, a hex text box and a preview swatch showing the same colour. Wheel changes
 * go through ApplySelectedColor, which rewrites the hex text. Valid hex edits push the colour back
 * into the wheel. The _isSyncingHex flag stops these programmatic text writes from re-entering the
 * hex handler. After the dialog closes, the caller reads Confirmed and SelectedColor.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeRen.Views.Windows;

/// <summary>
/// A small modal dialog for picking an arbitrary colour. Shows a colour
/// wheel, a hex input box that stays in sync with the wheel both ways, and a
/// preview swatch that shows the currently-selected colour.
/// </summary>
public partial class CustomColorDialog : Window
{
    /// <summary>
    /// True only while this class itself is writing the hex box or updating the wheel from it, so
    /// HexTextBox_TextChanged ignores that edit.
    /// </summary>
    private bool _isSyncingHex;

    /// <summary>True when the user confirmed via Done; false if they cancelled or closed.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>The colour the user picked — only meaningful when <see cref="Confirmed"/> is true.</summary>
    public Color SelectedColor { get; private set; } = Colors.White;

    public CustomColorDialog(Color initialColor)
    {
        InitializeComponent();

        SelectedColor = initialColor;

        ColorWheelPicker.ColorChanged += OnWheelColorChanged;
        ColorWheelPicker.SetColor(initialColor);
        // Called directly so the swatch and hex box are filled from initialColor even before the
        // wheel reports any change.
        ApplySelectedColor(initialColor);
    }

    private void OnWheelColorChanged(object? sender, Color color)
    {
        ApplySelectedColor(color);
    }

    private void ApplySelectedColor(Color color)
    {
        SelectedColor = color;
        CurrentColorDisplay.Background = new SolidColorBrush(color);

        _isSyncingHex = true;
        try
        {
            HexTextBox.Text = ColorToHex(color);
        }
        finally
        {
            _isSyncingHex = false;
        }
    }

    private void HexTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_isSyncingHex) return;

        // Incomplete input such as "#12" fails to parse and leaves the current colour untouched
        // until the text is valid again.
        if (TryParseHex(HexTextBox.Text, out var color))
        {
            _isSyncingHex = true;
            try
            {
                SelectedColor = color;
                ColorWheelPicker.SetColor(color);
                CurrentColorDisplay.Background = new SolidColorBrush(color);
            }
            finally
            {
                _isSyncingHex = false;
            }
        }
    }

    private static string ColorToHex(Color color)
    {
        // Alpha is dropped, so ARGB 80,11,22,33 becomes "#112233".
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// Six digits mean RRGGBB. Eight digits are handed to ColorConverter, which reads them as
    /// AARRGGBB. The leading # is optional.
    /// </summary>
    private static readonly Regex HexRegex = new(
        @"^#?([0-9a-fA-F]{6}|[0-9a-fA-F]{8})$",
        RegexOptions.Compiled);

    private static bool TryParseHex(string? text, out Color color)
    {
        color = Colors.Black;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        if (!HexRegex.IsMatch(trimmed))
        {
            return false;
        }

        // ColorConverter needs the # prefix, so "00FF00" becomes "#00FF00" before conversion.
        if (!trimmed.StartsWith("#", StringComparison.Ordinal))
        {
            trimmed = "#" + trimmed;
        }

        try
        {
            color = (Color)ColorConverter.ConvertFromString(trimmed);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // DragMove throws unless the left button is down, so this check guards it.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        catch (Exception)
        {
        }
    }

    private void DoneButton_Click(object sender, RoutedEventArgs e)
    {
        // Callers should trust SelectedColor only when this is true.
        Confirmed = true;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }
}
