/*
 * Lets the user pick the hero background as the default look, a solid colour or an image, with a
 * live preview, and writes the choice to HeroBackgroundPreferences only on Save. The constructor
 * loads the stored mode, colour, dim and image path, then shows the stored mode. The colour wheel
 * and the hex box keep each other in step through `_selectedColor` and the `_isSyncingHex` guard.
 * A newly chosen image is previewed straight from its source file and is only imported when
 * saving.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Views.Dialogs;
using Microsoft.Win32;

namespace EvmeRen.Views.Windows;

public partial class HeroBackgroundDialog : Window
{
    /// <summary>
    /// Accepts six or eight hex digits with an optional leading '#'. Eight digits parse as alpha
    /// plus RGB, but ColorToHex writes back only RGB, so the alpha is not stored.
    /// </summary>
    private static readonly Regex HexRegex =
        new("^#?([0-9a-fA-F]{6}|[0-9a-fA-F]{8})$", RegexOptions.Compiled);

    public bool Saved { get; private set; }

    /// <summary>
    /// Stays true for the whole constructor so that setting DimSlider.Value there does not run
    /// DimSlider_ValueChanged; the constructor calls UpdateDimText itself instead.
    /// </summary>
    private bool _initializing = true;
    private readonly string? _existingImagePath;
    private string? _pendingSourcePath;
    private string _mode = "default";
    /// <summary>
    /// Fallback colour, also used when the stored hex cannot be parsed.
    /// </summary>
    private Color _selectedColor = Color.FromRgb(0, 200, 83);
    private bool _isSyncingHex;

    public HeroBackgroundDialog()
    {
        InitializeComponent();

        _mode = HeroBackgroundPreferences.GetMode();

        try { _selectedColor = (Color)ColorConverter.ConvertFromString(HeroBackgroundPreferences.GetColorHex()); }
        catch { _selectedColor = Color.FromRgb(0, 200, 83); }

        _existingImagePath = HeroBackgroundPreferences.GetImagePath();

        // Hook the wheel before applying the initial colour so the hex + preview pick it up.
        ColorWheelPicker.ColorChanged += OnWheelColorChanged;
        ColorWheelPicker.SetColor(_selectedColor);
        // Called directly as well, so `_selectedColor`, the hex box and the preview are set
        // whether or not SetColor raises ColorChanged.
        ApplySelectedColor(_selectedColor);

        // The stored dim is a fraction from 0 to 1, while the slider runs in percent: 0.35 becomes
        // 35.
        double dim = HeroBackgroundPreferences.GetDim();
        DimSlider.Value = Math.Round(dim * 100);
        UpdateDimText();

        LoadPreviewImage(_existingImagePath);
        if (!string.IsNullOrWhiteSpace(_existingImagePath))
            ImageFileText.Text = System.IO.Path.GetFileName(_existingImagePath);

        _initializing = false;
        // Runs after `_initializing` is cleared. SelectMode maps any unknown stored mode to
        // "default".
        SelectMode(_mode);
    }

    /// <summary>
    /// A blank name falls back to the localized "Player". A blank handle hides its line instead of
    /// showing an empty row.
    /// </summary>
    public void SetPreviewIdentity(string? displayName, string? handle)
    {
        PreviewNameText.Text = string.IsNullOrWhiteSpace(displayName) ? LocalizationManager.Tr("Player") : displayName;
        if (string.IsNullOrWhiteSpace(handle))
        {
            PreviewHandleText.Text = string.Empty;
            PreviewHandleText.Visibility = Visibility.Collapsed;
        }
        else
        {
            PreviewHandleText.Text = handle;
            PreviewHandleText.Visibility = Visibility.Visible;
        }
    }

    private void ModeDefault_Click(object sender, RoutedEventArgs e) => SelectMode("default");
    private void ModeColor_Click(object sender, RoutedEventArgs e) => SelectMode("color");
    private void ModeImage_Click(object sender, RoutedEventArgs e) => SelectMode("image");

    /// <summary>
    /// Exactly one mode is active at a time. Its button gets the Tag "on", its settings section and
    /// preview layer become visible, and the other two are collapsed.
    /// </summary>
    private void SelectMode(string mode)
    {
        _mode = mode switch { "color" => "color", "image" => "image", _ => "default" };

        bool isColor = _mode == "color", isImage = _mode == "image", isDefault = !isColor && !isImage;

        ModeDefaultButton.Tag = isDefault ? "on" : null;
        ModeColorButton.Tag = isColor ? "on" : null;
        ModeImageButton.Tag = isImage ? "on" : null;

        DefaultSection.Visibility = isDefault ? Visibility.Visible : Visibility.Collapsed;
        ColorSection.Visibility = isColor ? Visibility.Visible : Visibility.Collapsed;
        ImageSection.Visibility = isImage ? Visibility.Visible : Visibility.Collapsed;

        PreviewDefault.Visibility = isDefault ? Visibility.Visible : Visibility.Collapsed;
        PreviewAurora.Visibility = isColor ? Visibility.Visible : Visibility.Collapsed;
        PreviewImage.Visibility = isImage ? Visibility.Visible : Visibility.Collapsed;

        if (isColor) PreviewAurora.AccentColor = _selectedColor;
    }

    private void OnWheelColorChanged(object? sender, Color color) => ApplySelectedColor(color);

    private void ApplySelectedColor(Color color)
    {
        _selectedColor = color;

        // Raising the guard makes HexTextBox_TextChanged ignore this programmatic write, so the
        // new text is not parsed and pushed back into the wheel.
        _isSyncingHex = true;
        try { HexTextBox.Text = ColorToHex(color); }
        finally { _isSyncingHex = false; }

        if (PreviewAurora != null) PreviewAurora.AccentColor = color;
    }

    private void HexTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isSyncingHex) return;
        // Partial or invalid text, such as "#00C8" while the user is still typing, is ignored and
        // the previous colour stays selected.
        if (TryParseHex(HexTextBox.Text, out Color color))
        {
            _isSyncingHex = true;
            try
            {
                _selectedColor = color;
                ColorWheelPicker.SetColor(color);
                if (PreviewAurora != null) PreviewAurora.AccentColor = color;
            }
            finally { _isSyncingHex = false; }
        }
    }

    private void ChooseImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = LocalizationManager.Tr("Select hero background image"),
            Filter = "Images (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp",
            CheckFileExists = true,
            Multiselect = false
        };

        // Cancelling keeps any earlier pending pick and the existing image.
        if (dlg.ShowDialog(this) != true) return;

        // The file is only remembered here. It is copied by ImportImage on Save, so closing
        // without saving leaves the stored image untouched.
        _pendingSourcePath = dlg.FileName;
        ImageFileText.Text = System.IO.Path.GetFileName(_pendingSourcePath);
        LoadPreviewImage(_pendingSourcePath);
    }

    /// <summary>
    /// A blank path or any load failure clears the preview brush rather than leaving a stale image
    /// or throwing.
    /// </summary>
    private void LoadPreviewImage(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                PreviewImageBrush.ImageSource = null;
                return;
            }

            PreviewImageBrush.ImageSource = GatedBitmap.FromUri(path, 0, 0);
        }
        catch
        {
            PreviewImageBrush.ImageSource = null;
        }
    }

    private void DimSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_initializing) return;
        UpdateDimText();
    }

    private void UpdateDimText()
    {
        // Rounds the slider value to a whole percent. For example, 42.6 shows "43%" and sets the
        // dim overlay opacity to 0.43.
        int pct = (int)Math.Round(DimSlider.Value);
        DimValueText.Text = $"{pct}%";
        if (PreviewImageDim != null) PreviewImageDim.Opacity = pct / 100.0;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Image mode needs either a newly picked file or an image that is already stored.
        if (_mode == "image" && string.IsNullOrWhiteSpace(_pendingSourcePath) && string.IsNullOrWhiteSpace(_existingImagePath))
        {
            DarkMessageBox.Show(LocalizationManager.Tr("Please choose an image first."),
                LocalizationManager.Tr("No image selected"), MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }

        // Colour and dim are written in every mode, before the import. If the import fails, these
        // two values stay saved while the mode and image path do not change.
        HeroBackgroundPreferences.SetColorHex(ColorToHex(_selectedColor));
        HeroBackgroundPreferences.SetDim(Math.Round(DimSlider.Value) / 100.0);

        // Imports only when a new file was picked. Otherwise the previously stored image path is
        // kept.
        if (_mode == "image" && !string.IsNullOrWhiteSpace(_pendingSourcePath))
        {
            string? imported = HeroBackgroundPreferences.ImportImage(_pendingSourcePath);
            if (string.IsNullOrWhiteSpace(imported))
            {
                DarkMessageBox.Show(LocalizationManager.Tr("That image couldn't be saved. Please try another file."),
                    LocalizationManager.Tr("Couldn't save image"), MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            HeroBackgroundPreferences.SetImagePath(imported);
        }

        HeroBackgroundPreferences.SetMode(_mode);
        Saved = true;
        Close();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Exceptions from DragMove are swallowed so that a stray click on the title bar cannot
        // crash the dialog.
        try { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
        catch { }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Saved = false;
        Close();
    }

    /// <summary>
    /// Writes uppercase "#RRGGBB" with no alpha. For example, (0, 200, 83) becomes "#00C853".
    /// </summary>
    private static string ColorToHex(Color color) =>
        $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    private static bool TryParseHex(string? text, out Color color)
    {
        color = Colors.Black;
        if (string.IsNullOrWhiteSpace(text)) return false;

        string t = text.Trim();
        if (!HexRegex.IsMatch(t)) return false;
        // The regex allows a bare digit string, but ColorConverter needs the '#'. For example,
        // "00c853" becomes "#00c853" and parses to the default green.
        if (!t.StartsWith("#", StringComparison.Ordinal)) t = "#" + t;

        try { color = (Color)ColorConverter.ConvertFromString(t); return true; }
        catch { return false; }
    }
}
