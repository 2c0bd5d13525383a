/*
 * Shows a square rank badge whose image is chosen by the resolver from level, prestige tier and
 * choice key. Around the image it draws a prestige ring, aura layers and spin bands. Every
 * dependency property change, the language hook and the resolver's preview event all lead to
 * ApplyVisual. ApplyVisual sizes the control, loads the image through a static per-URI cache
 * shared by all badges, then updates the ring, aura, spin and tooltip. The aura and spin steps
 * remember what they last built, so repeated calls skip the builders unless tier, size or image
 * changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Prestige;

namespace EvmeRen.Controls
{
    public partial class RankIconBadge : UserControl
    {
        public static readonly DependencyProperty LevelProperty =
            DependencyProperty.Register(nameof(Level), typeof(int), typeof(RankIconBadge),
                new PropertyMetadata(1, OnVisualChanged));

        public static readonly DependencyProperty PrestigeTierProperty =
            DependencyProperty.Register(nameof(PrestigeTier), typeof(int), typeof(RankIconBadge),
                new PropertyMetadata(0, OnVisualChanged));

        public static readonly DependencyProperty MasterChoiceKeyProperty =
            DependencyProperty.Register(nameof(MasterChoiceKey), typeof(string), typeof(RankIconBadge),
                new PropertyMetadata("", OnVisualChanged));

        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register(nameof(Size), typeof(double), typeof(RankIconBadge),
                new PropertyMetadata(18.0, OnVisualChanged));

        public static readonly DependencyProperty ShowTooltipProperty =
            DependencyProperty.Register(nameof(ShowTooltip), typeof(bool), typeof(RankIconBadge),
                new PropertyMetadata(true, OnVisualChanged));

        /// <summary>
        /// Keyed by pack URI. A URI that failed to load is stored with a null value, so later
        /// lookups return null without trying again.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, BitmapImage> Cache =
            new System.Collections.Generic.Dictionary<string, BitmapImage>();
        /// <summary>
        /// Guards Cache, since every badge instance reads and writes the same static dictionary.
        /// </summary>
        private static readonly object CacheLock = new System.Object();

        public RankIconBadge()
        {
            InitializeComponent();
            // Runs after InitializeComponent because ApplyVisual needs the named parts; before
            // they exist, it returns at the Art check.
            ApplyVisual();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            LocalizationRefresh.OnLanguageChanged(this, ApplyVisual);
        }

        private void OnLoaded(System.Object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription if Loaded fires again, for
            // example after the badge is moved to another parent.
            RankIconResolver.PreviewChanged -= OnPrestigePreviewChanged;
            RankIconResolver.PreviewChanged += OnPrestigePreviewChanged;
        }

        private void OnUnloaded(System.Object sender, RoutedEventArgs e)
        {
            // The static event would otherwise keep holding this badge after it leaves the tree.
            RankIconResolver.PreviewChanged -= OnPrestigePreviewChanged;
        }

        private void OnPrestigePreviewChanged()
        {
            try
            {
                // BeginInvoke moves the work onto this badge's dispatcher. Setting both tier memos
                // to -1 makes the next ApplyAura and ApplyArtSpin rebuild their layers even when
                // tier and size are unchanged.
                this.Dispatcher.BeginInvoke((System.Action)delegate
                {
                    _auraTier = -1;
                    _spinTier = -1;
                    ApplyVisual();
                });
            }
            catch { }
        }

        public int Level
        {
            get => (int)GetValue(LevelProperty);
            set => SetValue(LevelProperty, value);
        }

        public int PrestigeTier
        {
            get => (int)GetValue(PrestigeTierProperty);
            set => SetValue(PrestigeTierProperty, value);
        }

        public string MasterChoiceKey
        {
            get => (string)GetValue(MasterChoiceKeyProperty);
            set => SetValue(MasterChoiceKeyProperty, value);
        }

        public double Size
        {
            get => (double)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }

        public bool ShowTooltip
        {
            get => (bool)GetValue(ShowTooltipProperty);
            set => SetValue(ShowTooltipProperty, value);
        }

        private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RankIconBadge badge) badge.ApplyVisual();
        }

        /// <summary>
        /// Tier and size last passed to the aura builder; -1 means nothing has been built yet.
        /// </summary>
        private int _auraTier = -1;
        private double _auraSize = -1;

        // Spin layer geometry cache.
        private int _spinTier = -1;
        private double _spinSize = -1;
        private System.Windows.Media.Imaging.BitmapImage? _spinBmp;

        private void ApplyVisual()
        {
            if (Art == null) return;
            // A zero or negative Size falls back to the default 18, so Size 0 gives an 18x18
            // badge.
            double sz = Size <= 0 ? 18 : Size;
            Width = sz;
            Height = sz;
            Art.Width = sz;
            Art.Height = sz;

            RankIconResolver.RankIcon icon = RankIconResolver.Resolve(Level, PrestigeTier, MasterChoiceKey);
            BitmapImage? img = ArtFor(icon.PackUri);
            Art.Source = img;
            // If the image fails to load, the whole badge collapses rather than showing an empty
            // frame.
            Visibility = img == null ? Visibility.Collapsed : Visibility.Visible;

            // Ring, aura and spin all receive the load result, so missing art also removes the
            // decorations.
            ApplyPrestigeRing(sz, hasArt: img != null);
            ApplyAura(sz, hasArt: img != null);
            ApplyArtSpin(sz, img);

            ToolTip = (ShowTooltip && img != null) ? DescribeFor(icon) : null;
        }

        private void ApplyAura(double sz, bool hasArt)
        {
            if (AuraUnder == null || AuraOver == null || Root == null || Art == null) return;
            // Without art the aura is built for tier 0. Sizes are compared within 0.01, so tiny
            // floating-point changes don't trigger a rebuild.
            int tier = hasArt ? RankIconResolver.EffectiveTier(Level, PrestigeTier) : 0;
            if (tier == _auraTier && System.Math.Abs(sz - _auraSize) < 0.01) return;
            _auraTier = tier;
            _auraSize = sz;
            PrestigeAuraBuilder.Populate(AuraUnder, AuraOver, tier, sz);

            // Breath may return a scale transform. When it does, Root is scaled and Art is
            // rasterized at twice its size, so the scaled image stays sharp. When it returns null,
            // the transform and cache are cleared.
            System.Windows.Media.ScaleTransform? squish = PrestigeAuraBuilder.Breath(tier);
            Root.RenderTransform = squish ?? System.Windows.Media.Transform.Identity;
            Art.CacheMode = squish == null
                ? null
                : new System.Windows.Media.BitmapCache { RenderAtScale = 2.0, SnapsToDevicePixels = false };
        }

        private void ApplyArtSpin(double sz, BitmapImage? bmp)
        {
            if (ArtSpin == null || ArtSpinClip == null || Art == null) return;
            int spinTier = bmp != null
                ? RankIconResolver.EffectiveTier(Level, PrestigeTier)
                : 0;
            // The bitmap reference is compared too, because the bands are painted from the image
            // itself.
            if (spinTier == _spinTier && System.Math.Abs(sz - _spinSize) < 0.01
                && ReferenceEquals(bmp, _spinBmp)) return;
            _spinTier = spinTier;
            _spinSize = sz;
            _spinBmp = bmp;
            PrestigeBandPainter.Apply(spinTier, sz, bmp, Art,
                ArtSpinClip, ArtSpin, ArtSpin2Clip, ArtSpin2);
        }

        private void ApplyPrestigeRing(double sz, bool hasArt)
        {
            if (Rim == null || RimShadow == null) return;
            // The ring appears only for an effective tier of 1 or more, and only when art is
            // present.
            bool show = hasArt && !(RankIconResolver.EffectiveTier(Level, PrestigeTier) < 1);
            if (!show)
            {
                RimShadow.Visibility = Visibility.Collapsed;
                Rim.Visibility = Visibility.Collapsed;
                return;
            }
            // At size 18 the margin is -0.36, the rim stroke is max(1.0, 0.99) = 1.0 and the
            // shadow stroke is max(1.9, 1.98) = 1.98. Small badges keep minimum stroke widths this
            // way.
            System.Windows.Thickness m = new System.Windows.Thickness(-(sz * 0.02));
            RimShadow.Margin = m;
            Rim.Margin = m;
            Rim.StrokeThickness = System.Math.Max(1.0, sz * 0.055);
            RimShadow.StrokeThickness = System.Math.Max(1.9, sz * 0.11);
            RimShadow.Visibility = Visibility.Visible;
            Rim.Visibility = Visibility.Visible;
        }

        private static string DescribeFor(RankIconResolver.RankIcon icon)
        {
            LocalizationManager loc = LocalizationManager.Instance;
            if (icon.Kind == RankIconResolver.RankIconKind.Prestige)
            {
                string title = PrestigeTitleHelper.Title(icon.Index);
                // Index 11 and above reads "Prestige Master - title"; a lower index shows its
                // number, as in "Prestige 3 - title".
                return icon.Index >= 11
                    ? $"{Lnu("Prestige Master", loc)} - {title}"
                    : $"{string.Format(Lnu("Prestige {0}", loc), icon.Index)} - {title}";
            }
            return $"{string.Format(Lnu("Level {0}", loc), icon.Index)} - "
                 + $"{LevelNameHelper.GetName(icon.Index)}";

            // Uses the English text whenever the localization lookup returns null, empty or
            // whitespace.
            static string Lnu(string english, LocalizationManager loc)
            {
                string translated = loc[english];
                return string.IsNullOrWhiteSpace(translated) ? english : translated;
            }
        }

        private static System.Windows.Media.Imaging.BitmapImage? ArtFor(string packUri)
        {
            lock (CacheLock)
            {
                // Cached null entries are returned here too, so a failed URI is never loaded
                // again.
                if (Cache.TryGetValue(packUri, out System.Windows.Media.Imaging.BitmapImage? cached)) return cached;
                try
                {
                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri(packUri, UriKind.Absolute);
                    // OnLoad reads the whole image during EndInit. Freeze then makes it immutable,
                    // so one instance can be shared by every badge and across threads.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    image.Freeze();
                    Cache[packUri] = image;
                    return image;
                }
                catch
                {
                    // Any failure, such as a malformed URI or a missing resource, is cached as
                    // null and the badge then hides itself.
                    Cache[packUri] = null;
                    return null;
                }
            }
        }
    }
}
