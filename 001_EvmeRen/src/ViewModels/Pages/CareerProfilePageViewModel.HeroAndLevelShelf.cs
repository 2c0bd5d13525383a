using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Services;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class CareerProfilePageViewModel : INotifyPropertyChanged, IDisposable
    {
        // Server to friendly text - never show a raw server code.
        string FriendlyEmblemError(string code) => code switch
        {
            "not_unlocked" => L("You haven't unlocked that emblem yet."),
            "not_signed_in" => L("Please sign in to change your emblem."),
            "network" => L("We couldn't reach the server. Please check your connection and try again."),
            _ => L("We couldn't equip that emblem. Please try again.")
        };

        // Theme mode from settings: "default", "color", or "image".
        public string HeroBackgroundMode
        {
            get => _heroBgMode;
            // The three derived flags and HeroCustomActive read _heroBgMode, so they are raised
            // with it; without this the bound XAML would keep showing the previous mode.
            private set { _heroBgMode = value; OnChanged(nameof(HeroBackgroundMode)); OnChanged(nameof(HeroBackgroundIsColor)); OnChanged(nameof(HeroBackgroundIsImage)); OnChanged(nameof(HeroCustomActive)); }
        }
        public bool HeroBackgroundIsColor => string.Equals(_heroBgMode, "color", StringComparison.Ordinal);
        public bool HeroBackgroundIsImage => string.Equals(_heroBgMode, "image", StringComparison.Ordinal);

        // True in both custom modes.
        public bool HeroCustomActive => HeroBackgroundIsColor || HeroBackgroundIsImage;

        // Color mode: the accent colour of the backdrop.
        public Color HeroBackgroundAccentColor
        {
            get => _heroBgAccent;
            private set { _heroBgAccent = value; OnChanged(nameof(HeroBackgroundAccentColor)); }
        }

        // Cached RadialGradientBrush (color mode glow). Constructed once per HeroBackgroundAccentColor
        // change, frozen, and bound in the XAML.
        public Brush HeroBackgroundGlowBrush
        {
            get => _heroBgGlowBrush;
            private set { _heroBgGlowBrush = value; OnChanged(nameof(HeroBackgroundGlowBrush)); }
        }

        /// <summary>
        /// Builds the colour-mode glow. All stops share the accent's RGB and only alpha falls from
        /// core to edge, so the glow fades out without shifting hue.
        /// </summary>
        static Brush BuildGlowBrush(Color c)
        {
            // Three-stop radial gradient from a bright core to a soft outer edge.
            var brush = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.5, 0.5),
                Center = new Point(0.5, 0.5),
                RadiusX = 0.78,
                RadiusY = 0.78,
            };
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0xB4, c.R, c.G, c.B), 0.00));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x62, c.R, c.G, c.B), 0.50));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x1E, c.R, c.G, c.B), 1.00));
            // Frozen once per accent change so the bound brush is immutable and cheap to render.
            brush.Freeze();
            return brush;
        }

        // Image mode: the chosen picture, loaded through the size-gated bitmap loader.
        public ImageSource HeroBackgroundImageSource
        {
            get => _heroBgImage;
            private set { _heroBgImage = value; OnChanged(nameof(HeroBackgroundImageSource)); }
        }

        // Image mode: how dark the layer drawn over the picture is.
        public double HeroBackgroundImageDim
        {
            get => _heroBgDim;
            private set { _heroBgDim = value; OnChanged(nameof(HeroBackgroundImageDim)); }
        }

        // Whether the backdrop reads as light. Resolved by a measured pixel check - see HeroContrast.
        // False when there is no custom backdrop.
        public bool HeroBackgroundIsLight
        {
            get => _heroBgIsLight;
            // The equality guard skips redundant change notifications, since RecomputeHeroContrast
            // assigns this on every reload.
            private set { if (_heroBgIsLight == value) return; _heroBgIsLight = value; OnChanged(nameof(HeroBackgroundIsLight)); }
        }

        // True when a custom backdrop is active and the measured-contrast check ran. Controls
        // whether the header title brush + profile-image shadow swap to the adaptive palette.
        public bool HeroAdaptiveTextActive
        {
            get => _heroAdaptiveText;
            private set { if (_heroAdaptiveText == value) return; _heroAdaptiveText = value; OnChanged(nameof(HeroAdaptiveTextActive)); }
        }

        // Readability scrim: white over a light backdrop, black over a dark one.
        public Brush HeroReadabilityScrimBrush
        {
            get => _heroScrimBrush;
            private set { _heroScrimBrush = value; OnChanged(nameof(HeroReadabilityScrimBrush)); }
        }

        public double HeroReadabilityScrimOpacity
        {
            get => _heroScrimOpacity;
            private set { _heroScrimOpacity = value; OnChanged(nameof(HeroReadabilityScrimOpacity)); }
        }

        // Recompute the measured-contrast verdict for whichever backdrop is active. Without a custom
        // backdrop (or on any failure) the header falls back to its plain text.
        void RecomputeHeroContrast()
        {
            try
            {
                double[]? samples = null;
                if (HeroBackgroundIsImage)
                {
                    // The dim level is passed in because the dark layer over the picture changes
                    // how light it reads, and the verdict must match what is drawn.
                    samples = HeroContrast.SampleImage(HeroBackgroundPreferences.GetImagePath(), _heroBgDim);
                }
                else if (HeroBackgroundIsColor)
                {
                    samples = HeroContrast.SampleColorMode(_heroBgAccent);
                }

                // No samples means no custom backdrop (default mode) or nothing measurable; all
                // four outputs are reset together so no stale scrim outlives the backdrop that
                // needed it.
                if (samples == null || samples.Length == 0)
                {
                    HeroAdaptiveTextActive = false;
                    HeroBackgroundIsLight = false;
                    HeroReadabilityScrimOpacity = 0;
                    HeroReadabilityScrimBrush = null;
                    return;
                }

                // The scrim colour follows the verdict: white lifts a light backdrop further and
                // black deepens a dark one, so the adaptive text contrasts with both.
                var (light, scrim) = HeroContrast.Decide(samples);
                HeroBackgroundIsLight = light;
                HeroAdaptiveTextActive = true;
                HeroReadabilityScrimOpacity = scrim;
                // A zero scrim opacity clears the brush rather than keeping an invisible one
                // bound.
                if (scrim > 0)
                {
                    var scrimColor = light ? Colors.White : Colors.Black;
                    var scrimBrush = new SolidColorBrush(scrimColor);
                    // Frozen so the brush can be shared with the render thread and is not tracked
                    // for changes; a new brush is built on each verdict rather than mutated.
                    scrimBrush.Freeze();
                    HeroReadabilityScrimBrush = scrimBrush;
                }
                else
                {
                    HeroReadabilityScrimBrush = null;
                }
            }
            catch
            {
                HeroAdaptiveTextActive = false;
                HeroBackgroundIsLight = false;
                HeroReadabilityScrimOpacity = 0;
                HeroReadabilityScrimBrush = null;
            }
        }

        // Live reload hook: called when a theme change is saved.
        public void ReloadHeroBackground()
        {
            try
            {
                // A missing or malformed stored hex makes ConvertFromString throw, so the fallback
                // accent is set here and the glow brush below is always built from a valid colour.
                try { HeroBackgroundAccentColor = (Color)ColorConverter.ConvertFromString(HeroBackgroundPreferences.GetColorHex()); }
                catch { HeroBackgroundAccentColor = Color.FromRgb(0x00, 0xC8, 0x53); }

                HeroBackgroundGlowBrush = BuildGlowBrush(HeroBackgroundAccentColor);
                HeroBackgroundImageDim = HeroBackgroundPreferences.GetDim();

                string mode = HeroBackgroundPreferences.GetMode();
                if (string.Equals(mode, "image", StringComparison.Ordinal))
                {
                    string path = HeroBackgroundPreferences.GetImagePath();
                    // An image path that fails to load drops the page to "default" rather than
                    // leaving image mode with no picture, so the header never shows an empty
                    // backdrop.
                    var bmp = string.IsNullOrWhiteSpace(path) ? null : GatedBitmap.FromUri(path, 0, 0);
                    if (bmp is null)
                    {
                        HeroBackgroundImageSource = null;
                        HeroBackgroundMode = "default";
                    }
                    else
                    {
                        HeroBackgroundImageSource = bmp;
                        HeroBackgroundMode = "image";
                    }
                }
                else
                {
                    HeroBackgroundImageSource = null;
                    HeroBackgroundMode = string.Equals(mode, "color", StringComparison.Ordinal) ? "color" : "default";
                }
            }
            catch { /* leave whatever was set */ }
            finally
            {
                // The contrast verdict must be refreshed on every path.
                RecomputeHeroContrast();
            }
        }

        // Platform strip under the profile header. Built from StorePlatforms, filtered by the Customize
        // settings below - a second view over the shared PlatformCard objects, no duplicate state.
        public bool HasHeroPlatforms => _heroShowPlatforms && HeroPlatforms.Count > 0;

        public bool HeroShowPlatforms
        {
            get => _heroShowPlatforms;
            set
            {
                if (_heroShowPlatforms == value) return;
                _heroShowPlatforms = value;
                HeroCustomizePreferences.SetShowPlatforms(value);
                OnChanged(nameof(HeroShowPlatforms));
                OnChanged(nameof(HasHeroPlatforms));
            }
        }

        // Off = show every platform. On = only the ones you actually have connected.
        public bool HeroOnlyConnectedPlatforms
        {
            get => _heroOnlyConnectedPlatforms;
            set
            {
                if (_heroOnlyConnectedPlatforms == value) return;
                _heroOnlyConnectedPlatforms = value;
                HeroCustomizePreferences.SetOnlyConnected(value);
                OnChanged(nameof(HeroOnlyConnectedPlatforms));
                // Only this filter changes which cards appear; HeroShowPlatforms merely hides the
                // strip, so it does not rebuild.
                RebuildHeroPlatforms();
            }
        }

        // Repopulate only when the filter changes - no polling, no per-card re-render.
        public void RebuildHeroPlatforms()
        {
            // Clear-then-refill keeps the same collection instance bound in XAML; the cards
            // themselves are the StorePlatforms objects, not copies.
            HeroPlatforms.Clear();
            foreach (var card in StorePlatforms)
            {
                if (_heroOnlyConnectedPlatforms && card.State != PlatformCardState.Linked) continue;
                HeroPlatforms.Add(card);
            }
            // The count may have reached or left zero, which flips HasHeroPlatforms.
            OnChanged(nameof(HasHeroPlatforms));
        }

        // Hero stat strip - show/hide each section independently.
        public bool HeroShowGames { get => _heroShowGames; set => SetHeroStat(ref _heroShowGames, value, nameof(HeroShowGames), nameof(HeroShowGames)); }
        public bool HeroShowCompleted { get => _heroShowCompleted; set => SetHeroStat(ref _heroShowCompleted, value, nameof(HeroShowCompleted), nameof(HeroShowCompleted)); }
        public bool HeroShowAchievements { get => _heroShowAchievements; set => SetHeroStat(ref _heroShowAchievements, value, nameof(HeroShowAchievements), nameof(HeroShowAchievements)); }
        public bool HeroShowHoursPlayed { get => _heroShowHoursPlayed; set => SetHeroStat(ref _heroShowHoursPlayed, value, nameof(HeroShowHoursPlayed), nameof(HeroShowHoursPlayed)); }
        public bool HeroShowPerfectGames { get => _heroShowPerfectGames; set => SetHeroStat(ref _heroShowPerfectGames, value, nameof(HeroShowPerfectGames), nameof(HeroShowPerfectGames)); }
        public bool HeroShowLaunches { get => _heroShowLaunches; set => SetHeroStat(ref _heroShowLaunches, value, nameof(HeroShowLaunches), nameof(HeroShowLaunches)); }
        public bool HeroShowCrEarnings { get => _heroShowCrEarnings; set => SetHeroStat(ref _heroShowCrEarnings, value, nameof(HeroShowCrEarnings), nameof(HeroShowCrEarnings)); }
        public bool HeroShowTimeInApp { get => _heroShowTimeInApp; set => SetHeroStat(ref _heroShowTimeInApp, value, nameof(HeroShowTimeInApp), nameof(HeroShowTimeInApp)); }

        void SetHeroStat(ref bool field, bool value, string storeKey, string propertyName)
        {
            if (field == value) return;
            field = value;
            HeroCustomizePreferences.SetStatVisible(storeKey, value);
            OnChanged(propertyName);
            // Raised on every single toggle, since turning off the last visible section, or on the
            // first one, changes whether the strip shows.
            OnChanged(nameof(AnyHeroStatVisible));
        }

        // True while at least one section is showing. The strip hides itself once this goes false.
        public bool AnyHeroStatVisible =>
            _heroShowGames || _heroShowCompleted || _heroShowAchievements
            || _heroShowHoursPlayed || _heroShowPerfectGames || _heroShowLaunches || _heroShowCrEarnings
            || _heroShowTimeInApp;

        public ICommand ShowAllHeroStatsCommand => _showAllHeroStatsCommand ??= new RelayCommand(() => SetAllHeroStats(true));

        public ICommand HideAllHeroStatsCommand => _hideAllHeroStatsCommand ??= new RelayCommand(() => SetAllHeroStats(false));

        /// <summary>
        /// Each setter persists and notifies on its own; stats already at the target value are
        /// skipped by SetHeroStat's guard.
        /// </summary>
        void SetAllHeroStats(bool visible)
        {
            HeroShowGames = visible;
            HeroShowCompleted = visible;
            HeroShowAchievements = visible;
            HeroShowHoursPlayed = visible;
            HeroShowPerfectGames = visible;
            HeroShowLaunches = visible;
            HeroShowCrEarnings = visible;
            HeroShowTimeInApp = visible;
        }

        // True = level tab, false = prestige tab.
        public bool ShelfShowsLevels
        {
            get => _shelfShowsLevels;
            set
            {
                if (_shelfShowsLevels == value) return;
                _shelfShowsLevels = value;
                OnChanged(nameof(ShelfShowsLevels));
                // The effective and derived tab properties depend on this flag, so all of them are
                // raised with it.
                OnChanged(nameof(ShelfShowsLevelsEffective));
                OnChanged(nameof(ShelfShowsPrestige));
                OnChanged(nameof(FlankHeaderText));
                OnChanged(nameof(FlankHeaderValue));
                OnChanged(nameof(ShelfHeadCaption));
                OnChanged(nameof(ShelfHeadCount));
            }
        }

        // The level tab only makes sense while the player is still on their first prestige. Once they
        // have any prestige, every level is reached and the track shows the prestiges instead.
        public bool ShelfShowsLevelsEffective => _shelfShowsLevels && EffectivePrestigeTier <= 0;
        /// <summary>
        /// Always the inverse of the effective flag, so exactly one of the two tracks is shown even
        /// when the stored choice is "levels" but a prestige overrides it.
        /// </summary>
        public bool ShelfShowsPrestige => !ShelfShowsLevelsEffective;

        // The level/prestige tab toggle is gone once a prestige lands.
        public bool ShelfTabsVisible => EffectivePrestigeTier <= 0;

        // Flank card text swaps with the active tab so the closed band always shows what's in the track.
        public string FlankHeaderText => ShelfShowsLevelsEffective ? L("LEVEL") : L("PRESTIGE");
        /// <summary>
        /// On the prestige side the value comes from PrestigeRankText rather than a level number.
        /// </summary>
        public string FlankHeaderValue => ShelfShowsLevelsEffective
            ? string.Format(L("LEVEL {0}"), Level) : PrestigeRankText;

        // Name of the current level.
        public string CurrentLevelName => LevelNameHelper.GetName(Level);

        /// <summary>Level badge for cards/rows - clamps below-1 / malformed data to Level 1.</summary>
        public int CurrentLevelBadge => Level < 1 ? 1 : Level > LevelMax ? LevelMax : Level;

        /// <summary>"LEVEL n" - your current rank, labelled as such.</summary>
        public string XpFromLevelText => string.Format(L("LEVEL {0}"), Level < 1 ? 1 : Level);
        /// <summary>
        /// Level is treated as at least 1, so bad data shows level 1 with level 2 as next, never
        /// level 0 to 1.
        /// </summary>
        public int XpNextLevelNumber => (Level < 1 ? 1 : Level) + 1;
        /// <summary>
        /// The tier is looked up from the next level's number, which can differ from the current
        /// tier.
        /// </summary>
        public int XpNextPrestigeTier => CareerXpHelper.PrestigeForLevel(XpNextLevelNumber);
        public string XpNextLevelText => string.Format(L("LEVEL {0}"), XpNextLevelNumber);

        /// <summary>Highest level the player has reached. Once they have any prestige, every level is reached
        /// (prestiging only happens at the cap).</summary>
        int HighestLevelReached => EffectivePrestigeTier > 0
            ? LevelMax
            : (Level < 0 ? 0 : Level > LevelMax ? LevelMax : Level);

        // The prestige track splits onto two rows: tiers 1-6 and 7-Master.
        void SplitPrestigeSlots()
        {
            PrestigeRowOne.Clear();
            PrestigeRowTwo.Clear();
            foreach (var s in PrestigeSlots)
            {
                // Tiers 1 to 6 go on the first row and every higher tier on the second.
                if (s.Tier <= 6) PrestigeRowOne.Add(s);
                else PrestigeRowTwo.Add(s);
            }
        }

        // Tally line above the shelf (levels reached on the level tab, earned prestiges on the prestige tab).
        public string ShelfHeadCaption => ShelfShowsLevelsEffective
            ? L("LEVELS REACHED")
            : L("EMBLEMS EARNED");
        public string ShelfHeadCount => ShelfShowsLevelsEffective
            ? string.Format(L("{0} / {1}"), HighestLevelReached, LevelMax)
            : PrestigeUnlockedSummary;

        /// <summary>Rebuild the level track - call whenever Level is loaded. Each slot's alloy
        /// comes from LevelAlloyVisual.AlloyName.</summary>
        public void RefreshLevelShelf()
        {
            // Order matters: level slots come first, then the prestige rows are re-split, then the
            // merged board is built, and only after that are the derived captions raised.
            BuildLevelSlots();
            SplitPrestigeSlots();
            RefreshMasterIconBoard();
            OnChanged(nameof(ShelfShowsLevelsEffective));
            OnChanged(nameof(ShelfShowsPrestige));
            OnChanged(nameof(ShelfTabsVisible));
            OnChanged(nameof(FlankHeaderText));
            OnChanged(nameof(FlankHeaderValue));
            OnChanged(nameof(ShelfHeadCaption));
            OnChanged(nameof(ShelfHeadCount));
            OnChanged(nameof(CurrentLevelName));
            OnChanged(nameof(CurrentLevelBadge));
            OnChanged(nameof(XpFromLevelText));
            OnChanged(nameof(XpNextLevelNumber));
            OnChanged(nameof(XpNextLevelText));
        }

        void BuildLevelSlots()
        {
            LevelSlots.Clear();
            // Read once so every slot in this pass uses the same cutoff; with any prestige it is
            // LevelMax, so every slot is earned.
            int reached = HighestLevelReached;
            // Slots run 1..LevelMax inclusive; a Level of 0 or below leaves every slot locked.
            for (int n = 1; n <= LevelMax; n++)
            {
                bool earned = n <= reached;
                string name = LevelNameHelper.GetName(n);
                // The tip names the level, its alloy and whether it is reached.
                string alloy = LevelAlloyVisual.AlloyName(n);
                string tip = string.Format(L("Level {0} - {1}"), n, name) + "  |  "
                             + alloy + "  |  " + (earned ? L("Reached") : L("Locked"));
                LevelSlots.Add(new LevelSlotItem(n, earned, name, tip));
            }
        }

        // "Prestige" track lives behind its own sub-tab; Master Icon Board is the other one. One view model, one page, one scroller -
        // the sub-tab is a visibility toggle, not a second page.
        public bool PrestigeSubtabShowsLadder { get => _prestigeSubtabShowsLadder; set { if (_prestigeSubtabShowsLadder == value) return; _prestigeSubtabShowsLadder = value; OnChanged(nameof(PrestigeSubtabShowsLadder)); OnChanged(nameof(PrestigeSubtabShowsMaster)); } }
        /// <summary>
        /// Computed from the same field, so the two sub-tabs are always mutually exclusive.
        /// </summary>
        public bool PrestigeSubtabShowsMaster { get => !_prestigeSubtabShowsLadder; }

        // "X OF Y" - counts every lit tile on the board against all of its tiles.
        public string MasterIconsEarnedText
        {
            get
            {
                int earned = 0;
                foreach (var slot in MasterIconSlots)
                    if (slot.IsEarned) earned++;
                // Counts level and prestige tiles together; e.g. with LevelMax at 50,
                // PrestigeMaxTier at 10, level 20 and no prestige it reads 20 OF 60.
                return string.Format(L("{0} OF {1}"), earned, MasterIconSlots.Count);
            }
        }

        /// <summary>True once the player has reached Master Prestige. That unlocks the header slot -
        /// they may keep any icon they have already earned beside their name.</summary>
        public bool IsMasterPrestige => EffectivePrestigeTier >= PrestigeMaxTier;

        /// <summary>"{n} PRESTIGE TOKENS" - the player's prestige token balance.</summary>
        public string PrestigeTokenText
        {
            get
            {
                // Shows 0 when the cache or its current snapshot is not loaded yet.
                var n = _cache?.Current?.PrestigeTokens ?? 0;
                // The singular form is used only for exactly one token; zero and several use the
                // plural.
                return string.Format(L(n == 1 ? "{0} PRESTIGE TOKEN" : "{0} PRESTIGE TOKENS"), n);
            }
        }

        /// <summary>The short explanation shown under the Master Icon Board title. Reads differently depending on
        /// whether the player has already reached Master Prestige.</summary>
        public string MasterPrestigeBlurb => IsMasterPrestige
            ? L("You have reached Master Prestige. Any icon you have earned can sit beside your name - pick the one you want to wear.")
            : L("Reach Master Prestige to wear any icon in this set beside your name. Every icon you have already earned is lit; the rest show what is still ahead of you.");

        /// <summary>Rebuild the merged Level + Prestige grid. Levels first, then prestiges, so the two
        /// families read as one progression. A slot lights up once the player has reached it.</summary>
        public void RefreshMasterIconBoard()
        {
            MasterIconSlots.Clear();
            int prestige = EffectivePrestigeTier;
            // Reaching a prestige reaches every level, so every level stays lit once there is one.
            int reachedLevel = prestige > 0
                ? LevelMax
                : (Level < 0 ? 0 : Level > LevelMax ? LevelMax : Level);
            for (int n = 1; n <= LevelMax; n++)
            {
                bool earned = n <= reachedLevel;
                string name = LevelNameHelper.GetName(n);
                MasterIconSlots.Add(new MasterIconSlotItem(
                    isPrestige: false, index: n, displayName: name,
                    tierLine: string.Format(L("Level {0}"), n),
                    isEarned: earned,
                    statusText: earned ? L("EARNED") : L("LOCKED"),
                    toolTipText: string.Format(L("Level {0} - {1}"), n, name) + "  |  " + (earned ? L("Earned") : L("Not yet earned"))));
            }

            // The last tier on the board takes the Master heading instead of a number.
            int board = PrestigeMaxTier;
            for (int n = 1; n <= board; n++)
            {
                bool earned = n <= prestige;
                string name = PrestigeTitleHelper.Title(n);
                string heading = n >= board ? L("Prestige Master") : string.Format(L("Prestige {0}"), n);
                MasterIconSlots.Add(new MasterIconSlotItem(
                    isPrestige: true, index: n, displayName: name,
                    tierLine: heading,
                    isEarned: earned,
                    statusText: earned ? L("EARNED") : L("LOCKED"),
                    toolTipText: heading + " - " + name + "  |  " + (earned ? L("Earned") : L("Not yet earned"))));
            }

            // The text, Master flag, blurb and token line all read state this rebuild just used,
            // so they are raised after the slots are filled.
            OnChanged(nameof(MasterIconsEarnedText));
            OnChanged(nameof(IsMasterPrestige));
            OnChanged(nameof(MasterPrestigeBlurb));
            OnChanged(nameof(PrestigeTokenText));
        }

        // -------- Future Removed: the non-game removal table -------------------
        // One row per announced non-game removal, loaded lazily on first read.
        public ObservableCollection<NonGameRemovalRow> NonGameRemovals
        {
            get
            {
                // Loaded lazily on first read; afterwards only RefreshNonGameRemovals reloads it.
                if (_nonGameRemovals == null) LoadNonGameRemovals();
                return _nonGameRemovals;
            }
        }

        /// <summary>
        /// Both flags read through the lazy getter, so binding either one also triggers the first
        /// load.
        /// </summary>
        public bool HasNonGameRemovals => NonGameRemovals.Count > 0;
        public bool HasNoNonGameRemovals => NonGameRemovals.Count == 0;

        public void RefreshNonGameRemovals()
        {
            // A new collection replaces the old instance, so NonGameRemovals itself must be raised
            // for bindings to pick it up.
            LoadNonGameRemovals();
            OnChanged(nameof(NonGameRemovals));
            OnChanged(nameof(HasNonGameRemovals));
            OnChanged(nameof(HasNoNonGameRemovals));
        }

        void LoadNonGameRemovals()
        {
            var list = new ObservableCollection<NonGameRemovalRow>();
            try
            {
                var entries = NonGameRemovalAnnouncements.GetAll();
                foreach (var e in entries)
                {
                    // Null entries and entries without a usable title are dropped rather than
                    // shown as blank rows.
                    if (e is null || string.IsNullOrWhiteSpace(e.Title)) continue;
                    // Only UTC-kind values are converted; local and unspecified ones are shown as
                    // stored.
                    var local = e.RemovedUtc.Kind == DateTimeKind.Utc
                        ? e.RemovedUtc.ToLocalTime()
                        : e.RemovedUtc;
                    list.Add(new NonGameRemovalRow
                    {
                        Title = e.Title.Trim(),
                        RemovedOn = local.ToString("MM/dd/yyyy")
                    });
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("CareerProfilePageViewModel.LoadNonGameRemovals (suppressed): " + ex.Message); }
            // Assigned after the try so the field is never null once loading has run, even on
            // failure.
            _nonGameRemovals = list;
        }

        // -------- Permanent Challenges: the Profile panel's own filter chips -----
        // Completed = claimed, Locked = not yet earned.
        public bool IsPermFilterAll => _permanentFilter == "All";
        public bool IsPermFilterCompleted => _permanentFilter == "Completed";
        public bool IsPermFilterLocked => _permanentFilter == "Locked";

        public ICommand SetPermanentChallengeFilterCommand => _setPermanentChallengeFilterCommand ??= new RelayCommand(p =>
        {
            // A null or non-string parameter falls back to the "All" filter.
            string next = p as string ?? "All";
            if (_permanentFilter == next) return;
            _permanentFilter = next;
            // Paging restarts for each new filter or search, so earlier "show more" clicks do not
            // carry over.
            _permanentVisibleCount = PermanentPageSize;   // a new filter starts at the first page
            ApplyPermanentChallengeFilters();
            OnChanged(nameof(IsPermFilterAll));
            OnChanged(nameof(IsPermFilterCompleted));
            OnChanged(nameof(IsPermFilterLocked));
        });

        /// <summary>Free-text search over the permanent-tile cards (title + description, contains).</summary>
        public string PermanentChallengeSearch
        {
            get => _permanentSearch;
            set
            {
                var next = value ?? string.Empty;
                if (_permanentSearch == next) return;
                _permanentSearch = next;
                _permanentVisibleCount = PermanentPageSize;
                ApplyPermanentChallengeFilters();
                OnChanged(nameof(PermanentChallengeSearch));
                OnChanged(nameof(HasPermanentChallengeSearch));
            }
        }

        public bool HasPermanentChallengeSearch => !string.IsNullOrWhiteSpace(_permanentSearch);

        public ICommand ClearPermanentChallengeSearchCommand =>
            _clearPermanentChallengeSearchCommand ??= new RelayCommand(_ => PermanentChallengeSearch = string.Empty);

        public ICommand ResetPermanentChallengeFiltersCommand => _resetPermanentChallengeFiltersCommand ??= new RelayCommand(_ =>
        {
            _permanentFilter = "All";
            // The fields are set directly so the filter and search setters do not each re-run the
            // filter; one apply and one set of notifications follow.
            _permanentSearch = string.Empty;
            _permanentVisibleCount = PermanentPageSize;
            ApplyPermanentChallengeFilters();
            OnChanged(nameof(PermanentChallengeSearch));
            OnChanged(nameof(HasPermanentChallengeSearch));
            OnChanged(nameof(IsPermFilterAll));
            OnChanged(nameof(IsPermFilterCompleted));
            OnChanged(nameof(IsPermFilterLocked));
        });

        public ICommand ShowMorePermanentChallengesCommand => _showMorePermanentChallengesCommand ??= new RelayCommand(_ =>
        {
            // Widens the window by one page and re-runs the filter; _permanentVisibleCount may
            // exceed the match count, and Take then simply returns everything.
            _permanentVisibleCount += PermanentPageSize;
            ApplyPermanentChallengeFilters();
        });

        public bool HasMorePermanentChallenges => _permanentMatchCount > _permanentShownCount;
        /// <summary>Label for the footer show-more - told how many are left, so it is obvious there is
        /// more and how much, without counting tiles.</summary>
        public string PermanentShowMoreLabel =>
            string.Format(L("SHOW MORE ({0} LEFT)"), _permanentMatchCount - _permanentShownCount);

        /// <summary>Honest count of what the current filter + search is actually showing.</summary>
        public string PermanentFilterSummary =>
            string.Format(L("Showing {0} of {1}"), _permanentShownCount, _permanentMatchCount);

        /// <summary>True when there ARE cards but the current filter/search hides every one - distinct
        /// from the no-cards-at-all case, which keeps its own message.</summary>
        public bool HasNoMatchingPermanentChallenges => _allPermanentTiles.Count > 0 && _permanentMatchCount == 0;

        void ApplyPermanentChallengeFilters()
        {
            // Any filter value other than the two named ones shows every tile.
            IEnumerable<PermanentChallengeTile> filtered = _permanentFilter switch
            {
                "Completed" => _allPermanentTiles.Where(t => t.IsClaimed),
                "Locked" => _allPermanentTiles.Where(t => t.IsLocked),
                _ => _allPermanentTiles
            };

            // Search narrows within the selected set. A locked confidential card never matches, so its
            // hidden title and description can't leak through the search.
            var needle = _permanentSearch.Trim();
            if (needle.Length > 0)
                filtered = filtered.Where(t => !t.IsConfidentialLocked
                                              && (t.Title.Contains(needle, StringComparison.OrdinalIgnoreCase)
                                                  || t.Description.Contains(needle, StringComparison.OrdinalIgnoreCase)));

            // Materialised once so the match count and the page come from the same result.
            var matches = filtered.ToList();
            _permanentMatchCount = matches.Count;

            // Paging is applied before grouping, so a page can fill an earlier tier and leave
            // later ones with no group.
            var page = matches.Take(_permanentVisibleCount).ToList();
            _permanentShownCount = page.Count;

            PermanentChallengeGroups.Clear();
            // Fixed tier order; a tile whose Tier matches none of these names never appears in a
            // group.
            foreach (var tierName in new[] { "normal", "hard", "legendary", "confidential" })
            {
                var inTier = page.Where(t => string.Equals(t.Tier, tierName, StringComparison.OrdinalIgnoreCase)).ToList();
                // Tiers with no cards on the current page are skipped rather than shown empty.
                if (inTier.Count == 0) continue;
                // The count stays "unlocked / total" for the whole tier, whatever the filter shows.
                int total = _allPermanentTiles.Count(t => string.Equals(t.Tier, tierName, StringComparison.OrdinalIgnoreCase));
                int done = _allPermanentTiles.Count(t => string.Equals(t.Tier, tierName, StringComparison.OrdinalIgnoreCase) && t.IsUnlocked);
                // e.g. 12 tiles in a tier with 5 unlocked reads "5 / 12" under any filter.
                PermanentChallengeGroups.Add(new PermanentChallengeGroup(TierGroupTitleKey(tierName), $"{done} / {total}", inTier));
            }

            OnChanged(nameof(PermanentChallengeGroups));
            OnChanged(nameof(HasPermanentChallenges));
            OnChanged(nameof(HasMorePermanentChallenges));
            OnChanged(nameof(PermanentShowMoreLabel));
            OnChanged(nameof(PermanentFilterSummary));
            OnChanged(nameof(HasNoMatchingPermanentChallenges));
        }

        public bool HasPermanentChallenges => _allPermanentTiles.Count > 0;

        public int PermanentChallengeTotal
        {
            get => _permanentChallengeTotal;
            private set { if (_permanentChallengeTotal != value) { _permanentChallengeTotal = value; OnChanged(nameof(PermanentChallengeTotal)); } }
        }

        public int PermanentChallengeCompletedTotal
        {
            get => _permanentChallengeCompletedTotal;
            private set { if (_permanentChallengeCompletedTotal != value) { _permanentChallengeCompletedTotal = value; OnChanged(nameof(PermanentChallengeCompletedTotal)); } }
        }

        /// <summary>
        /// Zero when there are no permanent challenges, which avoids dividing by zero; e.g. 7 of 9
        /// done rounds 77.8 to 78.
        /// </summary>
        public int PermanentChallengeCompletionPercent => PermanentChallengeTotal > 0
            ? (int)Math.Round(100.0 * PermanentChallengeCompletedTotal / PermanentChallengeTotal)
            : 0;

        /// <summary>Percent complete across the DAILY cards only. Weekly cards are
        /// excluded from both numerator and denominator.</summary>
        public int DailyChallengePercent
        {
            get
            {
                // Weekly cards are left out, so e.g. 3 of 4 dailies done reads 75 however many
                // weeklies are open.
                var dailies = Challenges.Where(c => !c.IsWeekly).ToList();
                // No daily cards reads as 0, not as a division by zero.
                if (dailies.Count == 0) return 0;
                int done = dailies.Count(c => c.IsCompleted);
                return (int)Math.Round(100.0 * done / dailies.Count);
            }
        }
    }
}
