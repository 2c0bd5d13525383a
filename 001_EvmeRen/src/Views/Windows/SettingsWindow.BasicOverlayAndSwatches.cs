/*
 * Backs the settings window's Basic Overlay page and its theme colour swatch rows. Loading copies
 * saved preferences into the controls while a loading flag keeps the change handlers from writing
 * those same values back. After that, each handler writes one preference and redraws a small
 * preview built from fixed sample values. Shortcut capture tries the new key combination and rolls
 * it back if registration reports failure. Metric rows can be reordered by drag and drop and are
 * saved as a layout, while the colour rows are built in code and some of them are locked while
 * automatic navbar colours are on.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Overlay;
using EvmeRen.Services.Core;
using EvmeRen.ViewModels.Overlay;

namespace EvmeRen.Views.Windows
{
    public partial class SettingsWindow : Window
    {
        // ====== Basic Overlay settings page ======

        /// <summary>Re-reads every control from the persisted preferences (called on load).</summary>
        internal void BasicOverlay_Load()
        {
            EnsureBasicOverlayLanguageHook();
            // While this flag is set, the handlers that check it return at once, so the selection
            // and value events raised by the assignments below do not write preferences back or
            // redraw the preview for each control.
            _basicOvLoading = true;
            try
            {
                BasicOvEnabledCheck.IsChecked = BasicOverlayPreferences.Enabled;
                SetBasicOverlayShortcutState(() =>
                {
                    BasicOvShortcutText.Text = Helpers.OverlayShortcutText.Format(
                        BasicOverlayPreferences.ShortcutModifiers, BasicOverlayPreferences.ShortcutVk);
                    BasicOvShortcutHint.Text = string.Empty;
                });
                // Reset so that keys typed into the capture box are ignored until the rebind
                // button turns listening on again.
                _basicOvListening = false;

                SetBasicCornerCombo(BasicOverlayPreferences.Corner);
                // Only the exact string "F" selects index 1, and any other stored unit shows as
                // index 0; BasicOvUnit_Changed writes back "F" for index 1 and "C" otherwise.
                BasicOvUnitCombo.SelectedIndex = BasicOverlayPreferences.TempUnit == "F" ? 1 : 0;
                BasicOvLabelMetalCheck.IsChecked = BasicOverlayPreferences.LabelMetal;
                BasicOvValueMetalCheck.IsChecked = BasicOverlayPreferences.ValueMetal;
                BasicOvSizeSlider.Value = BasicOverlayPreferences.FontScale;
                UpdateBasicSizeText();

                // Rows are rebuilt in the saved layout order. A saved key that the catalog no
                // longer knows is dropped here, so the next PersistBasicLayout call will not write
                // it again.
                _basicMetricRows.Clear();
                foreach (var saved in BasicOverlayPreferences.GetLayout())
                {
                    var def = BasicOverlayCatalog.ByKey(saved.Key);
                    if (def == null) continue;
                    _basicMetricRows.Add(new BasicOverlayMetricRowViewModel(
                        def.Key, Helpers.Localization.LocalizationManager.Tr(def.FriendlyName), saved.Enabled));
                }
                BasicOvMetricList.ItemsSource = _basicMetricRows;

                // The window can be loaded more than once, and without this guard each load would
                // add another subscription, so one wheel change would update the preferences and
                // preview several times.
                if (!_basicWheelHooked)
                {
                    BasicOvColorWheel.ColorChanged += BasicOvColorWheel_ColorChanged;
                    _basicWheelHooked = true;
                }

                RefreshBasicSwatches();
                RefreshBasicPreview();
            }
            catch { }
            // Cleared outside the try, because the empty catch swallows any failure and the
            // handlers would otherwise stay muted for good.
            _basicOvLoading = false;
        }

        private void SetBasicCornerCombo(string corner)
        {
            // The index order must match the combo's item order and the reverse mapping in
            // BasicOvCorner_Changed. An unknown or empty corner string falls to index 0, which
            // that handler treats as TopLeft.
            int idx = corner switch
            {
                "TopRight" => 1,
                "BottomLeft" => 2,
                "BottomRight" => 3,
                _ => 0
            };
            // Guards against a combo that holds fewer items than the index, in which case the
            // current selection is left as it is.
            if (BasicOvCornerCombo.Items.Count > idx) BasicOvCornerCombo.SelectedIndex = idx;
        }

        // ----- handlers -----

        private void BasicOvEnabled_Click(object sender, RoutedEventArgs e)
        {
            if (_basicOvLoading) return;
            // Comparing with true treats an indeterminate (null) check state as disabled.
            BasicOverlayPreferences.Enabled = BasicOvEnabledCheck.IsChecked == true;
        }

        private void BasicOvCorner_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_basicOvLoading) return;
            // Index 0 and any unexpected index, including -1 when nothing is selected, save as
            // TopLeft.
            string corner = BasicOvCornerCombo.SelectedIndex switch
            {
                1 => "TopRight",
                2 => "BottomLeft",
                3 => "BottomRight",
                _ => "TopLeft"
            };
            BasicOverlayPreferences.Corner = corner;
        }

        private void BasicOvUnit_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_basicOvLoading) return;
            BasicOverlayPreferences.TempUnit = BasicOvUnitCombo.SelectedIndex == 1 ? "F" : "C";
            RefreshBasicPreview();
        }

        private void BasicOvSize_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_basicOvLoading) return;
            // The scale is saved straight from the slider, and the label and preview then read it
            // back from the preferences rather than from the slider.
            BasicOverlayPreferences.FontScale = BasicOvSizeSlider.Value;
            UpdateBasicSizeText();
            RefreshBasicPreview();
        }

        private void UpdateBasicSizeText()
        {
            // Returns quietly while the percentage text block field is still null.
            if (BasicOvSizeText == null) return;
            // The scale is shown as a whole percentage. For example, a FontScale of 1.25 becomes
            // 125 and is shown as "125%".
            BasicOvSizeText.Text = Math.Round(BasicOverlayPreferences.FontScale * 100)
                .ToString("0", CultureInfo.CurrentCulture) + "%";
        }

        private void BasicOvLabelMetal_Click(object sender, RoutedEventArgs e)
        {
            if (_basicOvLoading) return;
            BasicOverlayPreferences.LabelMetal = BasicOvLabelMetalCheck.IsChecked == true;
            RefreshBasicPreview();
        }

        private void BasicOvValueMetal_Click(object sender, RoutedEventArgs e)
        {
            if (_basicOvLoading) return;
            BasicOverlayPreferences.ValueMetal = BasicOvValueMetalCheck.IsChecked == true;
            RefreshBasicPreview();
        }

        private void BasicOvLabelSwatch_Click(object sender, MouseButtonEventArgs e)
            => OpenBasicColorPopup("label", BasicOvLabelSwatch, Helpers.Localization.LocalizationManager.Tr("Label color"));

        private void BasicOvValueSwatch_Click(object sender, MouseButtonEventArgs e)
            => OpenBasicColorPopup("value", BasicOvValueSwatch, Helpers.Localization.LocalizationManager.Tr("Value color"));

        private void OpenBasicColorPopup(string target, FrameworkElement anchor, string title)
        {
            // One colour wheel is shared by both swatches, and this field tells
            // BasicOvColorWheel_ColorChanged which preference its changes belong to.
            _basicColorTarget = target;
            // The wheel starts from the currently saved colour of the chosen target, so opening
            // the popup starts from the current colour.
            Color c = target == "value" ? BasicOverlayPreferences.ValueColor : BasicOverlayPreferences.LabelColor;
            BasicOvColorWheel.SetColor(c);
            BasicOvColorPopupTitle.Text = title;
            // The popup is anchored to the swatch that was clicked.
            BasicOvColorPopup.PlacementTarget = anchor;
            BasicOvColorPopup.IsOpen = true;
        }

        private void BasicOvColorWheel_ColorChanged(object? sender, Color color)
        {
            // Any target other than "value", including a null target before any popup was opened,
            // writes the label colour.
            if (_basicColorTarget == "value")
                BasicOverlayPreferences.ValueColor = color;
            else
                BasicOverlayPreferences.LabelColor = color;
            RefreshBasicSwatches();
            RefreshBasicPreview();
        }

        private void BasicOvColorDone_Click(object sender, RoutedEventArgs e)
            => BasicOvColorPopup.IsOpen = false;

        private void RefreshBasicSwatches()
        {
            // New brushes are built on every change and frozen, so the swatches always reflect the
            // latest saved colours.
            var labelBrush = new SolidColorBrush(BasicOverlayPreferences.LabelColor);
            labelBrush.Freeze();
            var valueBrush = new SolidColorBrush(BasicOverlayPreferences.ValueColor);
            valueBrush.Freeze();
            BasicOvLabelSwatch.Background = labelBrush;
            BasicOvValueSwatch.Background = valueBrush;
        }

        /// <summary>Renders a sample of the chosen label/value brushes + unit into the preview panel.</summary>
        private void RefreshBasicPreview()
        {
            if (BasicOvPreviewPanel == null) return;
            // The preview is rebuilt from scratch each time, so every setting change replaces all
            // of its children.
            BasicOvPreviewPanel.Children.Clear();

            Brush labelBrush = Helpers.Overlay.MetalBrushFactory.Build(BasicOverlayPreferences.LabelColor, BasicOverlayPreferences.LabelMetal);
            Brush valueBrush = Helpers.Overlay.MetalBrushFactory.Build(BasicOverlayPreferences.ValueColor, BasicOverlayPreferences.ValueMetal);
            string unit = BasicOverlayPreferences.TempUnit;

            // Fixed sample values so every selected metric shows something in the preview.
            var snap = BuildBasicSampleSnapshot();

            // The base font is 15 units scaled by the saved factor. For example, a scale of 1.2
            // gives labels and values a size of 18.
            double baseSize = 15 * BasicOverlayPreferences.FontScale;
            var fontFamily = new FontFamily("Segoe UI");

            // Counts only the pairs actually added. Disabled rows and keys missing from the
            // catalog do not use up any of the six preview slots.
            int shown = 0;
            foreach (var row in _basicMetricRows)
            {
                if (!row.IsEnabled) continue;
                if (shown >= 6) break; // small preview
                var def = BasicOverlayCatalog.ByKey(row.Key);
                if (def == null) continue;

                // Each enabled metric becomes a horizontal pair, with its short label in the label
                // brush followed by its formatted sample value in the value brush.
                var pair = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 15, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                pair.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = Helpers.Localization.LocalizationManager.Tr(def.ShortLabel),
                    Foreground = labelBrush,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = fontFamily,
                    FontSize = baseSize,
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
                pair.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = Helpers.Overlay.BasicOverlayFormatter.FormatValue(def.Key, snap, unit),
                    Foreground = valueBrush,
                    FontWeight = FontWeights.Bold,
                    FontFamily = fontFamily,
                    FontSize = baseSize,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
                BasicOvPreviewPanel.Children.Add(pair);
                shown++;
            }

            // Shows a grey placeholder when no pair was added, either because nothing is enabled
            // or because every enabled key is unknown to the catalog.
            if (shown == 0)
            {
                BasicOvPreviewPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = Helpers.Localization.LocalizationManager.Tr("No metrics selected"),
                    Foreground = Brushes.Gray,
                    FontFamily = fontFamily,
                    FontSize = baseSize
                });
            }
        }

        /// <summary>Sample values for the live preview (every metric set).</summary>
        private static BasicMetricsSnapshot BuildBasicSampleSnapshot() => new BasicMetricsSnapshot
        {
            Fps = 138,
            FrameTimeMs = 7.2,
            CpuLoadPercent = 45,
            CpuClockMhz = 4210,
            RamUsedGb = 11.6,
            RamPercent = 36,
            GpuLoadPercent = 62,
            GpuTempC = 67,
            GpuClockMhz = 1845,
            VramUsedGb = 6.1,
            GpuFanPercent = 47,
            GpuPowerW = 142,
            NetDownMbps = 5.4,
            NetUpMbps = 1.1,
            DiskPercent = 8,
            BatteryPercent = 84,
            Clock = DateTime.Now,
            SessionTime = TimeSpan.FromMinutes(83),
            SessionCr = 1250
        };

        private void BasicOvRebind_Click(object sender, RoutedEventArgs e)
        {
            // Turns capture on for BasicOvShortcut_PreviewKeyDown and shows a prompt in place of
            // the current shortcut.
            _basicOvListening = true;
            SetBasicOverlayShortcutState(() =>
            {
                BasicOvShortcutText.Text = Helpers.Localization.LocalizationManager.Tr("Press keys…");
                BasicOvShortcutHint.Text = string.Empty;
            });
            // Both logical and keyboard focus are moved to the capture element so that the next
            // key presses reach its PreviewKeyDown handler.
            BasicOvShortcutCapture.Focus();
            System.Windows.Input.Keyboard.Focus(BasicOvShortcutCapture);
        }

        private void BasicOvShortcut_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Key presses are ignored unless the rebind button started listening.
            if (!_basicOvListening) return;
            // WPF reports a key pressed with Alt as Key.System and puts the real key in SystemKey,
            // so Alt+O is seen here as O.
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key; // WPF: Alt+key
            // A press of a modifier key alone is consumed and ignored, and listening continues
            // until a non-modifier key arrives with the modifiers held.
            if (key == System.Windows.Input.Key.LeftCtrl || key == System.Windows.Input.Key.RightCtrl ||
                key == System.Windows.Input.Key.LeftAlt || key == System.Windows.Input.Key.RightAlt ||
                key == System.Windows.Input.Key.LeftShift || key == System.Windows.Input.Key.RightShift ||
                key == System.Windows.Input.Key.LWin || key == System.Windows.Input.Key.RWin ||
                key == System.Windows.Input.Key.System)
            {
                e.Handled = true; // wait for the actual key
                return;
            }

            // Builds a bit mask from the held modifiers, with Alt as 0x1, Control as 0x2 and Shift
            // as 0x4. For example, Ctrl+Shift+O gives 0x6. The Windows key adds no bit.
            int mods = 0;
            var wk = System.Windows.Input.Keyboard.Modifiers;
            if ((wk & System.Windows.Input.ModifierKeys.Control) != 0) mods |= 0x2; // MOD_CONTROL
            if ((wk & System.Windows.Input.ModifierKeys.Shift) != 0) mods |= 0x4;   // MOD_SHIFT
            if ((wk & System.Windows.Input.ModifierKeys.Alt) != 0) mods |= 0x1;     // MOD_ALT
            // A key without Ctrl, Alt or Shift is refused with a hint, and listening stays on so
            // the user can try again.
            if (mods == 0) // require at least one modifier
            {
                SetBasicOverlayShortcutState(() => BasicOvShortcutHint.Text = "Add Ctrl, Alt or Shift.");
                e.Handled = true;
                return;
            }

            // A result of 0 means the WPF key has no virtual-key code, so the combination cannot
            // be saved.
            int vk = KeyInterop.VirtualKeyFromKey(key);
            if (vk == 0)
            {
                SetBasicOverlayShortcutState(() => BasicOvShortcutHint.Text = "Unsupported key.");
                e.Handled = true;
                return;
            }

            // Apply the new combo while listening for the registration result;
            // a rejected combo is rolled back to the previous one.
            var prevMods = BasicOverlayPreferences.ShortcutModifiers;
            var prevVk = BasicOverlayPreferences.ShortcutVk;
            // Stays null if the result event is not raised while the preferences are set, and null
            // is treated as success below. Only an explicit false triggers the rollback.
            bool? registered = null;
            void Onresult(bool ok) => registered = ok;
            // The handler is attached before the setters run so that it catches the result raised
            // by the rebind, and it is detached in finally so it never outlives this key press.
            GlobalHotkeyService.BasicOverlayRebindResult += Onresult;
            try
            {
                BasicOverlayPreferences.ShortcutModifiers = mods;
                BasicOverlayPreferences.ShortcutVk = vk;
            }
            finally
            {
                GlobalHotkeyService.BasicOverlayRebindResult -= Onresult;
            }
            if (registered == false)
            {
                // Restores the previous modifiers and key through the same setters, so the old
                // combination is saved again.
                BasicOverlayPreferences.ShortcutModifiers = prevMods;
                BasicOverlayPreferences.ShortcutVk = prevVk;
                SetBasicOverlayShortcutState(() => BasicOvShortcutHint.Text = "Could not be used; keep the previous one.");
            }
            else
            {
                SetBasicOverlayShortcutState(() => BasicOvShortcutHint.Text = "Saved.");
            }

            // Listening ends after any combination that reached registration. The early returns
            // above leave it on for another attempt.
            _basicOvListening = false;
            e.Handled = true;
        }

        private void BasicOvMetric_Click(object sender, RoutedEventArgs e)
        {
            if (_basicOvLoading) return;
            // Each metric checkbox is bound to its row view model, so its DataContext identifies
            // the row to toggle.
            if (sender is System.Windows.Controls.CheckBox cb && cb.DataContext is BasicOverlayMetricRowViewModel row)
            {
                row.IsEnabled = cb.IsChecked == true;
                // The whole list is saved on every toggle, so the stored layout keeps both order
                // and enabled state.
                PersistBasicLayout();
                RefreshBasicPreview();
            }
        }

        private void PersistBasicLayout()
        {
            var list = new List<BasicOverlayLayoutItem>();
            // Every row, enabled or not, is written in its current display order.
            foreach (var r in _basicMetricRows)
                list.Add(new BasicOverlayLayoutItem { Key = r.Key, Enabled = r.IsEnabled });
            BasicOverlayPreferences.SetLayout(list);
        }

        // ----- drag to reorder -----
        private void BasicOvMetricList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The press position is stored relative to the window and compared on mouse move. The
            // row under the pointer becomes the drag candidate, or null if the press missed every
            // row.
            _basicDragStart = e.GetPosition(null);
            _basicDragItem = GetBasicRowFromElement(e.OriginalSource as DependencyObject);
            _basicDragging = false;
        }

        private void BasicOvMetricList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Only starts a drag while the left button is held, a row was pressed, and no drag is
            // already running.
            if (e.LeftButton != MouseButtonState.Pressed || _basicDragItem == null || _basicDragging) return;
            var pos = e.GetPosition(null);
            // The drag starts only once the pointer has moved at least the system minimum drag
            // distance on either axis, so ordinary clicks on the checkboxes still work.
            if (Math.Abs(pos.X - _basicDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(pos.Y - _basicDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _basicDragging = true;
            // DoDragDrop does not return until the drop ends, so the dragging flag blocks nested
            // drags until then. Any error during the drag is swallowed.
            try { System.Windows.DragDrop.DoDragDrop(BasicOvMetricList, _basicDragItem,
                System.Windows.DragDropEffects.Move); }
            catch { }
            _basicDragging = false;
        }

        private void BasicOvMetricList_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            // Every position over the list accepts a move.
            e.Effects = System.Windows.DragDropEffects.Move;
            e.Handled = true;
        }

        private void BasicOvMetricList_Drop(object sender, System.Windows.DragEventArgs e)
        {
            try
            {
                // The moved row is taken from the field set on mouse down, not from the drag data.
                var dragged = _basicDragItem;
                if (dragged == null) return;
                int oldIndex = _basicMetricRows.IndexOf(dragged);
                if (oldIndex < 0) return;
                var target = GetBasicRowFromElement(e.OriginalSource as DependencyObject);
                // Dropping outside any row sends the item to the end. For example, with five rows,
                // dragging the row at index 1 onto empty space gives a new index of 4.
                int newIndex = target != null ? _basicMetricRows.IndexOf(target) : _basicMetricRows.Count - 1;
                if (newIndex < 0) newIndex = _basicMetricRows.Count - 1;
                if (newIndex == oldIndex) return;
                // Move shifts the row, and the layout is then saved and the preview redrawn in the
                // new order.
                _basicMetricRows.Move(oldIndex, newIndex);
                PersistBasicLayout();
                RefreshBasicPreview();
            }
            catch { }
            finally
            {
                // Drag state is cleared in finally, so early returns and swallowed errors also
                // leave the list ready for the next drag.
                _basicDragItem = null;
                _basicDragging = false;
            }
        }

        private static ViewModels.Overlay.BasicOverlayMetricRowViewModel? GetBasicRowFromElement(DependencyObject? d)
        {
            // Walks up the visual tree from the element that was hit until it finds an element
            // whose DataContext is a metric row, and returns null if it reaches the root without
            // one.
            while (d != null)
            {
                if (d is System.Windows.FrameworkElement fe
                    && fe.DataContext is ViewModels.Overlay.BasicOverlayMetricRowViewModel row)
                    return row;
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            }
            return null;
        }

        // ---------------------------------------------------------------
        // Colour swatch pickers, built in code. Each row is a set of preset
        // swatches plus a trailing "Custom Color" button. While the
        // auto-colour toggle is on, the navbar rows are dimmed and locked.
        // ---------------------------------------------------------------

        /// <summary>
        /// Builds the theme colour swatch rows and wires the auto-colour toggle.
        /// </summary>
        private void InitializeColorSwatchRows()
        {
            // Each row ties a host panel to a theme preference key, a fallback hex value, its
            // preset hex strings and a callback that applies a chosen colour.
            _colorSwatchRows = new List<ColorSwatchRow>
            {
                new ColorSwatchRow
                {
                    Host = AccentSwatchPanel,
                    SettingKey = "AnimationAccentColor",
                    DefaultHex = "#00C853",
                    Presets = new[] { "#00C853", "#FF49C5", "#2D8CFF", "#9B5CFF", "#FF8C2D", "#FF4D4D", "#00D4D4", "#FFD23F", "#1ABC9C", "#9AA0A6" },
                    Apply = ApplyAnimationAccent,
                },
                new ColorSwatchRow
                {
                    Host = NavbarTextSwatchPanel,
                    SettingKey = "NavbarButtonTextColor",
                    DefaultHex = "#9CA3AA",
                    Presets = new[] { "#9CA3AA", "#FFFFFF", "#00C853", "#2D8CFF", "#9B5CFF", "#FF49C5", "#FF8C2D", "#FFD23F", "#00D4D4", "#FF4D4D" },
                    Apply = MainWindow.ApplyNavbarTextColor,
                },
                new ColorSwatchRow
                {
                    Host = NavbarHoverSwatchPanel,
                    SettingKey = "NavbarButtonHoverColor",
                    DefaultHex = "#FFFFFF",
                    Presets = new[] { "#FFFFFF", "#9CA3AA", "#00C853", "#2D8CFF", "#9B5CFF", "#FF49C5", "#FF8C2D", "#FFD23F", "#00D4D4", "#FF4D4D" },
                    Apply = MainWindow.ApplyNavbarHoverTextColor,
                },
                new ColorSwatchRow
                {
                    Host = NavbarHoverBgSwatchPanel,
                    SettingKey = "NavbarButtonHoverBgColor",
                    DefaultHex = "#000000",
                    Presets = new[] { "#000000", "#1A1A1A", "#00C853", "#2D8CFF", "#9B5CFF", "#FF49C5", "#FF8C2D", "#1ABC9C", "#FF4D4D", "#FFFFFF" },
                    Apply = MainWindow.ApplyNavbarHoverBackgroundColor,
                },
            };

            // Each row is filled with its swatches, and then the swatch matching the saved colour,
            // or the default, is highlighted.
            foreach (var row in _colorSwatchRows)
            {
                BuildSwatchRow(row);
                HighlightRow(row, CurrentHexFor(row));
            }
            // The toggle is wired after the rows exist, because the lock it applies walks
            // _colorSwatchRows.
            InitAutoTextColorToggle();
            EnsureColorSwatchLanguageHook();
        }

        /// <summary>
        /// Keeps every colour picker's "CUSTOM COLOR" label in sync with the
        /// active language while the window is open.
        /// </summary>
        private void EnsureColorSwatchLanguageHook()
        {
            // Registers only once, so that repeated initialization does not stack language
            // callbacks.
            if (_colorSwatchLanguageHooked) return;
            _colorSwatchLanguageHooked = true;
            Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, RebuildColorSwatchLocalizedText);
        }

        private void RebuildColorSwatchLocalizedText()
        {
            if (_colorSwatchRows == null) return;
            string label = LocalizationManager.Tr("CUSTOM COLOR");
            foreach (var row in _colorSwatchRows)
            {
                if (row.Host == null) continue;
                // Finds the custom chip by a Tag equal to "CUSTOM" and relabels the first
                // TextBlock inside its Grid child. Hosts without such a chip are skipped.
                var customChip = row.Host.Children.OfType<Border>()
                    .FirstOrDefault(b => b.Tag as string == "CUSTOM");
                if (customChip?.Child is Grid grid)
                {
                    var tb = grid.Children.OfType<TextBlock>().FirstOrDefault();
                    if (tb != null) tb.Text = label;
                }
            }
        }

        private void InitAutoTextColorToggle()
        {
            if (AutoTextColorToggle == null) return;
            // The toggle is set before its handlers are attached, so setting its initial state
            // does not call AutoNavbarColors.SetEnabled.
            AutoTextColorToggle.IsChecked = AutoNavbarColors.IsEnabled;
            AutoTextColorToggle.Checked += AutoTextColorToggle_Changed;
            AutoTextColorToggle.Unchecked += AutoTextColorToggle_Changed;
            ApplyAutoTextColorLock();
        }

        private void AutoTextColorToggle_Changed(object sender, RoutedEventArgs e)
        {
            // An indeterminate toggle counts as off.
            bool on = AutoTextColorToggle?.IsChecked == true;
            try
            {
                // Turning the toggle on applies the automatic colours, and turning it off
                // reapplies the colours saved in settings. Failures are swallowed so the lock
                // below still matches the toggle.
                AutoNavbarColors.SetEnabled(on);
                if (on) AutoNavbarColors.Apply();
                else MainWindow.ApplyNavbarColorsFromSettings();
            }
            catch { }
            ApplyAutoTextColorLock();
        }

        /// <summary>
        /// Locks/unlocks the auto-managed navbar swatch rows.
        ///
        /// While the auto-colour toggle is on, the colour system owns those
        /// three colours and the user must NOT be able to override them — so
        /// the swatch rows shown here are dimmed and made non-interactive.
        /// </summary>
        private void ApplyAutoTextColorLock()
        {
            if (_colorSwatchRows == null) return;
            // The lock state is read back from AutoNavbarColors rather than from the toggle.
            bool locked = AutoNavbarColors.IsEnabled;
            foreach (var row in _colorSwatchRows)
            {
                // Only rows whose setting key is in AutoManagedSwatchKeys are locked, and the
                // accent row is left as it is unless its key is in that set.
                if (!AutoManagedSwatchKeys.Contains(row.SettingKey)) continue;
                // Locks the enclosing row Border when one is found, and otherwise locks just the
                // host panel.
                var target = RowContainerFor(row.Host) ?? row.Host!;
                if (target == null) continue;

                target.IsEnabled = !locked;
                // A locked row is disabled, dimmed to 40% opacity and made invisible to hit
                // testing. All three settings are restored when it is unlocked.
                target.Opacity = locked ? 0.4 : 1.0;
                target.IsHitTestVisible = !locked;
            }
        }

        /// <summary>
        /// Walk up from a preset host (at most four logical levels) to the
        /// enclosing settings row (a Border), so the row can be locked as a whole.
        /// </summary>
        private static FrameworkElement? RowContainerFor(Panel? host)
        {
            DependencyObject? d = host;
            // Stops at the first Border found within four logical parents, and returns null if
            // there is none or the tree ends first.
            for (int i = 0; d != null && i < 4; i++)
            {
                d = LogicalTreeHelper.GetParent(d);
                if (d is Border b) return b;
            }
            return null;
        }

        /// <summary>Applies the animation accent colour to the open main window.</summary>
        private static void ApplyAnimationAccent(Color color)
        {
            // Uses the first open MainWindow. If no main window or view model exists, the colour
            // is not applied.
            var main = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (main?.ViewModel != null)
                main.ViewModel.AnimationAccentColor = color;
        }

        /// <summary>The currently saved hex for a row, falling back to its shipped default.</summary>
        private string CurrentHexFor(ColorSwatchRow row)
        {
            try
            {
                // A stored value that is empty or whitespace, or any exception from the lookup,
                // falls back to the row's DefaultHex.
                string stored = ThemeColorPreferences.Get(row.SettingKey, row.DefaultHex);
                if (!string.IsNullOrWhiteSpace(stored)) return stored;
            }
            catch { }
            return row.DefaultHex;
        }

        /// <summary>
        /// Fills a row's host panel with its preset swatches plus the
        /// trailing "Custom Color" rounded button. Nothing else.
        /// </summary>
        private void BuildSwatchRow(ColorSwatchRow row)
        {
            if (row.Host == null) return;

            // Clearing first lets the row be rebuilt without duplicating chips.
            row.Host.Children.Clear();
            foreach (string hex in row.Presets)
                row.Host.Children.Add(CreateSwatch(row, hex));

            // Always appended last.
            row.Host.Children.Add(CreateCustomButton(row));
        }

        /// <summary>
        /// Builds one rounded swatch <see cref="Border"/> showing <paramref name="hex"/>,
        /// with a checkmark that marks the row's current colour.
        /// </summary>
        private Border CreateSwatch(ColorSwatchRow row, string hex)
        {
            // Colors.Black is passed to ParseHex as the fallback colour for this preset.
            var color = ParseHex(hex, Colors.Black);
            var border = new Border
            {
                Width = SwatchSize,
                Height = SwatchSize,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(SwatchMargin),
                Background = new SolidColorBrush(color),
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(2),
                Cursor = Cursors.Hand,
                Tag = hex,
                Child = MakeCheckmark(color)
            };
            // The handler captures this row and this hex string, so each chip reports its own
            // colour to OnSwatchPicked.
            border.MouseLeftButtonUp += (_, _) => OnSwatchPicked(row, hex);
            return border;
        }
    }
}
