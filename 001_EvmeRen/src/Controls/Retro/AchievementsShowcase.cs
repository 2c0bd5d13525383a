using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using EvmeRen.Models.Retro;
using EvmeRen.ViewModels.Retro;

namespace EvmeRen.Controls.Retro;

/// <summary>
/// The retro page's achievements strip for the selected game: progress header and one line per
/// RetroAchievements achievement, from an AchievementShowcaseViewModel.
/// </summary>
public class AchievementsShowcase : UserControl
{
    public AchievementsShowcase()
    {
        ViewModel = new AchievementShowcaseViewModel();
        DataContext = ViewModel;

        var header = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        header.SetBinding(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0}  ·  {1}  ·  {2}",
            Bindings = { new Binding(nameof(AchievementShowcaseViewModel.CountText)), new Binding(nameof(AchievementShowcaseViewModel.PercentText)), new Binding(nameof(AchievementShowcaseViewModel.PointsText)) },
        });
        var message = new TextBlock { Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };
        message.SetBinding(TextBlock.TextProperty, new Binding(nameof(AchievementShowcaseViewModel.Message)));

        var item = new FrameworkElementFactory(typeof(TextBlock));
        item.SetBinding(TextBlock.TextProperty, new Binding(nameof(AchievementCardViewModel.Title)));
        item.SetBinding(ToolTipProperty, new Binding(nameof(AchievementCardViewModel.TooltipText)));
        item.SetValue(TextBlock.ForegroundProperty, Brushes.White);
        var list = new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = item } };
        list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(AchievementShowcaseViewModel.Achievements)));

        var panel = new StackPanel();
        panel.Children.Add(header);
        panel.Children.Add(message);
        panel.Children.Add(list);
        Content = panel;
    }

    public AchievementShowcaseViewModel ViewModel { get; }

    /// <summary>Loads the game's achievements; null clears the strip.</summary>
    public void ShowGame(RetroGame? game)
    {
        Visibility = game == null ? Visibility.Collapsed : Visibility.Visible;
        if (game != null) _ = ViewModel.LoadAsync(game);
    }
}
