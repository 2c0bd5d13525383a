using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Achievements;
using EvmeRen.Helpers.Social;
using EvmeRen.Models.Social;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers.Imaging
{
    // Freezes a ShareContent into a finished PNG. Card is ALWAYS 480 wide; height auto-sizes to
    // content. Dark/gold theme.
    public static class ShareCardRenderer
    {
        private const double CardW = 480;
        private const double MinCardH = 240;
        private const double MaxCardH = 900; // guard against runaway content
        private const string LogoPack = "pack://application:,,,/img/evmerenlogo_01.png";
        private const string GoldHex = "#FFD24A";
        private const string DefaultAvatarMark = "pack://application:,,,/img/ssbuttonlogo_blended.png";

        // Builds and renders the card synchronously on the application's UI dispatcher so callers
        // on any thread get a finished result. Any failure returns an empty result.
        public static ShareCardResult Render(ShareContent content)
        {
            var empty = new ShareCardResult();
            if (content == null) return empty;
            // Without a running WPF Application there is no dispatcher to build visuals on, so
            // nothing is rendered.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return empty;

            // Invoke blocks the calling thread until the card is done. If this is already the UI
            // thread, the delegate runs inline.
            return dispatcher.Invoke(() =>
            {
                try
                {
                    var card = BuildCard(content);

                    // Measure/Arrange/UpdateLayout to size the card before rendering it.
                    card.Measure(new Size(CardW, double.PositiveInfinity));
                    // The height is rounded up so a fractional desired height, such as 611.3,
                    // becomes 612 and the bottom row isn't clipped by the (int) cast when the
                    // bitmap is created.
                    double h = Math.Ceiling(card.DesiredSize.Height);
                    // The clamp keeps the height within 240 to 900. A short card is padded with
                    // background, and a card with too much content is cut off at 900.
                    if (h < MinCardH) h = MinCardH;
                    if (h > MaxCardH) h = MaxCardH;
                    // Arrange has to use the same clamped height as the bitmap. Otherwise the
                    // layout and the rendered pixels would disagree.
                    card.Arrange(new Rect(new Point(0, 0), new Size(CardW, h)));
                    card.UpdateLayout();

                    var pngDir = Path.Combine(SettingsService.GetDataFolderPath(), "img", "png");
                    Directory.CreateDirectory(pngDir);
                    // Unique name per render so an overlapping render never overwrites a PNG
                    // that is still being read.
                    string pngPath = Path.Combine(pngDir, $"share-{content.Kind}-{Guid.NewGuid():N}.png");

                    // Render + encode + file write run together inside the decode gate. The bitmap is
                    // frozen so it can be shared with whichever thread consumes result.Image.
                    BitmapSource frozen = null;
                    ImageDecodeGate.Run(() =>
                    {
                        // Pixel size is fixed at 480 wide, matching CardW, and uses the clamped
                        // height, so with 96 DPI one layout unit maps to one pixel. If content is
                        // taller than MaxCardH, anything below 900 is cut off rather than scaled
                        // down.
                        var target = new RenderTargetBitmap(480, (int)h, 96, 96, PixelFormats.Pbgra32);
                        target.Render(card);
                        // Freezing makes the bitmap usable from threads other than the dispatcher
                        // thread that created it. The PNG frame is built from the frozen target.
                        target.Freeze();
                        // The bitmap is captured through a closure because ImageDecodeGate.Run
                        // takes an Action. The bitmap is null only if Run does not execute the
                        // delegate.
                        frozen = target;

                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(target));
                        // FileMode.Create truncates any existing file at this path. Because of the
                        // Guid name, an existing file should only ever be a stale leftover.
                        using (var fs = new FileStream(pngPath, FileMode.Create, FileAccess.Write))
                            encoder.Save(fs);
                    });

                    var result = new ShareCardResult { PngPath = pngPath, Image = frozen };
                    return result;
                }
                catch
                {
                    // Any failure returns the blank result with no PngPath and no Image, including
                    // layout, gate, encoding or disk errors. Callers must check for it rather than
                    // catch anything.
                    return empty;
                }
            });
        }

        // ------------------------------ card builders ------------------------------

        private static Border BuildCard(ShareContent c)
        {
            var body = new StackPanel { Margin = new Thickness(34, 30, 34, 26) };
            body.Children.Add(BrandLogo()); // logo on its own line
            body.Children.Add(Separator(18, 0));

            // Profile/Leaderboard skip the identity band.
            if (c.Kind != ShareCardKind.Profile && c.Kind != ShareCardKind.LeaderboardRank)
                body.Children.Add(BuildIdentityBand(c));

            // Category subtitle is UPPER and dark-grey; the Leaderboard kind renders its own subtitle.
            if (c.Kind != ShareCardKind.LeaderboardRank)
            {
                if (!string.IsNullOrWhiteSpace(c.Subtitle))
                    body.Children.Add(Text(c.Subtitle.ToUpperInvariant(), 11, FontWeights.SemiBold, "#8A8A8A", new Thickness(0, 16, 0, 14)));
                else
                    body.Children.Add(new Border { Height = 14 });
            }

            switch (c.Kind)
            {
                case ShareCardKind.Achievement:
                    BuildAchievement(body, c); break;
                case ShareCardKind.LeaderboardRank:
                    BuildLeaderboardRank(body, c); break;
                case ShareCardKind.Profile:
                    BuildProfile(body, c); break;
                case ShareCardKind.Session:
                    BuildSession(body, c); break;
                case ShareCardKind.RetroComplete:
                    BuildRetroComplete(body, c); break;
                case ShareCardKind.SpeedrunPb:
                    BuildSpeedrunPb(body, c); break;
                case ShareCardKind.YearInReview:
                    BuildYearInReview(body, c); break;
                // GameAdded / NewsStory both use the shared hero + title + stats layout via
                // BuildSession (the game cover / story thumbnail arrives as c.ImagePath).
                case ShareCardKind.GameAdded:
                    BuildSession(body, c); break;
                case ShareCardKind.NewsStory:
                    BuildSession(body, c); break;
                default:
                    // Unknown kinds get a generic layout.
                    BuildSession(body, c); break;
            }

            body.Children.Add(Separator(18, 12));
            body.Children.Add(Text("shareapp.example", 11, FontWeights.SemiBold, "#5A5A5A"));

            var outer = new Border
            {
                Width = CardW,
                Background = new LinearGradientBrush(Col("#171717"), Col("#0A0A0A"), new Point(0, 0), new Point(0, 1)),
                BorderBrush = Hex(c.AccentColorHex),
                BorderThickness = new Thickness(0, 6, 0, 0),
                Child = body
            };
            return outer;
        }

        // Brand logo at the top of the card. 600 px decode for crisp downsampling; text fallback.
        private static UIElement BrandLogo()
        {
            // The logo is decoded at 600 px and shown at 300 wide, which keeps it sharp when
            // downsampled. If it can't be loaded, a bold text wordmark is used instead.
            var img = GatedBitmap.FromUri(LogoPack, 600);
            if (img != null)
                return new Image { Source = img, Stretch = Stretch.Uniform, Width = 300, HorizontalAlignment = HorizontalAlignment.Center };
            return Text("EVMEREN", 20, FontWeights.Bold, "#FFFFFF");
        }

        private static Border Separator(double top, double bottom)
            => new Border { Height = 1, Background = Hex("#242424"), Margin = new Thickness(0, top, 0, bottom) };

        private static UIElement BuildIdentityBand(ShareContent c)
        {
            // Small circular avatar of the account the user shared from.
            var avatar = new Border
            {
                Width = 46, Height = 46, CornerRadius = new CornerRadius(23), ClipToBounds = true,
                BorderBrush = Hex(c.AccentColorHex), BorderThickness = new Thickness(2), VerticalAlignment = VerticalAlignment.Center
            };
            // Both arguments are null, so the resolver picks the avatar for the account the user
            // shared from. A null or unloadable result falls back to the default mark.
            var path = EvmeRen.Helpers.Social.ShareAvatarResolver.ResolveSelfAvatar(null, null);
            var pic = GatedBitmap.FromUri(path, 46);
            if (pic != null) avatar.Background = new ImageBrush(pic) { Stretch = Stretch.UniformToFill };
            else PaintDefaultAvatar(avatar, 46);

            // Avatar and name centered together as one band.
            var band = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 2) };
            band.Children.Add(avatar);
            var selfName = SelfDisplayName();
            if (!string.IsNullOrWhiteSpace(selfName))
                band.Children.Add(new TextBlock
                {
                    Text = selfName,
                    FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(17),
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Hex("#FFFFFF"),
                    FontFamily = new FontFamily("Segoe UI"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0)
                });
            return band;
        }

        // Logged-in user's display name for the share card. DisplayName wins over Username.
        // Every failure returns null so the card simply omits the name without breaking the render.
        private static string SelfDisplayName()
        {
            try
            {
                // A missing service provider, a missing cache or no snapshot all give null. In
                // that case the band shows only the avatar.
                var snap = App.Services?.GetService<EvmeRen.Services.Server.L6DB2Cache>()?.Current;
                var name = snap?.DisplayName;
                if (string.IsNullOrWhiteSpace(name)) name = snap?.Username;
                return string.IsNullOrWhiteSpace(name) ? null : name;
            }
            catch { return null; }
        }

        // Centered trophy-on-ring hero for an achievement card, followed by its title and stat rows.
        private static void BuildAchievement(StackPanel s, ShareContent c)
        {
            s.Children.Add(AchievementHero(c, 150));
            s.Children.Add(Text(c.Title, 26, FontWeights.Bold, "#FFFFFF", new Thickness(0, 14, 0, 18)));
            AddStats(s, c, 0);
        }

        // Resolves the source art for an earned achievement, first match wins:
        //  1. ShareContent.ImagePath.
        //  2. Bundled brand logo pack matched on icon key / title.
        //  3. Application DrawingImage resource named after the icon key or title.
        //  4. Accent gradient with a category glyph geometry.
        private static UIElement AchievementHero(ShareContent c, double size)
        {
            var ring = new Border
            {
                Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 2),
                ClipToBounds = true,
                BorderBrush = Hex(c.AccentColorHex), BorderThickness = new Thickness(3),
                Effect = new DropShadowEffect { Color = Col(c.AccentColorHex), BlurRadius = 26, ShadowDepth = 0, Opacity = 0.45 }
            };

            var art = GatedBitmap.FromUri(c.ImagePath, (int)size);
            if (art != null)
            {
                ring.Background = new ImageBrush(art) { Stretch = Stretch.UniformToFill };
                return ring;
            }

            // A null pack from the mapper becomes an empty string, which FromUri then receives.
            // The empty value is treated as a miss, and the lookup falls through to the next
            // option.
            string keyPack = AchievementIconMapper.ResolveBrandLogoPack(c.IconKey, c.Title) ?? string.Empty;
            var brandGlyph = GatedBitmap.FromUri(keyPack, (int)size);
            if (brandGlyph != null)
            {
                ring.Background = Hex("#1C1C1C");
                ring.Child = new Image
                {
                    Source = brandGlyph,
                    Stretch = Stretch.Uniform,
                    Width = size * 0.56,
                    Height = size * 0.56,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                return ring;
            }

            // The icon key is tried first and the title second. Each lookup strips spaces, so
            // "Speed Demon" looks for the resource key "SpeedDemon".
            var genericArt = TryResolveArtifactArtwork(c.IconKey) ?? TryResolveArtifactArtwork(c.Title);
            if (genericArt != null)
            {
                ring.Background = Hex("#1C1C1C");
                ring.Child = new Image
                {
                    Source = genericArt,
                    Stretch = Stretch.Uniform,
                    Width = size * 0.66,
                    Height = size * 0.66,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                return ring;
            }

            var grad = new LinearGradientBrush(Col(c.AccentColorHex), Col("#1A1A1A"), new Point(0, 0), new Point(1, 1));
            ring.Background = grad;

            // Glyph: a caller-supplied IconKey wins, otherwise the title picks the geometry.
            string key = string.IsNullOrWhiteSpace(c.IconKey) ? c.Title : c.IconKey;
            var glyph = new System.Windows.Shapes.Path
            {
                Data = AchievementIconMapper.ResolveGeometry(key),
                Fill = System.Windows.Media.Brushes.White,
                Stretch = Stretch.Uniform,
                Width = size * 0.46, Height = size * 0.46,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            ring.Child = glyph;
            return ring;
        }

        // Looks up a DrawingImage application resource keyed by the given name (spaces removed).
        private static DrawingImage TryResolveArtifactArtwork(string key)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(key)) return null;
                // Spaces are removed before the lookup, and a key that is only spaces is rejected.
                // Other whitespace is kept.
                string rawKey = key.Replace(" ", string.Empty).Trim();
                if (rawKey.Length == 0) return null;
                var app = System.Windows.Application.Current;
                if (app == null) return null;
                // A resource under this key that isn't a DrawingImage counts as a miss, not an
                // error.
                return app.TryFindResource(rawKey) as DrawingImage;
            }
            catch { return null; }
        }

        private static void BuildLeaderboardRank(StackPanel s, ShareContent c)
        {
            // Subtitle = category line at top; hero = circular player avatar + big gold ranking number.
            if (!string.IsNullOrWhiteSpace(c.Subtitle))
                s.Children.Add(Text(c.Subtitle.ToUpperInvariant(), 14, FontWeights.SemiBold, "#9A9A9A", new Thickness(0, 16, 0, 16)));

            s.Children.Add(RankAvatar(c, 104));

            // Player name directly under the avatar; omitted entirely when no name was supplied.
            if (!string.IsNullOrWhiteSpace(c.PlayerName))
                s.Children.Add(Text(c.PlayerName, 24, FontWeights.Bold, "#FFFFFF", new Thickness(0, 14, 0, 0)));

            // Title IS the ranking number (e.g. "1st").
            var ranking = Text(c.Title, 116, FontWeights.Bold, GoldHex, new Thickness(0, 2, 0, 0));
            // Only the ranking number gets this strong gold glow, making it the card's focal
            // point.
            ranking.Effect = new DropShadowEffect { Color = Col(GoldHex), BlurRadius = 40, ShadowDepth = 0, Opacity = 0.8 };
            s.Children.Add(ranking);

            s.Children.Add(new Border { Width = 84, Height = 4, Background = Hex(GoldHex), CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 22) });

            // Detail rows with slightly larger labels/values.
            AddStats(s, c, 0, 13, 18);
        }

        // Circular player avatar hero for the Leaderboard Rank card: gold ring with a glow, the
        // image centre-cropped to fill the circle, default avatar when there is none.
        private static UIElement RankAvatar(ShareContent c, double size)
        {
            var avatar = new Border
            {
                Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0),
                ClipToBounds = true,
                BorderBrush = Hex(GoldHex), BorderThickness = new Thickness(3),
                Effect = new DropShadowEffect { Color = Col(GoldHex), BlurRadius = 30, ShadowDepth = 0, Opacity = 0.55 }
            };

            var pic = GatedBitmap.FromUri(c.ImagePath, (int)size);
            if (pic != null) avatar.Background = new ImageBrush(pic) { Stretch = Stretch.UniformToFill };
            else PaintDefaultAvatar(avatar, size);
            return avatar;
        }

        // Shared default-avatar paint: backdrop #1C1C1C + the pack asset at 30% opacity.
        private static void PaintDefaultAvatar(Border border, double size)
        {
            border.Background = Hex("#1C1C1C");
            var mark = GatedBitmap.FromUri(DefaultAvatarMark, (int)size);
            // If the default mark asset fails to load, only the dark backdrop is shown.
            if (mark != null)
                border.Child = new System.Windows.Controls.Image
                {
                    Source = mark,
                    Stretch = Stretch.Uniform,
                    Width = size * 0.52,
                    Height = size * 0.52,
                    Opacity = 0.3,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
        }

        private static void BuildProfile(StackPanel s, ShareContent c)
        {
            // Profile card: circular avatar hero, title, stat rows.
            s.Children.Add(Hero(c, 150, circular: true));
            s.Children.Add(Text(c.Title, 26, FontWeights.Bold, "#FFFFFF", new Thickness(0, 14, 0, 18)));
            AddStats(s, c, 0);
        }

        // Hero + title + stat rows. GameAdded/NewsStory/Session use this.
        private static void BuildSession(StackPanel s, ShareContent c)
        {
            s.Children.Add(Hero(c, 150, circular: false));
            s.Children.Add(Text(c.Title, 24, FontWeights.Bold, "#FFFFFF", new Thickness(0, 14, 0, 18)));
            AddStats(s, c, 0);
        }

        // Hero + title + stat rows for the Retro Complete card.
        private static void BuildRetroComplete(StackPanel s, ShareContent c)
        {
            s.Children.Add(Hero(c, 150, circular: false));
            s.Children.Add(Text(c.Title, 24, FontWeights.Bold, "#FFFFFF", new Thickness(0, 14, 0, 18)));
            AddStats(s, c, 0);
        }

        // Title, then the first stat as a big accented value with its label, then the remaining rows.
        private static void BuildSpeedrunPb(StackPanel s, ShareContent c)
        {
            s.Children.Add(Text(c.Title, 20, FontWeights.SemiBold, "#FFFFFF", new Thickness(0, 4, 0, 6)));
            // When there are no stats, the big value is skipped. AddStats then starts at index 1,
            // which adds nothing.
            if (c.Stats.Count > 0)
            {
                s.Children.Add(Text(c.Stats[0].Value, 52, FontWeights.Bold, c.AccentColorHex, new Thickness(0, 0, 0, 0)));
                // This line assumes Stats[0] and its Label are non-null. AddStats skips null
                // entries, but this line does not.
                s.Children.Add(Text(c.Stats[0].Label.ToUpperInvariant(), 11, FontWeights.SemiBold, "#777", new Thickness(0, 0, 0, 18)));
            }
            // Skip is 1 because Stats[0] is already shown as the headline value above, so it isn't
            // repeated as a row.
            AddStats(s, c, 1, 11, 13);
        }

        // Year in Review recap card: oversized yearly total (accent) + recap headline + stat rows.
        private static void BuildYearInReview(StackPanel s, ShareContent c)
        {
            // Year total is carried in CaptionArgs[0]; fall back to the first stat.
            string total = c.CaptionArgs.Count > 0 ? c.CaptionArgs[0] : (c.Stats.Count > 0 ? c.Stats[0].Value : "");
            if (!string.IsNullOrWhiteSpace(total))
                s.Children.Add(Text(total, 72, FontWeights.Bold, c.AccentColorHex, new Thickness(0, 6, 0, 0)));
            s.Children.Add(Text(c.Title, 18, FontWeights.SemiBold, "#FFFFFF", new Thickness(0, 0, 0, 18)));
            AddStats(s, c, 0);
        }

        private static void AddStats(StackPanel s, ShareContent c, int skip, double labelSize = 11, double valueSize = 13)
        {
            for (int i = skip; i < c.Stats.Count; i++)
            {
                var st = c.Stats[i];
                // Null entries are skipped so a partly filled Stats list still renders. Null
                // labels or values become empty text in Row.
                if (st == null) continue;
                s.Children.Add(Row(st.Label, st.Value, labelSize, valueSize));
            }
        }

        private static UIElement Hero(ShareContent c, double size, bool circular)
        {
            var frame = new Border
            {
                Width = size, Height = size,
                CornerRadius = new CornerRadius(circular ? size / 2 : 16),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 2),
                ClipToBounds = true,
                BorderBrush = Hex(c.AccentColorHex), BorderThickness = new Thickness(2)
            };
            var img = GatedBitmap.FromUri(c.ImagePath, (int)size);
            if (img != null)
            {
                // UniformToFill centre-crops a non-square cover so it fills the frame.
                // ClipToBounds then trims it to the rounded corners.
                frame.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
            }
            else if (circular)
            {
                PaintDefaultAvatar(frame, size);
            }
            else
            {
                frame.Background = new LinearGradientBrush(Col(c.AccentColorHex), Col("#1A1A1A"), new Point(0, 0), new Point(1, 1));
                frame.Child = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(c.Title) ? "G" : c.Title.Substring(0, 1).ToUpperInvariant(),
                    FontSize = size * 0.45, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White,
                    FontFamily = new FontFamily("Segoe UI"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
            }
            return frame;
        }

        // Label left, value right-aligned and trimmed. labelSize/valueSize let callers size the rows.
        private static Border Row(string label, string value, double labelSize = 11, double valueSize = 13)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 9) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var l = Text(label ?? string.Empty, labelSize, FontWeights.SemiBold, "#777");
            l.HorizontalAlignment = HorizontalAlignment.Left;
            l.TextAlignment = TextAlignment.Left;
            Grid.SetColumn(l, 0);
            var v = Text(value ?? string.Empty, valueSize, FontWeights.SemiBold, "#FFFFFF");
            v.HorizontalAlignment = HorizontalAlignment.Right;
            v.TextAlignment = TextAlignment.Right;
            v.TextTrimming = TextTrimming.CharacterEllipsis;
            // A value is capped at 240 of the 408 available content width and ends in an ellipsis.
            // This leaves the star column room for the label.
            v.MaxWidth = 240;
            Grid.SetColumn(v, 1);
            g.Children.Add(l);
            g.Children.Add(v);
            return new Border { Child = g };
        }

        private static TextBlock Text(string t, double size, FontWeight weight, string hex, Thickness? margin = null)
            => new TextBlock
            {
                Text = t ?? string.Empty, FontSize = size, FontWeight = weight, Foreground = Hex(hex),
                FontFamily = new FontFamily("Segoe UI"), Margin = margin ?? new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap, MaxWidth = 408
            };

        private static System.Windows.Media.Color Col(string hex)
        {
            // A blank or unparsable accent colour falls back to #00C853, so a bad AccentColorHex
            // never fails the render.
            try { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? "#00C853" : hex); }
            catch { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00C853"); }
        }
        private static System.Windows.Media.Brush Hex(string hex) => new SolidColorBrush(Col(hex));
    }
}
