using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using EvmeRen.Helpers.Localization;
using EvmeRen.ViewModels.Retro;

namespace EvmeRen.Views.Dialogs;

/// <summary>
/// Shows the ROMs a watched folder reconcile found added, renamed or missing: the list on the
/// left, the selected game's details (and its old and new file name) on the right.
/// </summary>
public class RomReconcileModal : Window
{
    public RomReconcileModal(RomReconcileModalViewModel vm)
    {
        DataContext = vm;
        Width = 760;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetBinding(TitleProperty, new Binding(nameof(RomReconcileModalViewModel.HeaderTitle)));

        var list = new ListBox { DisplayMemberPath = "Game.Title", Margin = new Thickness(0, 0, 12, 0) };
        list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(RomReconcileModalViewModel.Items)));
        list.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding(nameof(RomReconcileModalViewModel.SelectedItem)) { Mode = BindingMode.TwoWay });

        var detail = new StackPanel();
        var box = new Image { Height = 180, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
        box.SetBinding(Image.SourceProperty, new Binding(nameof(RomReconcileModalViewModel.DetailBoxArt)));
        detail.Children.Add(box);
        foreach (var (path, bold) in new[]
                 {
                     (nameof(RomReconcileModalViewModel.DetailTitle), true), (nameof(RomReconcileModalViewModel.DetailConsole), false),
                     (nameof(RomReconcileModalViewModel.PreviousName), false), (nameof(RomReconcileModalViewModel.NewName), false),
                     (nameof(RomReconcileModalViewModel.DetailFileInfo), false), (nameof(RomReconcileModalViewModel.DetailDescription), false),
                 })
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal };
            text.SetBinding(TextBlock.TextProperty, new Binding(path));
            detail.Children.Add(text);
        }

        var grid = new Grid { Margin = new Thickness(16) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var scroll = new ScrollViewer { Content = detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(scroll, 1);
        var close = new Button { Content = LocalizationManager.Tr("Close"), Padding = new Thickness(16, 4, 16, 4), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => Close();
        Grid.SetRow(close, 1);
        Grid.SetColumnSpan(close, 2);
        grid.Children.Add(list);
        grid.Children.Add(scroll);
        grid.Children.Add(close);
        Content = grid;
        if (vm.Items.Count > 0 && vm.SelectedItem == null) vm.SelectedItem = vm.Items[0];
    }
}
