using System.Collections.Generic;
using System.Windows.Controls;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Games;

/// <summary>
/// Flyout listing the proposed alternative videos for a game's hero
/// boxart. The destination is whatever the caller chose — this control
/// only renders rows and raises the result back. "Find a different one"
/// reports back and the caller swaps rows in place; the popup never
/// closes on it.
///
/// Each row can be chosen with a left-click, or right-clicked to save as
/// the game's preferred video.
/// </summary>
public partial class HeroVideoAlternativesPopup : UserControl
{
    /// <summary>
    /// A candidate row picked via left-click.
    /// </summary>
    public event System.EventHandler<HeroVideoOption>? OptionChosen;
    /// <summary>
    /// Raised on right-click. Unlike OptionChosen, it leaves the popup open.
    /// </summary>
    public event System.EventHandler<HeroVideoOption>? OptionSetAsDefault;
    public event System.EventHandler? FindDifferentRequested;

    public HeroVideoAlternativesPopup()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Spins the refresh arrow while the parent is fetching a fresh pick,
    /// disables the button so a second click can't queue, and stops+resets
    /// the rotation when the new row lands.
    /// </summary>
    public void SetRefreshing(bool refreshing)
    {
        try
        {
            FindDifferentButton.IsEnabled = !refreshing;
            if (refreshing)
            {
                var spin = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    Duration = new System.Windows.Duration(System.TimeSpan.FromMilliseconds(900)),
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                };
                RefreshArrowSpin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, spin);
            }
            else
            {
                RefreshArrowSpin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
                // Removing the animation returns Angle to its local value. Resetting it to 0 makes
                // the arrow rest upright.
                RefreshArrowSpin.Angle = 0;
            }
        }
        catch { }
    }

    public bool IsOpen => AlternativesPopup.IsOpen;

    public void ShowFor(System.Windows.UIElement anchor, string headerText)
    {
        HeaderText.Text = headerText;
        AlternativesPopup.PlacementTarget = anchor;
        // Each open starts in the loading state and waits for SetOptions to fill it.
        ShowLoading();
        AlternativesPopup.IsOpen = true;
    }

    public void ShowLoading()
    {
        LoadingRow.Visibility = System.Windows.Visibility.Visible;
        EmptyRow.Visibility = System.Windows.Visibility.Collapsed;
        RowsScroll.Visibility = System.Windows.Visibility.Collapsed;
        RefreshRowHost.Visibility = System.Windows.Visibility.Collapsed;
        // Clearing ItemsSource drops the rows from the last search, so reopening the popup never
        // shows them under the loading text.
        RowsHost.ItemsSource = null;
    }

    public void SetOptions(IReadOnlyList<HeroVideoOption> options)
    {
        LoadingRow.Visibility = System.Windows.Visibility.Collapsed;
        RefreshRowHost.Visibility = System.Windows.Visibility.Visible;
        // Null and empty lists both show the empty row. The refresh row stays visible so a new
        // search can still be requested.
        if (options is null || options.Count == 0)
        {
            EmptyRow.Visibility = System.Windows.Visibility.Visible;
            RowsScroll.Visibility = System.Windows.Visibility.Collapsed;
            RowsHost.ItemsSource = null;
            return;
        }

        EmptyRow.Visibility = System.Windows.Visibility.Collapsed;
        RowsScroll.Visibility = System.Windows.Visibility.Visible;

        // The current source always reads at the top; the rest keep the
        // caller's original order. A stable partition rather than a sort.
        var ordered = new List<HeroVideoOption>(options.Count);
        foreach (var option in options)
        {
            // Two passes keep both groups in the caller's order. Several rows flagged IsCurrent
            // all stay at the top in their original order.
            if (option.IsCurrent) ordered.Add(option);
        }
        foreach (var option in options)
        {
            if (!option.IsCurrent) ordered.Add(option);
        }
        RowsHost.ItemsSource = ordered;
    }

    public void Hide()
    {
        AlternativesPopup.IsOpen = false;
    }

    private void Row_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button button
            && button.Tag is HeroVideoOption picked)
        {
            // The popup is hidden before OptionChosen is raised, so a handler that reopens it or
            // calls ShowFor is not undone by a later Hide.
            Hide();
            OptionChosen?.Invoke(this, picked);
        }
    }

    private void FindDifferent_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The popup stays open here. The caller is expected to call SetRefreshing and then
        // SetOptions.
        FindDifferentRequested?.Invoke(this, System.EventArgs.Empty);
    }

    private void Row_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Marking the right-click handled stops it from bubbling further, so nothing above the row
        // acts on the same click. The row's Click still fires only for the left button.
        e.Handled = true;
        if (sender is System.Windows.Controls.Button button
            && button.Tag is HeroVideoOption picked)
        {
            OptionSetAsDefault?.Invoke(this, picked);
        }
    }
}
