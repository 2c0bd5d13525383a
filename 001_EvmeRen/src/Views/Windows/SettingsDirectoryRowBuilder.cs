using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeRen.Views.Windows;

/// <summary>
/// Fills the settings window's game-folder list: one row a folder, tagged with its path, the
/// selected one highlighted, each with its own remove button.
/// </summary>
internal static class SettingsDirectoryRowBuilder
{
    private static readonly Brush SelectedBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0x2E, 0x2E));

    public static void Populate(Panel list, IEnumerable<string> directories, string? selected,
        RoutedEventHandler onRemove, MouseButtonEventHandler onRowClick)
    {
        if (list == null) return;
        list.Children.Clear();
        foreach (var dir in directories)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var path = new TextBlock { Text = dir, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            var remove = new Button { Content = "✕", Tag = dir, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(8, 0, 0, 0) };
            remove.Click += onRemove;
            Grid.SetColumn(remove, 1);
            grid.Children.Add(path);
            grid.Children.Add(remove);
            var row = new Border
            {
                Tag = dir,
                Child = grid,
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 1, 0, 1),
                Cursor = Cursors.Hand,
                Background = string.Equals(dir, selected, StringComparison.Ordinal) ? SelectedBrush : Brushes.Transparent
            };
            row.MouseLeftButtonUp += onRowClick;
            list.Children.Add(row);
        }
    }
}
