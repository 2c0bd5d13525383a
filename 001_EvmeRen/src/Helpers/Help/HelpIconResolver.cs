/*
 * Turns a help icon key into a newly built WPF element, drawn from a fixed set of aliases. Resolve
 * normalises the key and runs it through a chain of switch blocks, and the first matching case
 * returns at once. Any key that matches nothing falls through to Placeholder. The private helpers
 * build the elements: paths from shared geometry resources or from inline path data, presence
 * ellipses, text chips and small grids. Colours come either from App theme brushes through Brush,
 * which falls back to Gainsboro, or from fixed RGB values frozen by Solid. A resource geometry
 * that can't be found, or path data that fails to parse, ends in RawNeutral instead of an
 * exception.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen.Controls;

namespace EvmeRen.Helpers.Help;

/// <summary>
/// Key → live WPF element for the fixed icon set the help system speaks. An article entry
/// names a key; this class turns it into the single app-wide implementation — shared
/// geometry resources for crown/medal/trend/coin/bolt/shield, the <see cref="ProFlairBadge"/>
/// for PRO/Founder, a letter-on-disc avatar, text chips, and presence dots.
///
/// Colours come from App-level theme resources (<c>CareerProfileGold</c> /
/// <c>CareerProfileAccent</c> / …) looked up when the element is built.
/// </summary>
public static class HelpIconResolver
{
    /// <summary>
    /// Square size in device-independent units for geometry icons, the avatar and the placeholder.
    /// Presence dots use their own 13-unit size, and chips size to their text.
    /// </summary>
    const double IconSize = 22;

    /// <summary>
    /// Never returns null. Each call builds a new element, because a WPF element can have only one
    /// parent, so a single instance can't be shared by two hosts.
    /// </summary>
    public static FrameworkElement Resolve(string? iconKey)
    {
        // A null key becomes empty, and surrounding spaces and case are dropped. For example, "
        // Crown.Gold " becomes "crown.gold" and matches below. An empty or all-space key matches
        // no case and ends at Placeholder.
        var key = (iconKey ?? string.Empty).Trim().ToLowerInvariant();

        // ── Leaderboard medal hues / crown / trend ──
        switch (key)
        {
            // The blocks only group the aliases. If the same key were added to two blocks, the
            // earlier block would answer and the later case would never be reached.
            case "crown.gold":
            case "crown.hof":
            case "crown.alltime":
                // Several aliases share one resource geometry and differ only in the brush passed
                // along with it. Here the gold crown and the regional crown use the same shape
                // with different theme brushes.
                return Geometry("Icon.Crown", Brush("CareerProfileGold"));
            case "crown.green":
            case "crown.regional":
                return Geometry("Icon.Crown", Brush("CareerProfileAccent"));
            case "medal.gold":
            case "rank1":
                return Geometry("Icon.Medal", Brush("LeaderboardMedalGold"));
            case "medal.silver":
            case "rank2":
                return Geometry("Icon.Medal", Brush("LeaderboardMedalSilver"));
            case "medal.bronze":
            case "rank3":
                return Geometry("Icon.Medal", Brush("LeaderboardMedalBronze"));
            case "medal.platinum":
                return Geometry("Icon.Medal", Brush("LeaderboardMedalPlatinum"));
            case "medal.diamond":
                return Geometry("Icon.Medal", Brush("LeaderboardMedalDiamond"));
            case "trophy":
                return Geometry("Icon.Trophy", Brush("CareerProfileGold"));
            case "trend.up":
                // The trend arrows use the fixed presence palette through Solid instead of theme
                // brushes, so their colour does not follow the theme resources.
                return Geometry("Icon.ChevronUp", Solid(Online));
            case "trend.down":
                return Geometry("Icon.ChevronDown", Solid(Red));
        }

        // ── Profile badges (you / pro / founder / avatar) ──
        switch (key)
        {
            case "you.chip":
            case "you":
                // The chip background comes from the theme, but the text colour is a fixed RGB
                // brush. Changing the accent resource therefore does not change the text contrast.
                return Chip("YOU", Brush("CareerProfileAccent"), new SolidColorBrush(Color.FromRgb(3, 33, 15)));
            case "pro.badge":
            case "pro":
                // Left alignment keeps the badge at its natural width instead of stretching across
                // a wider host.
                return new ProFlairBadge { IsPro = true, HorizontalAlignment = HorizontalAlignment.Left };
            case "founder.badge":
            case "founder":
                return new ProFlairBadge { IsFounder = true, HorizontalAlignment = HorizontalAlignment.Left };
            case "avatar.disc":
            case "avatar":
                return AvatarDisc();
        }

        // ── Economy: coin / XP-bolt / GameScore-shield set ──
        switch (key)
        {
            case "coin.cr":
            case "cr":
            case "coin":
                return Geometry("Icon.Coin", Brush("CareerProfileGold"));
            case "bolt.xp":
            case "xp":
            case "bolt":
                return Geometry("Icon.Bolt", Brush("CareerProfileAccent"));
            case "shield.gs":
            case "shield.gamescore":
            case "gamescore":
            case "gs":
            case "shield":
                return Geometry("Icon.Shield", Brush("CareerProfileAccent"));
        }

        // ── Star mark ──
        if (key == "star")
            return Geometry("Icon.Star", Brush("CareerProfileGold"));

        // ── Presence ──
        switch (key)
        {
            case "presence.online":
            case "online":
                // Each presence state maps to a colour from the fixed palette. "invisible" and
                // "offline" share the Offline colour and differ only in being a hollow ring or a
                // filled dot.
                return PresenceDot(Online, hollow: false);
            case "presence.away":
            case "away":
                return PresenceDot(Away, hollow: false);
            case "presence.invisible":
            case "invisible":
                return PresenceDot(Offline, hollow: true);
            case "presence.offline":
            case "offline":
                return PresenceDot(Offline, hollow: false);
        }

        // ── Stat vocabulary: home-strip cards + profile stat tiles ──
        switch (key)
        {
            case "controller":
            case "games":
                return Geometry("Icon.Controller", Brush("CareerProfileFg"));
            case "clock":
            case "playtime":
                return Geometry("Icon.Clock", Brush("CareerProfileMuted"));
            case "calendar":
                return Geometry("Icon.Calendar", Brush("CareerProfileMuted"));
            case "people":
            case "friends":
                return Geometry("Icon.People", Brush("CareerProfileFg"));
            case "globe":
            case "regional":
                return Geometry("Icon.Globe", Brush("CareerProfileFg"));
            case "chart":
            case "stats":
                return Geometry("Icon.Chart", Brush("CareerProfileAccent"));
            case "wallet":
                return Geometry("Icon.Wallet", Brush("CareerProfileGold"));
            case "bell":
            case "notify":
                return Geometry("Icon.Bell", Brush("CareerProfileMuted"));
            case "check":
            case "completed":
            case "done":
                return Geometry("Icon.Check", Solid(Online));
            case "flame":
            case "streak":
                return Geometry("Icon.Flame", Brush("CareerProfileFlame"));
            case "link":
                return Geometry("Icon.Link", Brush("CareerProfileAccent"));
            case "unlink":
                return Geometry("Icon.Unlink", Brush("CareerProfileMuted"));
            case "plus":
            case "add":
                return Geometry("Icon.Plus", Brush("CareerProfileAccent"));
        }

        // ── Generic inline utility glyphs ──
        switch (key)
        {
            case "play":
            case "now-playing":
            case "nowplaying":
                // "play" and "idle" use the same path data and differ only in fill colour: Online
                // for one, Away for the other.
                return RawGeometry("M8,5 L19,12 L8,19 Z", Solid(Online));
            case "idle":
                return RawGeometry("M8,5 L19,12 L8,19 Z", Solid(Away));
            case "lock":
            case "sealed":
            case "locked":
                // Inline path data is parsed again on every Resolve call. A malformed string here
                // shows up as the RawNeutral dot, not as an error.
                return RawGeometry("M6,11 V9 A6,6 0 0 1 18,9 V11 H19 A1,1 0 0 1 20,12 V21 A1,1 0 0 1 19,22 H5 A1,1 0 0 1 4,21 V12 A1,1 0 0 1 5,11 Z M8,11 H16 V9 A4,4 0 0 0 8,9 Z", Brush("CareerProfileGold"));
            // ── Store tag chips ──
            case "badge.theme":
                // Store chips mostly use fixed RGB backgrounds. "badge.new", "badge.pro",
                // "badge.popular" and "badge.premium" take theme brushes instead.
                return Chip("THEME", Solid(Color.FromRgb(106, 76, 255)), Brushes.White);
            case "badge.boost":
                return Chip("BOOST", Solid(Color.FromRgb(0, 200, 83)), Brushes.Black);
            case "badge.cosmetic":
                return Chip("COSMETIC", Solid(Color.FromRgb(255, 110, 199)), Brushes.Black);
            case "badge.sale":
                return Chip("SALE", Solid(Red), Brushes.White);
            case "badge.new":
                return Chip("NEW", Brush("CareerProfileAccent"), Brushes.Black);
            case "badge.soldout":
            case "badge.sold-out":
                return Chip("SOLD OUT", Solid(Color.FromRgb(119, 119, 119)), Brushes.White);
            case "badge.pro":
                return Chip("PRO", Brush("CareerProfileGold"), new SolidColorBrush(Color.FromRgb(36, 26, 2)));
            case "badge.hot":
                return Chip("HOT", Solid(Color.FromRgb(255, 106, 0)), Brushes.White);
            case "badge.popular":
                return Chip("POPULAR", Brush("CareerProfileAccent"), Brushes.Black);
            case "badge.premium":
                return Chip("PREMIUM", Brush("CareerProfileGold"), new SolidColorBrush(Color.FromRgb(36, 26, 2)));
            case "badge.bundle":
                return Chip("BUNDLE", Solid(Color.FromRgb(106, 76, 255)), Brushes.White);
            case "badge.console":
                return Chip("CONSOLE", Solid(Color.FromRgb(58, 123, 213)), Brushes.White);
            case "bug":
            case "report":
                return RawGeometry("M20,8 h-2.81 c-0.45,-0.78 -1.07,-1.45 -1.82,-1.96 L17,4.41 L15.59,3 l-2.17,2.17 C12.96,5.06 12.49,5 12,5 c-0.49,0 -0.96,0.06 -1.41,0.17 L8.41,3 L7,4.41 l1.62,1.63 C7.88,6.55 7.26,7.22 6.81,8 H4 v2 h2.09 c-0.05,0.33 -0.09,0.66 -0.09,1 v1 H4 v2 h2 v1 c0,0.34 0.04,0.67 0.09,1 H4 v2 h2.81 c1.04,1.79 2.97,3 5.19,3 s4.15,-1.21 5.19,-3 H20 v-2 h-2.09 c0.05,-0.33 0.09,-0.66 0.09,-1 v-1 h2 v-2 h-2 v-1 c0,-0.34 -0.04,-0.67 -0.09,-1 H20 V8 Z M14,16 h-4 v-2 h4 v2 Z M14,12 h-4 v-2 h4 v2 Z", Brush("CareerProfileFg"));
            case "refresh":
            case "reload":
            case "sync":
                return RawGeometry("M17.65,6.35 C16.2,4.9 14.21,4 12,4 c-4.42,0 -7.99,3.58 -7.99,8 s3.57,8 7.99,8 c3.73,0 6.84,-2.55 7.73,-6 h-2.08 c-0.82,2.33 -3.04,4 -5.65,4 -3.31,0 -6,-2.69 -6,-6 s2.69,-6 6,-6 c1.66,0 3.14,0.69 4.22,1.78 L13,11 h7 V4 l-2.35,2.35 Z", Brush("CareerProfileAccent"));
            case "heart":
            case "favorite":
                return RawGeometry("M12,21.35 l-1.45,-1.32 C5.4,15.36 2,12.28 2,8.5 C2,5.42 4.42,3 7.5,3 c1.74,0 3.41,0.81 4.5,2.09 C13.09,3.81 14.76,3 16.5,3 C19.58,3 22,5.42 22,8.5 c0,3.78 -3.4,6.86 -8.55,11.54 L12,21.35 Z", Solid(Red));
        }

        // ── Generic help-line glyphs ──
        switch (key)
        {
            case "icon.book":
                return RawGeometry("M3,5 C5,4 9,4 11,5 V19 C9,18 5,18 3,19 Z M13,5 C15,4 19,4 21,5 V19 C19,18 15,18 13,19 Z", Brush("CareerProfileAccent"));
            case "icon.pages":
                return RawGeometry("M6,3 H14 L18,7 V20 A1,1 0 0 1 17,21 H6 A1,1 0 0 1 5,20 V4 A1,1 0 0 1 6,3 Z M13,3.5 V8 H17.5 M8,12 H15 V13 H8 Z M8,15 H15 V16 H8 Z", Brush("CareerProfileAccent"));
            case "icon.gear":
            case "settings":
            case "settings.gear":
                return RawGeometry("M12,2 L13.5,2 L14,4.2 A8,8 0 0 1 16.5,5.2 L18.4,4 L19.8,5.4 L18.6,7.3 A8,8 0 0 1 19.6,9.8 L21.8,10.3 V13.7 L19.6,14.2 A8,8 0 0 1 18.6,16.7 L19.8,18.6 L18.4,20 L16.5,18.8 A8,8 0 0 1 14,19.8 L13.5,22 H10.5 L10,19.8 A8,8 0 0 1 7.5,18.8 L5.6,20 L4.2,18.6 L5.4,16.7 A8,8 0 0 1 4.4,14.2 L2.2,13.7 V10.3 L4.4,9.8 A8,8 0 0 1 5.4,7.3 L4.2,5.4 L5.6,4 L7.5,5.2 A8,8 0 0 1 10,4.2 L10.5,2 Z M12,8.5 A3.5,3.5 0 1 0 12.01,8.5 Z", Brush("CareerProfileAccent"));
            case "icon.tag":
                return RawGeometry("M4,4 H12 L20,12 L12,20 L4,12 Z M7,7 A1.5,1.5 0 1 0 7.01,7 Z", Brush("CareerProfileAccent"));
            case "icon.star":
                return Geometry("Icon.Star", Brush("CareerProfileAccent"));
            case "icon.bulb":
            case "bulb":
            case "tip":
                return RawGeometry("M12,2 A7,7 0 0 0 8,15 V17 A1,1 0 0 0 9,18 H15 A1,1 0 0 0 16,17 V15 A7,7 0 0 0 12,2 Z M9.5,19.5 H14.5 V20.5 A1,1 0 0 1 13.5,21.5 H10.5 A1,1 0 0 1 9.5,20.5 Z", Brush("CareerProfileGold"));
        }

        // Unresolved key — a small neutral '?' so a typo is visible on the very next render
        // (never a blank gap).
        return Placeholder();
    }

    // ────────────────────────────────────────────────────────────────────────────
    // build helpers
    // ────────────────────────────────────────────────────────────────────────────

    static Path Geometry(string geometryKey, Brush fill)
    {
        // With no Application, a missing key, or a resource of another type, geo ends up null. The
        // icon then degrades to RawNeutral.
        var geo = Application.Current?.TryFindResource(geometryKey) as Geometry;
        if (geo == null) return RawNeutral();

        // Stretch.Uniform scales the resource geometry into the 22×22 box and keeps its aspect
        // ratio, so resources drawn in any coordinate range come out at the same size.
        return new Path
        {
            Data = geo,
            Fill = fill,
            Stretch = Stretch.Uniform,
            Width = IconSize,
            Height = IconSize,
            SnapsToDevicePixels = true,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    /// <summary>
    /// Uses the same layout settings as Geometry, but takes its shape from a path-data string
    /// instead of a resource.
    /// </summary>
    static Path RawGeometry(string pathData, Brush fill)
    {
        try
        {
            // Geometry.Parse throws on malformed path data. The catch below turns that failure
            // into the neutral dot.
            var geo = System.Windows.Media.Geometry.Parse(pathData);
            return new Path
            {
                Data = geo,
                Fill = fill,
                Stretch = Stretch.Uniform,
                Width = IconSize,
                Height = IconSize,
                SnapsToDevicePixels = true,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }
        catch
        {
            return RawNeutral();
        }
    }

    /// <summary>
    /// Unlike the other icons, presence dots have a fixed 13-unit size and do not use IconSize.
    /// </summary>
    static FrameworkElement PresenceDot(Color color, bool hollow)
    {
        var dot = new Ellipse
        {
            Width = 13,
            Height = 13,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // A hollow dot is a 2.2-thick ring with a Transparent fill. A Transparent fill, unlike a
        // null one, still takes hit tests across the whole disc.
        if (hollow)
        {
            dot.Stroke = Solid(color);
            dot.StrokeThickness = 2.2;
            dot.Fill = System.Windows.Media.Brushes.Transparent;
        }
        else
        {
            dot.Fill = Solid(color);
        }
        return dot;
    }

    /// <summary>
    /// Letter-on-disc avatar: an accent disc with a fixed "A" on top.
    /// </summary>
    static FrameworkElement AvatarDisc()
    {
        // The Ellipse gets no explicit size, so it stretches to fill the 22×22 grid. The centred
        // letter is added after it, which draws it on top.
        var grid = new System.Windows.Controls.Grid
        {
            Width = IconSize,
            Height = IconSize
        };
        grid.Children.Add(new Ellipse { Fill = Brush("CareerProfileAccent") });
        // The letter's text colour is a fixed dark RGB value, while the disc behind it uses the
        // theme accent brush.
        grid.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "A",
            FontWeight = System.Windows.FontWeights.Bold,
            FontSize = Services.Core.FontScaleService.Scaled(11),
            Foreground = new SolidColorBrush(Color.FromRgb(3, 33, 15)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        return grid;
    }

    /// Solid text badge: a live <c>Border</c>+<c>TextBlock</c> on the given brushes.
    static FrameworkElement Chip(string text, Brush bg, Brush fg) => new System.Windows.Controls.Border
    {
        Background = bg, CornerRadius = new CornerRadius(3),
        Padding = new Thickness(6, 1, 6, 1),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = new System.Windows.Controls.TextBlock
        {
            Text = text, Foreground = fg,
            FontSize = Services.Core.FontScaleService.Scaled(9), FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        }
    };

    /// <summary>
    /// Uses the same layering as AvatarDisc: a stretched ring first, then a centred "?" on top.
    /// This keeps an unknown key as a visible mark of the normal icon size.
    /// </summary>
    static FrameworkElement Placeholder()
    {
        var grid = new System.Windows.Controls.Grid
        {
            Width = IconSize, Height = IconSize
        };
        // The ring has a Transparent fill, so only the 1.4-thick stroke shows.
        grid.Children.Add(new Ellipse
        {
            Stroke = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
            StrokeThickness = 1.4,
            Fill = System.Windows.Media.Brushes.Transparent
        });
        grid.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "?",
            Foreground = new SolidColorBrush(Color.FromRgb(119, 119, 119)),
            FontSize = Services.Core.FontScaleService.Scaled(12),
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        return grid;
    }

    /// Defensive geometry if the shared lookup misses: a neutral dot path.
    static Path RawNeutral()
    {
        // The path string is a constant and is parsed without a try, since this is the last
        // fallback of Geometry and RawGeometry. Unlike those, it sets no alignment or pixel
        // snapping.
        return new Path
        {
            Data = System.Windows.Media.Geometry.Parse("M12,7 A5,5 0 1 0 12.01,7 Z"),
            Fill = new SolidColorBrush(Color.FromRgb(119, 119, 119)),
            Stretch = Stretch.Uniform,
            Width = IconSize,
            Height = IconSize
        };
    }

    /// <summary>
    /// If the key is missing, the resource is not a Brush, or there is no Application, the result
    /// is Gainsboro. The icon then stays visible in a neutral colour instead of being drawn with no
    /// fill.
    /// </summary>
    static Brush Brush(string key)
        => Application.Current?.TryFindResource(key) as Brush ?? System.Windows.Media.Brushes.Gainsboro;

    /// <summary>
    /// Freezing makes the brush read-only and usable from any thread. Every call still builds a new
    /// brush.
    /// </summary>
    static SolidColorBrush Solid(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    // Presence palette.
    static readonly Color Online  = Color.FromRgb(0, 200, 83);
    /// <summary>
    /// Used by the "away" presence dot and the "idle" glyph.
    /// </summary>
    static readonly Color Away    = Color.FromRgb(201, 168, 76);
    /// <summary>
    /// Used by both the "invisible" ring and the "offline" dot.
    /// </summary>
    static readonly Color Offline = Color.FromRgb(119, 119, 119);
    /// <summary>
    /// Shared by "trend.down", the SALE chip and the heart glyph.
    /// </summary>
    static readonly Color Red     = Color.FromRgb(224, 82, 79);
}
