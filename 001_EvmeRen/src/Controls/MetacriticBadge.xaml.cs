using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeRen.Controls;

/// <summary>
/// Detail-page Metacritic score badge. The tile is coloured by the score
/// band; clicking it raises <see cref="OpenRequested"/>, and its context
/// menu offers the per-game and global hide switches.
/// </summary>
public partial class MetacriticBadge : UserControl
{
    public MetacriticBadge()
    {
        InitializeComponent();
    }

    /// <summary>The badge's score once applied by <see cref="SetScore"/> —
    /// 0 until then.</summary>
    public int Score { get; private set; }

    public event EventHandler? OpenRequested;
    public event EventHandler? HideForGameRequested;
    public event EventHandler? HideForAllRequested;

    public void SetScore(int score)
    {
        Score = score;
        ScoreText.Text = score.ToString(CultureInfo.InvariantCulture);
        // Scores of 75 and up take the green tile, 50 to 74 yellow, and anything lower red,
        // negatives included; e.g. 74 is yellow, 49 is red.
        var key = score >= 75 ? "MetacriticGreen"
            : score >= 50 ? "MetacriticYellow" : "MetacriticRed";
        // A missing resource leaves the tile's previous background in place rather than clearing
        // it.
        if (TryFindResource(key) is Brush brush)
            ScoreTile.Background = brush;
        // The yellow tile keeps near-black numerals for contrast; green and
        // red take white.
        ScoreText.Foreground = key == "MetacriticYellow"
            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0A, 0x0A, 0x0A))
            : Brushes.White;
    }

    // Claim the left-click so ancestors don't consume it.
    private void Badge_PreviewMouseLeftButtonDown(object sender,
        MouseButtonEventArgs e) => e.Handled = true;

    private void Badge_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Marking the release handled as well keeps a click on the badge from also acting as a
        // click on whatever hosts it.
        e.Handled = true;
        OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raises the same event as a left-click, so subscribers cannot tell the menu path from the
    /// click path.
    /// </summary>
    private void OpenMenuItem_Click(object sender, RoutedEventArgs e) =>
        OpenRequested?.Invoke(this, EventArgs.Empty);

    private void HideForGameMenuItem_Click(object sender, RoutedEventArgs e) =>
        HideForGameRequested?.Invoke(this, EventArgs.Empty);

    private void HideForAllMenuItem_Click(object sender, RoutedEventArgs e) =>
        HideForAllRequested?.Invoke(this, EventArgs.Empty);
}
