/*
 * Lets the user edit a game's comma-separated tag string as a list of removable chips. The
 * constructor parses the incoming string into _tags. Every add or remove mutates that list and
 * then calls RebuildChips to redraw the whole panel from it. Ok_Click joins the list back into
 * ResultTags, and cancelling leaves ResultTags empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs;

public partial class TagEditorDialog : Window
{
    public string ResultTags { get; private set; } = string.Empty;

    /// <summary>
    /// Working tag list; the constructor and AddTagFromInput both keep duplicates out
    /// case-insensitively, and the first spelling seen wins.
    /// </summary>
    private readonly List<string> _tags = new();

    public TagEditorDialog(string gameName, string currentTags)
    {
        InitializeComponent();
        PromptText.Text = string.Format(LocalizationManager.Tr("Tags for {0}:"), gameName);

        if (!string.IsNullOrWhiteSpace(currentTags))
        {
            // Example: "RPG, rpg,,Indie " splits to RPG, rpg and Indie once entries are trimmed
            // and the empty one is dropped, and the case-insensitive check then keeps only RPG and
            // Indie.
            foreach (var t in currentTags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (!_tags.Contains(t, StringComparer.OrdinalIgnoreCase))
                    _tags.Add(t);
        }

        // Only own the main window when it is loaded and visible.
        try
        {
            var mainWnd = Application.Current?.MainWindow;
            // WPF rejects a window as its own owner, hence the reference check; any failure here
            // is swallowed and the dialog opens without an owner.
            if (mainWnd != null && !ReferenceEquals(mainWnd, this)
                && mainWnd.IsLoaded && mainWnd.IsVisible)
            {
                Owner = mainWnd;
            }
        }
        catch { }

        RebuildChips();
        Loaded += (_, _) => TagInputBox.Focus();
    }

    private void RebuildChips()
    {
        // The panel is rebuilt from scratch each time, so it always mirrors _tags in list order.
        ChipsPanel.Children.Clear();
        foreach (var tag in _tags)
        {
            var captured = tag;
            var chip = new Border
            {
                Background = ParseBrush("#1A3A1A"),
                BorderBrush = ParseBrush("#2E7D32"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 3, 6, 3),
                Margin = new Thickness(0, 0, 6, 6)
            };
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(new TextBlock
            {
                Text = captured,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(11),
                Foreground = ParseBrush("#FF4CAF50"),
                VerticalAlignment = VerticalAlignment.Center
            });
            var remove = new Button
            {
                Content = "✕",
                FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(9),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(0)
            };
            // Reuse the themed SearchClearBtn style for the chip's remove button.
            if (Application.Current?.TryFindResource("SearchClearBtn") is Style searchClearStyle) remove.Style = searchClearStyle;
            // Removing a tag edits the list and redraws every chip, which also discards this
            // button.
            remove.Click += (_, _) => { _tags.Remove(captured); RebuildChips(); };
            inner.Children.Add(remove);
            chip.Child = inner;
            ChipsPanel.Children.Add(chip);
        }
    }

    private void AddTagFromInput()
    {
        // Whitespace is trimmed before commas, so " ,Co-op, " becomes ",Co-op," and then "Co-op".
        var val = (TagInputBox.Text ?? "").Trim().Trim(',');
        if (!string.IsNullOrWhiteSpace(val) && !_tags.Contains(val, StringComparer.OrdinalIgnoreCase))
        {
            _tags.Add(val);
            RebuildChips();
        }
        // The box is cleared and refocused even when the value was empty or a duplicate and
        // nothing was added.
        TagInputBox.Clear();
        TagInputBox.Focus();
    }

    private void Add_Click(object sender, RoutedEventArgs e) => AddTagFromInput();

    private void TagInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Marking Enter handled stops the key from routing any further.
        if (e.Key == Key.Enter) { AddTagFromInput(); e.Handled = true; }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Joining with ", " yields for example "RPG, Indie", which the constructor's split and
        // trim parse back into the same list.
        ResultTags = string.Join(", ", _tags);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private static SolidColorBrush ParseBrush(string hex)
    {
        var color = (Color)ColorConverter.ConvertFromString(hex);
        var brush = new SolidColorBrush(color);
        // A frozen brush can no longer be modified, and WPF can share it without tracking changes.
        brush.Freeze();
        return brush;
    }
}
