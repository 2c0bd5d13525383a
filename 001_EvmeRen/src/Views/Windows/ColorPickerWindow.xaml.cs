/*
 * Lets the user pick a solid color with a color wheel or a hex text box, build multi-stop
 * gradients, keep ten custom color slots and eight custom gradient slots, and apply the result as
 * the main window's background. The constructor first checks that the picker is unlocked. It then
 * builds the slot tiles, paints saved slots into them, subscribes to the wheel and starts at
 * white. Wheel changes flow through ApplySelectedColor, which updates the swatch, the view model
 * brush and the hex text, while _isSyncingHex stops the hex handler from echoing that text back.
 * Gradient stops live in _vm.GradientColors, and every add, remove or selection rebuilds the stop
 * tiles and the preview. The apply buttons find the first open MainWindow, set its background
 * brush and persist the choice through ThemeSettings and CustomColorPersistence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using EvmeRen.ViewModels;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Views.Windows
{
    public partial class ColorPickerWindow : Window
    {
        /// <summary>
        /// View model used as DataContext; it holds the gradient stops, direction, spread, both
        /// custom slot lists and the selected brush.
        /// </summary>
        private readonly ColorPickerWindowViewModel _vm = new ColorPickerWindowViewModel();
        /// <summary>
        /// Last solid color chosen. AddGradientColor appends it as a new stop, and it starts as
        /// white to match the constructor's initial ApplySelectedColor call.
        /// </summary>
        private Color _currentSolidColor = Colors.White;

        public ColorPickerWindow()
        {
            InitializeComponent();
            DataContext = _vm;

            if (!_vm.IsColorPickerUnlocked())
            {
                // Hard-guard: if called from an unexpected code path, refuse to open.
                DarkMessageBox.Show(LocalizationManager.Instance["ColorPickerWindow_LockedMessage"], LocalizationManager.Instance["ColorPickerWindow_LockedTitle"], MessageBoxButton.OK, MessageBoxImage.None);
                // Close followed by return keeps slot building and the wheel subscription from
                // running on a window that is already closing.
                Close();
                return;
            }

            // Slots must exist before the load calls, because those paint into existing panel
            // children by index; loading first would find an empty panel and paint nothing.
            BuildCustomColorSlots();
            BuildGradientSlots();
            LoadCustomColors();
            LoadCustomGradients();

            ColorWheelPicker.ColorChanged += OnWheelColorChanged;

            // Sets the swatch, view model brush and hex text to white. The wheel itself is not
            // moved here.
            ApplySelectedColor(Colors.White);
        }

        private void OnWheelColorChanged(object? sender, Color color)
        {
            ApplySelectedColor(color);
        }

        private void ApplySelectedColor(Color color)
        {
            _currentSolidColor = color;
            var brush = new SolidColorBrush(color);
            CurrentColorDisplay.Background = brush;
            _vm.SelectedBrush = brush;

            // Setting HexTextBox.Text raises TextChanged, so the flag makes that handler return
            // early instead of pushing the same color back into the wheel. The finally block
            // clears the flag even if the assignment throws.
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

        /// <summary>
        /// Used for programmatic picks such as custom slots: the wheel is moved first so it shows
        /// the color, then the swatch, brush and hex text follow.
        /// </summary>
        private void SelectSolidColor(Color color)
        {
            ColorWheelPicker.SetColor(color);
            ApplySelectedColor(color);
        }

        private bool _isSyncingHex;
        /// <summary>
        /// Accepts six or eight hex digits with an optional leading '#', e.g. "ff8800" or
        /// "#80FF8800"; anything else is rejected.
        /// </summary>
        private static readonly Regex HexRegex = new Regex("^#?([0-9a-fA-F]{6}|[0-9a-fA-F]{8})$", RegexOptions.Compiled);

        private void HexTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Partial text typed on the way to a full value, e.g. "#ff88", fails to parse and is
            // ignored, leaving the current color unchanged until the entry is complete.
            if (_isSyncingHex || !TryParseHex(HexTextBox.Text, out var color))
            {
                return;
            }

            _isSyncingHex = true;
            try
            {
                // Updates the swatch and brush directly instead of calling ApplySelectedColor, so
                // the text box the user is typing in is not rewritten.
                _currentSolidColor = color;
                ColorWheelPicker.SetColor(color);
                var brush = new SolidColorBrush(color);
                CurrentColorDisplay.Background = brush;
                _vm.SelectedBrush = brush;
            }
            finally
            {
                _isSyncingHex = false;
            }
        }

        /// <summary>
        /// Writes only RGB, so alpha is dropped. An entry of "#80FF8800" parses with A = 0x80, but
        /// the text written back by ApplySelectedColor is "#FF8800".
        /// </summary>
        private static string ColorToHex(Color color)
            => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

        private static bool TryParseHex(string? text, out Color color)
        {
            // On any failure the out value stays Black and the method returns false.
            color = Colors.Black;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var normalized = text.Trim();
            if (!HexRegex.IsMatch(normalized))
            {
                return false;
            }

            // The regex allows a missing '#', but ColorConverter needs one, so "ff8800" becomes
            // "#ff8800". Eight digits are read as #AARRGGBB.
            if (!normalized.StartsWith("#", StringComparison.Ordinal))
            {
                normalized = "#" + normalized;
            }

            try
            {
                color = (Color)ColorConverter.ConvertFromString(normalized);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void ApplyBackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reads the color back from the swatch brush rather than from _currentSolidColor;
                // both are set together by every selection path.
                if (CurrentColorDisplay.Background is SolidColorBrush brush)
                {
                    ApplySolidColorBackground(brush.Color);
                }
            }
            catch { }
        }

        private void ApplyGradientButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This is the live list. It is copied into a new List before applying, so the
                // saved gradient does not share storage with later edits.
                var stops = _vm.GradientColors;
                if (stops.Count < 2)
                {
                    DarkMessageBox.Show(LocalizationManager.Instance["ColorPickerWindow_GradientNeedsTwo"], LocalizationManager.Instance["ColorPickerWindow_GradientBuilder"], MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }

                ApplyGradientBackground(new List<Color>(stops), _vm.GradientDirection, _vm.GradientSpread);
            }
            catch { }
        }

        private void ApplySolidColorBackground(Color color)
        {
            // If no MainWindow or view model is available, nothing is applied or saved.
            var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (mainWindow?.ViewModel == null) return;

            mainWindow.ViewModel.BackgroundImagePath = string.Empty;
            mainWindow.ViewModel.SolidColorBackground = new SolidColorBrush(color);
            mainWindow.UpdateBackgroundImage();

            // Persists the color and clears any saved gradient, so only the solid choice remains
            // stored, then flags solid mode.
            CustomColorPersistence.SaveSelectedBackgroundColor(color);
            ThemeSettings.ClearSelectedGradient();
            ThemeSettings.SaveBackgroundModeFlags(useSolidColor: true, useAppBackground: false);
        }

        private void ApplyGradientBackground(List<Color> stops, string direction, string spread)
        {
            var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (mainWindow?.ViewModel == null) return;

            // The gradient brush goes into the same SolidColorBackground property as a solid
            // color, and the same mode flags are saved. Storing the gradient instead of clearing
            // it is what differs from the solid path.
            var brush = GradientPreviewBuilder.Build(stops, direction, spread);
            mainWindow.ViewModel.BackgroundImagePath = string.Empty;
            mainWindow.ViewModel.SolidColorBackground = brush;
            mainWindow.UpdateBackgroundImage();

            ThemeSettings.SaveSelectedGradient(stops, direction, spread);
            try
            {
                // Activity label example: three stops with direction "Diagonal" give
                // "gradient:3:Diagonal". A logging failure is swallowed so the mode flags are
                // still saved.
                ActivityEvents.RecordBackgroundApplied("gradient:" + stops.Count + ":" + direction);
            }
            catch { }
            ThemeSettings.SaveBackgroundModeFlags(useSolidColor: true, useAppBackground: false);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // WPF's DragMove throws unless the left button is down, so it is only called while
                // the button is pressed.
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            }
            catch { }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            try { WindowState = WindowState.Minimized; } catch { }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try { Close(); } catch { }
        }

        // Empty tiles the user can pick a gradient into.
        private void BuildGradientSlots()
        {
            // Eight gradient tiles. Each Tag holds the slot index the handlers use to index
            // _vm.CustomGradients.
            CustomGradientsPanel.Children.Clear();

            for (int i = 0; i < 8; i++)
            {
                var border = EvmeRen.Helpers.ColorSwatchBuilder.CreatePlaceholderSwatch(wheelBorder: true);
                border.Width = 56;
                border.Tag = i;

                // Left-click loads and right-click saves. The general MouseDown handler also fires
                // for those buttons but acts only on the middle button, which deletes.
                border.MouseLeftButtonDown += GradientSlot_Load;
                border.MouseRightButtonDown += GradientSlot_Save;
                border.MouseDown += GradientSlot_MouseDown;
                CustomGradientsPanel.Children.Add(border);
            }
        }

        // Paint saved Custom Gradients into the slots at startup.
        private void LoadCustomGradients()
        {
            try
            {
                _vm.LoadCustomGradients();
                // Bounded by both counts, so when fewer gradients are saved than there are tiles,
                // the remaining tiles stay placeholders.
                for (int i = 0; i < CustomGradientsPanel.Children.Count && i < _vm.CustomGradients.Count; i++)
                {
                    if (CustomGradientsPanel.Children[i] is Border border)
                    {
                        PaintGradientSlot(border, _vm.CustomGradients[i]);
                    }
                }
            }
            catch { }
        }

        // Left-click → a saved gradient tile becomes current (editable before apply).
        private void GradientSlot_Load(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only saved entries with two or more stops load; a left-click on an empty tile
                // does nothing.
                if (sender is Border border && border.Tag is int idx && idx < _vm.CustomGradients.Count
                    && _vm.CustomGradients[idx].Count >= 2)
                {
                    _vm.LoadGradientColorsFrom(_vm.CustomGradients[idx]);
                    // Selection is reset because stop indexes from the previous list have no
                    // meaning in the loaded one.
                    _selectedStopIndex = -1;
                    RefreshGradientStops();
                    UpdateGradientPreview();
                }
            }
            catch { }
        }

        // Right-click → save the current gradient into the tile.
        private void GradientSlot_Save(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Border border && border.Tag is int idx && _vm.GradientColors.Count >= 2)
                {
                    var stops = new List<Color>(_vm.GradientColors);
                    // The tile is repainted only if the view model accepts the save; a rejected
                    // save leaves the tile as it was.
                    if (_vm.TrySaveCustomGradient(idx, stops))
                    {
                        PaintGradientSlot(border, stops);
                    }
                }
            }
            catch { }
        }

        // Middle-click → clear the tile.
        private void GradientSlot_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Middle && sender is Border border && border.Tag is int idx)
                {
                    if (_vm.TryDeleteCustomGradient(idx))
                    {
                        EvmeRen.Helpers.ColorSwatchBuilder.ResetToPlaceholder(border);
                    }
                }
            }
            catch { }
        }

        private void AddGradientColor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Example: with stops [Red, Blue] and a current color of White, the list becomes
                // [Red, Blue, White].
                _vm.GradientColors.Add(_currentSolidColor);
                RefreshGradientStops();
                UpdateGradientPreview();
            }
            catch { }
        }

        private void RemoveGradientColor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_vm.GradientColors.Count == 0)
                {
                    return;
                }
                // Removes the selected stop when the index is still valid, otherwise the last one.
                // Example: three stops with nothing selected lose the third.
                if (_selectedStopIndex >= 0 && _selectedStopIndex < _vm.GradientColors.Count)
                {
                    _vm.GradientColors.RemoveAt(_selectedStopIndex);
                }
                else
                {
                    _vm.GradientColors.RemoveAt(_vm.GradientColors.Count - 1);
                }
                // Indexes shift after a removal, so the selection is cleared rather than left
                // pointing at a different stop.
                _selectedStopIndex = -1;
                RefreshGradientStops();
                UpdateGradientPreview();
            }
            catch { }
        }

        private void GradientDirectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                _vm.GradientDirection = GetSelectedDirection();
                UpdateGradientPreview();
            }
            catch { }
        }

        private string GetSelectedDirection()
        {
            // The direction string comes from the selected item's Tag. "Horizontal" is the
            // fallback when nothing is selected or the item has no Tag.
            if (GradientDirectionComboBox.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                return item.Tag.ToString() ?? "Horizontal";
            }
            return "Horizontal";
        }

        private void UpdateGradientPreview()
        {
            // Two or more stops show a real gradient, a single stop shows as a solid fill, and
            // none shows dark gray (22, 22, 22).
            if (_vm.GradientColors.Count >= 2)
            {
                GradientPreviewBar.Background = GradientPreviewBuilder.Build(
                    new List<Color>(_vm.GradientColors), _vm.GradientDirection, _vm.GradientSpread);
            }
            else if (_vm.GradientColors.Count == 1)
            {
                GradientPreviewBar.Background = new SolidColorBrush(_vm.GradientColors[0]);
            }
            else
            {
                GradientPreviewBar.Background = new SolidColorBrush(Color.FromRgb(22, 22, 22));
            }
        }

        /// <summary>
        /// -1 means no stop is selected; any other value indexes _vm.GradientColors and is read by
        /// RemoveGradientColor_Click.
        /// </summary>
        private int _selectedStopIndex = -1;

        private void RefreshGradientStops()
        {
            // Rebuilds every stop tile from scratch. The selected one gets a 2px green border, and
            // Tag carries the index used by GradientStop_Click.
            GradientStopsPanel.Children.Clear();
            for (int i = 0; i < _vm.GradientColors.Count; i++)
            {
                var border = new Border
                {
                    Width = 26,
                    Height = 26,
                    Background = new SolidColorBrush(_vm.GradientColors[i]),
                    BorderBrush = new SolidColorBrush(i == _selectedStopIndex
                        ? Color.FromRgb(0, 200, 83)   // green = selected stop
                        : Color.FromRgb(85, 85, 85)),
                    BorderThickness = new Thickness(i == _selectedStopIndex ? 2 : 1),
                    CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(3),
                    Cursor = Cursors.Hand,
                    Tag = i
                };
                border.MouseLeftButtonDown += GradientStop_Click;
                GradientStopsPanel.Children.Add(border);
            }
        }

        private void GradientStop_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Border border && border.Tag is int idx)
                {
                    // Selecting only changes the highlight; the selection is used when removing a
                    // stop.
                    _selectedStopIndex = idx;
                    RefreshGradientStops();
                }
            }
            catch { }
        }

        private static void PaintGradientSlot(Border border, System.Collections.Generic.IList<Color>? gradient)
        {
            if (gradient != null && gradient.Count >= 2)
            {
                // Slot previews are always drawn horizontal with Pad spread, whatever direction
                // the gradient is later applied with.
                border.Background = GradientPreviewBuilder.Build(gradient, "Horizontal", "Pad");
            }
            else
            {
                EvmeRen.Helpers.ColorSwatchBuilder.ResetToPlaceholder(border);
            }
        }

        // --- Custom Colors: 10 persistent slots (mirrors the gradient builder pattern) ---

        private void BuildCustomColorSlots()
        {
            CustomColorsPanel.Children.Clear();

            // Ten color slots wired the same way as the gradient tiles: left loads, right saves,
            // middle clears.
            for (int i = 0; i < 10; i++)
            {
                var border = EvmeRen.Helpers.ColorSwatchBuilder.CreatePlaceholderSwatch(wheelBorder: true);
                border.Tag = i;

                border.MouseLeftButtonDown += CustomColorSlot_Load;
                border.MouseRightButtonDown += CustomColorSlot_Save;
                border.MouseDown += CustomColorSlot_MouseDown;
                CustomColorsPanel.Children.Add(border);
            }
        }

        // Paint the persisted colors into the slots at startup.
        private void LoadCustomColors()
        {
            try
            {
                _vm.LoadCustomColors();
                for (int i = 0; i < CustomColorsPanel.Children.Count && i < _vm.CustomColors.Count; i++)
                {
                    if (CustomColorsPanel.Children[i] is Border border)
                    {
                        PaintColorSlot(border, _vm.CustomColors[i]);
                    }
                }
            }
            catch { }
        }

        // Left-click → a saved color becomes the current color (editable before apply).
        private void CustomColorSlot_Load(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Border border && border.Tag is int idx && idx < _vm.CustomColors.Count)
                {
                    var color = _vm.CustomColors[idx];
                    // Alpha 0 marks an empty slot, so a left-click on it does nothing and a fully
                    // transparent color cannot be told apart from an empty one.
                    if (color.A != 0)
                    {
                        SelectSolidColor(color);
                    }
                }
            }
            catch { }
        }

        // Right-click → save the current color into the slot.
        private void CustomColorSlot_Save(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Saves the color currently shown in the swatch, which is only done when that
                // background is a SolidColorBrush.
                if (sender is Border border && border.Tag is int idx
                    && CurrentColorDisplay.Background is SolidColorBrush brush)
                {
                    if (_vm.TrySaveCustomColor(idx, brush.Color))
                    {
                        PaintColorSlot(border, brush.Color);
                    }
                }
            }
            catch { }
        }

        // Middle-click → clear the slot.
        private void CustomColorSlot_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Middle && sender is Border border && border.Tag is int idx)
                {
                    if (_vm.TryDeleteCustomColor(idx))
                    {
                        EvmeRen.Helpers.ColorSwatchBuilder.ResetToPlaceholder(border);
                    }
                }
            }
            catch { }
        }

        private static void PaintColorSlot(Border border, Color color)
        {
            // Uses the same alpha-zero rule as loading: such a color is shown as an empty
            // placeholder.
            if (color.A == 0)
            {
                EvmeRen.Helpers.ColorSwatchBuilder.ResetToPlaceholder(border);
            }
            else
            {
                border.Background = new SolidColorBrush(color);
            }
        }
    }
}
