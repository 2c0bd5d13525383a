/*
 * Shows notification cards stacked in the bottom-right corner of the main window's content grid.
 * The static Show* entry points build a PendingToastData and hand it to PushToastData, which
 * applies the mute, category and onboarding gates and then either creates a card through
 * ShowToastDirectly or appends the data to a shared overflow queue. The active card list, that
 * queue, the single "+N" overflow placeholder and the Claim All button are static state guarded by
 * _toastLock. Capacity is counted in slots: object toasts take two, all others one, with five
 * slots in total. Each card renders itself on Loaded; each close promotes queued data into the
 * freed slots, re-lays out the stack on the dispatcher and saves the persistable toasts to an
 * encrypted file that RestorePersistedToasts reads back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Models;
using EvmeRen.Models.Career;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animation;
using EvmeRen.Helpers.Localization;
using EvmeRen.ViewModels.Pages;
using EvmeRen.Helpers.Achievements;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Controls.Shared;

namespace EvmeRen.Controls
{
    /// <summary>
    /// Non-intrusive achievement notification toast that appears in the bottom-right corner
    /// and auto-dismisses after 5 seconds.
    /// </summary>
    public partial class AchievementToast : UserControl
    {
        /// <summary>
        /// Legendary object chrome. ChromeFor also uses it as its fallback for unlisted tiers, and
        /// ShowObjectToast uses it directly.
        /// </summary>
        private const string ObjectAccentColor = "#FF8F2E";
        private const string ObjectBackgroundColor = "#17100A";
        private const string ObjectBorderColor = "#6B4318";
        /// <summary>
        /// Chrome for the "busy" notice built by ShowPartyBusyToast.
        /// </summary>
        private const string BusyAccentColor = "#A98CD4";
        private const string BusyBackgroundColor = "#140B26";
        private const string BusyBorderColor = "#3B2A63";
        /// <summary>
        /// Fallback image used in three places: by TryLoadBrandLogo when no brand logo resolves, by
        /// the busy toast when no avatar is given, and by ResolveAvatar for missing or web avatars.
        /// </summary>
        private const string DefaultAvatarPack = "pack://application:,,,/img/ssbuttonlogo_blended.png";
        /// <summary>
        /// Chrome shared by the four like toasts, both profile and video, sent and received.
        /// </summary>
        private const string LikeAccentColor = "#A98CD4";
        private const string LikeBackgroundColor = "#06040B";
        private const string LikeBorderColor = "#6A4AA8";
        /// <summary>
        /// Chrome for the report confirmation. These three values equal the defaults registered on
        /// the AccentColor, BackgroundColor and BorderColor properties below.
        /// </summary>
        private const string ReportAccentColor = "#00C853";
        private const string ReportBackgroundColor = "#0C140C";
        private const string ReportBorderColor = "#1E331E";
        /// <summary>
        /// Length caps that CapForToast applies inside ShowReportSubmittedToast. A longer value is
        /// cut to one character less than the cap, and an ellipsis is added.
        /// </summary>
        private const int    MaxOffenderNameChars = 30;
        private const int    MaxSurfaceLabelChars = 40;
        private const int    MaxReasonLabelChars = 40;

        /// <summary>
        /// The single "+N" card shown while data waits in _overflowQueue. UpdateOverflowPlaceholder
        /// creates and clears it. It is never added to _activeToasts, so it takes no slot and is
        /// not counted by Claim All. RepositionAllToasts stacks it above the last active card.
        /// </summary>
        private static AchievementToast? _overflowPlaceholder;

        /// <summary>
        /// These dependency properties mirror the fields of PendingToastData. ShowToastDirectly
        /// copies the data into them, and the Loaded handler and RepaintLocalizedText read them
        /// back to paint the card.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            "Icon", typeof(string), typeof(AchievementToast));

        /// <summary>
        /// Holds the untranslated title. Loaded and RepaintLocalizedText pass it through L() each
        /// time they paint, so a language switch can re-translate it.
        /// </summary>
        public static readonly DependencyProperty NameProperty = DependencyProperty.Register(
            "Name", typeof(string), typeof(AchievementToast));

        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            "Description", typeof(string), typeof(AchievementToast));

        public static readonly DependencyProperty RarityColorProperty = DependencyProperty.Register(
            "RarityColor", typeof(string), typeof(AchievementToast));

        /// <summary>
        /// Rendered as the GS chip. A value of zero hides the chip, and zero together with the
        /// other two rewards hides the whole reward row unless a kind chip is shown.
        /// </summary>
        public static readonly DependencyProperty PointsAwardedProperty = DependencyProperty.Register(
            "PointsAwarded", typeof(int), typeof(AchievementToast));

        /// <summary>
        /// Rendered as the CR chip. It counts toward the Claim button and the Claim All totals only
        /// when it is greater than zero.
        /// </summary>
        public static readonly DependencyProperty CreditsAwardedProperty = DependencyProperty.Register(
            "CreditsAwarded", typeof(int), typeof(AchievementToast));

        public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register(
            "HeaderText", typeof(string), typeof(AchievementToast));

        /// <summary>
        /// Rendered as the XP chip. It follows the same greater-than-zero rule as the other two
        /// rewards.
        /// </summary>
        public static readonly DependencyProperty XpAwardedProperty = DependencyProperty.Register(
            "XpAwarded", typeof(int), typeof(AchievementToast));

        /// <summary>
        /// A non-blank key switches the card to achievement mode: tier metalwork through
        /// ApplyAchievementTier, no auto-dismiss, and a Claim button when there is a reward.
        /// DismissByKey and RemoveClaimedAchievement match cards on this key by ordinal comparison.
        /// </summary>
        public static readonly DependencyProperty AchievementKeyProperty = DependencyProperty.Register(
            "AchievementKey", typeof(string), typeof(AchievementToast));

        /// <summary>
        /// When non-blank, this key is preferred over AchievementKey for the vector icon geometry
        /// and the share icon. A value starting with "Trinket." also selects collectible art.
        /// </summary>
        public static readonly DependencyProperty IconKeyProperty = DependencyProperty.Register(
            "IconKey", typeof(string), typeof(AchievementToast));

        /// <summary>
        /// TryLoadThumbnail accepts a pack: URI, an http(s) URL, a rooted path, or a path relative
        /// to the application base directory.
        /// </summary>
        public static readonly DependencyProperty ThumbnailPathProperty = DependencyProperty.Register(
            "ThumbnailPath", typeof(string), typeof(AchievementToast));

        // Themeable toast colors (set by callers for themed toasts)
        public static readonly DependencyProperty AccentColorProperty = DependencyProperty.Register(
            "AccentColor", typeof(string), typeof(AchievementToast), new PropertyMetadata("#00C853"));
        /// <summary>
        /// ShowToastDirectly always assigns all four theme properties from the data, so these
        /// registered defaults only survive on cards built another way, such as the overflow
        /// placeholder.
        /// </summary>
        public static readonly DependencyProperty BackgroundColorProperty = DependencyProperty.Register(
            "BackgroundColor", typeof(string), typeof(AchievementToast), new PropertyMetadata("#0C140C"));
        public static readonly DependencyProperty BorderColorProperty = DependencyProperty.Register(
            "BorderColor", typeof(string), typeof(AchievementToast), new PropertyMetadata("#1E331E"));
        /// <summary>
        /// The default of 24 gives the round bezel used by social and recap cards. Object,
        /// challenge and goal cards pass 10, and the achievement tier path forces 24 regardless.
        /// </summary>
        public static readonly DependencyProperty IconCornerRadiusProperty = DependencyProperty.Register(
            "IconCornerRadius", typeof(double), typeof(AchievementToast), new PropertyMetadata(24.0));

        /// <summary>
        /// Lets the host veto toasts for achievements that were already claimed.
        /// </summary>
        public static Func<string, bool>? IsAchievementAlreadyClaimed;

        /// <summary>
        /// Sheen storyboard state. _sheenStarted keeps Begin from being called twice. _sheenHooked
        /// records the PerformanceSettings.Changed subscription so that Unloaded can remove exactly
        /// the handler it added.
        /// </summary>
        private Storyboard? _sheenDrift;
        private bool _sheenStarted;
        private bool _sheenHooked;

        // The pending toast this card was built from; null for the overflow placeholder.
        private PendingToastData? _toastData;

        /// <summary>
        /// Copied from the data by ShowToastDirectly. A left click that starts and ends on the card
        /// runs it and then closes the card. A click inside the activation grace only closes the
        /// card.
        /// </summary>
        public Action? ClickAction;
        /// <summary>
        /// Set on preview mouse down and cleared on release or mouse leave. A press that starts
        /// elsewhere, or leaves the card before release, therefore never counts as a click.
        /// </summary>
        private bool _leftButtonPressedOnToast;
        /// <summary>
        /// Captured on the first Loaded so the Activated handler can be removed on Unloaded. Both
        /// fields are cleared there, which lets a later Loaded hook the window again.
        /// </summary>
        private Window? _hostWindow;
        private EventHandler? _hostActivatedHandler;

        // Clicks that land this soon after the window was activated only close the card.
        private const int ActivationGraceMs = 400;

        /// <summary>
        /// Zero means no timer. ShowToastDirectly seeds it from the data, but the Loaded handler
        /// overwrites it with the final dismiss policy before the timer starts.
        /// </summary>
        private int _autoDismissSeconds;
        private DispatcherTimer? _autoDismissTimer;
        /// <summary>
        /// Placeholder cards ignore clicks and never start a timer. On close they only take
        /// themselves out of the grid, without touching the stack or persistence.
        /// </summary>
        private bool _isOverflowPlaceholder;
        /// <summary>
        /// True for restored toasts and the placeholder, so reopening the app or showing "+N" plays
        /// no sound.
        /// </summary>
        private bool _suppressSound;
        /// <summary>
        /// Count shown by the placeholder. It is stored before Loaded and applied by
        /// SetupOverflowDisplay once the card's template parts exist.
        /// </summary>
        private int _pendingOverflowCount;

        // ----- Artifact / object toasts -----

        private static (string Accent, string Background, string Border) ChromeFor(ArtifactTier tier) => tier switch
        {
            ArtifactTier.Normal => ("#C9D4E8", "#0F1218", "#2E3540"),
            ArtifactTier.Gold => ("#FFD54A", "#17130A", "#A9741A"),
            ArtifactTier.Legendary => (ObjectAccentColor, ObjectBackgroundColor, ObjectBorderColor),
            ArtifactTier.Platinum => ("#BFE0FF", "#0C1119", "#38536E"),
            ArtifactTier.Ultra => (ObjectAccentColor, "#1A0F06", "#8A5218"),
            _ => (ObjectAccentColor, ObjectBackgroundColor, ObjectBorderColor)
        };

        /// <summary>
        /// Announces an artifact reward. The call blocks on the UI dispatcher and returns the new
        /// card, or null when there is no main content grid, when the data was queued or gated, or
        /// when any exception occurs. The long rewards are clamped into int range first.
        /// </summary>
        public static AchievementToast? ShowArtifactToast(string artifactName, ArtifactTier tier, string description, string artKey, long cr, long gs, long xp)
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // MainContentGrid is the only host used. Before the application's main window
                    // is a MainWindow, this is null and nothing is shown.
                    var panel = (System.Windows.Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                    if (panel == null) return null;

                    // The bunny-ears trinket overrides the tier chrome. Its background is set to
                    // the same value as its accent, and UseDarkTextPlates is turned on so
                    // ApplyTheme puts dark plates behind the text and keeps it readable.
                    bool isBunnyEars = string.Equals(artKey, "Trinket.BunnyEars", StringComparison.Ordinal);
                    (string Accent, string Background, string Border) chrome = isBunnyEars
                        ? ("#FE019A", "#FE019A", "#8A0553")
                        : ChromeFor(tier);
                    // The header uses the table's display name, uppercased, while KindLabel uses
                    // the enum name. The chip and the header can therefore differ in wording.
                    string tierName = ArtifactRewardTable.DisplayName(tier);

                    // Kind "object" makes this card take two slots. In Loaded it also stops the
                    // auto-dismiss, and in ApplyTheme it fixes the minimum height and adds the
                    // tier glow. An empty AchievementKey means no Claim button and no tier
                    // metalwork.
                    var data = new PendingToastData
                    {
                        Icon = string.Empty,
                        Name = artifactName,
                        Description = description,
                        RarityColor = chrome.Accent,
                        CreditsAwarded = Clamp(cr),
                        PointsAwarded = Clamp(gs),
                        XpAwarded = Clamp(xp),
                        AchievementKey = string.Empty,
                        IconKey = artKey ?? string.Empty,
                        HeaderText = HeaderForTier(tierName),
                        KindLabel = tier.ToString(),
                        ThumbnailPath = string.Empty,
                        QueuedAt = DateTime.UtcNow,
                        AccentColor = chrome.Accent,
                        BackgroundColor = chrome.Background,
                        BorderColor = chrome.Border,
                        UseDarkTextPlates = isBunnyEars,
                        IconCornerRadius = 10,
                        Kind = "object",
                        Category = "Artifacts",
                        ArtifactTier = tier.ToString(),
                        ClickAction = BuildRevealAction(artKey)
                    };
                    // Returns null when the data was queued, muted, disabled by category, or
                    // deferred by the onboarding lock.
                    return PushToastData(panel, data);
                }
                catch (Exception ex)
                {
                    // Any failure ends in a null return instead of reaching the caller.
                    WriteDebug("ShowArtifactToast failed: " + ex.Message);
                    return null;
                }
            });
        }

        /// <summary>
        /// Reports whether a MainWindow with a content grid exists. The check runs on the UI
        /// thread, and a missing application, a missing dispatcher or any exception all give false,
        /// so callers can test before showing a toast.
        /// </summary>
        internal static bool IsToastHostReady()
        {
            try
            {
                var app = System.Windows.Application.Current;
                if (app?.Dispatcher == null) return false;
                // Invoke blocks the calling thread until the UI thread has run the check. From the
                // UI thread itself it runs inline.
                return app.Dispatcher.Invoke(() =>
                {
                    try { return (app.MainWindow as MainWindow)?.MainContentGrid != null; }
                    catch { return false; }
                });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// One summary card for several recovered artifacts, in Ultra chrome. Persist is false, so
        /// this card is left out of the saved file. Clicking it opens the trophy room with no
        /// specific object selected.
        /// </summary>
        public static AchievementToast? ShowArtifactBatchToast(int count, long cr, long gs, long xp)
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    var panel = (System.Windows.Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                    if (panel == null) return null;

                    var chrome = ChromeFor(ArtifactTier.Ultra);
                    // With the untranslated template and a count of 3, the title becomes "3
                    // Artifacts Recovered".
                    string name = string.Format(LocalizationManager.Tr("{0} Artifacts Recovered"), count);

                    var data = new PendingToastData
                    {
                        Icon = string.Empty,
                        Name = name,
                        Description = "Everything you had already earned is now on display. Open The Armory to see it.",
                        RarityColor = chrome.Accent,
                        CreditsAwarded = Clamp(cr),
                        PointsAwarded = Clamp(gs),
                        XpAwarded = Clamp(xp),
                        AchievementKey = string.Empty,
                        IconKey = string.Empty,
                        HeaderText = "YOUR ARTIFACTS HAVE BEEN RECOVERED",
                        KindLabel = "Collection",
                        ThumbnailPath = string.Empty,
                        QueuedAt = DateTime.UtcNow,
                        AccentColor = chrome.Accent,
                        BackgroundColor = chrome.Background,
                        BorderColor = chrome.Border,
                        IconCornerRadius = 10,
                        Kind = "object",
                        Category = "Artifacts",
                        ArtifactTier = ArtifactTier.Ultra.ToString(),
                        Persist = false,
                        ClickAction = BuildRoomAction()
                    };
                    return PushToastData(panel, data);
                }
                catch (Exception ex)
                {
                    WriteDebug("ShowArtifactBatchToast failed: " + ex.Message);
                    return null;
                }
            });
        }

        /// <summary>
        /// Passes an empty key, which asks the main window to open the room without choosing an
        /// object. Exceptions are swallowed so the click still closes the card.
        /// </summary>
        private static Action BuildRoomAction()
        {
            return () =>
            {
                try { (System.Windows.Application.Current.MainWindow as MainWindow)?.RestoreAndRevealTrophyObject(string.Empty); }
                catch { }
            };
        }

        /// <summary>
        /// A reward-free object card with Legendary chrome and tier. The header and the kind chip
        /// are derived from the caller's category, and a blank category becomes "Artifact".
        /// </summary>
        public static AchievementToast? ShowObjectToast(string objectName, string category, string description, string artKey)
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    var panel = (System.Windows.Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                    if (panel == null) return null;

                    var data = new PendingToastData
                    {
                        Icon = string.Empty,
                        Name = objectName,
                        Description = description,
                        RarityColor = ObjectAccentColor,
                        PointsAwarded = 0,
                        CreditsAwarded = 0,
                        XpAwarded = 0,
                        AchievementKey = string.Empty,
                        IconKey = artKey ?? string.Empty,
                        HeaderText = HeaderFor(category),
                        KindLabel = NormalizeCategory(category),
                        ThumbnailPath = string.Empty,
                        QueuedAt = DateTime.UtcNow,
                        AccentColor = ObjectAccentColor,
                        BackgroundColor = ObjectBackgroundColor,
                        BorderColor = ObjectBorderColor,
                        IconCornerRadius = 10,
                        Kind = "object",
                        Category = "Artifacts",
                        ArtifactTier = ArtifactTier.Legendary.ToString(),
                        ClickAction = BuildRevealAction(artKey)
                    };
                    return PushToastData(panel, data);
                }
                catch (Exception ex)
                {
                    WriteDebug("ShowObjectToast failed: " + ex.Message);
                    return null;
                }
            });
        }

        /// <summary>
        /// Removes, in place, restored toasts whose trinket belongs to a room that is not open,
        /// from both the active and the overflow lists. RestorePersistedToasts calls it before
        /// anything is shown. A null argument does nothing.
        /// </summary>
        internal static void DropClosedRoomArtifactToasts(ToastQueueData data)
        {
            if (data == null) return;
            data.ActiveToasts.RemoveAll(IsClosedRoomArtifactToast);
            data.OverflowToasts.RemoveAll(IsClosedRoomArtifactToast);
        }

        /// <summary>
        /// Only "Trinket."-keyed toasts are candidates for removal. A null entry or any other key
        /// yields an empty or non-matching string, so that entry is kept.
        /// </summary>
        private static bool IsClosedRoomArtifactToast(PendingToastData toast)
        {
            string key = toast?.IconKey ?? string.Empty;
            if (!key.StartsWith("Trinket.", StringComparison.Ordinal)) return false;
            return !TrophyRoomAvailability.IsInOpenRoom(key);
        }

        /// <summary>
        /// Returns null for a blank key, so the card has no click action and a click only closes
        /// it. The key is copied into a local that the closure captures.
        /// </summary>
        private static Action? BuildRevealAction(string artKey)
        {
            if (string.IsNullOrWhiteSpace(artKey)) return null;
            string key = artKey;
            return () =>
            {
                try { (System.Windows.Application.Current.MainWindow as MainWindow)?.RestoreAndRevealTrophyObject(key); }
                catch { }
            };
        }

        /// <summary>
        /// Examples: -5 becomes 0, 1200 stays 1200, and 3,000,000,000 becomes int.MaxValue. This
        /// keeps the long reward totals from wrapping when they are cast to the int properties.
        /// </summary>
        private static int Clamp(long value) => value <= 0 ? 0 : value >= int.MaxValue ? int.MaxValue : (int)value;

        /// <summary>
        /// With the untranslated template, a tier name of "Gold" gives "YOU RECOVERED A GOLD
        /// ARTIFACT". A null name leaves the slot empty.
        /// </summary>
        private static string HeaderForTier(string tierName) =>
            string.Format(LocalizationManager.Tr("YOU RECOVERED A {0} ARTIFACT"), (tierName ?? string.Empty).ToUpperInvariant());

        /// <summary>
        /// The category is normalized, then translated, then uppercased in the current culture. A
        /// null category therefore becomes "Artifact", then its translation, then the uppercase
        /// form.
        /// </summary>
        private static string HeaderFor(string category) =>
            string.Format(LocalizationManager.Tr("YOU HAVE RECEIVED A NEW {0}"), UpperForDisplay(LocalizationManager.Tr(NormalizeCategory(category))));

        /// <summary>
        /// Null and empty input both return an empty string. Otherwise the current culture's casing
        /// rules apply, and the invariant culture is used if that throws.
        /// </summary>
        private static string UpperForDisplay(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
            try { return s.ToUpper(System.Globalization.CultureInfo.CurrentCulture); }
            catch { return s.ToUpperInvariant(); }
        }

        /// <summary>
        /// A blank category becomes "Artifact". Any other value is only trimmed.
        /// </summary>
        private static string NormalizeCategory(string category) =>
            string.IsNullOrWhiteSpace(category) ? "Artifact" : category.Trim();

        /// <summary>
        /// Called after a claim. A Queue cannot remove items from its middle, so the queue is
        /// rebuilt in order without the key. Any on-screen card with the key is closed through
        /// DismissByKey, and that close saves persistence itself. Placeholder, layout and save are
        /// refreshed here only when the queue actually shrank. The change event is raised in every
        /// case.
        /// </summary>
        public static void RemoveClaimedAchievement(string achievementKey)
        {
            if (string.IsNullOrWhiteSpace(achievementKey)) return;
            bool removedOverflow = false;
            lock (_toastLock)
            {
                if (_overflowQueue.Count > 0)
                {
                    // Uses ordinal comparison, and every queued entry carrying the key is dropped,
                    // not just the first.
                    var keep = _overflowQueue.Where(d => !string.Equals(d.AchievementKey, achievementKey, StringComparison.Ordinal)).ToList();
                    if (keep.Count != _overflowQueue.Count)
                    {
                        _overflowQueue.Clear();
                        foreach (var d in keep) _overflowQueue.Enqueue(d);
                        removedOverflow = true;
                    }
                }
            }
            // Runs outside the lock. DismissByKey closes only the first active card it finds with
            // the key.
            try { DismissByKey(achievementKey); } catch { }
            if (removedOverflow)
            {
                var parent = (System.Windows.Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                // UpdateOverflowPlaceholder accepts a null panel. It can still remove or recount
                // an existing placeholder without one; only creating a new placeholder needs the
                // panel.
                try { UpdateOverflowPlaceholder(parent!); } catch { }
                ScheduleRepositionAllToasts();
                // A save is needed here because the queue changed without any card closing, and
                // only a close would otherwise save.
                SavePersistence();
            }
            RaiseActiveToastsChanged();
        }

        /// <summary>
        /// Subscriber exceptions are swallowed, so a failing Claim All badge cannot break showing
        /// or closing toasts.
        /// </summary>
        private static void RaiseActiveToastsChanged()
        {
            try { ActiveToastsChanged?.Invoke(); } catch { }
        }

        /// <summary>
        /// Both storyboards are loaded per card in InitializeAnimations and are rescaled there for
        /// the card width.
        /// </summary>
        private Storyboard? _slideInAnimation = null;
        private Storyboard? _slideOutAnimation = null;

        // Per-toast sheen drift rate (the metallic gradient sheen); gold/silver run faster.
        private double _sheenSpeedRatio = 1.0;
        /// <summary>
        /// DateTime.MinValue means the window has never been seen as activated, and the click grace
        /// check then stays off. The value is refreshed on Loaded and on every Activated event of
        /// the host window.
        /// </summary>
        private System.DateTime _hostActivatedUtc = System.DateTime.MinValue;

        /// <summary>
        /// Does nothing for the placeholder or when the seconds value is zero. Each call discards
        /// any previous timer and starts the full interval again, which is how leaving the card
        /// with the mouse restarts the countdown.
        /// </summary>
        private void StartAutoDismissTimer()
        {
            if (_isOverflowPlaceholder || _autoDismissSeconds <= 0) return;
            try
            {
                StopAutoDismissTimer();
                _autoDismissTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(_autoDismissSeconds)
                };
                // The timer is stopped before closing so it cannot tick a second time while the
                // slide-out animation is still running.
                _autoDismissTimer.Tick += (s, e) => { StopAutoDismissTimer(); CloseToast(); };
                _autoDismissTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Can be called repeatedly. After the first call the field is null and the Stop call is
        /// skipped.
        /// </summary>
        private void StopAutoDismissTimer()
        {
            try { _autoDismissTimer?.Stop(); } catch { }
            _autoDismissTimer = null;
        }

        /// <summary>
        /// Used by ShowToastDirectly and by the placeholder. Animations must be loaded before the
        /// event handlers, because Loaded starts them.
        /// </summary>
        public AchievementToast()
        {
            InitializeComponent();
            InitializeAnimations();
            InitializeEventHandlers();
        }

        /// <summary>
        /// Sets only the title and the description. The cards built by the static entry points use
        /// the parameterless constructor instead.
        /// </summary>
        public AchievementToast(string name, string description, int points)
        {
            InitializeComponent();
            InitializeAnimations();
            InitializeEventHandlers();
            Name = name;
            Description = description;
        }

        /// <summary>
        /// FindResource and the casts throw if either slide resource is missing, whereas the sheen
        /// uses TryFindResource and may be null. Removing the card from the stack is tied to the
        /// end of the slide-out, so a card leaves only after its exit animation, or directly when
        /// CloseToast cannot start it.
        /// </summary>
        private void InitializeAnimations()
        {
            _slideInAnimation = (Storyboard)FindResource("SlideInAnimation");
            _slideOutAnimation = (Storyboard)FindResource("SlideOutAnimation");
            // The sheen-drift storyboard; may be null if the resource is missing (guarded).
            _sheenDrift = TryFindResource("SheenDrift") as Storyboard;

            // Every close path relies on this handler to run OnToastClosed. Exceptions are
            // swallowed so a failed removal does not escape the animation callback.
            _slideOutAnimation.Completed += (s, e) =>
            {
                try { OnToastClosed(); } catch { }
            };
            ApplyTextScaleToCardWidth();
        }

        // The card width follows the user's text scale. The slide animations' X travel is
        // rescaled in lockstep so toasts still glide fully off the window edge.
        private void ApplyTextScaleToCardWidth()
        {
            // The zoom value only gates the step: zero means the scale was unreadable and the
            // authored width is kept. Otherwise the width comes from ToastCardMetrics, and every X
            // slide distance is multiplied by width / 420. For example, a width of 630 gives a
            // ratio of 1.5, and an X travel of 420 becomes 630.
            try
            {
                double zoom = CurrentTextScale();
                if (zoom <= 0) return;
                double width = ScaledCardWidth();
                Width = width;
                double trackingRatio = width / 420.0;
                ScaleSlideTravel(_slideInAnimation, trackingRatio);
                ScaleSlideTravel(_slideOutAnimation, trackingRatio);
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 for NaN, infinity, zero or negative scales, and when the service throws. The
        /// caller treats 0 as "leave the width alone".
        /// </summary>
        private static double CurrentTextScale()
        {
            try
            {
                var z = Services.Core.FontScaleService.Instance.Scale;
                return double.IsNaN(z) || double.IsInfinity(z) || z <= 0 ? 0 : z;
            }
            catch { return 0; }
        }

        // Ties toast width to the user's text size.
        private static double ScaledCardWidth() => Helpers.ToastCardMetrics.ScaledWidth(DesignCardWidth, FixedCardChrome);

        /// <summary>
        /// Only DoubleAnimations whose target path text contains "TranslateTransform.X" are
        /// changed. Null From or To values are left null, so the animation still starts or ends at
        /// the current value. The values are multiplied in place, so running this again on the same
        /// storyboard would compound the scale.
        /// </summary>
        private static void ScaleSlideTravel(Storyboard? storyboard, double scale)
        {
            if (storyboard == null) return;
            try
            {
                foreach (var child in storyboard.Children)
                {
                    if (child is not DoubleAnimation anim) continue;
                    var target = Storyboard.GetTargetProperty(anim);
                    if (target == null) continue;
                    if (!target.ToString().Contains("TranslateTransform.X", StringComparison.Ordinal)) continue;
                    if (anim.From != null) anim.From *= scale;
                    if (anim.To != null) anim.To *= scale;
                }
            }
            catch { }
        }

        /// <summary>
        /// Wires the card's lifetime, mouse and language events. It runs once per instance, from
        /// the constructors.
        /// </summary>
        private void InitializeEventHandlers()
        {
            Loaded += AchievementToast_Loaded;
            Unloaded += AchievementToast_Unloaded;
            PreviewMouseLeftButtonDown += AchievementToast_PreviewMouseLeftButtonDown;
            MouseLeftButtonUp += AchievementToast_MouseLeftButtonUp;
            // Hovering holds the card; leaving it restarts the auto-dismiss timer.
            MouseEnter += (s, e) => StopAutoDismissTimer();
            // Clearing the press flag here means that pressing on the card, dragging out and
            // coming back does not count as a click.
            MouseLeave += (s, e) => { _leftButtonPressedOnToast = false; StartAutoDismissTimer(); };
            // Re-anchor the bottom-right stack when the card resizes.
            SizeChanged += (s, e) => ScheduleRepositionAllToasts();
            // Registers RepaintLocalizedText so that a runtime language switch re-translates the
            // already visible card.
            LocalizationRefresh.OnLanguageChanged(this, RepaintLocalizedText);
        }

        /// <summary>
        /// Re-paints the header, name, description, kind chip and reward chips in the
        /// current language after a runtime language switch.
        /// </summary>
        private void RepaintLocalizedText()
        {
            // A failure while repainting leaves the previous text on screen instead of throwing
            // from the language event.
            try
            {
                // The placeholder has no header, title or reward text to translate.
                if (_isOverflowPlaceholder) return;
                // The dependency properties keep the untranslated source strings, and L() looks
                // them up on every paint. That is why this repaint can run any number of times.
                if (!string.IsNullOrEmpty(HeaderText)) HeaderTextText.Text = L(HeaderText);
                if (!string.IsNullOrEmpty(Name)) NameText.Text = L(Name);
                if (!string.IsNullOrEmpty(Description)) DescriptionText.Text = L(Description);
                string kindLabel = _toastData?.KindLabel ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(kindLabel)) KindChipText.Text = L(kindLabel);
                // Chip texts are refreshed only when some reward is non-zero. Chip visibility is
                // not recalculated here; it keeps what Loaded decided.
                if (PointsAwarded != 0 || CreditsAwarded != 0 || XpAwarded != 0)
                {
                    CreditsAwardedText.Text = $"+{CreditsAwarded} {L("CR")}";
                    PointsAwardedText.Text = $"+{PointsAwarded} {L("GS")}";
                    XpAwardedText.Text = $"+{XpAwarded} {L("XP")}";
                }
            }
            catch { }
        }

        /// <summary>
        /// Hooks the host window only once, guarded by the _hostWindow check. It then takes one of
        /// two paths: the placeholder path (overlay, slide, sheen) or the full render path (text,
        /// icon, theme, chips, buttons, dismiss policy, sound, background, slide, timer, layout).
        /// </summary>
        private void AchievementToast_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_hostWindow == null)
                {
                    _hostWindow = Window.GetWindow(this);
                    if (_hostWindow != null)
                    {
                        // Treating the moment of loading as an activation means that a click
                        // within ActivationGraceMs of the card appearing also only closes it,
                        // without running the action.
                        _hostActivatedUtc = DateTime.UtcNow;
                        _hostActivatedHandler = (s, ev) =>
                        {
                            _hostActivatedUtc = DateTime.UtcNow;
                        };
                        _hostWindow.Activated += _hostActivatedHandler;
                    }
                }
            }
            catch { }
            // The placeholder plays no sound and never starts a timer. It only shows the count
            // overlay, slides in, starts the sheen and asks for a re-layout.
            if (_isOverflowPlaceholder)
            {
                SetupOverflowDisplay(_pendingOverflowCount);
                StartSlideInAnimation();
                StartSheenDrift();
                ScheduleRepositionAllToasts();
            }
            else
            {
                // Set up text
                if (!string.IsNullOrEmpty(HeaderText)) HeaderTextText.Text = L(HeaderText);
                // Empty values leave the text as authored in XAML. The description plate collapses
                // entirely when there is no description.
                if (!string.IsNullOrEmpty(Name)) NameText.Text = L(Name);
                if (!string.IsNullOrEmpty(Description)) DescriptionText.Text = L(Description);
                DescriptionPlate.Visibility = string.IsNullOrEmpty(Description)
                    ? Visibility.Collapsed
                    : Visibility.Visible;

                // Set up icon path
                var iconKeyForGeo = !string.IsNullOrWhiteSpace(IconKey) ? IconKey : AchievementKey;
                // Resolved even when art, a thumbnail or a logo later hides IconPath, so the
                // geometry is ready if every image fails.
                IconPath.Data = AchievementIconMapper.ResolveGeometry(iconKeyForGeo);

                // Achievement cards use the tier metalwork; everything else falls back to
                // collectible art, thumbnail, brand logo, then the plain theme.
                bool tierApplied = !string.IsNullOrWhiteSpace(AchievementKey) && ApplyAchievementTier();
                // The tier path is tried only for keyed cards. If ApplyAchievementTier throws, it
                // returns false and the card falls back to the image-and-theme path below.
                if (!tierApplied)
                {
                    // The short-circuits give a strict order: collectible art, then thumbnail,
                    // then brand logo. TryLoadBrandLogo substitutes DefaultAvatarPack when nothing
                    // resolves, so it returns false only when that image fails to load or an
                    // exception occurs.
                    bool useArt = TryLoadCollectibleArt();
                    bool useThumb = !useArt && TryLoadThumbnail();
                    bool useBrand = !useArt && !useThumb && TryLoadBrandLogo();

                    // Thumbnails and brand logos carry their own look; don't paint a flat rarity background over them.
                    if (!useThumb && !useBrand && !string.IsNullOrEmpty(RarityColor))
                        IconBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(RarityColor));

                    // Runs after the image choice, so its corner radius and colors apply to
                    // whichever image won. Tier cards skip it, because ApplyAchievementTier has
                    // already painted them.
                    ApplyTheme();
                }

                // Reward chips: a kind chip when the toast announces a kind, plus the
                // CR / GS / XP chips (zero ones hidden).
                string kindLabel = _toastData?.KindLabel ?? string.Empty;
                // KindLabel comes only from _toastData, so a card built without data never shows a
                // kind chip.
                bool hasKindLabel = !string.IsNullOrWhiteSpace(kindLabel);
                if (hasKindLabel)
                {
                    KindChipText.Text = L(kindLabel);
                    // Adopt the header's color so the chip stays readable on themed cards.
                    try { KindChipText.Foreground = HeaderTextText.Foreground; } catch { }
                }
                // The chip also copies the header's foreground, which ApplyTheme or the tier path
                // has set by this point.
                KindChip.Visibility = hasKindLabel ? Visibility.Visible : Visibility.Collapsed;

                // With no rewards, the row stays visible only to host the kind chip. A recap card
                // with no KindLabel therefore shows no reward row at all.
                if (PointsAwarded == 0 && CreditsAwarded == 0 && XpAwarded == 0)
                {
                    RewardRow.Visibility = hasKindLabel ? Visibility.Visible : Visibility.Collapsed;
                    CrChip.Visibility = Visibility.Collapsed;
                    GsChip.Visibility = Visibility.Collapsed;
                    XpChip.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // All three texts are written, but each chip shows only for a positive amount.
                    // For example, CR 50, GS 0 and XP 10 shows the CR and XP chips only.
                    RewardRow.Visibility = Visibility.Visible;
                    CreditsAwardedText.Text = $"+{CreditsAwarded} {L("CR")}";
                    PointsAwardedText.Text = $"+{PointsAwarded} {L("GS")}";
                    XpAwardedText.Text = $"+{XpAwarded} {L("XP")}";
                    CrChip.Visibility = CreditsAwarded > 0 ? Visibility.Visible : Visibility.Collapsed;
                    GsChip.Visibility = PointsAwarded > 0 ? Visibility.Visible : Visibility.Collapsed;
                    XpChip.Visibility = XpAwarded > 0 ? Visibility.Visible : Visibility.Collapsed;
                }

                // Claim button: only for claimable achievement cards (a key + an actual reward).
                bool hasKey = !string.IsNullOrWhiteSpace(AchievementKey);
                // For example, a keyed card with all rewards at zero gets no Claim button, yet it
                // still never auto-dismisses, because hasKey alone makes it actionable below.
                bool hasReward = CreditsAwarded > 0 || PointsAwarded > 0 || XpAwarded > 0;
                bool showClaim = hasKey && hasReward;
                ClaimButton.Visibility = showClaim ? Visibility.Visible : Visibility.Collapsed;

                // Auto-dismiss policy: keyed achievement cards, object toasts and manual-dismiss
                // toasts stay until closed; others use their requested time, else the default.
                bool isActionable = hasKey || IsObjectToast || (_toastData?.RequireManualDismiss ?? false);
                int requestedDismiss = _toastData?.AutoDismissSeconds ?? 0;
                // Examples: the busy toast sets RequireManualDismiss, so it gets 0 and stays open;
                // a like toast asks for 10 and gets 10 seconds; an unkeyed challenge toast asking
                // for 0 falls back to 5 seconds. Kind "actionable" by itself does not stop the
                // auto-dismiss.
                _autoDismissSeconds = isActionable ? 0
                    : requestedDismiss > 0 ? requestedDismiss
                    : DefaultAutoDismissSeconds;

                // Recap and actionable toasts are informational only and never reach the share engine.
                ToastShareButton.Visibility = KindIsShareable(_toastData?.Kind) ? Visibility.Visible : Visibility.Collapsed;

                // Restored cards and the placeholder are silent. Cards promoted from the queue on
                // a close do play the sound.
                if (!_suppressSound) PlaySound();

                // Social toasts use the shared galaxy/night-sky background in place of the sheen.
                if (_toastData?.UseGalaxyBackground == true)
                {
                    // Cards on the galaxy background never call StartSheenDrift, so they neither
                    // subscribe to the performance setting nor start the sheen storyboard.
                    ApplyGalaxyBackground();
                }
                else
                {
                    StartSheenDrift();
                }

                // The timer starts together with the entrance animation, so the countdown includes
                // the slide-in time.
                StartSlideInAnimation();
                StartAutoDismissTimer();

                // Deferred to Loaded priority, so the re-layout sees this card's measured height
                // instead of the 73 px estimate.
                ScheduleRepositionAllToasts();
            }
        }

        /// <summary>
        /// The card is registered in _activeToasts before it enters the visual tree, so
        /// RepositionToast finds its index, which is the last one, and places it above every
        /// existing card. If no content grid exists, nothing is registered and the card is not
        /// shown.
        /// </summary>
        public void Show()
        {
            try
            {
                var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                if (mainWindow?.MainContentGrid != null)
                {
                    lock (_toastLock)
                    {
                        _activeToasts.Add(this);
                    }
                    // Pre-position before adding so toast starts at correct location (no shoot-from-corner)
                    RepositionToast();
                    // An element can have only one logical parent, so the card is detached from
                    // any earlier panel before it is added to the grid.
                    var currentParent = this.Parent as System.Windows.Controls.Panel;
                    currentParent?.Children.Remove(this);
                    mainWindow.MainContentGrid.Children.Add(this);
                    RaiseActiveToastsChanged();
                }
            }
            catch
            {
                // Roll back the registration if parenting failed.
                try { lock (_toastLock) { _activeToasts.Remove(this); } } catch { }
            }
        }

        /// <summary>
        /// Sets the same flags as the creating initializer, then places the card above all active
        /// cards. The card is added only when the main grid exists, and it never enters
        /// _activeToasts.
        /// </summary>
        private void ShowAsOverflowPlaceholder(Panel parentPanel, int count)
        {
            _isOverflowPlaceholder = true;
            _suppressSound = true;
            _pendingOverflowCount = count;

            var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow?.MainContentGrid != null)
            {
                PositionAsOverflowPlaceholder();
                mainWindow.MainContentGrid.Children.Add(this);
                WriteDebug($"AchievementToast: Overflow placeholder shown with count +{count}");
            }
        }

        /// <summary>
        /// Shows the "+N" overlay and dims the card's normal content to 15% opacity under it. The
        /// null checks cover template parts that are absent.
        /// </summary>
        private void SetupOverflowDisplay(int count)
        {
            // Show overflow overlay, hide normal content
            if (OverflowOverlay != null)
                OverflowOverlay.Visibility = Visibility.Visible;
            if (OverflowCountText != null)
                OverflowCountText.Text = $"+{count}";
            if (ContentGrid != null)
                ContentGrid.Opacity = 0.15; // Slightly dim the content behind
        }

        /// <summary>
        /// Before Loaded, only the stored count changes, and Loaded applies it through
        /// SetupOverflowDisplay. After Loaded, the visible text changes immediately.
        /// </summary>
        public void UpdateOverflowCount(int count)
        {
            _pendingOverflowCount = count;
            if (IsLoaded && OverflowCountText != null)
                OverflowCountText.Text = $"+{count}";
        }

        /// <summary>
        /// Sums the heights of the cards below this one. Unmeasured cards count as 73 px even when
        /// they are object cards, and RepositionAllToasts corrects that later. For example, at
        /// index 2 with measured heights of 80 and 90: 80+10+90+10 = 190, so the bottom margin is
        /// 210.
        /// </summary>
        private void RepositionToast()
        {
            lock (_toastLock)
            {
                int index = _activeToasts.IndexOf(this);
                double stackHeight = 0;
                for (int i = 0; i < index; i++)
                {
                    var t = _activeToasts[i];
                    stackHeight += (t.IsLoaded ? t.ActualHeight : BaseToastHeight) + ToastSpacing;
                }
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                Margin = new Thickness(0, 0, 20, 20 + stackHeight);
            }
        }

        /// <summary>
        /// Sits above all active cards. Each card adds its measured height, or 73 px before
        /// measurement, plus 10 px of spacing.
        /// </summary>
        private void PositionAsOverflowPlaceholder()
        {
            lock (_toastLock)
            {
                double stackHeight = 0;
                foreach (var t in _activeToasts)
                {
                    stackHeight += (t.IsLoaded ? t.ActualHeight : BaseToastHeight) + ToastSpacing;
                }
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                Margin = new Thickness(0, 0, 20, 20 + stackHeight);
            }
        }

        /// <summary>
        /// Places card 0 at the bottom and each following card above it, then puts the placeholder
        /// above the stack and the Claim All button above that. For example, a measured 80 px card
        /// and an unmeasured object card get bottom margins of 20 and 110. The placeholder then
        /// lands at 20 + (80+10+156+10) = 276.
        /// </summary>
        private static void RepositionAllToasts()
        {
            lock (_toastLock)
            {
                var window = System.Windows.Application.Current.MainWindow;
                double windowHeight = window?.ActualHeight ?? 0;
                WriteDebug($"RepositionAllToasts: {_activeToasts.Count} toasts, windowHeight={windowHeight}");

                double offset = 0;
                for (int i = 0; i < _activeToasts.Count; i++)
                {
                    var toast = _activeToasts[i];
                    // Unmeasured cards use a height chosen by slot weight, so an object card
                    // counts as 156 px before its first layout.
                    double height = toast.IsLoaded
                        ? toast.ActualHeight
                        : toast.SlotWeight == 2 ? ObjectToastHeight : BaseToastHeight;
                    toast.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                    toast.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                    toast.Margin = new Thickness(0, 0, 20, 20 + offset);
                    WriteDebug($"  Toast[{i}] '{toast._toastData?.Name ?? "?"}': bottomMargin={20 + offset:F0}, height={height:F0}, loaded={toast.IsLoaded}, visibility={toast.Visibility}");
                    offset += height + ToastSpacing;
                }

                // stackTop covers the placeholder as well, so the Claim All button is placed above
                // it.
                double stackTop = offset;
                if (_overflowPlaceholder != null)
                {
                    _overflowPlaceholder.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                    _overflowPlaceholder.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                    _overflowPlaceholder.Margin = new Thickness(0, 0, 20, 20 + offset);
                    WriteDebug($"  Placeholder: bottomMargin={20 + offset:F0}");
                    double placeholderHeight = _overflowPlaceholder.IsLoaded ? _overflowPlaceholder.ActualHeight : BaseToastHeight;
                    stackTop += placeholderHeight + ToastSpacing;
                }
                WriteDebug($"  Total stack height: {offset:F0}px");

                // GetClaimAllSnapshot takes _toastLock again while this method holds it. Monitor
                // locks in C# are reentrant on the same thread, so this nested lock does not
                // block.
                var snapshot = GetClaimAllSnapshot();
                var grid = (System.Windows.Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                // Claim All appears only when at least two claimable achievements exist, on screen
                // or in the queue. Otherwise an existing button is collapsed but kept for reuse.
                if (snapshot.ClaimableAchievements >= 2 && grid != null)
                {
                    EnsureClaimAllButton(grid);
                    if (_claimAllButton != null)
                    {
                        _claimAllButton.SetCount(snapshot.ClaimableAchievements);
                        _claimAllButton.Visibility = Visibility.Visible;
                        _claimAllButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                        _claimAllButton.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        // The button is 30 px narrower than a card and 20 px further from the
                        // right edge, so it sits inset above the stack.
                        _claimAllButton.Width = ScaledCardWidth() - 30;
                        _claimAllButton.Margin = new Thickness(0, 0, 40, 20 + stackTop);
                    }
                }
                else if (_claimAllButton != null)
                {
                    _claimAllButton.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Vertical gap between stacked cards, also used for the placeholder and the Claim All
        /// offset.
        /// </summary>
        private const int ToastSpacing = 10;
        /// <summary>
        /// Counts slots, not cards. For example, two object toasts (4) plus one regular toast (1)
        /// fill all five slots, and a third object toast would be queued.
        /// </summary>
        private const int MAX_VISIBLE_TOASTS = 5;
        // Base popup heights used for stack position math before a card has been measured.
        private const double BaseToastHeight = 73;
        /// <summary>
        /// Also used as the MinHeight of object cards in ApplyTheme, so the layout estimate and the
        /// rendered minimum match.
        /// </summary>
        private const double ObjectToastHeight = 156;

        // Authored card width; the live width tracks the text-size zoom via ApplyTextScaleToCardWidth.
        private const double DesignCardWidth = 500;
        // Non-text pixels inside the card that the width formula adds back in.
        private const double FixedCardChrome = 272;

        /// <summary>
        /// Used only when a card is not actionable and its data asks for no positive time.
        /// </summary>
        private const int DefaultAutoDismissSeconds = 5;

        /// <summary>
        /// Plain CLR wrappers around the dependency properties. WPF bindings and animations bypass
        /// them, so logic placed in these setters would not run for those updates.
        /// </summary>
        public string Icon
        {
            get { return (string)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        /// <summary>
        /// This declaration hides FrameworkElement.Name. Code that holds the card as a
        /// FrameworkElement reads the element name, not this title.
        /// </summary>
        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public string RarityColor
        {
            get { return (string)GetValue(RarityColorProperty); }
            set { SetValue(RarityColorProperty, value); }
        }

        public int PointsAwarded
        {
            get { return (int)GetValue(PointsAwardedProperty); }
            set { SetValue(PointsAwardedProperty, value); }
        }

        public int CreditsAwarded
        {
            get { return (int)GetValue(CreditsAwardedProperty); }
            set { SetValue(CreditsAwardedProperty, value); }
        }

        public string HeaderText
        {
            get { return (string)GetValue(HeaderTextProperty); }
            set { SetValue(HeaderTextProperty, value); }
        }

        public int XpAwarded
        {
            get { return (int)GetValue(XpAwardedProperty); }
            set { SetValue(XpAwardedProperty, value); }
        }

        /// <summary>
        /// Achievement key for DB-saved achievements. When present, enables claiming.
        /// </summary>
        public string AchievementKey
        {
            get { return (string)GetValue(AchievementKeyProperty); }
            set { SetValue(AchievementKeyProperty, value); }
        }

        public string IconKey
        {
            get { return (string)GetValue(IconKeyProperty); }
            set { SetValue(IconKeyProperty, value); }
        }

        public string ThumbnailPath
        {
            get { return (string)GetValue(ThumbnailPathProperty); }
            set { SetValue(ThumbnailPathProperty, value); }
        }

        public string AccentColor
        {
            get { return (string)GetValue(AccentColorProperty); }
            set { SetValue(AccentColorProperty, value); }
        }

        public string BackgroundColor
        {
            get { return (string)GetValue(BackgroundColorProperty); }
            set { SetValue(BackgroundColorProperty, value); }
        }

        public string BorderColor
        {
            get { return (string)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }

        public double IconCornerRadius
        {
            get { return (double)GetValue(IconCornerRadiusProperty); }
            set { SetValue(IconCornerRadiusProperty, value); }
        }

        /// <summary>
        /// Raised at the end of OnToastClosed, after the card has left the stack, the queue has
        /// been drained and persistence has been saved. The placeholder returns before reaching it.
        /// </summary>
        public event EventHandler<RoutedEventArgs>? ToastClosed;

        // Fires when the user clicks the Claim button on a toast.
        // Payload is the PendingToastData so the subscriber has AchievementKey, rewards, etc.
        public static event Action<PendingToastData>? ClaimRequested;
        /// <summary>
        /// Makes Claim a one-shot action per card. The handler disables the button and raises
        /// ClaimRequested, but does not close the card itself; DismissByKey or
        /// RemoveClaimedAchievement does that.
        /// </summary>
        private bool _claimClicked = false;

        // ---- Share ----
        // Opens the share preview pre-filled with this toast's achievement name + rewards.
        private static bool KindIsShareable(string? kind)
            => !string.Equals(kind, "recap", StringComparison.Ordinal)
            && !string.Equals(kind, "actionable", StringComparison.Ordinal);

        /// <summary>
        /// Builds a share card from this toast's data. Recap and actionable kinds are refused again
        /// here, even though their button is hidden. Stat lines are added only for non-zero
        /// rewards, in the order CR, XP, GS.
        /// </summary>
        private void ShareButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var data = _toastData;
                if (data == null) return;
                if (!KindIsShareable(data.Kind)) return;

                // Falls back to AchievementKey for the icon when IconKey is blank, and to a
                // default accent when RarityColor is blank. A blank thumbnail becomes null rather
                // than empty.
                var content = new EvmeRen.Models.Social.ShareContent
                {
                    Kind = EvmeRen.Models.Social.ShareCardKind.Achievement,
                    Title = data.Name ?? string.Empty,
                    Subtitle = Tr("Share_Subtitle_AchievementUnlocked"),
                    ImagePath = string.IsNullOrWhiteSpace(data.ThumbnailPath) ? null : data.ThumbnailPath,
                    IconKey = !string.IsNullOrWhiteSpace(data.IconKey) ? data.IconKey : data.AchievementKey,
                    AccentColorHex = string.IsNullOrWhiteSpace(data.RarityColor) ? "#00C853" : data.RarityColor,
                    CaptionKey = "Share_Caption_Achievement"
                };
                content.CaptionArgs.Add(data.Name ?? string.Empty);
                if (data.CreditsAwarded != 0)
                    content.Stats.Add(new EvmeRen.Models.Social.ShareStatLine("CR", "+" + data.CreditsAwarded));
                if (data.XpAwarded != 0)
                    content.Stats.Add(new EvmeRen.Models.Social.ShareStatLine("XP", "+" + data.XpAwarded));
                if (data.PointsAwarded != 0)
                    content.Stats.Add(new EvmeRen.Models.Social.ShareStatLine("GS", "+" + data.PointsAwarded));

                // If the service container or the share service is missing, the request silently
                // does nothing.
                App.Services?.GetService<EvmeRen.Services.Social.ShareService>()?.RequestShare(content);
            }
            catch { }
        }

        /// <summary>
        /// Fires when the user clicks the Claim All button on the toast stack.
        /// </summary>
        public static event Action? ClaimAllRequested;

        /// <summary>
        /// Fires whenever a toast is shown, queued, or dismissed. The Claim All
        /// badge uses this to recompute its count without scraping internal state.
        /// </summary>
        public static event Action? ActiveToastsChanged;

        /// <summary>
        /// Counts and aggregated rewards across the toasts on screen and in the overflow
        /// queue. Achievement cards count only when claimable (a key and a reward);
        /// challenge wins and other toasts are counted separately.
        /// </summary>
        public static ClaimAllSnapshot GetClaimAllSnapshot()
        {
            // The tallies are filled by the local Acc function from both the on-screen cards and
            // the queue, all under a single lock hold.
            int ach = 0, chal = 0, other = 0;
            long cr = 0, gs = 0, xp = 0;
            var keys = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            void Acc(PendingToastData? d)
            {
                if (d == null) return;
                // Claimable requires all three: Kind exactly "achievement", a non-blank key, and
                // at least one positive reward. Other achievement-like cards are counted as
                // challenge or other instead.
                bool isClaimable = string.Equals(d.Kind, "achievement", StringComparison.Ordinal)
                                   && !string.IsNullOrWhiteSpace(d.AchievementKey)
                                   && (d.CreditsAwarded > 0 || d.PointsAwarded > 0 || d.XpAwarded > 0);
                if (isClaimable)
                {
                    // A duplicate key is counted once. Its second occurrence returns early and is
                    // added to no tally at all. For example, the same key on screen and in the
                    // queue counts as one achievement.
                    if (!seen.Add(d.AchievementKey!)) return;
                    ach++;
                    cr += d.CreditsAwarded; gs += d.PointsAwarded; xp += d.XpAwarded;
                    keys.Add(d.AchievementKey!);
                }
                else if (string.Equals(d.Kind, "challenge", StringComparison.Ordinal)) chal++;
                else other++;
            }

            lock (_toastLock)
            {
                foreach (var t in _activeToasts)
                {
                    // Placeholder cards carry no data, so they are skipped.
                    if (t._isOverflowPlaceholder) continue;
                    Acc(t._toastData);
                }
                // Queued entries are included, so Claim All covers rewards that are not on screen
                // yet.
                foreach (var d in _overflowQueue) Acc(d);
            }
            return new ClaimAllSnapshot(ach, chal, other, cr, gs, xp, keys);
        }

        /// <summary>
        /// Undoes what Loaded and StartSheenDrift set up, so that a card re-entering the tree
        /// starts from a clean state.
        /// </summary>
        private void AchievementToast_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unhook the performance gate, stop the sheen and release the host window
            // references so a later Loaded can hook up again cleanly.
            try
            {
                if (_sheenHooked)
                {
                    EvmeRen.Helpers.PerformanceSettings.Changed -= OnPerformanceChanged;
                    _sheenHooked = false;
                }
                // The storyboard was begun with this card as its controlling owner, so Stop must
                // be given the same owner.
                if (_sheenDrift != null && _sheenStarted) { _sheenDrift.Stop(this); _sheenStarted = false; }
                if (_hostWindow != null && _hostActivatedHandler != null) { _hostWindow.Activated -= _hostActivatedHandler; }
                _hostActivatedHandler = null;
                _hostWindow = null;
            }
            catch { }
        }

        /// <summary>
        /// Builds a throwaway AchievementTile in the "claimable" state only to read its Tier,
        /// IsDark and platform flags. The tier converter then maps the tier and a role name to each
        /// brush. Returns true once the card is painted, whichever icon branch runs. Any exception
        /// returns false, so Loaded falls back to the theme path.
        /// </summary>
        private bool ApplyAchievementTier()
        {
            try
            {
                var row = new AchievementTile(
                    AchievementKey!, Name ?? string.Empty, Description ?? string.Empty,
                    IconKey ?? string.Empty, "claimable", CreditsAwarded, XpAwarded, PointsAwarded, null, null);
                string tier = row.Tier;
                var conv = AchievementTierBrushConverter.Instance;
                // A local helper that asks the converter for one brush per visual role of the
                // current tier.
                Brush Role(string role) => (Brush)conv.Convert(tier, typeof(Brush), role, System.Globalization.CultureInfo.InvariantCulture);

                ToastBorder.Background = Role("base");
                ToastBorder.BorderBrush = Role("edge");
                // The sheen takes the tier's accent, and the drift speed set next is applied when
                // StartSheenDrift begins the storyboard.
                ApplySheenColor(TierAccentColor(tier));
                // Gold/silver/dark drift faster; the rest stay at the authored speed.
                _sheenSpeedRatio = tier switch { "gold" => 1.8, "silver" => 1.6, "dark" => 1.7, _ => 1.0 };
                IconBorder.Background = Role("medallion");
                IconBorder.BorderBrush = Role("ring");
                IconBorder.BorderThickness = new Thickness(2.5);
                // Tier cards always use the round bezel and ignore IconCornerRadius.
                IconBorder.CornerRadius = new CornerRadius(24); // circular medallion bezel
                HeaderTextText.Foreground = Role("name");
                NameText.Foreground = Role("name");
                DescriptionText.Foreground = Role("sub");
                // Dark tiers show the confidential label and the stripe overlay; all other tiers
                // hide both.
                ConfidentialText.Visibility = row.IsDark ? Visibility.Visible : Visibility.Collapsed;
                DarkStripes.Visibility = row.IsDark ? Visibility.Visible : Visibility.Collapsed;

                // Icon priority for tier cards is thumbnail, then platform logo, then a question
                // mark for dark tiers, then the vector glyph in the tier's icon brush.
                bool hasThumb = TryLoadThumbnail();
                if (!hasThumb)
                {
                    ImageSource? platformGlyph = null;
                    if (row.IsPlatform)
                        platformGlyph = PlatformKeyToLogoConverter.Instance.Convert(row.PlatformKey, typeof(ImageSource), null, System.Globalization.CultureInfo.InvariantCulture) as ImageSource;
                    if (platformGlyph != null)
                    {
                        BrandLogoImage.Source = platformGlyph;
                        BrandLogoImage.Visibility = Visibility.Visible;
                        ThumbnailImage.Visibility = Visibility.Collapsed;
                        IconPath.Visibility = Visibility.Collapsed;
                        QMarkText.Visibility = Visibility.Collapsed;
                    }
                    else if (row.IsDark)
                    {
                        QMarkText.Foreground = Role("icon");
                        QMarkText.Visibility = Visibility.Visible;
                        IconPath.Visibility = Visibility.Collapsed;
                        BrandLogoImage.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        IconPath.Fill = Role("icon");
                        IconPath.Visibility = Visibility.Visible;
                        BrandLogoImage.Visibility = Visibility.Collapsed;
                        QMarkText.Visibility = Visibility.Collapsed;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                WriteDebug("ApplyAchievementTier failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sheen accent per tier. Any tier without a named case gets the last, fallback color.
        /// </summary>
        private static Color TierAccentColor(string tier) => tier switch
        {
            "gold" => Color.FromRgb(224, 174, 54),
            "silver" => Color.FromRgb(207, 207, 207),
            "dark" => Color.FromRgb(194, 48, 48),
            _ => Color.FromRgb(106, 106, 106)
        };

        // Single cached Claim All button shared by the click handler and the stack layout.
        private static ClaimAllStackButton? _claimAllButton;

        /// <summary>
        /// Creates the button once, sets its z-index to 90000 and adds it to the panel. If the
        /// button was created earlier but is not in this panel, it is moved from its old parent
        /// first.
        /// </summary>
        private static void EnsureClaimAllButton(Panel panel)
        {
            if (_claimAllButton == null)
            {
                _claimAllButton = new ClaimAllStackButton();
                // The click only raises ClaimAllRequested. Handling the claim is left entirely to
                // the subscribers.
                _claimAllButton.Clicked += () =>
                {
                    try { ClaimAllRequested?.Invoke(); }
                    catch { }
                };
                Panel.SetZIndex(_claimAllButton, 90000);
                panel.Children.Add(_claimAllButton);
            }
            else if (!panel.Children.Contains(_claimAllButton))
            {
                var existingParent = _claimAllButton.Parent as Panel;
                existingParent?.Children.Remove(_claimAllButton);
                panel.Children.Add(_claimAllButton);
            }
        }

        /// <summary>
        /// Each call queues another pass. Every pass recomputes all margins from scratch, so
        /// repeated passes give the same layout. A missing Application gives no pass at all.
        /// </summary>
        private static void ScheduleRepositionAllToasts()
        {
            try
            {
                // Deferred to Loaded priority so the layout pass finishes first and
                // ActualHeight reflects the new content.
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(
                    RepositionAllToasts, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch { }
        }

        /// <summary>
        /// Tries to load an artwork image from ThumbnailPath.
        /// Returns true if loaded successfully, false otherwise (caller falls through to theme background).
        /// </summary>
        private bool TryLoadThumbnail()
        {
            // Returns false without side effects for a blank path, a missing local file, a null
            // bitmap or an exception. On success it shows the thumbnail and hides the vector icon.
            try
            {
                string path = ThumbnailPath;
                if (string.IsNullOrWhiteSpace(path)) return false;

                bool isPack = path.StartsWith("pack:", StringComparison.OrdinalIgnoreCase);
                bool isWeb = path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                          || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

                // For example, "img/a.png" becomes that file under the application base directory.
                // Pack and web URIs are left unchanged.
                if (!isPack && !isWeb && !Path.IsPathRooted(path))
                {
                    // Relative to the app's base directory.
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                }

                // Local files must exist; pack:/web URIs are loaded by URI.
                if (!isPack && !isWeb && !File.Exists(path)) return false;

                // Pack and web sources load by URI, local sources by file. A null result from
                // GatedBitmap counts as failure.
                var bmp = (isPack || isWeb)
                    ? GatedBitmap.FromUri(path, 96, 0)
                    : GatedBitmap.FromFile(path, 96, 0);
                if (bmp == null) return false;
                ThumbnailImage.Source = bmp;
                ThumbnailImage.Visibility = Visibility.Visible;
                IconPath.Visibility = Visibility.Collapsed;
                return true;
            }
            catch (Exception ex)
            {
                WriteDebug("TryLoadThumbnail failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads a vector collectible (keyed "Trinket.*") from the application resources.
        /// </summary>
        private bool TryLoadCollectibleArt()
        {
            // Only "Trinket."-keyed icons are candidates, and only a DrawingImage resource counts.
            // A resource of any other type fails as if it were missing.
            try
            {
                if (string.IsNullOrWhiteSpace(IconKey)) return false;
                if (!IconKey.StartsWith("Trinket.", StringComparison.Ordinal)) return false;
                var res = Application.Current?.TryFindResource(IconKey) as DrawingImage;
                if (res == null) return false;
                ThumbnailImage.Source = res;
                ThumbnailImage.Stretch = Stretch.Uniform;
                ThumbnailImage.Visibility = Visibility.Visible;
                IconPath.Visibility = Visibility.Collapsed;
                IconBorder.Background = new SolidColorBrush(Color.FromRgb(0x0a, 0x0b, 0x0f));
                return true;
            }
            catch (Exception ex)
            {
                WriteDebug("TryLoadCollectibleArt failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Resolves the logo from the keys when either key is set, and from the header and title
        /// text when neither is. If nothing resolves, DefaultAvatarPack is used.
        /// </summary>
        private bool TryLoadBrandLogo()
        {
            try
            {
                string? pack;
                if (!string.IsNullOrWhiteSpace(AchievementKey) || !string.IsNullOrWhiteSpace(IconKey))
                    pack = AchievementIconMapper.ResolveBrandLogoPack(AchievementKey, IconKey);
                else
                    // No keys: classify by the toast's display text.
                    pack = AchievementIconMapper.ResolveBrandLogoPack(HeaderText, Name);

                if (string.IsNullOrWhiteSpace(pack))
                    pack = DefaultAvatarPack;

                if (string.IsNullOrWhiteSpace(pack)) return false;

                // Shows the logo and hides both the thumbnail and the vector icon, so the logo is
                // the only image on the disc.
                var bmp = GatedBitmap.FromUri(pack, 96, 0);
                if (bmp == null) return false;
                BrandLogoImage.Source = bmp;
                BrandLogoImage.Visibility = Visibility.Visible;
                ThumbnailImage.Visibility = Visibility.Collapsed;
                IconPath.Visibility = Visibility.Collapsed;
                IconBorder.Background = new SolidColorBrush(Color.FromRgb(12, 20, 12));
                return true;
            }
            catch (Exception ex)
            {
                WriteDebug("TryLoadBrandLogo failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Applies the caller's accent, background and border colors to the toast.
        /// </summary>
        private void ApplyTheme()
        {
            // Order matters here. The accent colors the header and sheen, then the background is
            // set, then the bunny-ears override, then the text plates, then a non-blank
            // BorderColor, which replaces the bunny border. An invalid color string throws inside
            // ColorConverter, and every later step in this method is then skipped.
            try
            {
                // Apply accent color to header (and the sheen)
                if (!string.IsNullOrWhiteSpace(AccentColor))
                {
                    var accent = (Color)ColorConverter.ConvertFromString(AccentColor);
                    HeaderTextText.Foreground = new SolidColorBrush(accent);
                    ApplySheenColor(accent);
                }

                if (!string.IsNullOrWhiteSpace(BackgroundColor))
                    ToastBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(BackgroundColor));

                bool isBunnyEars = string.Equals(_toastData?.IconKey, "Trinket.BunnyEars", StringComparison.Ordinal);
                if (isBunnyEars)
                {
                    // Bunny ears force the card background to the accent color and switch the text
                    // plates on, whatever the data says.
                    var pinkAccent = (Color)ColorConverter.ConvertFromString("#FE019A");

                    ToastBorder.Background = new SolidColorBrush(pinkAccent);
                    ToastBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8A0553"));
                    ApplySheenColor(Color.FromRgb(255, 154, 209));
                    HeaderTextText.Foreground = new SolidColorBrush(pinkAccent);
                }

                if ((_toastData?.UseDarkTextPlates ?? false) || isBunnyEars)
                {
                    // One shared, nearly opaque dark brush sits behind the header, title and
                    // description. The description text also gets a fixed light foreground so it
                    // stays readable on the plate.
                    var plate = new SolidColorBrush(Color.FromArgb(242, 8, 8, 10));
                    var plateMargin = new Thickness(9, 5, 9, 5);

                    HeaderPlate.Background = plate;
                    HeaderPlate.Padding = plateMargin;
                    NamePlate.Background = plate;
                    NamePlate.Padding = plateMargin;
                    DescriptionPlate.Background = plate;
                    DescriptionPlate.Padding = plateMargin;
                    DescriptionText.Foreground = new SolidColorBrush(Color.FromRgb(234, 239, 247));
                }

                // Apply border color
                if (!string.IsNullOrWhiteSpace(BorderColor))
                    ToastBorder.BorderBrush = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(BorderColor));

                // Apply icon corner radius
                IconBorder.CornerRadius = new CornerRadius(IconCornerRadius);

                // Object toasts hold one fixed minimum height.
                MinHeight = IsObjectToast ? ObjectToastHeight : 0;

                // Tier-coded glow on object cards.
                if (IsObjectToast) ApplyObjectGlow();
            }
            catch (Exception ex)
            {
                WriteDebug($"ApplyTheme failed: {ex.Message}");
            }
        }

        // ----- Object tier presentation: glow + full-card sheen -----

        private void ApplyObjectGlow()
        {
            // Ultra matches case-insensitively and gets a larger, stronger shadow. Every other
            // tier takes its color from GlowHexForTier.
            try
            {
                // Ultra gets a stronger, wider orange glow. Others keep the tier glow.
                bool ultra = string.Equals(_toastData?.ArtifactTier, "Ultra", StringComparison.OrdinalIgnoreCase);
                var color = (Color)ColorConverter.ConvertFromString(ultra ? "#C25A0F" : GlowHexForTier(_toastData?.ArtifactTier));
                ToastBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = color,
                    BlurRadius = ultra ? 40 : 26,
                    ShadowDepth = 0,
                    Opacity = ultra ? 0.72 : 0.34,
                    RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance
                };
            }
            catch (Exception ex)
            {
                WriteDebug("ApplyObjectGlow failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Matches the tier's enum name case-sensitively. Null, unlisted names and the reward case
        /// all share the last color.
        /// </summary>
        private static string GlowHexForTier(string? tier) => tier switch
        {
            "Legendary" => "#C25A0F",
            "Platinum" => "#4A7196",
            "Normal" => "#42505F",
            "Gold" => "#8A6A24",
            _ => "#C25A0F" // reward / unknown
        };

        /// <summary>
        /// Colours the card-wide sheen glows with the given accent.
        /// </summary>
        private void ApplySheenColor(Color accent)
        {
            // The two glows get different inner opacities, so the two drifting highlights remain
            // distinguishable.
            try
            {
                if (SheenGlow1 != null) SheenGlow1.Fill = MakeSheenBrush(accent, innerAlpha: 74);
                if (SheenGlow2 != null) SheenGlow2.Fill = MakeSheenBrush(accent, innerAlpha: 58);
            }
            catch (Exception ex)
            {
                WriteDebug("ApplySheenColor failed: " + ex.Message);
            }
        }

        // Replaces the sheen with the shared galaxy/night-sky background (GalaxyHoverSky).
        private void ApplyGalaxyBackground()
        {
            // The host is cleared first, so a repeated call still leaves exactly one sky. The
            // sheen layer is collapsed rather than stopped.
            try
            {
                AnimatedSheen.Visibility = Visibility.Collapsed;
                var sky = new GalaxyHoverSky();
                GalaxyHost.Children.Clear();
                GalaxyHost.Children.Add(sky);
                GalaxyHost.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                WriteDebug("ApplyGalaxyBackground failed: " + ex.Message);
            }
        }

        // A radial glow that fades from the accent at the centre to transparent at the edge.
        private static RadialGradientBrush MakeSheenBrush(Color accent, byte innerAlpha)
        {
            // The brush is frozen, which makes it immutable and lets WPF use it without change
            // tracking.
            var brush = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.5, 0.5),
                Center = new Point(0.5, 0.5),
                RadiusX = 0.5,
                RadiusY = 0.5
            };
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(innerAlpha, accent.R, accent.G, accent.B), 0.0));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, accent.R, accent.G, accent.B), 1.0));
            brush.Freeze();
            return brush;
        }

        // ----- Specular sheen: two broad glows drifting across the card -----

        private void StartSheenDrift()
        {
            // Begins the storyboard once. The speed ratio is applied only when it differs from 1
            // and is positive. The performance handler is subscribed only once, and the current
            // gate is applied immediately.
            try
            {
                if (_sheenDrift != null && !_sheenStarted)
                {
                    // true = controllable, so Pause()/Resume() below actually work.
                    _sheenDrift.Begin(this, true);
                    _sheenStarted = true;
                    // Per-toast drift speed (gold/silver/dark run faster).
                    if (_sheenSpeedRatio > 0 && Math.Abs(_sheenSpeedRatio - 1.0) > 0.001)
                    {
                        try { _sheenDrift.SetSpeedRatio(this, _sheenSpeedRatio); } catch { }
                    }
                }
                if (!_sheenHooked)
                {
                    EvmeRen.Helpers.PerformanceSettings.Changed += OnPerformanceChanged;
                    _sheenHooked = true;
                }
                // Reapply the current performance gate now, so a toast opened while
                // animations are disabled stays frozen.
                UpdateSheenState();
            }
            catch (Exception ex) { WriteDebug("StartSheenDrift failed: " + ex.Message); }
        }

        /// <summary>
        /// Posts to this card's dispatcher, so the pause or resume runs on the card's UI thread
        /// whichever thread raised the event.
        /// </summary>
        private void OnPerformanceChanged()
        {
            try { Dispatcher.BeginInvoke(new Action(UpdateSheenState)); } catch { }
        }

        /// <summary>
        /// Has no effect before StartSheenDrift has begun the storyboard. Afterwards it follows the
        /// global DisableAnimations flag.
        /// </summary>
        private void UpdateSheenState()
        {
            try
            {
                if (_sheenDrift == null || !_sheenStarted) return;
                if (EvmeRen.Helpers.PerformanceSettings.DisableAnimations)
                    _sheenDrift.Pause(this);
                else
                    _sheenDrift.Resume(this);
            }
            catch { }
        }

        /// <summary>
        /// The entrance always reports success. Other storyboards report whatever SmoothMotion.Play
        /// returns, and CloseToast relies on a false result to remove the card without an
        /// animation. The sheen is paused during a slide and then restored according to the
        /// performance gate.
        /// </summary>
        private bool BeginSlideSmooth(Storyboard? storyboard)
        {
            if (storyboard == null) return false;
            bool isSlideIn = storyboard == _slideInAnimation;
            if (isSlideIn)
            {
                SmoothMotion.PlayEntrance(ToastBorder, storyboard, 1.0,
                    PauseSheenForSlide, ResumeSheenAfterSlide);
                return true;
            }
            return SmoothMotion.Play(ToastBorder, storyboard, 1.0, PauseSheenForSlide, ResumeSheenAfterSlide);
        }

        /// <summary>
        /// Pauses only a sheen that has actually begun.
        /// </summary>
        private void PauseSheenForSlide()
        {
            try { if (_sheenDrift != null && _sheenStarted) _sheenDrift.Pause(this); } catch { }
        }

        /// <summary>
        /// Resumes through UpdateSheenState instead of calling Resume directly, so a slide ending
        /// while animations are disabled leaves the sheen paused.
        /// </summary>
        private void ResumeSheenAfterSlide()
        {
            try { UpdateSheenState(); } catch { }
        }

        // ----- Stack slots -----

        /// <summary>How many stack slots a toast occupies: 2 for object toasts, 1 otherwise.</summary>
        private static int SlotsFor(PendingToastData? data)
            => string.Equals(data?.Kind, "object", StringComparison.OrdinalIgnoreCase) ? 2 : 1;

        /// <summary>
        /// Derived from the data's Kind on every read, so a card without data counts as one slot.
        /// </summary>
        private int SlotWeight => SlotsFor(_toastData);

        /// <summary>True for object (artifact) toasts.</summary>
        private bool IsObjectToast => string.Equals(_toastData?.Kind, "object", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Reads _activeToasts without locking. Every caller shown calls it through HasRoomFor
        /// while holding _toastLock.
        /// </summary>
        private static int UsedSlots()
        {
            int sum = 0;
            foreach (var t in _activeToasts) sum += t.SlotWeight;
            return sum;
        }

        /// <summary>
        /// For example, with 4 slots in use a regular toast fits (4 + 1 = 5), but an object toast
        /// does not (4 + 2 = 6).
        /// </summary>
        private static bool HasRoomFor(PendingToastData? data) =>
            UsedSlots() + SlotsFor(data) <= MAX_VISIBLE_TOASTS;

        /// <summary>
        /// Recomputed on every access from the settings data folder.
        /// </summary>
        private static string _persistencePath => Path.Combine(Services.Core.SettingsService.GetDataFolderPath(), "TVPQ1.sysdat");

        /// <summary>
        /// Cards on screen, ordered from bottom to top. Every access is under _toastLock.
        /// </summary>
        private static readonly List<AchievementToast> _activeToasts = new List<AchievementToast>();
        /// <summary>
        /// Guards _activeToasts and _overflowQueue. The UI work itself runs after the lock is
        /// released.
        /// </summary>
        private static readonly object _toastLock = new object();
        /// <summary>
        /// FIFO queue of data waiting for free slots. Promotion always takes from the head.
        /// </summary>
        private static readonly Queue<PendingToastData> _overflowQueue = new Queue<PendingToastData>();

        // "X is busy for N minutes" notice. No buttons, no rewards and no auto-dismiss.
        public static AchievementToast? ShowPartyBusyToast(string fromName, string? avatarUrl, int minutes)
        {
            // Returns null for a blank name or when there is no grid. A minutes value outside 1 to
            // 1440 is replaced with 30 before it is formatted into the title.
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    string who = (fromName ?? string.Empty).Trim();
                    if (who.Length == 0) return null;

                    var panel = (System.Windows.Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                    if (panel == null) return null;
                    if (minutes <= 0 || minutes > 1440) minutes = 30; // defensive

                    string name = string.Format(L("{0} indicated they're busy for the next {1} minutes"), who, minutes);
                    string desc = "You can invite them again after that.";
                    // Uses the avatar as given, without ResolveAvatar. A web URL is therefore
                    // loaded by TryLoadThumbnail as a web URI.
                    string avatar = string.IsNullOrWhiteSpace(avatarUrl) ? DefaultAvatarPack : avatarUrl.Trim();

                    // RequireManualDismiss keeps the card until the user closes it, and Persist
                    // keeps it across restarts.
                    var data = new PendingToastData
                    {
                        Icon = string.Empty,
                        Name = name,
                        Description = desc,
                        RarityColor = BusyAccentColor,
                        PointsAwarded = 0,
                        CreditsAwarded = 0,
                        XpAwarded = 0,
                        AchievementKey = string.Empty,
                        IconKey = string.Empty,
                        HeaderText = "BUSY RIGHT NOW",
                        ThumbnailPath = avatar,
                        QueuedAt = DateTime.UtcNow,
                        AccentColor = BusyAccentColor,
                        BackgroundColor = BusyBackgroundColor,
                        BorderColor = BusyBorderColor,
                        IconCornerRadius = 24,
                        Kind = "actionable",
                        Category = "Social",
                        RequireManualDismiss = true,
                        Persist = true
                    };

                    return PushToastData(panel, data);
                }
                catch (Exception ex)
                {
                    WriteDebug($"ShowPartyBusyToast failed: {ex.Message}");
                    return null;
                }
            });
        }

        /// <summary>
        /// Pack URIs and local paths can be shown immediately. Web addresses, including
        /// "/"-relative ones, return the default image so that PaintAvatarWhenReady can swap the
        /// avatar in later. A missing avatar also gives the default.
        /// </summary>
        private static string ResolveAvatar(string? avatarUrl)
        {
            string abs = AbsoluteAvatarUrl(avatarUrl);
            if (abs == null) return DefaultAvatarPack;
            if (!IsWebAddress(abs)) return abs;   // pack://, C:\...  usable now
            // Web avatars are painted later by PaintAvatarWhenReady.
            return DefaultAvatarPack;
        }

        /// <summary>
        /// Empty or blank input returns null. Input starting with "/" gets a fixed web origin in
        /// front, so "/a.png" becomes that origin followed by "/a.png". Everything else is returned
        /// trimmed and otherwise unchanged.
        /// </summary>
        private static string AbsoluteAvatarUrl(string? avatarUrl)
        {
            string u = (avatarUrl ?? string.Empty).Trim();
            if (u.Length == 0) return null!;
            if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("pack:", StringComparison.OrdinalIgnoreCase))
            {
                return u;
            }
            if (u.StartsWith("/", StringComparison.Ordinal)) return "https://service.example" + u;
            return u;
        }

        /// <summary>
        /// Acts only on web addresses, and starts the load without awaiting it. A null toast,
        /// meaning the data was queued or gated, is skipped, so a card promoted later keeps the
        /// default image.
        /// </summary>
        private static void PaintAvatarWhenReady(AchievementToast? toast, string? avatarUrl)
        {
            try
            {
                if (toast == null) return;
                string abs = AbsoluteAvatarUrl(avatarUrl);
                if (abs == null || !IsWebAddress(abs)) return;
                _ = LoadAvatarIntoDiscAsync(toast, abs);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs from the UI dispatcher, so the code after the await resumes on the UI thread
        /// through the dispatcher's synchronization context before painting.
        /// </summary>
        private static async Task LoadAvatarIntoDiscAsync(AchievementToast toast, string url)
        {
            try
            {
                var img = await AvatarUrlToImageConverter.GetOrLoadAsync(url);
                if (img == null) return;
                toast.PaintAvatarDisc(img);
            }
            catch
            {
                // Offline / fetch failure — the disc simply keeps the brand logo.
            }
        }

        private static bool IsWebAddress(string value) => value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        /// <summary>Paints the resolved avatar into the round disc once it is available.
        /// Image replaces the brand logo for this card.</summary>
        private void PaintAvatarDisc(ImageSource img)
        {
            try
            {
                if (ThumbnailImage == null) return;
                ThumbnailImage.Source = img;
                ThumbnailImage.Visibility = Visibility.Visible;
                if (IconPath != null) IconPath.Visibility = Visibility.Collapsed;
                if (BrandLogoImage != null) BrandLogoImage.Visibility = Visibility.Collapsed;
            }
            catch
            {
            }
        }

        // They liked your PC on your public profile.
        public static AchievementToast? ShowProfileLikeReceivedToast(string fromName, string? avatarUrl)
        {
            // The received-like card is persisted, so it survives a restart. The sent-like
            // variants below set Persist to false.
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    string who = (fromName ?? string.Empty).Trim();
                    if (who.Length == 0) return null;
                    var panel = (System.Windows.Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                    if (panel == null) return null;

                    string name = string.Format(L("{0} liked your PC on your public profile!"), who);
                    var data = new PendingToastData
                    {
                        Icon = string.Empty,
                        Name = name,
                        Description = string.Empty,
                        RarityColor = LikeAccentColor,
                        PointsAwarded = 0,
                        CreditsAwarded = 0,
                        XpAwarded = 0,
                        AchievementKey = string.Empty,
                        IconKey = string.Empty,
                        HeaderText = "NEW LIKE",
                        ThumbnailPath = ResolveAvatar(avatarUrl),
                        QueuedAt = DateTime.UtcNow,
                        AccentColor = LikeAccentColor,
                        BackgroundColor = LikeBackgroundColor,
                        BorderColor = LikeBorderColor,
                        IconCornerRadius = 24,
                        Kind = "actionable",
                        Category = "Social",
                        RequireManualDismiss = false,
                        AutoDismissSeconds = 10,
                        UseGalaxyBackground = true,
                        Persist = true
                    };
                    var toast = PushToastData(panel, data);
                    // Runs after the push, so the returned card can show the avatar once the
                    // download finishes.
                    PaintAvatarWhenReady(toast, avatarUrl); // fill the disc once the avatar is loaded
                    return toast;
                }
                catch (Exception ex)
                {
                    WriteDebug($"ShowProfileLikeReceivedToast failed: {ex.Message}");
                    return null;
                }
            });
        }

        // You left a like on their profile.
        public static AchievementToast? ShowProfileLikeSentToast(string toName, string? avatarUrl)
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    string who = (toName ?? string.Empty).Trim();
                    if (who.Length == 0) return null;
                    var panel = (System.Windows.Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                    if (panel == null) return null;

                    string name = string.Format(L("You left a like on {0}'s profile!"), who);
                    var data = new PendingToastData
                    {
                        Icon = string.Empty,
                        Name = name,
                        Description = string.Empty,
                        RarityColor = LikeAccentColor,
                        PointsAwarded = 0,
                        CreditsAwarded = 0,
                        XpAwarded = 0,
                        AchievementKey = string.Empty,
                        IconKey = string.Empty,
                        HeaderText = "LIKE SENT",
                        ThumbnailPath = ResolveAvatar(avatarUrl),
                        QueuedAt = DateTime.UtcNow,
                        AccentColor = LikeAccentColor,
                        BackgroundColor = LikeBackgroundColor,
                        BorderColor = LikeBorderColor,
                        IconCornerRadius = 24,
                        Kind = "actionable",
                        Category = "Social",
                        RequireManualDismiss = false,
                        AutoDismissSeconds = 10,
                        UseGalaxyBackground = true,
                        Persist = false
                    };
                    var toast = PushToastData(panel, data);
                    PaintAvatarWhenReady(toast, avatarUrl); // fill the disc once the avatar is loaded
                    return toast;
                }
                catch (Exception ex)
                {
                    WriteDebug($"ShowProfileLikeSentToast failed: {ex.Message}");
                    return null;
                }
            });
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, so " YouTube " gives "YouTube". An unknown
        /// or null token gives null, and the caller then uses the wording without a platform.
        /// </summary>
        private static string? VideoPlatformWord(string? platformToken) => (platformToken ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "youtube" => "YouTube",
            "twitch" => "Twitch",
            _ => null
        };

        // Like received.
        public static AchievementToast? ShowVideoLikeReceivedToast(string fromName, string? avatarUrl, string? platformToken)
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    string who = (fromName ?? string.Empty).Trim();
                    if (who.Length == 0) return null;
                    var panel = (System.Windows.Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                    if (panel == null) return null;

                    string? platformWord = VideoPlatformWord(platformToken);
                    string name = platformWord != null
                        ? string.Format(L("{0} liked your {1} video on your public profile!"), who, platformWord)
                        : string.Format(L("{0} liked your video on your public profile!"), who);
                    var data = new PendingToastData
                    {
                        Icon = string.Empty,
                        Name = name,
                        Description = string.Empty,
                        RarityColor = LikeAccentColor,
                        PointsAwarded = 0,
                        CreditsAwarded = 0,
                        XpAwarded = 0,
                        AchievementKey = string.Empty,
                        IconKey = string.Empty,
                        HeaderText = "NEW LIKE",
                        ThumbnailPath = ResolveAvatar(avatarUrl),
                        QueuedAt = DateTime.UtcNow,
                        AccentColor = LikeAccentColor,
                        BackgroundColor = LikeBackgroundColor,
                        BorderColor = LikeBorderColor,
                        IconCornerRadius = 24,
                        Kind = "actionable",
                        Category = "Social",
                        RequireManualDismiss = false,
                        AutoDismissSeconds = 10,
                        UseGalaxyBackground = true,
                        Persist = true
                    };
                    var toast = PushToastData(panel, data);
                    PaintAvatarWhenReady(toast, avatarUrl); // fill the disc once the avatar is loaded
                    return toast;
                }
                catch (Exception ex)
                {
                    WriteDebug($"ShowVideoLikeReceivedToast failed: {ex.Message}");
                    return null;
                }
            });
        }

        // Like sent.
        public static AchievementToast? ShowVideoLikeSentToast(string toName, string? avatarUrl, string? platformToken)
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    string who = (toName ?? string.Empty).Trim();
                    if (who.Length == 0) return null;
                    var panel = (System.Windows.Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                    if (panel == null) return null;

                    string? platformWord = VideoPlatformWord(platformToken);
                    string name = platformWord != null
                        ? string.Format(L("You left a like on {0}'s {1} video!"), who, platformWord)
                        : string.Format(L("You left a like on {0}'s video!"), who);
                    var data = new PendingToastData
                    {
                        Icon = string.Empty,
                        Name = name,
                        Description = string.Empty,
                        RarityColor = LikeAccentColor,
                        PointsAwarded = 0,
                        CreditsAwarded = 0,
                        XpAwarded = 0,
                        AchievementKey = string.Empty,
                        IconKey = string.Empty,
                        HeaderText = "LIKE SENT",
                        ThumbnailPath = ResolveAvatar(avatarUrl),
                        QueuedAt = DateTime.UtcNow,
                        AccentColor = LikeAccentColor,
                        BackgroundColor = LikeBackgroundColor,
                        BorderColor = LikeBorderColor,
                        IconCornerRadius = 24,
                        Kind = "actionable",
                        Category = "Social",
                        RequireManualDismiss = false,
                        AutoDismissSeconds = 10,
                        UseGalaxyBackground = true,
                        Persist = false
                    };
                    var toast = PushToastData(panel, data);
                    PaintAvatarWhenReady(toast, avatarUrl); // fill the disc once the avatar is loaded
                    return toast;
                }
                catch (Exception ex)
                {
                    WriteDebug($"ShowVideoLikeSentToast failed: {ex.Message}");
                    return null;
                }
            });
        }

        /// <summary>
        /// Trims overlong copy to a maximum length with an ellipsis.
        /// </summary>
        private static string CapForToast(string? value, int maxChars)
        {
            // For example, with a cap of 30, a 45-character name keeps its first 29 characters,
            // trims trailing spaces and adds "…", so the result is at most 30 characters.
            string s = (value ?? string.Empty).Trim();
            if (s.Length <= maxChars) return s;
            int keep = Math.Max(0, maxChars - 1);
            return s[..keep].TrimEnd() + "…";
        }

        /// <summary>"You reported {Name}. {Surface}. Reason: {Reason}." — confirms that a
        /// report went through.</summary>
        public static AchievementToast? ShowReportSubmittedToast(string? offenderDisplayName, string? avatarUrl, string? surfaceLabel, string? reasonLabel)
        {
            // An empty offender name after capping returns null. A blank surface falls back to the
            // localized "Content". The Social category later forces the galaxy background in
            // ShowToastDirectly, even though this data sets it false.
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    string who = CapForToast(offenderDisplayName, MaxOffenderNameChars);
                    if (who.Length == 0) return null;
                    var panel = (System.Windows.Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                    if (panel == null) return null;

                    string name = string.Format(L("You reported {0}."), who);
                    string surface = string.IsNullOrWhiteSpace(surfaceLabel) ? L("Content") : CapForToast(surfaceLabel, MaxSurfaceLabelChars);
                    string reason = CapForToast(reasonLabel, MaxReasonLabelChars);
                    string desc = string.Format(L("{0}. Reason: {1}."), surface, reason);
                    string headerLabel = "REPORT SUBMITTED";
                    string avatar = ResolveAvatar(avatarUrl);

                    var data = new PendingToastData
                    {
                        Icon = string.Empty,
                        Name = name,
                        Description = desc,
                        RarityColor = ReportAccentColor,
                        PointsAwarded = 0,
                        CreditsAwarded = 0,
                        XpAwarded = 0,
                        AchievementKey = string.Empty,
                        IconKey = string.Empty,
                        HeaderText = headerLabel,
                        ThumbnailPath = avatar,
                        QueuedAt = DateTime.UtcNow,
                        AccentColor = ReportAccentColor,
                        BackgroundColor = ReportBackgroundColor,
                        BorderColor = ReportBorderColor,
                        IconCornerRadius = 24,
                        Kind = "actionable",
                        Category = "Social",
                        RequireManualDismiss = false,
                        AutoDismissSeconds = 8,
                        UseGalaxyBackground = false,
                        Persist = false
                    };

                    var toast = PushToastData(panel, data);
                    PaintAvatarWhenReady(toast, avatarUrl); // fill the disc once the avatar is loaded
                    return toast;
                }
                catch (Exception ex)
                {
                    WriteDebug($"ShowReportSubmittedToast failed: {ex.Message}");
                    return null;
                }
            });
        }

        // ----- Sound, slide, input -----

        private void PlaySound()
        {
            // Checks the account preference before touching the sound API. Failures to play are
            // swallowed.
            if (!AccountPreferences.ToastSoundEnabled) return;
            try
            {
                SystemSounds.Asterisk.Play();
            }
            catch (Exception ex)
            {
                WriteDebug("Failed to play achievement sound: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the slide-in through BeginSlideSmooth, so the entrance path and the sheen pause
        /// apply.
        /// </summary>
        private void StartSlideInAnimation()
        {
            try
            {
                BeginSlideSmooth(_slideInAnimation);
            }
            catch (Exception ex)
            {
                WriteDebug("Failed to start slide-in animation: " + ex.Message);
            }
        }

        /// <summary>
        /// The placeholder ignores presses entirely. Only this flag marks that the press began on
        /// the card.
        /// </summary>
        private void AchievementToast_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_isOverflowPlaceholder) return;
            _leftButtonPressedOnToast = true;
        }

        private void AchievementToast_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isOverflowPlaceholder) return;
            // The flag is read and cleared together, so each press yields at most one click.
            bool pressedHere = _leftButtonPressedOnToast;
            _leftButtonPressedOnToast = false;
            if (!pressedHere) return;

            // A click that merely activated the window closes the card without running its action.
            bool justActivated = _hostActivatedUtc != DateTime.MinValue
                && (DateTime.UtcNow - _hostActivatedUtc).TotalMilliseconds < ActivationGraceMs;
            // For example, a release 250 ms after the window was activated only closes the card; a
            // release after 400 ms runs the action first. Exceptions thrown by the action are
            // swallowed.
            if (ClickAction != null && !justActivated)
            {
                WriteDebug("Achievement clicked: " + Name);
                try { ClickAction(); } catch { }
            }
            CloseToast();
        }

        /// <summary>
        /// The placeholder card cannot be closed by the user. It leaves only when the queue
        /// empties.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isOverflowPlaceholder) return;
            CloseToast();
        }

        /// <summary>
        /// Ignored for unkeyed cards and for repeat clicks. When the card has no data, a payload is
        /// rebuilt from the dependency properties, without a kind, a category or a click action.
        /// </summary>
        private void ClaimButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(AchievementKey)) return;
            if (_claimClicked) return;
            _claimClicked = true;
            try { ClaimButton.IsEnabled = false; } catch { }

            var payload = _toastData ?? new PendingToastData
            {
                Icon = Icon,
                Name = Name,
                Description = Description,
                RarityColor = RarityColor,
                PointsAwarded = PointsAwarded,
                CreditsAwarded = CreditsAwarded,
                XpAwarded = XpAwarded,
                AchievementKey = AchievementKey,
                IconKey = IconKey,
                HeaderText = HeaderText,
                ThumbnailPath = ThumbnailPath ?? string.Empty
            };

            try { ClaimRequested?.Invoke(payload); } catch { }
        }

        /// <summary>
        /// The match is searched under the lock and closed after the lock is released. Only the
        /// first active card with the key is closed; queued entries are left to
        /// RemoveClaimedAchievement.
        /// </summary>
        public static void DismissByKey(string achievementKey)
        {
            if (string.IsNullOrWhiteSpace(achievementKey)) return;
            try
            {
                AchievementToast? match = null;
                lock (_toastLock)
                {
                    match = _activeToasts.FirstOrDefault(t =>
                        string.Equals(t._toastData?.AchievementKey, achievementKey, StringComparison.Ordinal));
                }
                match?.CloseToast();
            }
            catch { }
        }

        /// <summary>
        /// Starts the exit animation. Unstacking and saving happen in OnToastClosed, once the
        /// slide-out finishes, or immediately when it cannot start.
        /// </summary>
        public void CloseToast()
        {
            StopAutoDismissTimer();
            if (!BeginSlideSmooth(_slideOutAnimation))
            {
                WriteDebug("Toast slide-out did not start; removing the card directly.");
                OnToastClosed();
            }
        }

        /// <summary>
        /// The order matters. The card leaves the list and the grid first, so the freed slots exist
        /// before queued data is promoted. Only then are the placeholder, the layout, the saved
        /// file and the listeners updated, so they all see the final state.
        /// </summary>
        private void OnToastClosed()
        {
            if (_isOverflowPlaceholder)
            {
                var host = System.Windows.Application.Current.MainWindow as MainWindow;
                if (host?.MainContentGrid?.Children.Contains(this) == true)
                    host.MainContentGrid.Children.Remove(this);
                return;
            }

            Panel? parent = null;
            lock (_toastLock)
            {
                _activeToasts.Remove(this);
            }

            var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow?.MainContentGrid != null)
            {
                parent = mainWindow.MainContentGrid;
                if (parent.Children.Contains(this)) parent.Children.Remove(this);
            }

            // Promote queued toasts into the freed slots.
            if (parent != null)
            {
                // Promotes in FIFO order and stops at the first entry that does not fit. For
                // example, with one free slot and an object toast at the head, nothing is
                // promoted, even if a regular toast behind it would fit.
                while (true)
                {
                    PendingToastData next;
                    lock (_toastLock)
                    {
                        if (_overflowQueue.Count == 0 || !HasRoomFor(_overflowQueue.Peek())) break;
                        next = _overflowQueue.Dequeue();
                    }
                    // Promoted cards play the sound, and each one joins the stack through Show.
                    ShowToastDirectly(parent, next, false);
                }
            }

            UpdateOverflowPlaceholder(parent);
            System.Windows.Application.Current.Dispatcher.InvokeAsync(RepositionAllToasts, DispatcherPriority.Loaded);
            SavePersistence();
            RaiseActiveToastsChanged();
            ToastClosed?.Invoke(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Copies the data into the dependency properties and registers the card through Show. The
        /// data object itself is kept as _toastData, so later changes to it are what Claim All and
        /// SavePersistence see.
        /// </summary>
        private static AchievementToast ShowToastDirectly(Panel parentPanel, PendingToastData data, bool suppressSound = false)
        {
            var toast = new AchievementToast
            {
                Icon = data.Icon,
                Name = data.Name,
                Description = data.Description,
                RarityColor = data.RarityColor,
                PointsAwarded = data.PointsAwarded,
                CreditsAwarded = data.CreditsAwarded,
                XpAwarded = data.XpAwarded,
                AchievementKey = data.AchievementKey,
                IconKey = data.IconKey,
                HeaderText = data.HeaderText,
                ThumbnailPath = data.ThumbnailPath ?? string.Empty,
                AccentColor = data.AccentColor,
                BackgroundColor = data.BackgroundColor,
                BorderColor = data.BorderColor,
                IconCornerRadius = data.IconCornerRadius
            };

            // This changes the shared data object, so the forced galaxy flag is also saved to the
            // file.
            if (data.Category == "Social") data.UseGalaxyBackground = true;

            toast._toastData = data;
            toast.ClickAction = data.ClickAction;
            // Only a seed value; the Loaded handler recomputes the dismiss time.
            toast._autoDismissSeconds = data.AutoDismissSeconds;
            toast._suppressSound = suppressSound;
            toast.Show();
            return toast;
        }

        /// <summary>
        /// Three cases. An empty queue slides the existing placeholder out; a non-empty queue
        /// creates a placeholder when none exists and a panel is given; otherwise the existing one
        /// gets the new count.
        /// </summary>
        private static void UpdateOverflowPlaceholder(Panel? parentPanel)
        {
            int queued;
            lock (_toastLock)
            {
                queued = _overflowQueue.Count;
            }

            if (queued == 0)
            {
                if (_overflowPlaceholder == null) return;

                var placeholder = _overflowPlaceholder;
                // The static reference is cleared before the slide-out, so a new placeholder can
                // be created while the old one is still animating away. The old one removes itself
                // in its OnToastClosed.
                _overflowPlaceholder = null;
                try
                {
                    placeholder.BeginSlideSmooth(placeholder._slideOutAnimation);
                }
                catch
                {
                    var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                    if (mainWindow?.MainContentGrid?.Children.Contains(placeholder) == true)
                        mainWindow.MainContentGrid.Children.Remove(placeholder);
                }
                return;
            }

            // Creating a placeholder needs a panel. With a null panel and no placeholder yet,
            // nothing is shown until a later call passes one.
            if (_overflowPlaceholder == null && parentPanel != null)
            {
                var placeholder = new AchievementToast
                {
                    _isOverflowPlaceholder = true,
                    _pendingOverflowCount = queued,
                    _suppressSound = true
                };
                _overflowPlaceholder = placeholder;
                placeholder.ShowAsOverflowPlaceholder(parentPanel, queued);
            }
            else
            {
                _overflowPlaceholder?.UpdateOverflowCount(queued);
            }
        }

        // ----- Persistence -----

        private static void SavePersistence()
        {
            // Takes a snapshot of the entries marked Persist, on screen and queued, under the
            // lock, then does the file work outside it. The whole file is rewritten each time. Any
            // I/O or encryption failure is swallowed, and the previous file contents then stay in
            // place.
            try
            {
                var snapshot = new ToastQueueData();
                lock (_toastLock)
                {
                    foreach (var toast in _activeToasts)
                    {
                        if (toast._toastData != null && toast._toastData.Persist)
                            snapshot.ActiveToasts.Add(toast._toastData);
                    }
                    foreach (var queued in _overflowQueue)
                    {
                        if (queued != null && queued.Persist)
                            snapshot.OverflowToasts.Add(queued);
                    }
                }

                string? folder = Path.GetDirectoryName(_persistencePath);
                if (folder != null && !Directory.Exists(folder)) Directory.CreateDirectory(folder);

                string json = System.Text.Json.JsonSerializer.Serialize(snapshot, JsonOptionsProvider.Compact);
                // The JSON is encrypted with EncryptionService before it is written, and
                // RestorePersistedToasts decrypts it the same way.
                string encrypted = EvmeRen.Services.Security.EncryptionService.EncryptString(json);
                File.WriteAllText(_persistencePath, encrypted);
            }
            catch (Exception ex)
            {
                WriteDebug("SavePersistence failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the stack from the saved file on the UI thread. It first filters out
        /// closed-room trinkets and disabled categories, then clears the current stack, then shows
        /// saved cards while they fit, queues the rest and fills from the queue. Restored cards are
        /// silent. A missing file, blank contents, failed decryption or a null result stops early
        /// and leaves the current stack untouched.
        /// </summary>
        public static void RestorePersistedToasts(Panel parentPanel)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (!File.Exists(_persistencePath)) return;
                    string stored = File.ReadAllText(_persistencePath);
                    if (string.IsNullOrWhiteSpace(stored)) return;
                    string json = EvmeRen.Services.Security.EncryptionService.DecryptString(stored);
                    if (string.IsNullOrWhiteSpace(json)) return;

                    var restored = System.Text.Json.JsonSerializer.Deserialize<ToastQueueData>(json, (System.Text.Json.JsonSerializerOptions?)null);
                    if (restored == null) return;

                    DropClosedRoomArtifactToasts(restored);
                    // Category preferences are checked again at restore time, so toasts whose
                    // category has since been disabled are not brought back.
                    restored.ActiveToasts.RemoveAll(t => !ToastPreferences.IsEnabled(t?.Category));
                    restored.OverflowToasts.RemoveAll(t => !ToastPreferences.IsEnabled(t?.Category));
                    WriteDebug($"=== RESTORE START === Persistence: {restored.ActiveToasts.Count} active, {restored.OverflowToasts.Count} overflow, MAX={MAX_VISIBLE_TOASTS}");

                    // Start from a clean stack.
                    int cleared;
                    // Cards already on screen are removed from the panel, and both the list and
                    // the queue are emptied before anything restored is added.
                    lock (_toastLock)
                    {
                        cleared = _activeToasts.Count;
                        foreach (var existing in _activeToasts.ToList())
                        {
                            if (parentPanel.Children.Contains(existing)) parentPanel.Children.Remove(existing);
                        }
                        _activeToasts.Clear();
                        _overflowQueue.Clear();
                    }
                    WriteDebug($"RESTORE: Cleared {cleared} pre-existing toasts. _activeToasts={_activeToasts.Count}");

                    // Phase 1: show the previously visible toasts while there is room.
                    int shown = 0;
                    // Stops at the first saved card that does not fit. That card and every later
                    // one then go to the queue in their saved order, ahead of the previously
                    // queued data.
                    foreach (var data in restored.ActiveToasts)
                    {
                        bool fits;
                        lock (_toastLock) { fits = HasRoomFor(data); }
                        if (!fits)
                        {
                            WriteDebug($"RESTORE Phase1: Hit MAX at shown={shown}, breaking. Toast '{data.Name}' not shown.");
                            break;
                        }
                        ShowToastDirectly(parentPanel, data, true);
                        shown++;
                    }
                    WriteDebug($"RESTORE Phase1 done: shown={shown}, _activeToasts={_activeToasts.Count}");

                    // Phase 2: everything else waits in the overflow queue.
                    lock (_toastLock)
                    {
                        // Previously visible cards that did not fit are queued before the old
                        // overflow, so they reappear first.
                        foreach (var data in restored.ActiveToasts.Skip(shown)) _overflowQueue.Enqueue(data);
                        foreach (var data in restored.OverflowToasts) _overflowQueue.Enqueue(data);
                    }
                    WriteDebug($"RESTORE Phase2: Enqueued overflow. _overflowQueue={_overflowQueue.Count}");

                    // Phase 3: fill any remaining slots from the queue.
                    int filled = 0;
                    // After a Phase 1 break, the queue head is the card that just failed to fit,
                    // so this loop stops at once. It adds cards only when Phase 1 showed every
                    // saved card and slots remain.
                    while (true)
                    {
                        PendingToastData next;
                        lock (_toastLock)
                        {
                            if (_overflowQueue.Count == 0 || !HasRoomFor(_overflowQueue.Peek())) break;
                            next = _overflowQueue.Dequeue();
                        }
                        ShowToastDirectly(parentPanel, next, true);
                        filled++;
                    }
                    WriteDebug($"RESTORE Phase3: Filled {filled} from overflow. _activeToasts={_activeToasts.Count}, _overflowQueue={_overflowQueue.Count}");

                    UpdateOverflowPlaceholder(parentPanel);
                    // The immediate pass uses the estimated heights. The queued Render pass runs
                    // again after measurement, with the real heights.
                    RepositionAllToasts();
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(RepositionAllToasts, DispatcherPriority.Render);
                    WriteDebug($"=== RESTORE END === _activeToasts={_activeToasts.Count}, overflow={_overflowQueue.Count}, placeholder={(_overflowPlaceholder != null ? "YES" : "NO")}");

                    // Once layout has settled, top up any slots that opened in the meantime.
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            int before;
                            lock (_toastLock) { before = _activeToasts.Count; }
                            WriteDebug($"RESTORE DEFERRED: Pre-check _activeToasts={before}, overflow={_overflowQueue.Count}");

                            int topped = 0;
                            while (true)
                            {
                                PendingToastData next;
                                lock (_toastLock)
                                {
                                    if (_overflowQueue.Count == 0 || !HasRoomFor(_overflowQueue.Peek())) break;
                                    next = _overflowQueue.Dequeue();
                                }
                                ShowToastDirectly(parentPanel, next, true);
                                topped++;
                            }

                            int after;
                            lock (_toastLock) { after = _activeToasts.Count; }
                            WriteDebug($"RESTORE DEFERRED: Post-check _activeToasts={after}, filled={topped}, overflow={_overflowQueue.Count}");

                            if (topped > 0)
                            {
                                UpdateOverflowPlaceholder(parentPanel);
                                RepositionAllToasts();
                                SavePersistence();
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteDebug("RESTORE DEFERRED ERROR: " + ex.Message);
                        }
                    }, DispatcherPriority.Background);
                }
                catch (Exception ex)
                {
                    WriteDebug("RestorePersistedToasts failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Waits until every active card has raised Loaded, polling about every 16 ms and yielding
        /// at Loaded priority each round. The default 2000 ms allows at most 125 rounds. An empty
        /// stack passes at once. A final Render yield lets the last layout reach the screen, and
        /// any exception ends the wait quietly.
        /// </summary>
        public static async Task WaitForRestoredToastsLoadedAsync(int maxWaitMilliseconds = 2000)
        {
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null) return;

                int waited = 0;
                while (waited < maxWaitMilliseconds)
                {
                    bool allLoaded;
                    lock (_toastLock)
                    {
                        allLoaded = _activeToasts.TrueForAll(t => t.IsLoaded);
                    }
                    if (allLoaded) break;

                    // Awaiting an empty action at Loaded priority returns only after the
                    // dispatcher has processed its pending Loaded-priority work.
                    await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                    await Task.Delay(16);
                    waited += 16;
                }
                await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            }
            catch { }
        }

        // ----- Public entry points -----

        public static AchievementToast? ShowAchievementToast(Panel parentPanel, string icon, string name, string description, string rarityColor, int pointsAwarded = 0, int creditsAwarded = 0, string headerText = "ACHIEVEMENT UNLOCKED!", int xpAwarded = 0, string achievementKey = "", string iconKey = "", string thumbnailPath = "",
            string? header = null, string? iconImageSource = null, string? cover = null, string kind = "", string? rewardImagePath = null, string? accentColor = null, int autoDismissSeconds = 0)
        {
            // header and the three image names are other names of headerText and thumbnailPath.
            if (!string.IsNullOrEmpty(header)) headerText = header;
            // The first non-blank of iconImageSource, cover and rewardImagePath is used only when
            // thumbnailPath is blank. If all are blank, the thumbnail path becomes empty.
            if (string.IsNullOrWhiteSpace(thumbnailPath))
                thumbnailPath = new[] { iconImageSource, cover, rewardImagePath }.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)) ?? string.Empty;
            try
            {
                // During account restore, one-time celebrations are dropped with a null return. A
                // failure in the gate itself lets the toast through.
                if (Services.Core.AccountRestoreGate.ShouldSuppressOneTimeCelebrations()) return null;
            }
            catch { }

            // While another popup is busy or blocking, the call is retried later with the merged
            // headerText and thumbnailPath, and returns null now. A card created by the retry
            // cannot be returned to this caller.
            if (Services.Core.PopupTrafficController.IsBusy || Services.Core.PopupTrafficController.IsBlockerShowing)
            {
                Services.Core.PopupTrafficController.RunWhenClear(() => ShowAchievementToast(parentPanel, icon, name, description, rarityColor, pointsAwarded, creditsAwarded, headerText, xpAwarded, achievementKey, iconKey, thumbnailPath,
                    kind: kind, accentColor: accentColor, autoDismissSeconds: autoDismissSeconds));
                return null;
            }

            // Checked after the popup deferral, so a retried call re-checks the preference when it
            // finally runs.
            if (!AccountPreferences.AchievementToastsEnabled) return null;

            if (!string.IsNullOrEmpty(achievementKey))
            {
                try
                {
                    // The host's claimed check vetoes the toast, because a claimed achievement
                    // cannot be claimed again. An exception in that check lets the toast through.
                    if (IsAchievementAlreadyClaimed?.Invoke(achievementKey) == true)
                    {
                        WriteDebug("ShowAchievementToast: SUPPRESSED already-claimed achievement '" + achievementKey + "' (mission-critical: cannot be claimed again -> never toast)");
                        return null;
                    }
                }
                catch { }
            }

            // Builds the data on the UI thread. Kind is not set here, and KindLabel carries the
            // optional kind chip text.
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    WriteDebug($"ShowAchievementToast: name={name}, active={_activeToasts.Count}, overflow={_overflowQueue.Count}");
                    var data = new PendingToastData
                    {
                        Icon = icon,
                        Name = name,
                        Description = description,
                        RarityColor = rarityColor,
                        PointsAwarded = pointsAwarded,
                        CreditsAwarded = creditsAwarded,
                        XpAwarded = xpAwarded,
                        AchievementKey = achievementKey ?? string.Empty,
                        IconKey = iconKey ?? string.Empty,
                        HeaderText = headerText,
                        ThumbnailPath = thumbnailPath ?? string.Empty,
                        QueuedAt = DateTime.UtcNow,
                        Category = "Achievements",
                        KindLabel = kind ?? string.Empty,
                        AutoDismissSeconds = autoDismissSeconds
                    };
                    // A blank accent leaves the data's default accent in place.
                    if (!string.IsNullOrWhiteSpace(accentColor)) data.AccentColor = accentColor;
                    return PushToastData(parentPanel, data);
                }
                catch (Exception ex)
                {
                    WriteDebug("ShowAchievementToast failed: " + ex.Message + "\n" + ex.StackTrace);
                    return null;
                }
            });
        }

        /// <summary>
        /// Needs a caller-supplied panel. The click runs onClick and then closes the card. Kind
        /// "actionable" hides the share button but does not stop the auto-dismiss: a zero request
        /// gives the 5-second default.
        /// </summary>
        public static AchievementToast? ShowActionableToast(Panel parentPanel, string icon, string name, string description, string rarityColor, string headerText, Action onClick, string thumbnailPath = "", string iconKey = "", int autoDismissSeconds = 0, string category = "Reminders")
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    var data = new PendingToastData
                    {
                        Icon = icon,
                        Name = name,
                        Description = description,
                        RarityColor = rarityColor,
                        PointsAwarded = 0,
                        CreditsAwarded = 0,
                        XpAwarded = 0,
                        AchievementKey = string.Empty,
                        IconKey = iconKey ?? string.Empty,
                        HeaderText = headerText,
                        ThumbnailPath = thumbnailPath ?? string.Empty,
                        QueuedAt = DateTime.UtcNow,
                        ClickAction = onClick,
                        AutoDismissSeconds = autoDismissSeconds,
                        Kind = "actionable",
                        Category = category
                    };
                    return PushToastData(parentPanel, data);
                }
                catch (Exception ex)
                {
                    WriteDebug("ShowActionableToast failed: " + ex.Message);
                    return null;
                }
            });
        }

        /// <summary>
        /// The gates run in order: focus mute, category preference, then onboarding lock. A muted
        /// or disabled toast is dropped, while a locked push is retried whole when popups clear. A
        /// card that fits is shown and saved. Otherwise the data is queued, the placeholder is
        /// refreshed, the file is saved and the change event is raised. Every path except "shown"
        /// returns null.
        /// </summary>
        private static AchievementToast? PushToastData(Panel parentPanel, PendingToastData data)
        {
            if (GsFocusToastGate.IsMuted) return null;
            if (!ToastPreferences.IsEnabled(data.Category)) return null;

            // The deferred retry re-runs every gate, so a toast muted or disabled in the meantime
            // is dropped.
            if (IsOnboardingLocked())
            {
                Services.Core.PopupTrafficController.RunWhenClear(() => PushToastData(parentPanel, data));
                return null;
            }

            // The room check runs under the lock, but the lock is released before the UI work.
            // Another push on the same UI thread cannot interleave, because this method runs on
            // that thread.
            bool fits;
            lock (_toastLock)
            {
                fits = HasRoomFor(data);
            }

            if (fits)
            {
                var toast = ShowToastDirectly(parentPanel, data, false);
                SavePersistence();
                return toast;
            }

            lock (_toastLock)
            {
                _overflowQueue.Enqueue(data);
            }
            UpdateOverflowPlaceholder(parentPanel);
            SavePersistence();
            RaiseActiveToastsChanged();
            return null;
        }

        /// <summary>
        /// Kind "challenge" makes Claim All count this card as a challenge win, never as a
        /// claimable achievement. A blank kindLabel shows "Challenge" on the chip.
        /// </summary>
        public static AchievementToast? ShowChallengeToast(string name, string description, int pointsAwarded, int xpAwarded, string headerText = "CHALLENGE COMPLETE!", string thumbnailPath = "", string kindLabel = "")
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    var panel = (System.Windows.Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                    if (panel == null) return null;

                    var data = new PendingToastData
                    {
                        Icon = string.Empty,
                        Name = name,
                        Description = description,
                        RarityColor = "#22D3EE",
                        PointsAwarded = pointsAwarded,
                        CreditsAwarded = 0,
                        XpAwarded = xpAwarded,
                        AchievementKey = string.Empty,
                        IconKey = "CHALLENGE",
                        HeaderText = headerText,
                        KindLabel = string.IsNullOrWhiteSpace(kindLabel) ? "Challenge" : kindLabel,
                        ThumbnailPath = thumbnailPath ?? string.Empty,
                        QueuedAt = DateTime.UtcNow,
                        AccentColor = "#22D3EE",
                        BackgroundColor = "#08171A",
                        BorderColor = "#0E3A42",
                        IconCornerRadius = 10,
                        Kind = "challenge",
                        Category = "Challenges"
                    };
                    return PushToastData(panel, data);
                }
                catch (Exception ex)
                {
                    WriteDebug("ShowChallengeToast failed: " + ex.Message);
                    return null;
                }
            });
        }

        /// <summary>
        /// Uses the same chrome and kind as a challenge card but sets no KindLabel, so a goal card
        /// shows only its reward chips.
        /// </summary>
        public static AchievementToast? ShowGoalToast(string name, string description, int creditsAwarded, int pointsAwarded, int xpAwarded, string headerText = "GOAL COMPLETE!", string thumbnailPath = "")
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    var panel = (System.Windows.Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                    if (panel == null) return null;

                    var data = new PendingToastData
                    {
                        Icon = string.Empty,
                        Name = name,
                        Description = description,
                        RarityColor = "#22D3EE",
                        PointsAwarded = pointsAwarded,
                        CreditsAwarded = creditsAwarded,
                        XpAwarded = xpAwarded,
                        AchievementKey = string.Empty,
                        IconKey = "CHALLENGE",
                        HeaderText = headerText,
                        ThumbnailPath = thumbnailPath ?? string.Empty,
                        QueuedAt = DateTime.UtcNow,
                        AccentColor = "#22D3EE",
                        BackgroundColor = "#08171A",
                        BorderColor = "#0E3A42",
                        IconCornerRadius = 10,
                        Kind = "challenge",
                        Category = "Challenges"
                    };
                    return PushToastData(panel, data);
                }
                catch (Exception ex)
                {
                    WriteDebug("ShowGoalToast failed: " + ex.Message);
                    return null;
                }
            });
        }

        /// <summary>
        /// Kind "recap" hides the share button. With no rewards and no KindLabel, the reward row
        /// stays collapsed. A null onClick means a click only closes the card.
        /// </summary>
        public static AchievementToast? ShowRecapToast(string name, string description, string headerText, string thumbnailPath = "", Action? onClick = null, string category = "Recaps")
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    var panel = (System.Windows.Application.Current.MainWindow as MainWindow)?.MainContentGrid;
                    if (panel == null) return null;

                    var data = new PendingToastData
                    {
                        Icon = string.Empty,
                        Name = name,
                        Description = description,
                        RarityColor = "#9AA7B5",
                        PointsAwarded = 0,
                        CreditsAwarded = 0,
                        XpAwarded = 0,
                        AchievementKey = string.Empty,
                        IconKey = "CALENDAR",
                        HeaderText = headerText,
                        ThumbnailPath = thumbnailPath ?? string.Empty,
                        QueuedAt = DateTime.UtcNow,
                        AccentColor = "#9AA7B5",
                        BackgroundColor = "#12161B",
                        BorderColor = "#2A323C",
                        IconCornerRadius = 24,
                        Kind = "recap",
                        Category = category,
                        ClickAction = onClick
                    };
                    return PushToastData(panel, data);
                }
                catch (Exception ex)
                {
                    WriteDebug("ShowRecapToast failed: " + ex.Message);
                    return null;
                }
            });
        }

        /// <summary>
        /// These wrappers differ only in the icon glyph and rarity color they pass. They keep the
        /// default header and give no XP.
        /// </summary>
        public static AchievementToast? ShowCommonAchievement(Panel parentPanel, string name, string description, int pointsAwarded, int creditsAwarded)
            => ShowAchievementToast(parentPanel, "🏆", name, description, "#6A6A6A", pointsAwarded, creditsAwarded);

        public static AchievementToast? ShowUncommonAchievement(Panel parentPanel, string name, string description, int pointsAwarded, int creditsAwarded)
            => ShowAchievementToast(parentPanel, "🎮", name, description, "#2D8A2D", pointsAwarded, creditsAwarded);

        public static AchievementToast? ShowRareAchievement(Panel parentPanel, string name, string description, int pointsAwarded, int creditsAwarded)
            => ShowAchievementToast(parentPanel, "⭐", name, description, "#1E6BB0", pointsAwarded, creditsAwarded);

        public static AchievementToast? ShowEpicAchievement(Panel parentPanel, string name, string description, int pointsAwarded, int creditsAwarded)
            => ShowAchievementToast(parentPanel, "📚", name, description, "#7B2FBE", pointsAwarded, creditsAwarded);

        public static AchievementToast? ShowLegendaryAchievement(Panel parentPanel, string name, string description, int pointsAwarded, int creditsAwarded)
            => ShowAchievementToast(parentPanel, "🔥", name, description, "#C9A84C", pointsAwarded, creditsAwarded);

        /// <summary>
        /// Same as the wrappers above, but passes a custom header in place of the default.
        /// </summary>
        public static AchievementToast? ShowPrestigeToast(Panel parentPanel, string name, string description, int pointsAwarded, int creditsAwarded)
            => ShowAchievementToast(parentPanel, "🏆", name, description, "#FFC400", pointsAwarded, creditsAwarded, "PRESTIGE!");

        // ----- Helpers -----

        private static void WriteDebug(string message)
        {
        }

        /// <summary>
        /// When the service is not registered or throws, toasts are treated as unlocked and shown.
        /// </summary>
        private static bool IsOnboardingLocked()
        {
            try
            {
                return App.Services?.GetService<Services.Core.OnboardingLockService>()?.IsLocked ?? false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks the string up through the localization indexer. Null returns an empty string, and
        /// an empty string is returned unchanged.
        /// </summary>
        private static string L(string? s)
            => !string.IsNullOrEmpty(s) ? LocalizationManager.Instance[s] : s ?? string.Empty;

        /// <summary>
        /// Key-based lookup, used for share subtitles.
        /// </summary>
        internal static string Tr(string key) => LocalizationManager.Tr(key);

        /// <summary>
        /// Counts and aggregated rewards across the toast stack, used by Claim All.
        /// </summary>
        public sealed record ClaimAllSnapshot(
            int ClaimableAchievements,
            int Challenges,
            int Other,
            long TotalCr,
            long TotalGs,
            long TotalXp,
            IReadOnlyList<string> ClaimableKeys);
    }
}
