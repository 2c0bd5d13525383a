/*
 * Fills a panel with one 18×18 swatch per sticky-note preset, replacing anything already in it.
 * The note's current preset gets a 2px white border. Clicking a swatch passes its preset to the
 * callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using EvmeRen.Models;

namespace EvmeRen.Helpers;

public static class JournalStickyColorPaletteBuilder
{
    public static void Build(Panel target, StickyNote note, Action<StickyNoteColor> onPresetClicked)
    {
        target.Children.Clear();
        foreach (var preset in StickyNoteColor.GetPresets())
        {
            var isSel = preset.Name == note.ColorPresetName;
            var swatch = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(3), Margin = new Thickness(1),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(isSel ? 2 : 0),
                BorderBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                Tag = preset.Name,
                ToolTip = $"Apply {preset.Name}  ·  1 CR",
            };
            var hex = preset.HexColor;
            // A hex string that will not parse falls back to a dark gray fill.
            try { swatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
            catch { swatch.Background = new SolidColorBrush(Color.FromRgb(0x42, 0x42, 0x42)); }
            var capturedPreset = preset;
            swatch.MouseEnter += (s, ev) => swatch.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            // The comparison reads note.ColorPresetName when the event fires, so it reflects later
            // changes to the note.
            swatch.MouseLeave += (s, ev) => { if (preset.Name != note.ColorPresetName) swatch.BorderThickness = new Thickness(0); };
            // Marking the event handled stops it from bubbling to parent elements.
            swatch.MouseLeftButtonDown += (s, ev) => { onPresetClicked(capturedPreset); ev.Handled = true; };
            target.Children.Add(swatch);
        }
    }
}
