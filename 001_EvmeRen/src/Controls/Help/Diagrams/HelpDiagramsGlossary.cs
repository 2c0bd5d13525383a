/*
 * Builds three WPF glossary diagrams from fixed pixel layouts and registers their builders under
 * string ids in HelpDiagramRegistry. Each builder gets a canvas from
 * HelpDiagramPrimitives.NewScreen, places boxes, labels, pills and numbered markers on it, then
 * passes it to Frame with captions keyed by the same numbers. The small local helpers draw the
 * avatar, medal, crown, triangle and presence shapes straight onto the canvas, coloured by the
 * shared palette fields. User-facing text goes through T, while sample values such as "12,500 CR",
 * "Nova" or "139h" are drawn as literals.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen.Helpers.Help;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;

namespace EvmeRen.Controls.Help.Diagrams;

/// <summary>
/// Diagrams for the Glossary help page. Registers builders for three
/// diagram ids the glossary entries point at.
/// </summary>
public static class HelpDiagramsGlossary
{
    /// <summary>
    /// Every string wrapped in T is looked up through LocalizationManager.Tr. Unwrapped strings,
    /// such as currency codes, sample names and numbers, look the same in every language.
    /// </summary>
    static string T(string s) => LocalizationManager.Tr(s);

    /// <summary>
    /// Accent is the green used for the up-trend triangle, the regional crown and the Online dot.
    /// </summary>
    static readonly Color Accent = Color.FromRgb(0, 200, 83);
    static readonly Color Gold = Color.FromRgb(201, 168, 76);
    static readonly Color RedTrend = Color.FromRgb(224, 87, 87);
    static readonly Color Gray = Color.FromRgb(119, 119, 119);
    /// <summary>
    /// Outline colour for the avatar disc. Inside object initialisers, an unqualified Stroke on the
    /// right-hand side binds to this field, not to the shape's Stroke property.
    /// </summary>
    static readonly Color Stroke = Color.FromRgb(51, 58, 51);

    /// <summary>
    /// Every call allocates a new brush, and nothing is cached.
    /// </summary>
    static SolidColorBrush B(Color c)
    {
        var b = new SolidColorBrush(c);
        // Freezing makes the brush unmodifiable, so WPF can share it without tracking changes.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The builders are handed over as delegates, so no drawing happens here. The id strings are
    /// the keys glossary entries must use to find a diagram.
    /// </summary>
    public static void RegisterAll()
    {
        HelpDiagramRegistry.Register("glossary.currencies/three-currencies", BuildThreeCurrencies);
        HelpDiagramRegistry.Register("glossary.leaderboard-icons/row-anatomy", BuildLeaderboardRowAnatomy);
        HelpDiagramRegistry.Register("glossary.presence/dot-examples", BuildPresenceDotExamples);
    }

    // ---------------- 1. CR / GS / XP ----------------

    static FrameworkElement BuildThreeCurrencies()
    {
        var c = HelpDiagramPrimitives.NewScreen();
        // Arguments after the text are font size and style flags as HelpDiagramPrimitives defines
        // them. Other labels in this file pass them in the same order.
        HelpDiagramPrimitives.AddLabel(c, 16, 12, T("Three numbers that all sound like \"points\":"), 12, true);

        // The cards are 168 wide with a 14 px gap, so xCR=16, xGS=198 and xXP=380, and the right
        // edge ends at 548. Every y offset below is relative to the card top at 44.
        double xCR = 16, xGS = xCR + 168 + 14, xXP = xGS + 168 + 14;
        // The CR card passes a different flag combination to AddBox than the GS and XP cards do.
        HelpDiagramPrimitives.AddBox(c, xCR, 44, 168, 196, null, false, true);
        HelpDiagramPrimitives.AddLabel(c, xCR + 14, 56, "CR", 22, true);
        HelpDiagramPrimitives.AddPill(c, xCR + 64, 60, T("spendable"));
        HelpDiagramPrimitives.AddLabel(c, xCR + 14, 94, T("Credits"), 12, true);
        HelpDiagramPrimitives.AddLabel(c, xCR + 14, 116, T("Spendable / real money."), 11, false, true);
        HelpDiagramPrimitives.AddLabel(c, xCR + 14, 136, T("Earn by playing; buy more."), 11, false, true);
        HelpDiagramPrimitives.AddLabel(c, xCR + 14, 156, T("Spend in the Store."), 11, false, true);
        HelpDiagramPrimitives.AddLabel(c, xCR + 14, 176, T("Owned forever once spent."), 11, false, true);
        HelpDiagramPrimitives.AddPill(c, xCR + 14, 202, "12,500 CR");
        // Markers sit 26 px in from each card's right edge, for example at x=158 for CR. Numbers 1
        // to 3 match the caption tuples passed to Frame.
        HelpDiagramPrimitives.AddMarker(c, xCR + 168 - 26, 52, 1);

        HelpDiagramPrimitives.AddBox(c, xGS, 44, 168, 196, null, true);
        HelpDiagramPrimitives.AddLabel(c, xGS + 14, 56, "GS", 22, true);
        HelpDiagramPrimitives.AddLabel(c, xGS + 14, 94, T("GameScore"), 12, true);
        HelpDiagramPrimitives.AddLabel(c, xGS + 14, 116, T("Progress, not spendable."), 11, false, true);
        HelpDiagramPrimitives.AddLabel(c, xGS + 14, 136, T("Lifetime achievement score."), 11, false, true);
        HelpDiagramPrimitives.AddLabel(c, xGS + 14, 156, T("Only goes up, never down."), 11, false, true);
        HelpDiagramPrimitives.AddLabel(c, xGS + 14, 176, T("A prestige number."), 11, false, true);
        HelpDiagramPrimitives.AddPill(c, xGS + 14, 202, "847 GS", true);
        HelpDiagramPrimitives.AddMarker(c, xGS + 168 - 26, 52, 2);

        HelpDiagramPrimitives.AddBox(c, xXP, 44, 168, 196, null, true);
        HelpDiagramPrimitives.AddLabel(c, xXP + 14, 56, "XP", 22, true);
        HelpDiagramPrimitives.AddLabel(c, xXP + 14, 94, T("Level 5"), 12, true);
        HelpDiagramPrimitives.AddLabel(c, xXP + 14, 118, T("Your progress bar:"), 11, false, true);
        // The 0.62 is a fixed sample value handed to AddBar, not live player data.
        HelpDiagramPrimitives.AddBar(c, xXP + 14, 140, 140, 0.62);
        HelpDiagramPrimitives.AddLabel(c, xXP + 14, 154, T("Fills up, then levels you up."), 11, false, true);
        HelpDiagramPrimitives.AddLabel(c, xXP + 14, 174, T("Not spendable."), 11, false, true);
        HelpDiagramPrimitives.AddLabel(c, xXP + 14, 194, T("Shown on your profile card."), 11, false, true);
        HelpDiagramPrimitives.AddMarker(c, xXP + 168 - 26, 52, 3);

        // Placed at y=254, just under the cards, whose bottom edge is 44+196=240.
        HelpDiagramPrimitives.AddLabel(c, 16, 254, T("Only CR can be spent. GS and XP are progress only."), 11, false, true);

        // Frame receives (number, caption) tuples. Each number must equal an AddMarker number on
        // the canvas so the legend lines up with the picture.
        return HelpDiagramPrimitives.Frame(T("Currencies: CR, GS, XP/Level"), c,
            (1, T("CR (Credits) - the spendable, real-money currency. Owned forever once spent.")),
            (2, T("GS (GameScore) - lifetime progress score. Never spendable, only goes up.")),
            (3, T("XP / Level - a progress bar that levels you up. Not spendable.")));
    }

    // ---------------- 2. Leaderboard row anatomy ----------------

    static FrameworkElement BuildLeaderboardRowAnatomy()
    {
        var c = HelpDiagramPrimitives.NewScreen();
        HelpDiagramPrimitives.AddLabel(c, 16, 12, T("A single leaderboard row, left to right:"), 12, true);

        // The row box spans x 16 to 544 and y 44 to 108. Every icon below is positioned inside
        // that band.
        HelpDiagramPrimitives.AddBox(c, 16, 44, 528, 64, null, true);

        // Place 1 makes AddMedalShield choose the gold edge colour.
        AddMedalShield(c, 30, 56, 1);
        // Markers at y=36 sit above the box top at 44, so they hang over the row's upper edge and
        // do not cover the icons.
        HelpDiagramPrimitives.AddMarker(c, 28, 36, 1);

        AddAvatarDisc(c, 72, 58, "N");
        HelpDiagramPrimitives.AddMarker(c, 86, 36, 2);
        HelpDiagramPrimitives.AddLabel(c, 120, 58, "Nova", 14, true);

        // The two crowns share one shape and differ only in colour. At 26 px apart they do not
        // overlap at their 22 px width.
        AddCrown(c, 180, 58, Gold);
        HelpDiagramPrimitives.AddMarker(c, 178, 36, 3);
        AddCrown(c, 206, 58, Accent);
        HelpDiagramPrimitives.AddMarker(c, 204, 36, 4);

        HelpDiagramPrimitives.AddPill(c, 234, 58, "PRO");
        HelpDiagramPrimitives.AddPill(c, 272, 58, T("YOU"), true);
        // The format string is translated first and the number filled in afterwards, so
        // translators can move {0} within their wording.
        HelpDiagramPrimitives.AddPill(c, 310, 58, string.Format(T("TOP {0}"), "100"));

        HelpDiagramPrimitives.AddLabel(c, 120, 82, T("\"Trailblazer\"  -  equipped title"), 10, false, true);

        // Per-board VALUE column
        HelpDiagramPrimitives.AddLabel(c, 388, 54, T("VALUE"), 9, false, true);
        HelpDiagramPrimitives.AddLabel(c, 388, 70, "139h", 16, true);
        HelpDiagramPrimitives.AddMarker(c, 368, 36, 5);

        // Trend
        AddTrendTriangle(c, 448, 72, up: true);
        HelpDiagramPrimitives.AddMarker(c, 444, 36, 6);

        // LB SCORE
        HelpDiagramPrimitives.AddLabel(c, 478, 54, T("LB SCORE"), 9, false, true);
        HelpDiagramPrimitives.AddLabel(c, 486, 70, "812", 16, true);

        HelpDiagramPrimitives.AddLabel(c, 16, 124, T("PRO pill = active Pro subscriber.   YOU chip = your own row (whole row tinted green)."), 11, false, true);
        HelpDiagramPrimitives.AddLabel(c, 16, 144, T("Gold crown = all-time #1 forever.   Green crown = regional #1 right now."), 11, false, true);
        HelpDiagramPrimitives.AddLabel(c, 16, 164, T("Green up-triangle = climbed.   Red down-triangle = dropped.   No triangle = held its spot."), 11, false, true);
        HelpDiagramPrimitives.AddLabel(c, 16, 184, T("LB SCORE (gold, 0-1000) = a blended overall EvmeRen score across all boards."), 11, false, true);
        HelpDiagramPrimitives.AddLabel(c, 16, 204, T("TOP 100 / TOP 500 = where you finished last season."), 11, false, true);

        return HelpDiagramPrimitives.Frame(T("Leaderboard row anatomy"), c,
            (1, T("Notched rank medal - gold/silver/bronze for ranks 1/2/3 only (4+ show a number).")),
            (2, T("Avatar disc - profile photo, or a colored letter placeholder fixed per name.")),
            (3, T("Gold crown - permanent all-time #1 (Hall of Fame). Kept forever.")),
            (4, T("Green crown - current regional #1 in their country. Can change each refresh.")),
            (5, T("VALUE column - the ranking number, formatted with its unit by the server.")),
            (6, T("Trend arrow - green up = climbed, red down = dropped since last refresh.")));
    }

    // ---------------- 3. Presence dots ----------------

    static FrameworkElement BuildPresenceDotExamples()
    {
        var c = HelpDiagramPrimitives.NewScreen();
        HelpDiagramPrimitives.AddLabel(c, 16, 10, T("The four presence states on friend rows:"), 12, true);

        // Each row is 52 high and rows step by 62, leaving a 10 px gap. The tops fall at 36, 98,
        // 160 and 222, so the last row ends at 274.
        double y = 36;
        DrawPresenceRow(c, 16, y, 528, 52, "Skyler", T("Online"), T("In EvmeRen and active now."), Accent, hollow: false, hidden: false);
        // x=518 keeps the marker inside the right end of each row box, which ends at 16+528=544.
        HelpDiagramPrimitives.AddMarker(c, 518, y + 6, 1);
        y += 62;
        DrawPresenceRow(c, 16, y, 528, 52, "Morgan", T("Away"), T("Signed in but idle for a while."), Gold, hollow: false, hidden: false);
        HelpDiagramPrimitives.AddMarker(c, 518, y + 6, 2);
        y += 62;
        // Because hidden is true, DrawPresenceRow draws its dashed grey ring and never reads the
        // dotColor or hollow arguments for this row.
        DrawPresenceRow(c, 16, y, 528, 52, "Casey", T("Invisible"), T("(no dot shown) - Chose to appear offline; still gets everything."), Gray, hollow: true, hidden: true);
        HelpDiagramPrimitives.AddMarker(c, 518, y + 6, 3);
        y += 62;
        DrawPresenceRow(c, 16, y, 528, 52, "Jordan", T("Offline"), T("Not in EvmeRen. Messages wait."), Gray, hollow: false, hidden: false);
        HelpDiagramPrimitives.AddMarker(c, 518, y + 6, 4);

        return HelpDiagramPrimitives.Frame(T("Presence dots"), c,
            (1, T("Online - green dot. In EvmeRen and active right now.")),
            (2, T("Away - gold-tan dot. Signed in but idle; still reachable.")),
            (3, T("Invisible - no dot shown to friends; they still receive everything.")),
            (4, T("Offline - gray dot. Not in EvmeRen; messages wait for them.")));
    }

    /// <summary>
    /// Lays out one row relative to (x, y). The 34 px avatar covers x+12..x+46, and the 14 px dot
    /// at (x+32, y+26) sits in the avatar's lower-right corner. Name and pill start at x+56, and
    /// the note starts at x+156.
    /// </summary>
    static void DrawPresenceRow(Canvas c, double x, double y, double w, double h, string name, string status, string note, Color dotColor, bool hollow, bool hidden)
    {
        HelpDiagramPrimitives.AddBox(c, x, y, w, h, null);
        // Takes the first UTF-16 character of the name. An empty name falls back to "?", since
        // slicing an empty string would throw.
        AddAvatarDisc(c, x + 12, y + 8, name.Length > 0 ? name[..1] : "?");
        if (hidden)
        {
            // dashed/hollow ring only
            var ring = new Ellipse { Width = 14, Height = 14, Stroke = B(Gray), StrokeThickness = 1.4, StrokeDashArray = new DoubleCollection { 2, 2 }, Fill = Brushes.Transparent };
            // Uses the same offsets as the filled dot, so a hidden row keeps an identical layout.
            // The ring is added after the avatar, so it draws on top by child order.
            Canvas.SetLeft(ring, x + 32);
            Canvas.SetTop(ring, y + 26);
            c.Children.Add(ring);
        }
        else
        {
            AddPresenceDot(c, x + 32, y + 26, dotColor, hollow);
        }
        HelpDiagramPrimitives.AddLabel(c, x + 56, y + 8, name, 13, true);
        HelpDiagramPrimitives.AddPill(c, x + 56, y + 28, status);
        HelpDiagramPrimitives.AddLabel(c, x + 156, y + 18, note, 11, false, true);
    }

    static void AddPresenceDot(Canvas c, double x, double y, Color color, bool hollow)
    {
        // A hollow dot has a transparent fill and a thicker 1.8 stroke to keep the ring readable.
        // A filled dot uses the same colour for fill and stroke.
        var el = new Ellipse { Width = 14, Height = 14, Fill = hollow ? Brushes.Transparent : B(color), Stroke = B(color), StrokeThickness = hollow ? 1.8 : 1.2 };
        Canvas.SetLeft(el, x);
        Canvas.SetTop(el, y);
        // Z-index 40 keeps the dot above the avatar disc it overlaps, whatever else is added to
        // the canvas later.
        Panel.SetZIndex(el, 40);
        c.Children.Add(el);
    }

    // ---------------- shared icon builders ----------------

    static void AddAvatarDisc(Canvas c, double x, double y, string letter)
    {
        // The grid is a fixed 34x34. The ellipse stretches to fill it, and the letter is centred
        // by alignment rather than by coordinates.
        var grid = new Grid { Width = 34, Height = 34 };
        grid.Children.Add(new Ellipse { Fill = B(Color.FromRgb(42, 58, 46)), Stroke = B(Stroke), StrokeThickness = 1.2 });
        // Font size goes through FontScaleService.Scaled, so the letter follows the app's text
        // scale while the disc size stays fixed.
        grid.Children.Add(new TextBlock { Text = letter, Foreground = B(Color.FromRgb(232, 240, 232)), FontSize = FontScaleService.Scaled(15), FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        Canvas.SetLeft(grid, x);
        Canvas.SetTop(grid, y);
        c.Children.Add(grid);
    }

    static void AddMedalShield(Canvas c, double x, double y, int place)
    {
        // Place 1 is gold and place 2 is silver. Every other value, including 3 and any number of
        // 4 or more, falls to the bronze colour.
        var edge = place switch { 1 => Gold, 2 => Color.FromRgb(192, 192, 200), _ => Color.FromRgb(176, 122, 66) };
        // The path covers 20x22 units (x 2..22, y 2..24). Uniform stretch into 30x36 scales by
        // min(1.5, 1.64)=1.5, giving 30x33 and keeping the notched shape undistorted. The fill
        // reuses the edge colour at alpha 68 of 255 as a faint tint.
        var shield = new Path
        {
            Data = Geometry.Parse("M2,2 H22 V16 L12,24 L2,16 Z"),
            Fill = B(Color.FromArgb(68, edge.R, edge.G, edge.B)),
            Stroke = B(edge),
            StrokeThickness = 1.6,
            Stretch = Stretch.Uniform,
            Width = 30,
            Height = 36
        };
        Canvas.SetLeft(shield, x);
        Canvas.SetTop(shield, y);
        c.Children.Add(shield);

        var num = new TextBlock { Text = place.ToString(), Foreground = B(edge), FontSize = FontScaleService.Scaled(13), FontWeight = FontWeights.Bold };
        // The fixed +11/+6 offset places a single digit near the top middle of the 30 px wide
        // shield.
        Canvas.SetLeft(num, x + 11);
        Canvas.SetTop(num, y + 6);
        c.Children.Add(num);
    }

    static void AddCrown(Canvas c, double x, double y, Color color)
    {
        // The crown outline covers 20x13 units. Uniform stretch into 22x18 scales by min(1.1,
        // 1.38)=1.1, giving about 22x14.3. The thin dark stroke keeps it distinct on the row
        // background.
        var crown = new Path
        {
            Data = Geometry.Parse("M2,16 L4,5 L9,11 L12,3 L15,11 L20,5 L22,16 Z"),
            Fill = B(color),
            Stroke = B(Color.FromRgb(3, 33, 15)),
            StrokeThickness = 0.8,
            Stretch = Stretch.Uniform,
            Width = 22,
            Height = 18
        };
        Canvas.SetLeft(crown, x);
        Canvas.SetTop(crown, y);
        c.Children.Add(crown);
    }

    static void AddTrendTriangle(Canvas c, double x, double y, bool up)
    {
        // The direction picks both colour and geometry: up is the Accent green, down is RedTrend.
        var color = up ? Accent : RedTrend;
        // Both triangles span 10x9 units, mirrored top to bottom. Uniform stretch into 14x14
        // scales by 1.4, giving about 14x12.6 for either direction.
        var tri = new Path
        {
            Data = up ? Geometry.Parse("M6,1 L11,10 L1,10 Z") : Geometry.Parse("M1,1 L11,1 L6,10 Z"),
            Fill = B(color),
            Stretch = Stretch.Uniform,
            Width = 14,
            Height = 14
        };
        Canvas.SetLeft(tri, x);
        Canvas.SetTop(tri, y);
        c.Children.Add(tri);
    }
}
