using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs;

/// <summary>
/// Picks a running app to add to Focus mode's list. Apps already listed, and this program itself,
/// are left out.
/// </summary>
public sealed class GsFocusAppPickerDialog : Window
{
    private readonly ListBox _list;
    private readonly Button _add;

    /// <summary>Process name of the chosen app (no ".exe"); null until one is added.</summary>
    public string? SelectedProcessName { get; private set; }

    public GsFocusAppPickerDialog(ISet<string> alreadyListed)
    {
        Title = LocalizationManager.Tr("Add an app");
        Width = 460;
        Height = 520;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x16));
        Foreground = Brushes.White;

        _list = new ListBox { Margin = new Thickness(0, 8, 0, 8), DisplayMemberPath = "Label" };
        _list.ItemsSource = RunningApps(alreadyListed);
        _list.SelectionChanged += (_, _) => _add!.IsEnabled = _list.SelectedItem != null;
        _list.MouseDoubleClick += (_, _) => Accept();

        _add = new Button { Content = LocalizationManager.Tr("Add"), MinWidth = 90, IsDefault = true, IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) };
        _add.Click += (_, _) => Accept();
        var cancel = new Button { Content = LocalizationManager.Tr("Cancel"), MinWidth = 90, IsCancel = true };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(_add);
        buttons.Children.Add(cancel);
        var header = new TextBlock { Text = LocalizationManager.Tr("Choose a running app:"), Foreground = Brushes.White };

        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(buttons);
        root.Children.Add(_list);
        Content = root;
    }

    private void Accept()
    {
        if (_list.SelectedItem is not AppEntry entry) return;
        SelectedProcessName = entry.ProcessName;
        DialogResult = true;
    }

    private static List<AppEntry> RunningApps(ISet<string> alreadyListed)
    {
        var result = new Dictionary<string, AppEntry>(StringComparer.OrdinalIgnoreCase);
        int self = Environment.ProcessId;
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                if (p.Id == self || p.MainWindowHandle == IntPtr.Zero) continue;
                var name = p.ProcessName;
                if (string.IsNullOrEmpty(name) || alreadyListed.Contains(name) || result.ContainsKey(name)) continue;
                var title = p.MainWindowTitle;
                result[name] = new AppEntry(name, string.IsNullOrWhiteSpace(title) ? name : title + "  (" + name + ")");
            }
            catch { }
            finally { p.Dispose(); }
        }
        return result.Values.OrderBy(a => a.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private sealed record AppEntry(string ProcessName, string Label);
}
