/*
 * Builds the embeds section as a vertical list of clickable cards, one per entry in the shared
 * profile customization's Embeds collection, or as a single localized placeholder line when that
 * collection is empty. Rebuild removes every child of EmbedHost and regenerates all cards from
 * scratch, so repeated calls never stack duplicate cards. Each card takes its colours from the
 * embed's accent hex through ParseBrush, and a left click passes the embed's URL to
 * ProfileLinksBlock.Open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Profile;
using EvmeRen.Models.Profile;

namespace EvmeRen.Controls.PublicProfile;

/// <summary>
/// Embeds section — one card per <see cref="Models.Profile.ProfileEmbed"/>, rebuilt from
/// the collection on load and whenever the language changes. Only service branding is
/// rendered, never a network resource.
/// </summary>
public partial class ProfileEmbedBlock : UserControl
{
    public ProfileEmbedBlock()
    {
        InitializeComponent();
        // Every Loaded event rebuilds, so a control re-added to the tree picks up changes made to
        // Embeds while it was detached.
        Loaded += (_, _) => Rebuild();
        LocalizationRefresh.OnLanguageChanged(this, Rebuild);
    }

    private void Rebuild()
    {
        EmbedHost.Children.Clear();
        var embeds = PublicProfileCustomization.Current.Embeds;
        // The count label stays blank for an empty list instead of showing 0; three embeds give
        // "3", formatted with the current culture.
        CountText.Text = embeds.Count == 0 ? string.Empty : embeds.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);

        if (embeds.Count == 0)
        {
            EmbedHost.Children.Add(EmptyState());
            return;
        }

        foreach (var embed in embeds)
            EmbedHost.Children.Add(BuildCard(embed));
    }

    /// <summary>Tile with a service glyph and name — deliberately no thumbnail or player.</summary>
    private static FrameworkElement BuildCard(ProfileEmbed embed)
    {
        // Resolved once and shared by the ring, triangle, service label, wash tint and hover
        // border, so all of them follow the same brand colour.
        var accent = ParseBrush(embed.AccentHex);

        var badge = new Grid { Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Near-black disc (alpha 230 of 255) with an accent outline, drawn behind the triangle and
        // centred in the 48-by-48 grid.
        badge.Children.Add(new Ellipse { Fill = new SolidColorBrush(Color.FromArgb(230, 11, 11, 11)), Stroke = accent, StrokeThickness = 1.5 });
        // With Stretch.Uniform and Width 15, the 14-by-16 triangle scales by 15/14 to a height of
        // about 17; the 4-pixel left margin shifts it right of the disc's centre.
        badge.Children.Add(new Path
        {
            // Play triangle drawn by hand.
            Data = Geometry.Parse("M 0,0 L 14,8 L 0,16 Z"),
            Fill = accent,
            Stretch = Stretch.Uniform,
            Width = 15,
            Margin = new Thickness(4, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        // Sits in the top-left corner of the 116-pixel preview area, above the wash and the play
        // badge, because later grid children draw on top of earlier ones.
        var serviceBadge = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(204, 11, 11, 11)),
            BorderBrush = accent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(9),
            Child = new TextBlock { Text = embed.ServiceName, FontFamily = new FontFamily("Segoe UI"), FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = accent }
        };

        var title = new TextBlock
        {
            Text = embed.Title,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 15.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(237, 237, 237)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 10, 0, 0)
        };

        // The cast holds because ParseBrush returns a SolidColorBrush on both its success and
        // fallback paths.
        var tint = ((SolidColorBrush)accent).Color;
        var wash = new RadialGradientBrush();
        // The wash fades from the accent colour at alpha 56 in the centre to fully transparent at
        // the rim; freezing makes the brush read-only.
        wash.GradientStops.Add(new GradientStop(Color.FromArgb(56, tint.R, tint.G, tint.B), 0));
        wash.GradientStops.Add(new GradientStop(Color.FromArgb(0, tint.R, tint.G, tint.B), 1));
        wash.Freeze();

        var stack = new StackPanel();
        stack.Children.Add(new Grid
        {
            Height = 116,
            Children =
            {
                new Border { Background = new SolidColorBrush(Color.FromRgb(8, 8, 10)), CornerRadius = new CornerRadius(7) },
                // Wash from the brand colour gives each service its own temperature.
                new Border { Background = wash, CornerRadius = new CornerRadius(7) },
                badge,
                serviceBadge
            }
        });
        stack.Children.Add(title);

        // CornerRadius(10, 0, 10, 0) rounds only the top-left and bottom-right corners.
        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(17, 17, 17)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(33, 33, 33)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10, 0, 10, 0),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 10),
            Cursor = Cursors.Hand,
            Child = stack,
            // Shows the URL a click would open.
            ToolTip = embed.Url
        };
        // Hover swaps the neutral border for the accent, and MouseLeave restores the same grey
        // (33, 33, 33) the card starts with.
        card.MouseEnter += (_, _) => card.BorderBrush = accent;
        card.MouseLeave += (_, _) => card.BorderBrush = new SolidColorBrush(Color.FromRgb(33, 33, 33));
        // The lambda captures this card's embed, so each card opens its own URL.
        card.MouseLeftButtonUp += (_, _) => ProfileLinksBlock.Open(embed.Url);
        return card;
    }

    /// <summary>
    /// Becomes the only child of EmbedHost when Embeds is empty; the text goes through
    /// LocalizationManager.Tr, and each rebuild creates it again.
    /// </summary>
    private static FrameworkElement EmptyState() => new TextBlock
    {
        Text = LocalizationManager.Tr("No videos yet. Paste a YouTube or Twitch link in the editor to show one here."),
        TextWrapping = TextWrapping.Wrap,
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = 15,
        Foreground = new SolidColorBrush(Color.FromRgb(166, 166, 166))
    };

    private static Brush ParseBrush(string hex)
    {
        try
        {
            // Any exception from the conversion, such as an unparsable hex string, drops to the
            // catch, which returns an unfrozen mid-grey (180, 180, 180) brush.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
        catch { return new SolidColorBrush(Color.FromRgb(180, 180, 180)); }
    }
}
