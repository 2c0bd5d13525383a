/*
 * Paints an attribution badge for a source name. Apply reduces the name to a brand key and picks
 * the first mark it finds: a mark bundled with the app on the dark plate, then a mark cached by
 * BrandLogoClient on a plate chosen by its brightness. If neither is found, it shows an initials
 * disc and asks BrandLogoClient to fetch the mark in the background. While the badge is loaded it
 * listens to BrandLogoClient.Refreshed and reruns Apply on its dispatcher, so a mark that turns up
 * later replaces the initials. ArtPathFor resolves a file path from the same key, bundled first
 * and then cached.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Services.Server;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>
    /// Attribution mark for a Pulse recommendation/source name. Paints the
    /// brand's mark (bundled, or cached/fetched through
    /// <see cref="BrandLogoClient"/>) on a neutral round plate, falling back
    /// to the initials disc until the mark is available.
    /// </summary>
    public partial class PulseSourceBadge : UserControl
    {
        // Neutral plate surfaces. Frozen so they can be shared.
        private static readonly Brush LightPlateBrush = CreateFrozenPlateBrush(0xF4, 0xF4, 0xF2);

        /// <summary>
        /// Freezing makes the brush read-only, so one static instance can be shared by every badge
        /// and used from any thread.
        /// </summary>
        private static Brush CreateFrozenPlateBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
        /// <summary>
        /// This is declared after the helper, but that is fine because the helper is a method;
        /// static field initializers run in text order, and the light brush above also uses it.
        /// </summary>
        private static readonly Brush DarkPlateBrush = CreateFrozenPlateBrush(0x1E, 0x1E, 0x1E);

        // Marks shipped with the app, keyed by brand key.
        private static readonly Dictionary<string, string> BundledMarkPaths =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["steam"] = "pack://application:,,,/img/steam-smallbutton.png",
                ["steampowered"] = "pack://application:,,,/img/steam-smallbutton.png",
                ["steamstore"] = "pack://application:,,,/img/steam-smallbutton.png",
                ["xbox"] = "pack://application:,,,/img/xbox-smallbutton.png",
                ["xboxstore"] = "pack://application:,,,/img/xbox-smallbutton.png",
                ["xboxgamepass"] = "pack://application:,,,/img/xbox-smallbutton.png",
                ["microsoftstore"] = "pack://application:,,,/img/xbox-smallbutton.png",
                ["gog"] = "pack://application:,,,/img/goglogo.png",
                ["gogcom"] = "pack://application:,,,/img/goglogo.png",
                ["goggalaxy"] = "pack://application:,,,/img/goglogo.png",
                ["epic"] = "pack://application:,,,/img/epic-smallbutton.png",
                ["epicgames"] = "pack://application:,,,/img/epic-smallbutton.png",
                ["epicgamestore"] = "pack://application:,,,/img/epic-smallbutton.png",
                ["epicgamesstore"] = "pack://application:,,,/img/epic-smallbutton.png",
                ["ea"] = "pack://application:,,,/img/EAgold.png",
                ["eaapp"] = "pack://application:,,,/img/EAgold.png",
                ["easports"] = "pack://application:,,,/img/EAgold.png",
                ["origin"] = "pack://application:,,,/img/EAgold.png",
                ["valdemex"] = "pack://application:,,,/img/oldVallaraButton.png",
                ["valdemexstore"] = "pack://application:,,,/img/oldVallaraButton.png",
                ["valdemexconnect"] = "pack://application:,,,/img/oldVallaraButton.png",
                ["renvito"] = "pack://application:,,,/img/oldVallaraButton.png",
                ["itch"] = "pack://application:,,,/img/itchbutton.png",
                ["itchio"] = "pack://application:,,,/img/itchbutton.png",
                ["battlenet"] = "pack://application:,,,/img/BNET.png",
                ["blizzard"] = "pack://application:,,,/img/BNET.png",
                ["blizzardentertainment"] = "pack://application:,,,/img/BNET.png",
                ["riot"] = "pack://application:,,,/img/riotbutton.png",
                ["riotgames"] = "pack://application:,,,/img/riotbutton.png",
                ["playstation"] = "pack://application:,,,/img/psbuttoncolored.png",
                ["playstationstore"] = "pack://application:,,,/img/psbuttoncolored.png",
                ["playstationnetwork"] = "pack://application:,,,/img/psbuttoncolored.png",
                ["psn"] = "pack://application:,,,/img/psbuttoncolored.png",
                ["ign"] = "pack://application:,,,/img/ignbuttonlogo.png",
                ["eurogamer"] = "pack://application:,,,/img/eurogamerlogobutton.png",
                ["kotaku"] = "pack://application:,,,/img/kotakulogobutton.png",
                ["gematsu"] = "pack://application:,,,/img/gematsulogobutton.png",
                ["polygon"] = "pack://application:,,,/img/polygonbuttonlogo.png",
                ["techpowerup"] = "pack://application:,,,/img/techpowerupbuttonlogo.png",
                ["greenmangaming"] = "pack://application:,,,/img/greenmangamingbuttonlogo.png",
                ["greenman"] = "pack://application:,,,/img/greenmangamingbuttonlogo.png",
                ["gamesplanet"] = "pack://application:,,,/img/gamesplanetbuttonlogo.png",
                ["gamedeveloper"] = "pack://application:,,,/img/gdlogo_white.png",
                ["tomshardware"] = "pack://application:,,,/img/tomshardwarebuttonlogo.webp",
            };

        /// <summary>
        /// Store and site name variants that map onto a known brand key.
        /// Exact lookups, not a contains-scan, so a short key never swallows
        /// an unrelated name that happens to contain its letters.
        /// </summary>
        private static readonly Dictionary<string, string> BrandKeyAliases = new(StringComparer.Ordinal)
        {
            ["gamesplanetus"] = "gamesplanet",
            ["gamesplanetuk"] = "gamesplanet",
            ["gamesplanetde"] = "gamesplanet",
            ["gamesplanetfr"] = "gamesplanet",
            ["humblestore"] = "humblebundle",
            ["humble"] = "humblebundle",
            ["greenmangaming"] = "greenmangaming",
            ["greenmangamingcom"] = "greenmangaming",
            ["gamedevelopercom"] = "gamedeveloper",
            ["wwwgamedevelopercom"] = "gamedeveloper",
            ["tomshardwarecom"] = "tomshardware",
            ["wwwtomshardwarecom"] = "tomshardware",
        };

        /// <summary>
        /// Every change reruns Apply. The default empty string hides both the disc and the logo.
        /// </summary>
        public static readonly DependencyProperty SourceNameProperty =
            DependencyProperty.Register(
                nameof(SourceName), typeof(string), typeof(PulseSourceBadge),
                new PropertyMetadata(string.Empty, OnSourceNameChanged));

        /// <summary>
        /// The property has no change callback, and Apply never reads it, so code in this class
        /// does nothing when it changes.
        /// </summary>
        public static readonly DependencyProperty BoxSizeProperty =
            DependencyProperty.Register(
                nameof(BoxSize), typeof(double), typeof(PulseSourceBadge),
                new PropertyMetadata(26.0));

        public PulseSourceBadge()
        {
            InitializeComponent();
            // Refreshed is a static event, so it holds a reference to each subscribed badge.
            // Subscribing on Loaded and leaving on Unloaded keeps that reference only while the
            // badge is in the visual tree.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public string? SourceName
        {
            get => (string?)GetValue(SourceNameProperty);
            set => SetValue(SourceNameProperty, value);
        }

        public double BoxSize
        {
            get => (double)GetValue(BoxSizeProperty);
            set => SetValue(BoxSizeProperty, value);
        }

        private static void OnSourceNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PulseSourceBadge badge) badge.Apply();
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once for the same control, for example after it is moved
            // and shown again. Removing the handler before adding it keeps a single subscription,
            // so one refresh runs Apply once.
            BrandLogoClient.Refreshed -= OnLogoArrived;
            BrandLogoClient.Refreshed += OnLogoArrived;
            Apply();
        }

        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            BrandLogoClient.Refreshed -= OnLogoArrived;
        }

        private void OnLogoArrived(object? sender, EventArgs e)
        {
            // BeginInvoke queues Apply on the control's dispatcher, so it touches the UI elements
            // on the UI thread whatever thread raised Refreshed.
            try { Dispatcher.BeginInvoke(new Action(Apply)); }
            catch { }
        }

        private void Apply()
        {
            try
            {
                var name = SourceName ?? string.Empty;

                // Apply can run from the property callback before these named parts exist. In that
                // case it quietly does nothing, and the Loaded handler applies the badge later.
                if (InitialsText == null || LogoHost == null || LogoImage == null || InitialsDisc == null)
                    return;

                // A blank name shows neither the disc nor the logo, so the badge takes up no
                // visible mark.
                if (string.IsNullOrWhiteSpace(name))
                {
                    InitialsDisc.Visibility = Visibility.Collapsed;
                    LogoHost.Visibility = Visibility.Collapsed;
                    return;
                }

                // The initials are set before the mark is looked up, so the disc already holds the
                // right text if a later pass has to fall back to it.
                InitialsText.Text = Initials(name);

                // For example, "Epic Games Store" becomes "epicgamesstore", which has a bundled
                // entry, so the epic mark is painted on the dark plate.
                var key = BrandKey(name);

                // Bundled marks sit on the dark plate. A cached mark picks
                // the plate that contrasts with it: a dark mark on the light
                // plate, otherwise the dark plate.
                var bundled = BundledMark(key);
                if (bundled != null)
                {
                    LogoImage.Source = bundled;
                    LogoHost.Background = DarkPlateBrush;
                    LogoHost.Visibility = Visibility.Visible;
                    InitialsDisc.Visibility = Visibility.Collapsed;
                    return;
                }

                var cachedArt = BrandLogoClient.TryGetCachedArt(key);
                if (cachedArt != null)
                {
                    LogoImage.Source = cachedArt.Image;
                    LogoHost.Background = cachedArt.MarkIsDark
                        ? LightPlateBrush
                        : DarkPlateBrush;
                    LogoHost.Visibility = Visibility.Visible;
                    InitialsDisc.Visibility = Visibility.Collapsed;
                    return;
                }

                // Neither a bundled nor a cached mark exists, so the initials stand in. Once
                // BrandLogoClient raises Refreshed, OnLogoArrived reruns Apply, which can then
                // find the mark in the cache.
                LogoHost.Visibility = Visibility.Collapsed;
                InitialsDisc.Visibility = Visibility.Visible;
                BrandLogoClient.RequestInBackground(key, name);
            }
            catch { }
        }

        private static ImageSource? BundledMark(string key)
        {
            // BrandKey never returns an empty string, but this guard covers any direct call with
            // one.
            if (string.IsNullOrEmpty(key)) return null;
            if (!BundledMarkPaths.TryGetValue(key, out var path)) return null;
            return Helpers.Imaging.PlatformMarkImage.Resolve(path, 0);
        }

        /// <summary>Bundle/cache file backing the mark, or <c>""</c>.</summary>
        public static string ArtPathFor(string? sourceName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourceName)) return string.Empty;
                // Same key and same order as Apply, bundled before cached. A blank name or any
                // exception gives an empty string.
                var key = BrandKey(sourceName!);
                if (BundledMarkPaths.TryGetValue(key, out var bundled)) return bundled;
                return BrandLogoClient.TryGetCachedFilePath(key);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Lowercased letters and digits only, mapped through
        /// <see cref="BrandKeyAliases"/>; <c>"source"</c> when nothing is left.
        /// </summary>
        private static string BrandKey(string name)
        {
            // Only letters and digits are kept, lowercased, so "GOG.com" gives "gogcom" and "Xbox
            // Game Pass" gives "xboxgamepass", and both match bundled entries.
            var sb = new StringBuilder(name.Length);
            foreach (var ch in name)
            {
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            }
            // A name such as "---" has no letters or digits and maps to "source". That key has no
            // bundled entry, so it goes through the cache lookup and the background request like
            // any unknown brand.
            if (sb.Length == 0) return "source";
            var normalized = sb.ToString();
            return BrandKeyAliases.TryGetValue(normalized, out var aliased) ? aliased : normalized;
        }

        private static string Initials(string name)
        {
            // Takes the first letter or digit of each word, up to two, where whitespace, '.' and
            // '-' separate words. "Epic Games Store" gives "EG", and "GOG.com" gives "GC".
            var buf = "";
            var newWord = true;
            foreach (var ch in name)
            {
                if (char.IsWhiteSpace(ch) || ch == '.' || ch == '-')
                {
                    newWord = true;
                    continue;
                }
                // A symbol at the start of a word leaves newWord set, so the first letter after it
                // still counts. "(IGN) Daily" gives "ID".
                if (newWord && char.IsLetterOrDigit(ch))
                {
                    buf += char.ToUpperInvariant(ch);
                    if (buf.Length == 2) break;
                    newWord = false;
                }
            }
            // A name with no letters or digits after any separator, such as "...", falls back to
            // "?".
            return buf.Length > 0 ? buf : "?";
        }
    }
}
