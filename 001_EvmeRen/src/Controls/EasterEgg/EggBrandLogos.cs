/*
 * Maps an easter-egg key string to a WPF element that shows a matching logo, or to null when the
 * key is unknown or has no picture. TryBuild is the only public entry point. For most keys it
 * first asks Img for a packaged picture under img/, and only when Img returns null does it fall
 * back to a private builder that draws the logo from shapes, text, gradient brushes and shadow
 * effects. Arcade, text and quest keys have no drawn fallback. The builders share the colour
 * helpers B, C, RadialShade, Lighten and Darken, and each call builds a new element tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using EvmeRen.Helpers.Imaging;

namespace EvmeRen.Controls.EasterEgg;

/// <summary>
/// Logotypy klasycznych gier i firm dla eggów. Najpierw próbujemy obrazka
/// z img/{nazwa}.png/.webp/.jpg/.jpeg; jeśli go nie ma, logo rysowane jest
/// natywnie w WPF (Konami, DOOM, SEGA, Nintendo, Sims Plumbob, Windows flag,
/// PAC-MAN, Tetris, Zelda Triforce, Hadouken, Galaga Boss, Mario, Luigi, Bowser).
/// </summary>
internal static class EggBrandLogos
{
    /// <summary>Public entry — buduje logo dla danego klucza, lub null.
    /// Eggi tekstowe i arcade mają tylko wariant obrazkowy; bez pliku zwracają null.
    /// Mario, Super Mario, Luigi i Bowser dostają nad emblematem małe logo Nintendo.
    /// </summary>
    public static FrameworkElement? TryBuild(string key)
    {
        // A switch on string compares with exact, case-sensitive equality, so a null key or an
        // unlisted spelling matches no case and reaches the final return null. Several case labels
        // that fall through together share one result: EGG_IDDQD and EGG_IDKFA both give the doom
        // picture or the drawn DOOM text. The ?? operator runs a drawn builder only when Img finds
        // no file for any of its names.
        switch (key)
        {
            case "EGG_KONAMI":  return Img("konami") ?? Konami();
            case "EGG_IDDQD":
            case "EGG_IDKFA":   return Img("doom") ?? Doom();
            case "EGG_SEGA":    return Img("sega") ?? Sega();
            case "EGG_POWERGLOVE":
            case "EGG_WARP":
            case "EGG_JUSTINBAILEY":
                // Img tries nintendologo with all four extensions before it tries nintendo, so a
                // nintendologo.jpg is chosen over a nintendo.png.
                return Img("nintendologo", "nintendo") ?? Nintendo();
            case "EGG_ROSEBUD": return Img("sims") ?? SimsPlumbob();
            case "EGG_BSOD":
            case "EGG_WIN95":   return Img("windows") ?? WindowsFlag();
            case "EGG_PACMAN":  return Img("pacman") ?? PacMan();
            case "EGG_TETRIS":  return Img("tetris") ?? Tetris();
            case "EGG_ZELDA":   return Img("zelda") ?? Triforce();
            case "EGG_HADOUKEN":return Img("hadouken") ?? Hadouken();
            case "EGG_GALAGA":  return Img("galaga") ?? GalagaBoss();
            // Img or the fallback badge is evaluated first and then passed to WithNintendo. There
            // it is scaled by a Viewbox, so the 60 here sets the badge's proportions rather than
            // its final pixel size.
            case "EGG_MARIO":   return WithNintendo(Img("8bitmario", "mario") ?? LetterBadge("#E4000F", "M", 60));
            case "EGG_SUPERMARIO": return WithNintendo(Img("supermario") ?? SuperMarioEmblem());
            case "EGG_LUIGI":   return WithNintendo(Img("luigi") ?? LetterBadge("#2EA043", "L", 60));
            case "EGG_BOWSER":  return WithNintendo(Img("bowser") ?? BowserEmblem());

            // Eggi arcade — tylko obrazek.
            case "EGG_COIN_BOX": return Img("ding");
            case "EGG_VERSION_CRT": return Img("crt");
            case "EGG_ONE_UP":  return Img("1up");
            case "EGG_LOGO_JACKPOT": return Img("jackpot");

            // Eggi tekstowe i Quest Map — tylko obrazek.
            case "EGG_XYZZY":   return Img("xyzzy");
            case "EGG_ABACABB": return Img("fatality");
            case "EGG_ALLYOURBASE": return Img("allyourbase");
            case "EGG_LEET":    return Img("leet");
            case "EGG_MODEM":   return Img("modem");
            case "EGG_GAMEGENIE": return Img("gamegenie");
            case "EGG_TIME_TRAVELER": return Img("timetravel");
            case "EGG_HELLO_WORLD": return Img("helloworld");
            case "EGG_ARCADE_ATTRACT": return Img("arcade");
            // All six quest steps share the questmap picture. Without the file they return null,
            // the same result as an unknown key, so a caller cannot tell the two cases apart from
            // the return value.
            case "EGG_QUEST_P1":
            case "EGG_QUEST_P2":
            case "EGG_QUEST_P3":
            case "EGG_QUEST_P4":
            case "EGG_QUEST_P5":
            case "EGG_QUEST_P6":
                return Img("questmap");
            case "EGG_QUEST_FINAL":
                return Img("questfinal");
        }
        return null;
    }

    // ── KONAMI ──────────────────────────────────────────────────────────
    /// <summary>
    /// Biały napis `KONAMI` na czerwonym zaokrąglonym dysku.
    /// </summary>
    static FrameworkElement Konami()
    {
        // The corner radius is large compared with one line of 30-point text plus the vertical
        // padding, which rounds the short ends into a pill outline. The border has no Width or
        // Height, so it sizes itself to the text plus padding.
        var disc = new Border
        {
            Background = B("#B4121B"),
            CornerRadius = new CornerRadius(30),
            Padding = new Thickness(22, 6, 22, 9),
            SnapsToDevicePixels = true
        };
        disc.Child = new TextBlock
        {
            Text = "KONAMI",
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Arial"),
            FontWeight = FontWeights.Bold,
            FontSize = 30,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return disc;
    }

    // ── DOOM ────────────────────────────────────────────────────────────
    static FrameworkElement Doom()
    {
        // The font family string is a fallback list: WPF uses Arial Black if it is available, then
        // Impact, then Arial. With ShadowDepth 2 and Direction 300, the dark red shadow falls
        // slightly below and to the right of the letters.
        var tb = new TextBlock
        {
            Text = "DOOM",
            FontFamily = new FontFamily("Arial Black, Impact, Arial"),
            FontWeight = FontWeights.Black,
            FontSize = 36,
            Foreground = B("#C21B1B"),
            HorizontalAlignment = HorizontalAlignment.Center,
            // Slight italic skew — typowy classic DOOM logo stylist.
            RenderTransformOrigin = new Point(0.5, 0.5),
            Effect = new DropShadowEffect
            {
                Color = C("#360000"),
                BlurRadius = 3,
                ShadowDepth = 2,
                Direction = 300,
                Opacity = 0.9
            }
        };
        // This shears along X by -8 degrees around the centre set by RenderTransformOrigin. A
        // render transform does not change the measured layout size, so the slanted letters can
        // reach slightly past the box that layout reserves.
        tb.RenderTransform = new System.Windows.Media.SkewTransform(-8, 0);
        return tb;
    }

    // ── SEGA ────────────────────────────────────────────────────────────
    static FrameworkElement Sega()
    {
        // Here the slant comes from an italic font style instead of a transform. The element is a
        // bare TextBlock, and the surrounding layout decides how much space it gets.
        return new TextBlock
        {
            Text = "SEGA",
            FontFamily = new FontFamily("Arial"),
            FontWeight = FontWeights.Bold,
            FontStyle = FontStyles.Italic,
            FontSize = 34,
            Foreground = B("#0089CF"),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
    }

    // ── NINTENDO (etykieta firmowa) ────────────────────────────────────
    /// <summary>
    /// Czerwony napis "Nintendo" w czerwonej zaokrąglonej ramce.
    /// </summary>
    static FrameworkElement Nintendo()
    {
        // The banner has a transparent fill and only a coloured outline. Compared with
        // NintendoCompact it uses a thicker border, a larger radius, more padding and a larger
        // font, because it serves as the standalone logo for the Nintendo keys.
        var baner = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = B("#E60012"),
            BorderThickness = new Thickness(2.5),
            CornerRadius = new CornerRadius(30),
            Padding = new Thickness(16, 5, 16, 6),
        };
        baner.Child = new TextBlock
        {
            Text = "Nintendo",
            Foreground = B("#E60012"),
            FontFamily = new FontFamily("Segoe UI"),
            FontWeight = FontWeights.Bold,
            FontSize = 23,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return baner;
    }

    // ── SIMS PLUMBOB (green diamond) ───────────────────────────────────
    static FrameworkElement SimsPlumbob()
    {
        // Plumbob — zielony romb z gradientem i poświatą.
        var canvas = new Canvas { Width = 56, Height = 76 };

        // The gradient runs from (0,0) to (0,1) in units relative to the filled shape's bounding
        // box. Light green therefore sits at the top tip and dark green at the bottom tip,
        // whatever the polygon's size.
        var gradient = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        gradient.GradientStops.Add(new GradientStop(C("#8BFF3A"), 0.0));
        gradient.GradientStops.Add(new GradientStop(C("#2E9E00"), 1.0));

        // The four points form a kite rather than a symmetric rhombus: the widest row is at y=30,
        // which is 28 units below the top point and 44 above the bottom, so the lower half is
        // longer. A ShadowDepth of 0 turns the drop shadow into an even green glow around the
        // outline.
        var diamond = new Polygon
        {
            Points = new PointCollection
            {
                new Point(28, 2),     // top
                new Point(54, 30),    // right
                new Point(28, 74),    // bottom
                new Point(2, 30),     // left
            },
            Fill = gradient,
            Stroke = B("#1D6B00"),
            StrokeThickness = 1,
            Effect = new DropShadowEffect
            {
                Color = C("#59FF00"),
                BlurRadius = 16,
                ShadowDepth = 0,
                Opacity = 0.8
            }
        };
        // Canvas draws its children in the order they are added, so the diamond has to go in
        // before the overlay that darkens it.
        canvas.Children.Add(diamond);

        // Plumbob face darkness overlay (left-half shadow triangle)
        canvas.Children.Add(new Polygon
        {
            Points = new PointCollection
            {
                new Point(28, 2),
                new Point(28, 74),
                new Point(2, 30),
            },
            Fill = new SolidColorBrush(Color.FromArgb(60, 0, 60, 0))
        });

        // The overlay uses the diamond's top, bottom and left vertices, so it covers exactly the
        // left half. Its fill has alpha 60 out of 255, about 24 percent, so the gradient still
        // shows through on that side.
        return canvas;
    }

    // ── WINDOWS 95 FLAG (skewed 4-color quadrants) ─────────────────────
    static FrameworkElement WindowsFlag()
    {
        // 4 zaokrąglone kafle 26x24, całość pochylona.
        var canvas = new Canvas { Width = 62, Height = 58 };
        // Each tile is 26 by 24. Tiles at x=2 and x=34 leave a 6-unit gap between the columns, and
        // tiles at y=2 and y=32 leave a 6-unit gap between the rows. The right column ends at 60
        // and the bottom row at 56, inside the 62 by 58 canvas.
        AddFlagTile(2,  2, "#F35325");
        AddFlagTile(34, 2, "#81BC06");
        AddFlagTile(2,  32, "#05A6F0");
        AddFlagTile(34, 32, "#FFBA08");
        // SkewTransform(0, -8) shears along Y, so points further to the right are drawn higher and
        // the whole flag tilts upward. Because it is a render transform, the canvas still reports
        // its 62 by 58 layout size.
        canvas.RenderTransform = new System.Windows.Media.SkewTransform(0, -8);
        return canvas;

        // This local function captures canvas from the enclosing method, so each tile lands on
        // that canvas. It may be called only after canvas has been assigned, which the calls above
        // satisfy.
        void AddFlagTile(double x, double y, string hex)
        {
            var tile = new Rectangle
            {
                Width = 26,
                Height = 24,
                RadiusX = 3,
                RadiusY = 3,
                Fill = B(hex)
            };
            Canvas.SetLeft(tile, x);
            Canvas.SetTop(tile, y);
            canvas.Children.Add(tile);
        }
    }

    // ── PAC-MAN ────────────────────────────────────────────────────────
    static FrameworkElement PacMan()
    {
        // Żółty PAC-MAN z otwartą buzią w prawo + dwie kropki przed nim.
        var canvas = new Canvas { Width = 96, Height = 56 };

        // The disc is centred at (28,28) with radius 26, so it spans 2 to 54 on both axes. That
        // leaves the right part of the 96-wide canvas free for the pellets.
        double cx = 28, cy = 28, r = 26;
        // Open mouth facing right.
        double mouthHalf = 32 * Math.PI / 180.0; // 32° na każdą stronę

        // The polygon starts at the centre point. The closing edge from the last arc point back to
        // the first therefore passes through the centre, and this cuts out the wedge-shaped mouth.
        var pts = new PointCollection { new Point(cx, cy) };
        double startAngle = mouthHalf;
        // The arc runs the long way from +32 degrees to 328 degrees. In WPF screen coordinates
        // angle 0 points right and y grows downward, so the 64-degree gap opens to the right.
        double endAngle = 2 * Math.PI - mouthHalf;
        int segments = 26;
        // Because i runs from 0 to 26 inclusive, the loop makes 27 points, splitting the
        // 296-degree arc into 26 steps of about 11.4 degrees each.
        for (int i = 0; i <= segments; i++)
        {
            double t = startAngle + (endAngle - startAngle) * i / segments;
            pts.Add(new Point(cx + r * Math.Cos(t), cy + r * Math.Sin(t)));
        }
        canvas.Children.Add(new Polygon { Points = pts, Fill = B("#FFCC00") });

        // Oko — czarna kropka nad środkiem dysku.
        var eye = new Ellipse { Width = 5, Height = 5, Fill = Brushes.Black };
        // The 5-unit eye spans x 30 to 35 and y 14 to 19, which places it above and slightly right
        // of the disc centre.
        Canvas.SetLeft(eye, cx + 2);
        Canvas.SetTop(eye, cy - 14);
        canvas.Children.Add(eye);

        // Dots along the center line in front of the mouth:
        AddPelletDot(62);
        // Each pellet is 8 wide, so these two span 62 to 70 and 80 to 88. A top of cy-4, which is
        // 24, centres them on y=28, the axis of the mouth.
        AddPelletDot(80);
        return canvas;

        void AddPelletDot(double x)
        {
            var dot = new Ellipse { Width = 8, Height = 8, Fill = B("#FFE08A") };
            Canvas.SetLeft(dot, x);
            Canvas.SetTop(dot, cy - 4);
            canvas.Children.Add(dot);
        }
    }

    // ── TETRIS ─────────────────────────────────────────────────────────
    static FrameworkElement Tetris()
    {
        // Trzy klocki obok siebie: O (żółty), T (fioletowy), J (niebieski).
        var canvas = new Canvas { Width = 145, Height = 42 };

        // O-piece (yellow, 2x2)
        AddBrick(0, 0, "#F2D024"); AddBrick(1, 0, "#F2D024");
        AddBrick(0, 1, "#F2D024"); AddBrick(1, 1, "#F2D024");

        // T-piece (purple)
        AddBrick(3, 0, "#9B4DCA"); AddBrick(4, 0, "#9B4DCA"); AddBrick(5, 0, "#9B4DCA");
        AddBrick(4, 1, "#9B4DCA");

        // J-piece (blue)
        AddBrick(7, 0, "#3B78E0"); AddBrick(8, 0, "#3B78E0"); AddBrick(9, 0, "#3B78E0");
        // Columns 2 and 6 are never filled, which leaves a one-cell gap between the O, T and J
        // pieces.
        AddBrick(7, 1, "#3B78E0");

        return canvas;

        // Brick helper na lokalnym canvasie.
        void AddBrick(int col, int row, string hex)
        {
            // The stroke is semi-transparent white with alpha 130. A shape's stroke is centred on
            // its edge, so half of the 1-unit outline falls outside the 13-unit square.
            var sq = new Rectangle
            {
                Width = 13,
                Height = 13,
                Fill = B(hex),
                Stroke = new SolidColorBrush(Color.FromArgb(130, 255, 255, 255)),
                StrokeThickness = 1
            };
            // Cells sit on a 14.5-unit pitch and each square is 13 units, leaving 1.5 units
            // between bricks. Column 9 starts at 130.5 and ends at 143.5, inside the 145-wide
            // canvas, and row 1 ends at 27.5 of the 42-unit height.
            Canvas.SetLeft(sq, col * 14.5);
            Canvas.SetTop(sq, row * 14.5);
            canvas.Children.Add(sq);
        }
    }

    // ── ZELDA TRIFORCE ─────────────────────────────────────────────────
    static FrameworkElement Triforce()
    {
        var canvas = new Canvas { Width = 64, Height = 58 };
        // Because the effect is set on the canvas, a single glow surrounds the three triangles as
        // one group rather than each triangle separately.
        canvas.Effect = new DropShadowEffect
        {
            Color = C("#FFCC33"),
            BlurRadius = 12, ShadowDepth = 0, Opacity = 0.6
        };
        // All three triangles share one gradient brush. Its coordinates are relative to each
        // polygon's own bounding box, so every triangle gets its own full top-to-bottom fade.
        var grad = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        grad.GradientStops.Add(new GradientStop(C("#FFE55C"), 0));
        grad.GradientStops.Add(new GradientStop(C("#E0A800"), 1));
        // Up
        AddTri(32, 2, 17, 28, 47, 28);
        // Left
        AddTri(17, 30, 2, 56, 32, 56);
        // Right
        AddTri(47, 30, 32, 56, 62, 56);
        return canvas;

        // Each call adds one triangle. The top triangle ends at y=28 and the lower pair start at
        // y=30, leaving a 2-unit gap, and the lower pair touch at x=32.
        void AddTri(double ax, double ay, double bx, double by, double cxp, double cyp)
        {
            canvas.Children.Add(new Polygon
            {
                Points = new PointCollection
                {
                    new Point(ax, ay),
                    new Point(bx, by),
                    new Point(cxp, cyp)
                },
                Fill = grad,
                Stroke = B("#9C7400"),
                StrokeThickness = 0.8
            });
        }
    }

    // ── HADOUKEN FIREBALL ──────────────────────────────────────────────
    static FrameworkElement Hadouken()
    {
        var canvas = new Canvas { Width = 84, Height = 60 };
        // Motion trail rings horizontal streaks to the left
        for (int i = 0; i < 3; i++)
        {
            // For i = 0, 1 and 2, the streaks are 18, 26 and 34 wide, sit at y = 20, 28 and 36,
            // and have alpha 150, 120 and 90. Each lower streak is therefore longer and fainter
            // than the one above it.
            var ring = new Rectangle
            {
                Width = 18 + i * 8,
                Height = 3,
                RadiusX = 2, RadiusY = 2,
                Fill = new SolidColorBrush(Color.FromArgb((byte)(150 - i*30), 0xa8, 0xf0, 0xff))
            };
            // Every streak starts at x=0, and the longest one ends at x=34, exactly where the
            // ball's left edge begins.
            Canvas.SetLeft(ring, 0);
            Canvas.SetTop(ring, 20 + i * 8);
            canvas.Children.Add(ring);
        }

        // Central blue energy ball
        var core = new RadialGradientBrush();
        core.GradientStops.Add(new GradientStop(Colors.White, 0.0));
        core.GradientStops.Add(new GradientStop(C("#A8F0FF"), 0.35));
        core.GradientStops.Add(new GradientStop(C("#1E7BE0"), 0.8));
        // The last stop uses the blue of the previous stop with alpha 0. The ball therefore fades
        // out at its rim instead of ending in a hard edge.
        core.GradientStops.Add(new GradientStop(Color.FromArgb(0, 30, 123, 224), 1.0));
        var ball = new Ellipse
        {
            Width = 46, Height = 46,
            Fill = core,
            Effect = new DropShadowEffect
            {
                Color = C("#38C6FF"), BlurRadius = 20, ShadowDepth = 0, Opacity = 0.9
            }
        };
        // The ball spans x 34 to 80 and y 8 to 54 within the 84 by 60 canvas.
        Canvas.SetLeft(ball, 34); Canvas.SetTop(ball, 8);
        canvas.Children.Add(ball);
        return canvas;
    }

    // ── GALAGA BOSS ────────────────────────────────────────────────────
    static FrameworkElement GalagaBoss()
    {
        // Two yellow antennae on top, green wings, a blue capsule torso
        // and a red bowtie on it.
        var canvas = new Canvas { Width = 64, Height = 56 };

        // Both antennae start at (32,16), which lies inside the torso added later. The torso is
        // drawn over their lower ends, so only the upper parts of the lines show.
        AddAntenna(18);
        AddAntenna(46);

        // Wings green
        canvas.Children.Add(new Polygon
        {
            Points = new PointCollection
            {
                new Point(4, 40), new Point(24, 24), new Point(24, 50)
            },
            Fill = B("#2ECC40")
        });
        // The right wing mirrors the left wing around x=32, with each x replaced by 64 minus x (4
        // becomes 60, 24 becomes 40).
        canvas.Children.Add(new Polygon
        {
            Points = new PointCollection
            {
                new Point(60, 40), new Point(40, 24), new Point(40, 50)
            },
            Fill = B("#2ECC40")
        });

        // torso — blue capsule
        var torso = new Ellipse
        {
            Width = 28, Height = 34,
            Fill = B("#2A4BD7")
        };
        // The torso spans x 18 to 46, which centres it on x=32, and y 14 to 48.
        Canvas.SetLeft(torso, 18); Canvas.SetTop(torso, 14);
        canvas.Children.Add(torso);

        // bowtie red diamond over the torso
        var bow = new Polygon
        {
            Points = new PointCollection
            {
                new Point(32, 22), new Point(40, 32),
                new Point(32, 42), new Point(24, 32)
            },
            Fill = B("#E4000F")
        };
        // The bowtie is added after the torso so that it is drawn on top. Its four points form a
        // diamond centred at (32,32).
        canvas.Children.Add(bow);
        return canvas;

        void AddAntenna(double x)
        {
            canvas.Children.Add(new Line
            {
                X1 = 32, Y1 = 16, X2 = x, Y2 = 2,
                Stroke = B("#F2D024"),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
            var tip = new Ellipse { Width = 6, Height = 6, Fill = B("#F2D024") };
            Canvas.SetLeft(tip, x - 3);
            // A top of -1 puts the centre of the 6-unit tip at y=2, matching the line's end point
            // Y2. The tip sticks one unit above the canvas, which a Canvas does not clip by
            // default.
            Canvas.SetTop(tip, -1);
            canvas.Children.Add(tip);
        }
    }

    // ── SUPER MARIO (gwiazda + M) ──────────────────────────────────────
    static FrameworkElement SuperMarioEmblem()
    {
        var canvas = new Canvas { Width = 66, Height = 64 };

        // Star5 with an outer radius of 32 fills a 64 by 64 box. A left offset of 1 centres it in
        // the 66-wide canvas, with its centre at (33,32).
        var star = Star5(32, "#FFD54A", "#E0A800");
        Canvas.SetLeft(star, 1); Canvas.SetTop(star, 0);
        canvas.Children.Add(star);

        var badge = LetterBadge("#E4000F", "M", 30);
        // The 30-unit badge covers x 18 to 48 and y 19 to 49, so its centre at (33,34) sits just
        // below the star's centre.
        Canvas.SetLeft(badge, 18); Canvas.SetTop(badge, 19);
        canvas.Children.Add(badge);
        return canvas;
    }

    // ── BOWSER ─────────────────────────────────────────────────────────
    static FrameworkElement BowserEmblem()
    {
        // Trzy rogi, zielona głowa, jasny pysk z nozdrzami.
        var canvas = new Canvas { Width = 66, Height = 58 };

        // The horns are added before the head so that the head covers their bases. The side horns
        // at x=20 and x=46 mirror each other around x=33. The middle horn is both the tallest,
        // with its tip at y=0, and the widest, with a half-width of 7.
        AddHorn(20, 6, 6, 26);
        AddHorn(33, 7, 0, 24);
        AddHorn(46, 6, 6, 26);

        var head = new Ellipse
        {
            Width = 50, Height = 36,
            Fill = RadialShade("#2E9E3A"),
            Stroke = B("#1B5E20"),
            StrokeThickness = 1.5,
            Effect = new DropShadowEffect
            {
                Color = C("#F2A93B"), BlurRadius = 16, ShadowDepth = 0, Opacity = 0.6
            }
        };
        // The head spans x 8 to 58 and y 18 to 54, covering the horn bases at y=24 to 26. The
        // orange glow around it uses the same colour as the horns.
        Canvas.SetLeft(head, 8); Canvas.SetTop(head, 18);
        canvas.Children.Add(head);

        var snout = new Ellipse
        {
            Width = 34, Height = 20,
            Fill = B("#F0D9A8"),
            Stroke = B("#C9A86A"),
            StrokeThickness = 1
        };
        // The snout spans x 16 to 50 and y 30 to 50, placing it in the lower part of the head,
        // centred on x=33.
        Canvas.SetLeft(snout, 16); Canvas.SetTop(snout, 30);
        canvas.Children.Add(snout);

        // Each nostril is 4 wide, so their centres at x=27 and x=39 sit 6 units on either side of
        // the snout's centre at x=33.
        AddNostril(25);
        AddNostril(37);
        return canvas;

        // Builds an isosceles triangle with its apex at (cx, topY) and its base running from
        // cx-halfW to cx+halfW at baseY.
        void AddHorn(double cx, double halfW, double topY, double baseY)
        {
            canvas.Children.Add(new Polygon
            {
                Points = new PointCollection
                {
                    new Point(cx - halfW, baseY),
                    new Point(cx, topY),
                    new Point(cx + halfW, baseY)
                },
                Fill = RadialShade("#F2A93B"),
                Stroke = B("#C77A16"),
                StrokeThickness = 0.6
            });
        }

        void AddNostril(double x)
        {
            var nostril = new Ellipse { Width = 4, Height = 4, Fill = B("#C9A86A") };
            Canvas.SetLeft(nostril, x);
            Canvas.SetTop(nostril, 37);
            canvas.Children.Add(nostril);
        }
    }

    // ── Dysk z literą (Mario "M", Luigi "L") ───────────────────────────
    static FrameworkElement LetterBadge(string discHex, string letter, double size)
    {
        // Grid children without an explicit size stretch to fill the cell, so the outer ellipse
        // covers the full square. The inner disc and the letter are centred on it, and each later
        // child draws over the earlier ones.
        var grid = new Grid { Width = size, Height = size };

        grid.Children.Add(new Ellipse
        {
            Fill = RadialShade(discHex),
            Stroke = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)),
            StrokeThickness = 1.5,
            Effect = new DropShadowEffect
            {
                Color = C(discHex), BlurRadius = 14, ShadowDepth = 0, Opacity = 0.7
            }
        });

        // The white inner disc is 66 percent of the badge size, for example 39.6 when size is 60
        // and 19.8 when size is 30.
        grid.Children.Add(new Ellipse
        {
            Width = size * 0.66,
            Height = size * 0.66,
            Fill = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        // The letter uses the disc's own colour against the white inner disc. Its font size is 44
        // percent of the badge, for example 26.4 when size is 60.
        grid.Children.Add(new TextBlock
        {
            Text = letter,
            Foreground = B(discHex),
            FontFamily = new FontFamily("Arial Black, Arial"),
            FontWeight = FontWeights.Black,
            FontSize = size * 0.44,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        return grid;
    }

    // Pięcioramienna gwiazda wpisana w kwadrat 2*outerR.
    static Polygon Star5(double outerR, string fillHex, string strokeHex)
    {
        // Putting the centre at (outerR, outerR) keeps every vertex inside a square of side
        // 2*outerR that starts at the origin, so callers can position the star with its top-left
        // corner.
        double cx = outerR, cy = outerR;
        double innerR = outerR * 0.42;
        var pts = new PointCollection();
        // Ten vertices alternate between the outer and inner radius in steps of 36 degrees. The
        // first angle is -90 degrees, so vertex 0 is the top point. For example, outerR 32 gives
        // innerR 13.44.
        for (int i = 0; i < 10; i++)
        {
            double r = i % 2 == 0 ? outerR : innerR;
            double t = -Math.PI / 2 + i * Math.PI / 5;
            pts.Add(new Point(cx + r * Math.Cos(t), cy + r * Math.Sin(t)));
        }

        // The stroke colour also serves as the gradient's bottom stop, so the fill darkens toward
        // the outline colour.
        var grad = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        grad.GradientStops.Add(new GradientStop(C(fillHex), 0));
        grad.GradientStops.Add(new GradientStop(C(strokeHex), 1));

        return new Polygon
        {
            Points = pts,
            Fill = grad,
            Stroke = B(strokeHex),
            StrokeThickness = 1,
            Effect = new DropShadowEffect
            {
                Color = C("#FFE066"), BlurRadius = 16, ShadowDepth = 0, Opacity = 0.85
            }
        };
    }

    // Małe logo Nintendo nad emblematem postaci.
    static FrameworkElement WithNintendo(FrameworkElement emblem)
    {
        // The emblem is not copied; it becomes the child of a Viewbox. It therefore must not
        // already have a parent, and every caller passes a newly built element.
        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The small logo uses the same image lookup as the Nintendo keys in TryBuild, but when no
        // file exists it falls back to NintendoCompact rather than the larger Nintendo banner.
        var logo = Img("nintendologo", "nintendo") ?? NintendoCompact();

        // Each Viewbox fixes only the height, 30 for the logo and 118 for the emblem, and scales
        // its child uniformly, so each width follows the child's aspect ratio. The 8-unit bottom
        // margin separates the logo from the emblem.
        stack.Children.Add(new Viewbox
        {
            Child = logo,
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        });
        stack.Children.Add(new Viewbox
        {
            Child = emblem,
            Height = 118,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        return stack;
    }

    /// <summary>
    /// Builds the smaller Nintendo banner used as the header in WithNintendo, with a thinner 1.8
    /// border, a radius of 20, tighter padding and 13-point text.
    /// </summary>
    static FrameworkElement NintendoCompact()
    {
        var baner = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = B("#E60012"),
            BorderThickness = new Thickness(1.8),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(9, 1, 9, 2),
        };
        baner.Child = new TextBlock
        {
            Text = "Nintendo",
            Foreground = B("#E60012"),
            FontFamily = new FontFamily("Segoe UI"),
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return baner;
    }

    // Radialny gradient: jaśniejszy odblask u góry-lewej, ciemniejsza krawędź.
    static Brush RadialShade(string hex)
    {
        var c = C(hex);
        // A GradientOrigin of (0.35,0.3) moves the highlight up and to the left of the centre.
        // Radii of 0.75 reach past the bounding-box edge at 0.5, so the darkest stop is only
        // partly visible at the rim.
        var brush = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.35, 0.3),
            Center = new Point(0.5, 0.5),
            RadiusX = 0.75,
            RadiusY = 0.75
        };
        // The stops are: a colour 40 percent of the way to white at the highlight, the base colour
        // at 0.65, and a colour 35 percent of the way to black at the outer edge.
        brush.GradientStops.Add(new GradientStop(Lighten(c, 0.4), 0));
        brush.GradientStops.Add(new GradientStop(c, 0.65));
        brush.GradientStops.Add(new GradientStop(Darken(c, 0.35), 1));
        return brush;
    }

    /// <summary>
    /// Moves each channel the fraction f of the way to 255. For example, a channel of 46 with f=0.4
    /// gives 46 + 209*0.4 = 129.6, which the byte cast truncates to 129. FromRgb always sets alpha
    /// to 255.
    /// </summary>
    static Color Lighten(Color c, double f) =>
        Color.FromRgb((byte)(c.R + (255 - c.R) * f), (byte)(c.G + (255 - c.G) * f), (byte)(c.B + (255 - c.B) * f));

    /// <summary>
    /// Scales each channel by 1-f. For example, 46 with f=0.35 gives 29.9, which truncates to 29.
    /// For f between 0 and 1 the result stays within the byte range.
    /// </summary>
    static Color Darken(Color c, double f) =>
        Color.FromRgb((byte)(c.R * (1 - f)), (byte)(c.G * (1 - f)), (byte)(c.B * (1 - f)));

    /// <summary>
    /// Creates a new brush on every call, so each element gets its own brush instance.
    /// </summary>
    static SolidColorBrush B(string hex) => new SolidColorBrush(C(hex));

    /// <summary>
    /// ColorConverter parses forms such as #RRGGBB or #AARRGGBB. A string it cannot parse throws an
    /// exception here instead of producing a default colour.
    /// </summary>
    static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    // Pierwszy istniejący obrazek z img/ dla podanych nazw i rozszerzeń, lub null.
    static FrameworkElement? Img(params string[] baseNames)
    {
        // Names are tried in the order given, and each name is tried with every extension in the
        // fixed order png, webp, jpg, jpeg. The first name with any matching file therefore wins
        // over later names.
        foreach (var name in baseNames)
        {
            foreach (var ext in new[] { ".png", ".webp", ".jpg", ".jpeg" })
            {
                try
                {
                    // Each candidate is a pack URI into the application's resources. A non-null
                    // result is used immediately, while a null result or any exception counts as a
                    // miss and moves on to the next candidate.
                    var bmp = GatedBitmap.FromUri("pack://application:,,,/img/" + name + ext, 512, 0);
                    // Stretch.Uniform keeps the picture's aspect ratio inside whatever space the
                    // caller provides.
                    if (bmp != null)
                        return new Image { Source = bmp, Stretch = Stretch.Uniform };
                }
                catch
                {
                    // brak zasobu — próbujemy kolejnego
                }
            }
        }
        // Reached only after every name and extension has missed. TryBuild turns this null into
        // the drawn fallback, or for image-only keys returns it as its own result.
        return null;
    }
}
