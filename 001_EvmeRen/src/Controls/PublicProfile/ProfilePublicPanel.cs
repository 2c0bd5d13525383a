using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using EvmeRen.ViewModels.Pages;
using EvmeRen.Models.Profile;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using EvmeRen.Helpers.Profile;
using EvmeRen.Services.Server;
using EvmeRen.Helpers.Rig;
using EvmeRen.Models.Social;
using EvmeRen.Helpers.Social;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Social;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers;

namespace EvmeRen.Controls.PublicProfile;

/// <summary>
/// One panel of a shared profile page.
///
/// Everything it shows comes off the player profile and the design the owner
/// authored, so the page reads the way they laid it out.
/// </summary>
public sealed class ProfilePublicPanel : UserControl
{
    /// <summary>
    /// The activity cells and legend swatches are 9px squares with 2px gaps.
    /// </summary>
    private const double CellSize = 9, CellGap = 2;
        
    /// <summary>
    /// The font and colours every panel shares.
    /// </summary>
    private static readonly FontFamily Ui = new("Segoe UI");
    /// <summary>
    /// All of these brushes are frozen. A frozen brush is read-only and can be shared across panels
    /// and threads.
    /// </summary>
    private static readonly Brush Bright = Frozen(237, 237, 237);
    private static readonly Brush Muted = Frozen(0xA6, 0xA6, 0xA6);
    private static readonly Brush Gold = Frozen(201, 162, 39);
    private static readonly Brush Plate = Frozen(17, 17, 22);
    private static readonly Brush Edge = Frozen(38, 38, 47);
    /// <summary>Rows within a panel card alternate in this tint, so a long list stays readable.</summary>
    private static readonly Brush Stripe = Frozen(21, 21, 27);
    /// <summary>
    /// Low to high, a flat tint per activity level.
    /// </summary>
    private static readonly Brush[] Steps =
    [
        Frozen(22, 22, 28), Frozen(0x0E, 0x3A, 0x1E), Frozen(0x15, 0x66, 0x2F),
        Frozen(0x1F, 0xA3, 0x48), Frozen(0x00, 0xC8, 0x53),
    ];
    private readonly ProfilePanelKind _kind;
    private readonly EvmeRen.ViewModels.Pages.PublicProfile _player;
    private readonly PublicProfileCustomization _design;
    private readonly string _note;
    private readonly bool _visitorView, _isSelf;

    /// <summary>
    /// The heading's text block, so a language switch can restate it without rebuilding
    /// the panel.
    /// </summary>
    private TextBlock _headingText;

    private const string MasteryBoardRankGroup = "ProfileMasteryBoardRank";
    private const string MasteryBoardValueGroup = "ProfileMasteryBoardValue";

    /// <summary>
    /// The board the rank plate under the RIG panel looks this player up on.
    /// </summary>
    private const string BestRigBoardKey = "best_rig";

    /// <summary>
    /// How deep the best_rig board is pulled to find this player's place.
    /// </summary>
    private const int BestRigLookupDepth = 500;

    /// <summary>
    /// Re-reads the rank while the page is in front, so idling on a visited profile never
    /// shows a figure from when the page opened (see <see cref="StartRigStandingWatch"/>).
    /// </summary>
    private static readonly TimeSpan RigStandingRefresh = TimeSpan.FromSeconds(20);

    private DispatcherTimer? _rigStandingTimer;
    private Border? _rigPlate;
    private TextBlock? _rigRankText;
    private TextBlock? _rigScoreText;
    private RigMedalParts? _rigMedalParts;
    private LeaderboardRow? _lastRigStandingRow;
    /// <summary>
    /// This cache is static and so shared by every panel. It holds the first galaxy brush read from
    /// application resources.
    /// </summary>
    private static Brush? _galaxyPlateBackgroundCache;

    private const string MasteryRankSharedSizeGroup = "ProfileMasteryRank";
    private const string MasteryRankNameSharedSizeGroup = "ProfileMasteryRankName";
    private const string MasteryRowLabelSharedSizeGroup = "ProfileMasteryRowLabel";

    // Deep tints and glows for the three metals. The plate backgrounds and shadow
    // glows are derived from the deep stops so they read as the same hue family.
    private static readonly Color GoldDeepTintColor = Color.FromRgb(0x1A, 0x12, 0x06);
    private static readonly Color SilverDeepTintColor = Color.FromRgb(0x14, 0x16, 0x1A);
    private static readonly Color BronzeDeepTintColor = Color.FromRgb(0x1A, 0x11, 0x08);
    private static readonly Color GoldGlowColor = Color.FromRgb(201, 162, 39);
    private static readonly Color SilverGlowColor = Color.FromRgb(0xAE, 0xB6, 0xC0);
    private static readonly Color BronzeGlowColor = Color.FromRgb(0xB8, 0x7A, 0x3E);

    // Diagonal metal gradients used for the badge chip, the plate border and the big
    // rank number.
    private static readonly Brush GoldMetal = BuildMetal(
            Color.FromRgb(0x6B, 0x4F, 0x12),
            Color.FromRgb(0xC9, 0xA2, 0x27),
            Color.FromRgb(0xF5, 0xDC, 0x7F));
    private static readonly Brush SilverMetal = BuildMetal(
        Color.FromRgb(0x5A, 0x5F, 0x66),
        Color.FromRgb(0xA8, 0xAE, 0xB6),
        Color.FromRgb(0xE8, 0xEC, 0xF0));
    private static readonly Brush BronzeMetal = BuildMetal(
        Color.FromRgb(0x5A, 0x33, 0x16),
        Color.FromRgb(0xA9, 0x6A, 0x34),
        Color.FromRgb(0xD8, 0x9A, 0x5E));

    private static readonly Brush GoldDeepTint = FrozenColor(GoldDeepTintColor);
    private static readonly Brush SilverDeepTint = FrozenColor(SilverDeepTintColor);
    private static readonly Brush BronzeDeepTint = FrozenColor(BronzeDeepTintColor);

    // The ink the trophy plaque is stamped in, per metal.
    private static readonly Brush GoldStampedInk = Frozen(0x2A, 0x1C, 0x05);
    private static readonly Brush SilverStampedInk = Frozen(0x22, 0x26, 0x2B);
    private static readonly Brush BronzeStampedInk = Frozen(0x2A, 0x16, 0x08);
    private static readonly Effect GoldShadow = BuildShadow(GoldGlowColor);
    private static readonly Effect SilverShadow = BuildShadow(SilverGlowColor);
    private static readonly Effect BronzeShadow = BuildShadow(BronzeGlowColor);
    private static readonly Brush SilverPlateBackground = BuildPlateGradient(SilverDeepTintColor);
    private static readonly Brush BronzePlateBackground = BuildPlateGradient(BronzeDeepTintColor);
    private static readonly Brush ScrimBrush = FrozenArgb(0x66, 0x06, 0x04, 0x09);

    /// <summary>
    /// Horizontal gradients used by the trophy paths: five stops per metal for a bright
    /// streak across the middle. The rim takes the same stops darkened to 0.72.
    /// </summary>
    private static readonly double[] TrophyStopOffsets = [0.0, 0.28, 0.46, 0.68, 1.0];
    private static readonly Color[] GoldTrophyStops =
    [
        Color.FromRgb(0x5A, 0x40, 0x0E),
        Color.FromRgb(0xC9, 0xA2, 0x27),
        Color.FromRgb(0xF7, 0xE9, 0xB0),
        Color.FromRgb(0xC9, 0xA2, 0x27),
        Color.FromRgb(0x6B, 0x4F, 0x12),
    ];
    private static readonly Color[] SilverTrophyStops =
    [
        Color.FromRgb(0x4A, 0x4F, 0x56),
        Color.FromRgb(0xA8, 0xAE, 0xB6),
        Color.FromRgb(0xF4, 0xF7, 0xFA),
        Color.FromRgb(0xA8, 0xAE, 0xB6),
        Color.FromRgb(0x5A, 0x5F, 0x66),
    ];
    private static readonly Color[] BronzeTrophyStops =
    [
        Color.FromRgb(0x4A, 0x2A, 0x12),
        Color.FromRgb(0xA9, 0x6A, 0x34),
        Color.FromRgb(0xE3, 0xAF, 0x77),
        Color.FromRgb(0xA9, 0x6A, 0x34),
        Color.FromRgb(0x5A, 0x33, 0x16),
    ];

    private static readonly Brush TrophyGoldMain = BuildTrophyGradient(GoldTrophyStops, 1.0);
    private static readonly Brush TrophySilverMain = BuildTrophyGradient(SilverTrophyStops, 1.0);
    private static readonly Brush TrophyBronzeMain = BuildTrophyGradient(BronzeTrophyStops, 1.0);
    private static readonly Brush TrophyGoldRim = BuildTrophyGradient(GoldTrophyStops, 0.72);
    private static readonly Brush TrophySilverRim = BuildTrophyGradient(SilverTrophyStops, 0.72);
    private static readonly Brush TrophyBronzeRim = BuildTrophyGradient(BronzeTrophyStops, 0.72);
    // Dark solid outlines, one per metal.
    private static readonly Brush TrophyGoldOutline = FrozenTrophySolid(58, 42, 8);
    private static readonly Brush TrophySilverOutline = FrozenTrophySolid(46, 50, 55);
    private static readonly Brush TrophyBronzeOutline = FrozenTrophySolid(58, 32, 16);

    private readonly List<Action> _languageRepaintHooks = new();

    public ProfilePublicPanel(
            ProfilePanelKind kind,
            EvmeRen.ViewModels.Pages.PublicProfile player,
            PublicProfileCustomization design,
            string? unavailableNote = null,
            bool visitorView = false,
            bool isSelf = false)
    {
        _kind = kind;
        _player = player;
        _design = design;
        // A note that is not blank replaces every panel's body with that note.
        _note = unavailableNote;
        _visitorView = visitorView;
        _isSelf = isSelf;
        Rebuild();

        // A live language switch restates the panel.
        LocalizationRefresh.OnLanguageChanged(this, RepaintForLanguageChange);
    }

    private static string Tr(string key) => LocalizationManager.Tr(key);

    /// <summary>
    /// Restates the panel in the language now in play. A rig or videos panel that shows
    /// content holds live state (a standing lookup, a playing video), so it only restates
    /// its heading and its own texts; every other panel is rebuilt.
    /// </summary>
    private void RepaintForLanguageChange()
    {
        // The panel shows content under the same conditions BuildBody uses: no note, a loaded
        // player, not opted out and not restricted. When any of these fail, the panel only shows a
        // note, and a full rebuild is cheap and correct.
        bool showsContent = string.IsNullOrWhiteSpace(_note) && _player is not null
            && !_player.OptedOut && !_player.Restricted;
        // Only these two kinds hold live state: the standing lookup and its timer, or an inline
        // player. Rebuilding them would drop a playing video and start a second standing load.
        bool liveSurface = _kind is ProfilePanelKind.Battlestation or ProfilePanelKind.Embeds;
        if (!showsContent || !liveSurface)
        {
            Rebuild();
            return;
        }

        if (_headingText is not null)
        {
            _headingText.Text = Heading(_kind);
        }
        // These hooks are the per-surface texts gathered during the last Rebuild. Rebuild clears
        // them first, so a hook never points at a control that has been thrown away.
        foreach (var hook in _languageRepaintHooks)
        {
            // The catch is per hook, so one failing hook cannot stop the remaining surfaces from
            // repainting.
            try { hook(); } catch { /* one surface's repaint must not block the rest */ }
        }
    }

    private void Rebuild()
    {
        // Cleared before building so that hooks from the previous tree do not pile up. Otherwise a
        // language switch would repaint detached controls.
        _languageRepaintHooks.Clear();

        // The bio sits above the first visible panel this profile shows.
        bool showBio = _player is not null && !_player.OptedOut && !_player.Restricted
            && string.IsNullOrWhiteSpace(_note)
            && !string.IsNullOrWhiteSpace(_player.Bio)
            && IsFirstVisibleRenderedPanel();

        // The body row takes the rest of the height the host gave the panel.
        var layout = new Grid();
        // With the bio shown the rows are bio, header and body. Without it they are header and
        // body, so the row indexes below move down by one.
        if (showBio)
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star row gives the body the rest of the height. It is what lets a single video card
        // fill the panel.
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        int bioRow = showBio ? 0 : 0, headerRow = showBio ? 1 : 0, bodyRow = showBio ? 2 : 1;

        if (showBio)
        {
            var bio = BuildBioSection(_player!.Bio);
            Grid.SetRow(bio, bioRow);
            layout.Children.Add(bio);
        }

        var header = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var heading = new TextBlock { Text = Heading(_kind) };
        ApplyStyle(heading, "ProfileSectionHead");
        Grid.SetColumn(heading, 0);
        header.Children.Add(heading);
        _headingText = heading;

        // The rig and the videos each carry a like, so a visitor can
        // say something about the surface, not just read it.
        if (_visitorView && _player is not null && !_player.OptedOut && !_player.Restricted
            && (_kind == ProfilePanelKind.Battlestation
                || _kind == ProfilePanelKind.Embeds && (_design.Embeds?.Count ?? 0) > 0))
        {
            var likeTarget = _kind == ProfilePanelKind.Embeds
                ? ProfileLikeTarget.Video : ProfileLikeTarget.Rig;
            var like = BuildLikeButton(_player, likeTarget);
            Grid.SetColumn(like, 1);
            like.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            like.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // The button sits slightly lower than the small heading
            // text next to it, so the two read as one line.
            like.Margin = new Thickness(0, 3, 0, 0);
            header.Children.Add(like);
        }

        Grid.SetRow(header, headerRow);
        layout.Children.Add(header);

        var content = new ScrollViewer
        {
            Content = BuildBody(),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Background = Brushes.Transparent,
        };
        // Lets wheel input pass through to the outer page when this scroller has nothing left to
        // scroll.
        BubbleScrollBehavior.SetBubble(content, true);
        // A lone video card is the whole panel, so it fills the card area rather
        // than scrolling.
        if (_kind == ProfilePanelKind.Embeds && (_design.Embeds?.Count ?? 0) == 1)
        {
            content.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        }
        Grid.SetRow(content, bodyRow);

        layout.Children.Add(content);
        Content = layout;
    }

    /// <summary>
    /// True when this panel is the first visible one in the owner's order, not counting
    /// the identity panel.
    /// </summary>
    private bool IsFirstVisibleRenderedPanel()
    {
        foreach (var kind in _design.PanelOrder)
        {
            if (kind == ProfilePanelKind.Identity)
                continue;
            if (!_design.IsPanelVisible(kind))
                continue;
            // Only the first panel in the owner's order counts, after skipping the identity panel
            // and hidden ones. It answers true only when that panel is this one.
            return kind == _kind;
        }
        // Reached when no panel besides identity is visible. The bio then lands on the identity
        // panel, when this panel is the identity panel.
        return _kind == ProfilePanelKind.Identity;
    }

    private FrameworkElement BuildBioSection(string bio)
    {
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var heading = new TextBlock { Text = Tr("BIO") };
        ApplyStyle(heading, "ProfileSectionHead");
        Grid.SetColumn(heading, 0);
        header.Children.Add(heading);

        if (_visitorView && !_isSelf && _player is not null)
        {
            var flag = BuildReportFlag(Tr("Profile bio"), bio);
            Grid.SetColumn(flag, 1);
            header.Children.Add(flag);
        }

        var text = new TextBlock
        {
            Text = bio, TextWrapping = TextWrapping.Wrap,
            FontFamily = Ui, FontSize = 15, Foreground = Bright,
            Margin = new Thickness(0, 10, 0, 0),
        };

        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
        stack.Children.Add(header);
        stack.Children.Add(text);
        stack.Children.Add(new Border
        {
            Height = 1,
            Background = Edge,
            Margin = new Thickness(0, 14, 0, 0),
        });

        if (_visitorView && !_isSelf && _player is not null)
            stack.ContextMenu = BuildReportMenu(Tr("Profile bio"), bio);
        return stack;
    }

    private static string Heading(ProfilePanelKind kind) => kind switch
    {
        ProfilePanelKind.Battlestation => LocalizationManager.Tr("RIG"),
        ProfilePanelKind.Mastery => LocalizationManager.Tr("GLOBAL MASTERY"),
        ProfilePanelKind.HallOfFame => LocalizationManager.Tr("HALL OF FAME"),
        ProfilePanelKind.Spotlight => LocalizationManager.Tr("SPOTLIGHT"),
        ProfilePanelKind.Links => LocalizationManager.Tr("FIND ME AT"),
        ProfilePanelKind.Embeds => LocalizationManager.Tr("VIDEOS"),
        _ => LocalizationManager.Tr("ACTIVITY"),
    };

    private FrameworkElement BuildBody()
    {
        if (!string.IsNullOrWhiteSpace(_note))
            return Note(_note);
        if (_player is null)
            return Note(LocalizationManager.Tr("This profile could not be loaded."));
        if (_player.OptedOut)
            return Note(LocalizationManager.Tr("This player keeps their profile private."));
        if (_player.Restricted)
        {
            // Only the exact "friends_only" reason, in any case, gets the friends note. Every
            // other restriction reads as fully private.
            return Note(string.Equals(_player.RestrictedReason, "friends_only",
                StringComparison.OrdinalIgnoreCase)
                ? LocalizationManager.Tr("This player only shares their profile with friends. Add them to see more.")
                : LocalizationManager.Tr("This player has set their profile to private. Only their name and picture are shown here."));
        }

        return _kind switch
        {
            ProfilePanelKind.Mastery => BuildMastery(),
            ProfilePanelKind.HallOfFame => BuildHallOfFame(),
            ProfilePanelKind.Battlestation => BuildRig(),
            ProfilePanelKind.Spotlight => BuildSpotlight(),
            ProfilePanelKind.Links => BuildLinks(),
            ProfilePanelKind.Embeds => BuildVideos(),
            // The identity panel is the chrome above the cards, so its slot
            // carries only a note.
            ProfilePanelKind.Identity =>
                Note(LocalizationManager.Tr("This player keeps the rest of their profile to themselves.")),
            _ => BuildActivity(),
        };
    }

    private FrameworkElement BuildActivity()
    {
        if (!_design.ShareActivity)
            return Note(Tr("This player keeps their play history to themselves."));
        // A digest that cannot be read shows the not-shared note rather than an empty grid.
        if (!ProfileActivityDigest.TryRead(_design.ActivityDigest, out var start, out var levels))
            return Note(Tr("This player has not shared their play history."));

        var stack = new StackPanel();
        stack.Children.Add(BuildActivitySummary(levels));
        stack.Children.Add(BuildActivityGrid(start, levels));
        stack.Children.Add(BuildActivityLegend());
        return stack;
    }

    /// <summary>
    /// The count of days played over the shared range, with the range beside it.
    /// </summary>
    private FrameworkElement BuildActivitySummary(int[] levels)
    {
        int daysPlayed = 0;
        foreach (int level in levels)
        {
            // Any positive level counts as a day played, whatever its strength.
            if (level > 0)
                daysPlayed++;
        }

        int months = _design.ActivityRangeMonths;
        // Any stored month count maps onto one of three labels. For example, 4 or 5 months reads
        // as "Last 6 months", and anything above 6 reads as "Last 12 months".
        string range = months <= 3 ? Tr("Last 3 months")
            : months <= 6 ? Tr("Last 6 months")
            : Tr("Last 12 months");

        var count = new TextBlock
        {
            Text = daysPlayed.ToString("N0", Culture), FontFamily = Ui, FontSize = 31.5,
            FontWeight = FontWeights.Bold, Foreground = Bright,
        };
        var caption = new TextBlock
        {
            Text = Tr("DAYS PLAYED"), FontFamily = Ui, FontSize = 13,
            FontWeight = FontWeights.Bold, Foreground = Muted, Margin = new Thickness(0, 3, 0, 0),
        };
        var left = new StackPanel();
        left.Children.Add(count);
        left.Children.Add(caption);
        Grid.SetColumn(left, 0);

        var rangeText = new TextBlock
        {
            Text = range, FontFamily = Ui, FontSize = 14, Foreground = Muted,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
        };
        Grid.SetColumn(rangeText, 1);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(left);
        grid.Children.Add(rangeText);

        return new Border
        {
            Background = Plate,
            BorderBrush = Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 11),
            Margin = new Thickness(0, 0, 0, 12),
            Child = grid,
        };
    }

    /// <summary>
    /// One square per day, a column per week, scrolled to the most recent end.
    /// </summary>
    private static FrameworkElement BuildActivityGrid(DateTime start, int[] levels)
    {
        var weeks = new StackPanel { Orientation = Orientation.Horizontal };
        StackPanel? week = null;
        // Days are placed in order from start, seven to a column. The first column begins on
        // whatever weekday start falls on, and a final short column holds the leftover days.
        for (int i = 0; i < levels.Length; i++)
        {
            if (i % 7 == 0)
            {
                week = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(0, 0, CellGap, 0),
                };
                weeks.Children.Add(week);
            }

            int level = levels[i];
            // Levels outside 0..4 are clamped to the nearest step, so a digest with a larger scale
            // still draws. For example, a level of 9 draws as the brightest tint.
            if (level < 0) level = 0;
            if (level >= Steps.Length) level = Steps.Length - 1;
            DateTime day = start.AddDays(i);

            week!.Children.Add(new Rectangle
            {
                Width = CellSize,
                Height = CellSize,
                RadiusX = 2,
                RadiusY = 2,
                Margin = new Thickness(0, 0, 0, CellGap),
                Fill = Steps[level],
                ToolTip = DateDisplayHelper.Date(day),
            });
        }

        var scroller = new ScrollViewer
        {
            Content = weeks,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Background = Brushes.Transparent,
        };
        scroller.Loaded += (_, _) =>
        {
            try
            {
                // Deferred to Loaded because the scroller has no extent before layout. An earlier
                // call would leave the grid at its oldest week.
                scroller.ScrollToRightEnd();
            }
            catch
            {
                // The grid still shows from its start.
            }
        };
        BubbleScrollBehavior.SetBubble(scroller, true);
        return scroller;
    }

    private static FrameworkElement BuildActivityLegend()
    {
        var legend = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 11, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        legend.Children.Add(new TextBlock
        {
            Text = Tr("Quiet"), FontFamily = Ui, FontSize = 12.5, Foreground = Muted,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });
        foreach (var step in Steps)
        {
            legend.Children.Add(new Rectangle
            {
                Width = CellSize,
                Height = CellSize,
                RadiusX = 2,
                RadiusY = 2,
                Fill = step,
                Margin = new Thickness(0, 0, CellGap, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
        }
        legend.Children.Add(new TextBlock
        {
            Text = Tr("Busy"), FontFamily = Ui, FontSize = 12.5, Foreground = Muted,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        });
        return legend;
    }

    /// <summary>
    /// The heart button that sits with a profile surface's heading, for the rig or
    /// for the videos.
    /// </summary>
    private FrameworkElement BuildLikeButton(EvmeRen.ViewModels.Pages.PublicProfile player, ProfileLikeTarget target)
    {
        var button = new ProfileLikeButton
        {
            Target = target,
            Count = target == ProfileLikeTarget.Video ? player.VideoLikeCount : player.RigLikeCount,
            LikedByMe = target == ProfileLikeTarget.Video ? player.VideoLikedByMe : player.RigLikedByMe,
        };

        // Computing VideoLikePlatformToken() once, outside the closure, since the value
        // does not depend on the click.
        string? videoPlatform = target == ProfileLikeTarget.Video ? VideoLikePlatformToken() : null;

        // The button's Count is raised by one before the server answers. SendLikeAsync later
        // overwrites it with the server's figure when the call succeeds.
        button.LikeRequested += () =>
        {
            try
            {
                // Optimistic: shows the heart filled and the count one higher
                // before the server answers, so the click never waits on the
                // network.
                button.LikedByMe = true;
                button.Count += 1;

                // Tells the sender the like went out.
                if (target == ProfileLikeTarget.Video)
                {
                    AchievementToast.ShowVideoLikeSentToast(
                        player.DisplayName, player.AvatarPath, videoPlatform);
                }
                else
                {
                    AchievementToast.ShowProfileLikeSentToast(
                        player.DisplayName, player.AvatarPath);
                }

                // This is fire and forget. The discard keeps the click from waiting, and
                // SendLikeAsync swallows its own failures.
                _ = SendLikeAsync(player.PublicId, button, target, videoPlatform);
            }
            catch
            {
                // The like is cosmetic; a failure leaves the button as it is.
            }
        };

        return button;
    }

    private static async Task SendLikeAsync(
        string publicId, ProfileLikeButton button, ProfileLikeTarget target,
        string? videoPlatform)
    {
        try
        {
            // The client is resolved on each send. With no service container or no registered
            // client, the like only stays local.
            var client = App.Services?.GetService(typeof(PublicProfileClient)) as PublicProfileClient;
            if (client is null)
            {
                return;
            }

            // The platform rides along for videos.
            var (ok, count, liked) = await client.LikeAsync(
                publicId, target == ProfileLikeTarget.Video ? "video" : "rig",
                videoPlatform);

            // A failure keeps the optimistic state.
            if (!ok)
            {
                return;
            }

            // Swap the optimistic count back to the authoritative one.
            button.Count = count;
            button.LikedByMe = liked;
        }
        catch
        {
            // Swallow any send failure.
        }
    }

    /// <summary>
    /// The platform token for the videos a profile shares. A single platform across
    /// every card stands; a mix, or no cards, reads as other.
    /// </summary>
    private string VideoLikePlatformToken()
    {
        var embeds = _design.Embeds;
        if (embeds is null || embeds.Count == 0)
        {
            return "other";
        }

        string? token = null;
        // The first card that is not YouTube or Twitch decides "other". So does any second
        // platform that differs from the first. For example, YouTube plus YouTube gives "youtube",
        // while YouTube plus Twitch gives "other".
        foreach (var embed in embeds)
        {
            string value = embed.Kind switch
            {
                ProfileEmbedKind.YouTube => "youtube",
                ProfileEmbedKind.Twitch => "twitch",
                _ => "other",
            };
            if (value == "other")
            {
                return "other";
            }
            if (token is null)
            {
                token = value;
            }
            else if (token != value)
            {
                return "other";
            }
        }

        // The list is non-empty here, so token is set. The fallback only guards the nullable type.
        return token ?? "other";
    }

    private FrameworkElement BuildHallOfFame()
    {
        var legacy = _player.Legacy;
        if (legacy is null || legacy.Count == 0)
            return Note(LocalizationManager.Tr("No leaderboard awards yet."));

        var stack = new StackPanel();
        foreach (var a in legacy)
        {
            var title = new TextBlock
            {
                Text = a.Title, FontFamily = Ui, FontSize = 15.5,
                FontWeight = FontWeights.SemiBold, Foreground = Bright,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            // A peak of zero or below shows no figure. The award then carries only "Still
            // holding", or no second line at all.
            string minor = a.PeakValue > 0 ? a.PeakValue.ToString("N0", Culture) : string.Empty;
            if (a.StillHolding)
            {
                minor = string.IsNullOrEmpty(minor)
                    ? LocalizationManager.Tr("Still holding")
                    : $"{minor}  ·  {LocalizationManager.Tr("Still holding")}";
            }

            var body = new StackPanel { Margin = new Thickness(0, 0, 0, 11) };
            body.Children.Add(title);
            if (!string.IsNullOrEmpty(minor))
                body.Children.Add(new TextBlock
                {
                    Text = minor, FontFamily = Ui, FontSize = 14.5,
                    Foreground = Gold, Margin = new Thickness(0, 3, 0, 0),
                });

            stack.Children.Add(new Border
            {
                Background = Plate,
                BorderBrush = Edge,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(11, 9, 11, 9),
                Margin = new Thickness(0, 0, 0, 8),
                Child = body,
            });
        }
        return stack;
    }

    private FrameworkElement BuildLinks()
    {
        var links = _design.Links;
        if (links is null || links.Count == 0)
            return Note(LocalizationManager.Tr("This player has not shared any links."));

        var stack = new StackPanel();
        foreach (var link in links)
        {
            stack.Children.Add(BuildLinkRow(link));
        }
        return stack;
    }

    /// <summary>
    /// The mark a social link wears, keyed off its kind. Where no brand artwork holds, a
    /// drawn mark or the link's lettermark stands in, so the colour still carries. Built
    /// afresh rather than shared, since a control cannot sit in two places at once.
    /// </summary>
    private static UIElement BuildLinkMark(ProfileLink link, Brush accent)
    {
        string? asset = link.Kind switch
        {
            ProfileLinkKind.Steam => "pack://application:,,,/img/steam_square.png",
            ProfileLinkKind.Discord => "pack://application:,,,/img/discord_logo.png",
            _ => null,
        };

        if (asset is not null)
        {
            // When the packed image cannot be resolved, the Steam and Discord kinds fall through
            // to the lettermark, since neither has a drawn mark.
            var mark = EvmeRen.Helpers.Imaging.PlatformMarkImage.Resolve(asset, 0);
            if (mark is not null)
            {
                return new Image
                {
                    Source = mark,
                    Stretch = Stretch.Uniform,
                    Width = 27,
                    Height = 27,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
            }
        }

        if (link.Kind == ProfileLinkKind.YouTube)
        {
            // A red rounded rectangle with a white triangle, built from shapes so
            // it scales with the row.
            var box = new Border
            {
                Width = 30,
                Height = 21,
                CornerRadius = new CornerRadius(6),
                Background = Frozen(255, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new Path
                {
                    Data = Geometry.Parse("M 0,0 L 9,5.5 L 0,11 Z"),
                    Fill = Frozen(255, 255, 255),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(2, 0, 0, 0),
                },
            };
            return box;
        }

        if (link.Kind == ProfileLinkKind.Twitch)
        {
            // A speech bubble in one path, scaled up from its 24px box.
            var glyph = new Viewbox
            {
                Width = 26,
                Height = 26,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new Path
                {
                    Data = Geometry.Parse(
                        "M4.265 3L2 6.236v11.53h3.735V21l3.235-3.235h2.647L18.765 12V3H4.265z " +
                        "M16.765 11.47l-2.647 2.648h-2.647L9.118 16.47v-2.353H6.47V4.765h10.294v6.706z " +
                        "M13.235 7.118h1.765v4.235h-1.765z " +
                        "M8.47 7.118h1.766v4.235H8.47z"),
                    Fill = accent,
                },
            };
            return glyph;
        }

        // Any other web address wears its own first letter, on the row's accent.
        return new TextBlock
        {
            Text = link.Initial,
            FontFamily = Ui,
            FontSize = link.Initial.Length > 2 ? 14 : 17.5,
            FontWeight = FontWeights.Bold,
            Foreground = accent,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
    }

    private FrameworkElement BuildLinkRow(ProfileLink link)
    {
        // ParseBrush always returns a SolidColorBrush, either a parsed colour or Muted. That is
        // what makes the cast below succeed.
        var accent = ParseBrush(link.AccentHex);

        // The same accent at low strength, so each badge sits in its own colour.
        var acc = ((SolidColorBrush)accent).Color;
        // Alpha 46 of 255 (about 18%) for the badge fill and 112 (about 44%) for its border, both
        // in the row's accent.
        var badgeBack = new SolidColorBrush(Color.FromArgb(46, acc.R, acc.G, acc.B));
        badgeBack.Freeze();
        var badgeBorder = new SolidColorBrush(Color.FromArgb(112, acc.R, acc.G, acc.B));
        badgeBorder.Freeze();

        var badge = new Border
        {
            Width = 50,
            Height = 50,
            CornerRadius = new CornerRadius(11),
            Background = badgeBack,
            BorderBrush = badgeBorder,
            BorderThickness = new Thickness(1),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = BuildLinkMark(link, accent),
        };
        Grid.SetColumn(badge, 0);

        var text = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(13, 0, 10, 0),
        };
        text.Children.Add(new TextBlock
        {
            Text = link.Label,
            FontFamily = Ui, FontSize = 17, FontWeight = FontWeights.SemiBold,
            Foreground = Bright, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        text.Children.Add(new TextBlock
        {
            Text = PrettyAddress(link.Url),
            FontFamily = Ui, FontSize = 14, Foreground = Muted,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 0, 0),
        });
        Grid.SetColumn(text, 1);

        var arrow = new Path
        {
            Data = Geometry.Parse("M 0,0 L 6,6 L 0,12"),
            Stroke = Muted,
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0),
        };
        Grid.SetColumn(arrow, 2);

        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.Children.Add(badge);
        inner.Children.Add(text);
        inner.Children.Add(arrow);

        var idle = Edge;

        var row = new Border
        {
            Background = Plate,
            BorderBrush = idle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(11, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 9),
            Cursor = Cursors.Hand,
            Child = inner,
            ToolTip = link.Url,
        };

        // The card lights in its own accent on hover, and a click opens the address.
        row.MouseEnter += (_, _) =>
        {
            row.BorderBrush = accent;
            arrow.Stroke = accent;
        };

        row.MouseLeave += (_, _) =>
        {
            row.BorderBrush = idle;
            arrow.Stroke = Muted;
        };

        // Fires on any left release over the row, including one over the report flag. The flag's
        // own handler marks the event handled, so the bubble stops there.
        row.MouseLeftButtonUp += (_, _) => ProfileLinksBlock.Open(link.Url);

        if (_visitorView && !_isSelf && _player is not null)
        {
            // The menu and the flag get the same label, text and address. The report gate then
            // sees both as the same content and disables both after one report.
            row.ContextMenu = BuildReportMenu(
                LocalizationManager.Tr("Profile link"),
                link.Label + "  --  " + link.Url, link.Url);
            var flag = BuildReportFlag(
                LocalizationManager.Tr("Profile link"),
                link.Label + "  --  " + link.Url, link.Url);
            flag.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(flag, 3);
            inner.Children.Add(flag);
        }
        return row;
    }

    /// <summary>
    /// The ordinary text a link goes by. The scheme and the www are
    /// machinery nobody reads, so the row carries the page itself.
    /// </summary>
    private static string PrettyAddress(string url)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            // A string that is not an absolute address shows trimmed as it stands rather than
            // blank.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url.Trim();
            string host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                ? uri.Host.Substring(4) : uri.Host;
            string path = uri.AbsolutePath.TrimEnd('/');
            return path.Length <= 1 ? host : host + path;
        }
        catch
        {
            return url ?? string.Empty;
        }
    }



    /// <summary>
    /// The Mastery panel: where this player stands on the shared board first, then
    /// their place and value on each board, in two columns of five.
    /// </summary>
    private FrameworkElement BuildMastery()
    {
        var stack = new StackPanel();
        stack.Children.Add(BuildMasteryStanding());
        var ranks = _player.Ranks;
        // Two columns of five rank rows.
        var left = new List<MasteryBoardLine>
        {
            new(BoardName("playtime"), ranks?.Playtime, HoursOrBlank(_player.PlaytimeMinutes), BoardKey: "playtime"),
            new(BoardName("completed"), ranks?.Completed, _player.CompletedCount.ToString("N0", Culture), MetalBrush("GsMetalGoldTextBrush"), "completed"),
            new(BoardName(BestRigBoardKey), ranks?.BestRig, NumOrBlank(_player.RigScore), BoardKey: BestRigBoardKey),
            new(BoardName("friend_count"), ranks?.FriendCount, NumOrBlank(_player.FriendCount), BoardKey: "friend_count"),
            new(BoardName("retro_games"), ranks?.RetroGames, NumOrBlank(_player.RetroGames), BoardKey: "retro_games"),
        };
        var right = new List<MasteryBoardLine>
        {
            new(BoardName("gs_alltime"), ranks?.GsAllTime, _player.GameScore.ToString("N0", Culture), MetalBrush("GsMetalGoldTextBrush"), "gs_alltime"),
            // Lifetime credits earned, falling back to the current balance.
            new(BoardName("cr_earned"), ranks?.CrEarned, (_player.CrEarned ?? _player.Cr).ToString("N0", Culture), MetalBrush("CrMetalGreenTextBrush"), "cr_earned"),
            // XP turns gold from prestige one.
            new(BoardName("xp"), ranks?.Xp, _player.Xp.ToString("N0", Culture), BuildMasteryXpBrush(), "xp"),
            new(BoardName("games_total"), ranks?.GamesTotal, _player.TotalGames.ToString("N0", Culture), MetalBrush("MetalSilverTextBrush"), "games_total"),
            new(BoardName("ach_hunter"), ranks?.AchHunter, NumOrBlank(_player.AchievementsTotal), MetalBrush("GsMetalGoldTextBrush"), "ach_hunter"),
        };

        stack.Children.Add(BuildMasteryBoardColumns(left, right));
        return stack;
    }

    /// <summary>
    /// A count off the shared profile: blank where it is missing, the
    /// same way playtime already is.
    /// </summary>
    private static string NumOrBlank(long? value) => value is null ? string.Empty : value.Value.ToString("N0", Culture);

    /// <summary>
    /// A null value shows blank, not "0h".
    /// </summary>
    private static string HoursOrBlank(long? minutes) => minutes is null
        ? string.Empty
        : string.Format(Culture, LocalizationManager.Tr("{0}h"), (minutes.Value / 60).ToString("N0", Culture));

    /// <summary>
    /// Prestige one and above turns XP gold. Below that, it uses the teal resource.
    /// </summary>
    private Brush BuildMasteryXpBrush() => _player.Prestige >= 1
        ? MetalBrush("GsMetalGoldTextBrush")
        : MetalBrush("XpMetalTealFixedBrush");

    private FrameworkElement BuildMasteryStanding()
    {
        var rankText = new TextBlock
        {
            FontFamily = Ui, FontSize = 26, FontWeight = FontWeights.Bold,
            Foreground = Bright,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        var scoreText = new TextBlock
        {
            FontFamily = Ui, FontSize = 14.5, Foreground = Gold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var caption = new TextBlock
        {
            // Upper-cased to read as a header, not a prose caption.
            Text = LocalizationManager.Tr("Top Gamer").ToUpper(Culture), FontFamily = Ui, FontSize = 14, FontWeight = FontWeights.Bold,
            Foreground = Muted, Margin = new Thickness(0, 0, 0, 7),
        };

        // Same trophy, chip and scrim the rig standing uses.
        var medal = BuildRigMedalParts();

        var standing = new Grid();
        standing.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        standing.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        standing.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(rankText, 0);
        Grid.SetColumn(medal.Chip, 1);
        Grid.SetColumn(scoreText, 2);
        standing.Children.Add(rankText);
        standing.Children.Add(medal.Chip);
        standing.Children.Add(scoreText);

        var textStack = new StackPanel();
        textStack.Children.Add(caption);
        textStack.Children.Add(standing);

        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(medal.TrophyBox, 0);
        Grid.SetColumn(textStack, 1);
        inner.Children.Add(medal.TrophyBox);
        inner.Children.Add(textStack);

        var scrimHost = new Grid();
        scrimHost.Children.Add(medal.Scrim);
        scrimHost.Children.Add(inner);

        var plate = new Border
        {
            Background = Plate,
            BorderBrush = Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 11),
            Margin = new Thickness(0, 0, 0, 13),
            Child = scrimHost,
        };

        // Missing, zero or negative ranks all collapse to 0, which reads UNRANKED. Rank 0 also
        // gives tier 0, so the plate keeps its idle chrome.
        long rank = _player.LeaderboardRank is { } r && r > 0 ? r : 0L;
        rankText.Text = rank > 0 ? "#" + rank.ToString("N0", Culture) : LocalizationManager.Tr("UNRANKED");
        scoreText.Text = LocalizationManager.Tr("LEADERBOARD SCORE") + "  ·  " + _player.LeaderboardScore.ToString("N0", Culture);

        // The mastery plate shares the rig plate's medal theming. A rank of 1 to 3 on this board
        // turns it gold, silver or bronze.
        ApplyRigMedal(plate, rankText, medal, rank);
        return plate;
    }

    // Board keys are tokens; each is named in the player's language and upper-cased.
    private static string BoardName(string boardKey) => (boardKey switch
    {
        "gs_alltime" => LocalizationManager.Tr("Most GameScore"),
        "cr_earned" => LocalizationManager.Tr("Most CR Earned"),
        "xp" => LocalizationManager.Tr("Most XP"),
        "completed" => LocalizationManager.Tr("Most Games Completed"),
        "games_total" => LocalizationManager.Tr("Most Games Owned"),
        "playtime" => LocalizationManager.Tr("Most Playtime"),
        BestRigBoardKey => LocalizationManager.Tr("Best Gaming PC"),
        "friend_count" => LocalizationManager.Tr("Most Friends"),
        "retro_games" => LocalizationManager.Tr("Most Retro Games"),
        "ach_hunter" => LocalizationManager.Tr("Total Achievements"),
        _ => LocalizationManager.Tr(EvmeRen.Services.Server.LeaderboardsClient.PrettyBoard(boardKey)),
    }).ToUpper(Culture);

    /// <summary>
    /// Looks up a metal brush from Application.Resources, falling back to the bright brush
    /// if the resource is missing, so a value still reads.
    /// </summary>
    private static Brush MetalBrush(string key)
    {
        try
        {
            // A resource whose value is not a Brush also falls back to Bright.
            if (Application.Current?.TryFindResource(key) is Brush brush)
            {
                return brush;
            }
        }
        catch
        {
            // Fall back to the bright brush.
        }
        return Bright;
    }

    /// <summary>
    /// The two-column rank grid under the big rank box. Each column is its own card, so
    /// a column reads as its own block rather than running straight into the next one.
    /// </summary>
    private static FrameworkElement BuildMasteryBoardColumns(
        IReadOnlyList<MasteryBoardLine> left, IReadOnlyList<MasteryBoardLine> right)
    {
        var grid = new Grid();
        // The shared-size scope sits on this grid, so the rank and value columns of both cards are
        // measured together.
        Grid.SetIsSharedSizeScope(grid, true);
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var leftPlate = BuildMasteryBoardPlate(left);
        var rightPlate = BuildMasteryBoardPlate(right);
        Grid.SetColumn(leftPlate, 0);
        Grid.SetColumn(rightPlate, 2);
        grid.Children.Add(leftPlate);
        grid.Children.Add(rightPlate);
        return grid;
    }

    private static Border BuildMasteryBoardPlate(IReadOnlyList<MasteryBoardLine> lines)
    {
        var stack = new StackPanel();
        for (int i = 0; i < lines.Count; i++)
        {
            stack.Children.Add(BuildMasteryBoardRow(lines[i], i));
        }

        var plate = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderBrush = Edge,
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = stack,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
        };
        return plate;
    }

    /// <summary>
    /// One line of the mastery board: its name on the left, its #rank and its value
    /// lined up in their own columns on the right. Rank and value columns share their
    /// width across both cards, so the figures line up.
    /// <paramref name="stripeIndex"/> is the row's place in its card; every second row
    /// carries the tint that keeps a long list of ranks apart.
    /// </summary>
    private static FrameworkElement BuildMasteryBoardRow(MasteryBoardLine line, int stripeIndex)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Rank and value keep their own shared columns so `#1`s and
        // the value column line up down a plate.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = MasteryBoardRankGroup, MinWidth = 62 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = MasteryBoardValueGroup, MinWidth = 64 });

        // Every line built in BuildMastery passes a board key, so each name links. A line without
        // one would show plain text.
        bool linkable = !string.IsNullOrWhiteSpace(line.BoardKey);
        var nameBrush = MetalBrush("GsMetalGoldTextBrush");
        var name = new TextBlock
        {
            Text = line.Name, FontFamily = Ui, FontSize = 13, FontWeight = FontWeights.Bold,
            Foreground = nameBrush,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 12, 0),
            ToolTip = string.IsNullOrWhiteSpace(line.Name) ? null : line.Name,
            Background = Brushes.Transparent,
        };
        Grid.SetColumn(name, 0);

        // A board's name links to that board on the Rankings page.
        if (linkable)
        {
            name.Cursor = System.Windows.Input.Cursors.Hand;
            name.MouseEnter += (_, _) =>
            {
                name.Foreground = Bright;
                name.TextDecorations = TextDecorations.Underline;
            };
            name.MouseLeave += (_, _) =>
            {
                name.Foreground = nameBrush;
                name.TextDecorations = null;
            };
            name.MouseLeftButtonUp += (_, e) =>
            {
                try
                {
                    // The event is marked handled before navigating, so the release does not
                    // bubble further up the profile page.
                    e.Handled = true;
                    (System.Windows.Application.Current?.MainWindow as MainWindow)?.OpenRankings(line.BoardKey!);
                }
                catch
                {
                    // no nav, no crash
                }
            };
        }

        var rank = new TextBlock
        {
            Text = line.Rank is { } r && r > 0 ? "#" + r.ToString("N0", Culture) : string.Empty,
            FontFamily = Ui, FontSize = 19, FontWeight = FontWeights.Bold,
            Foreground = MetalBrush("GsMetalGoldTextBrush"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            TextAlignment = TextAlignment.Left,
            Margin = new Thickness(0, 0, 12, 0),
        };
        Grid.SetColumn(rank, 1);

        var value = new TextBlock
        {
            Text = line.Value, FontFamily = Ui, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = line.ValueBrush ?? Bright,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(value, 2);

        grid.Children.Add(name);
        grid.Children.Add(rank);
        grid.Children.Add(value);

        var row = new Border
        {
            Background = stripeIndex % 2 == 1 ? Stripe : Brushes.Transparent,
            Padding = new Thickness(11, 8, 11, 8),
            Child = grid,
        };
        return row;
    }
    /// <summary>
    /// Files a report against a piece of this profile's text.
    /// </summary>
    private void ReportContent(string surfaceLabel, string contentText, string? contentUrl = null)
    {
        if (_player is null)
        {
            return;
        }
        var owner = Window.GetWindow(this);
        if (owner is null)
        {
            return;
        }
        var req = new ReportRequest
        {
            Kind = ReportTargetKind.ProfileText,
            OffenderPublicId = _player.PublicId,
            OffenderDisplayName = _player.DisplayName,
            OffenderAvatarUrl = _player.AvatarPath,
            ContentText = contentText,
            ContentUrl = contentUrl,
            SurfaceLabel = surfaceLabel,
        };
        ReportFlow.ReportAsync(owner, req);
    }

    /// <summary>
    /// The dark context menu a visitor surface carries, one item wide.
    /// </summary>
    private ContextMenu BuildReportMenu(string surfaceLabel, string contentText, string? contentUrl = null)
    {
        var menu = ProfileMenus.New();

        // Built as a variable rather than inline so the refresh below edits one
        // item instead of rebuilding the whole menu every time it opens.
        var item = ProfileMenus.Item("⚑", "Report", () => ReportContent(surfaceLabel, contentText, contentUrl));

        menu.Items.Add(item);

        void Refresh()
        {
            // The gate key is the profile id, the address and the text. A surface built with
            // different text or a different address counts as separate content.
            bool already = ReportGate.Instance.HasReported(ReportTargetKind.ProfileText,
                _player?.PublicId, null, contentUrl, contentText);
            if (already)
            {
                item.Header = "⚑  " + ReportGate.AlreadyReportedLabel(ReportTargetKind.ProfileText);
                item.IsEnabled = false;
                item.ToolTip = null;
            }
            else if (!ReportGate.Instance.CanReport)
            {
                item.Header = "⚑  " + LocalizationManager.Tr("Report");
                item.IsEnabled = false;
                item.ToolTip = ReportGate.ReportingDisabledLabel();
            }
            else
            {
                item.Header = "⚑  " + LocalizationManager.Tr("Report");
                item.IsEnabled = true;
                item.ToolTip = null;
            }
        }

        // Set once now and again each time the menu opens, so the item follows a
        // report filed meanwhile.
        Refresh();
        // Refreshed on each open, since the gate can change while the menu is closed.
        menu.Opened += (_, _) => Refresh();
        return menu;
    }

    /// <summary>
    /// The small report flag in the corner of a profile surface.
    /// </summary>
    private FrameworkElement BuildReportFlag(string surfaceLabel, string contentText, string? contentUrl = null)
    {
        var glyph = new TextBlock
        {
            Text = "⚑", FontFamily = Ui, FontSize = 12, Foreground = Muted,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        var danger = Frozen(229, 72, 77);
        var flag = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(5),
            Background = Frozen(20, 20, 24),
            BorderBrush = Edge, BorderThickness = new Thickness(1),
            Opacity = 0.6,
            Cursor = Cursors.Hand, Child = glyph,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };

        // The state can change under an open page (a report lands, or reporting
        // is switched off), so it is recounted rather than computed once.
        bool disabled = false;
        void Refresh()
        {
            bool already = ReportGate.Instance.HasReported(ReportTargetKind.ProfileText,
                _player?.PublicId, null, contentUrl, contentText);
            // A flag counts as disabled both after a report and while reporting is off. The hover
            // and click handlers read this flag, so they do nothing in either case.
            disabled = already || !ReportGate.Instance.CanReport;
            // Both the gate event and the language hook call this. It resets brushes to their idle
            // look, so a hover colour is never left behind.
            flag.IsEnabled = !disabled;
            flag.Cursor = disabled ? System.Windows.Input.Cursors.Arrow : Cursors.Hand;
            flag.Opacity = disabled ? 0.35 : 0.6;
            glyph.Foreground = Muted;
            flag.BorderBrush = Edge;
            flag.ToolTip = already
                ? ReportGate.AlreadyReportedLabel(ReportTargetKind.ProfileText)
                : (disabled ? ReportGate.ReportingDisabledLabel() : LocalizationManager.Tr("Report"));
        }
        Refresh();
        flag.MouseEnter += (_, _) =>
        {
            if (disabled) return;
            flag.Opacity = 1;
            glyph.Foreground = danger; flag.BorderBrush = danger;
        };
        flag.MouseLeave += (_, _) =>
        {
            if (disabled) return;
            flag.Opacity = 0.6; glyph.Foreground = Muted; flag.BorderBrush = Edge;
        };
        flag.MouseLeftButtonUp += (_, e) =>
        {
            // One report per content, so a flag that has already been used does nothing.
            e.Handled = true;
            // A disabled Border still receives the release, so the check is repeated here.
            if (disabled) return;
            ReportContent(surfaceLabel, contentText, contentUrl);
        };
        // Recounted when the report state changes and when the language switches.
        EvmeRen.Helpers.Social.ReportGateRefresh.OnReportStateChanged(flag, Refresh);
        // Added to the panel's hooks, so a live-surface repaint also restates the tooltip text.
        _languageRepaintHooks.Add(Refresh);
        return flag;
    }

    /// <summary>
    /// The plate over the rig photo that names the rank the rig holds on the best_rig
    /// board, and the medal a top-three rank wears. It stays hidden until the lookup
    /// finds this player, and re-reads on a timer while the panel is visible.
    /// </summary>
    private FrameworkElement BuildRigStanding()
    {
        var rankText = new TextBlock
        {
            FontFamily = Ui, FontSize = 26, FontWeight = FontWeights.Bold,
            Foreground = Bright,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        var scoreText = new TextBlock
        {
            FontFamily = Ui, FontSize = 14.5, Foreground = Gold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var caption = new TextBlock
        {
            Text = LocalizationManager.Tr("BEST RIG"), FontFamily = Ui, FontSize = 14, FontWeight = FontWeights.Bold,
            Foreground = Muted, Margin = new Thickness(0, 0, 0, 7),
        };

        var medal = BuildRigMedalParts();

        var standing = new Grid();
        standing.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        standing.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        standing.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(rankText, 0);
        Grid.SetColumn(medal.Chip, 1);
        Grid.SetColumn(scoreText, 2);
        standing.Children.Add(rankText);
        standing.Children.Add(medal.Chip);
        standing.Children.Add(scoreText);

        var textStack = new StackPanel();
        textStack.Children.Add(caption);
        textStack.Children.Add(standing);

        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(medal.TrophyBox, 0);
        Grid.SetColumn(textStack, 1);
        inner.Children.Add(medal.TrophyBox);
        inner.Children.Add(textStack);

        var scrimHost = new Grid();
        scrimHost.Children.Add(medal.Scrim);
        scrimHost.Children.Add(inner);

        var plate = new Border
        {
            Background = Plate,
            BorderBrush = Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 11),
            Margin = new Thickness(0, 0, 0, 13),
            Child = scrimHost,
            Visibility = Visibility.Collapsed,
        };

        // A language switch restates the caption and the last standing shown.
        _languageRepaintHooks.Add(() =>
        {
            caption.Text = LocalizationManager.Tr("BEST RIG");
            var row = _lastRigStandingRow;
            if (row is not null)
            {
                ShowStanding(plate, rankText, scoreText, medal, row);
            }
        });

        // The load runs once immediately. The watch then repeats it every RigStandingRefresh while
        // visible.
        LoadRigStanding(plate, rankText, scoreText, medal);
        StartRigStandingWatch(plate, rankText, scoreText, medal);
        return plate;
    }

    /// <summary>
    /// Re-reads the standing on a timer while the panel is visible, so a profile left
    /// open keeps up with the board. Off-screen the timer stops, and starts again when
    /// the panel shows.
    /// </summary>
    private void StartRigStandingWatch(Border plate, TextBlock rankText, TextBlock scoreText,
        RigMedalParts medal)
    {
        try
        {
            _rigPlate = plate;
            _rigRankText = rankText;
            _rigScoreText = scoreText;
            _rigMedalParts = medal;

            // The timer and its visibility and unload handlers are wired only once per panel. A
            // later build only swaps the _rig* fields, so the Tick handler always reads whichever
            // plate was built last. Without this guard, each rebuild would stack another timer and
            // another set of handlers.
            if (_rigStandingTimer is null)
            {
                _rigStandingTimer = new DispatcherTimer { Interval = RigStandingRefresh };
                _rigStandingTimer.Tick += (_, _) =>
                {
                    // The fields are copied to locals first so all four come from the same moment.
                    // Only then is the set checked as a whole before the reload.
                    var p = _rigPlate;
                    var rt = _rigRankText;
                    var st = _rigScoreText;
                    var m = _rigMedalParts;
                    if (p is not null && rt is not null && st is not null && m is not null)
                    {
                        LoadRigStanding(p, rt, st, m);
                    }
                };

                // The visibility handler is what restarts the timer after it has been stopped. An
                // Unloaded panel that later becomes visible again starts polling here, not in the
                // constructor.
                IsVisibleChanged += (_, _) =>
                {
                    try
                    {
                        if (IsVisible)
                        {
                            _rigStandingTimer?.Start();
                        }
                        else
                        {
                            _rigStandingTimer?.Stop();
                        }
                    }
                    catch
                    {
                        // no timer work, no crash
                    }
                };

                Unloaded += (_, _) =>
                {
                    try
                    {
                        _rigStandingTimer?.Stop();
                    }
                    catch
                    {
                        // ignored
                    }
                };
            }

            // When the plate is built while the panel is hidden, the timer is not started here.
            // The first IsVisibleChanged to true starts it instead.
            if (IsVisible)
            {
                _rigStandingTimer.Start();
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Declared async void so the builder can start it without waiting for it. Every failure has to
    /// stay inside the try, because an exception escaping an async void method is rethrown on the
    /// dispatcher with no caller to catch it. The plate starts collapsed and only this method's
    /// success path shows it, so a missing client, an empty board or a player outside the pulled
    /// depth all leave it hidden.
    /// </summary>
    private async void LoadRigStanding(Border plate, TextBlock rankText, TextBlock scoreText,
        RigMedalParts medal)
    {
        try
        {
            string publicId = _player?.PublicId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(publicId)) return;
            if (App.Services?.GetService(typeof(LeaderboardsClient)) is not LeaderboardsClient client) return;

            // The pull is all-time and global, at most BestRigLookupDepth rows. The plate can only
            // find a player whose place is within that depth. For example, a player ranked 501st
            // never gets a plate.
            var board = await client.FetchBoardAsync(BestRigBoardKey, "all", "global", BestRigLookupDepth, null);
            var rows = board?.Top;
            if (rows is null || rows.Count == 0) return;

            LeaderboardRow? mine = null;
            foreach (var row in rows)
            {
                if (row is null) continue;
                // Public ids are matched ignoring case, so a board row and a profile that differ
                // only in letter case still pair up.
                if (!string.Equals(row.PublicId, publicId, StringComparison.OrdinalIgnoreCase)) continue;
                mine = row;
                break;
            }
            // A player who is not among the first BestRigLookupDepth rows, or whose row carries no
            // positive rank, returns here. An earlier standing that is already showing stays on
            // screen, since nothing here hides the plate.
            if (mine is null || mine.Rank <= 0) return;

            // Recorded before the thread hop so a language repaint that runs meanwhile can restate
            // the newest row. The write happens after an await, so it can land on whichever thread
            // resumed the method.
            _lastRigStandingRow = mine;

            // The lookup may land off the UI thread; everything from here reaches
            // for WPF, which only the owning thread may touch.
            if (!Dispatcher.CheckAccess())
            {
                // The row is captured by the lambda and shown on the dispatcher. The return stops
                // the direct ShowStanding call below from also running on the wrong thread.
                await Dispatcher.InvokeAsync(() => ShowStanding(plate, rankText, scoreText, medal, mine));
                return;
            }

            ShowStanding(plate, rankText, scoreText, medal, mine);
        }
        catch
        {
            // The rig photo still shows; the plate simply stays hidden.
        }
    }

    /// <summary>
    /// Loads the rig photo into its image: a photo linked in the design through the
    /// profile image cache, the profile's own photo through the rig photo cache.
    /// </summary>
    private async void LoadRigPhotoInto(Image target, string url, bool fromDesign)
    {
        try
        {
            if (target is null || string.IsNullOrWhiteSpace(url)) return;

            if (fromDesign)
            {
                string? cached = ProfileImageDownloadCache.TryGetCached(url);
                if (cached is not null)
                {
                    Draw(target, cached);
                    return;
                }

                // The callback may run on another thread or after the panel is gone. Draw's own
                // catch absorbs the failure in either case.
                ProfileImageDownloadCache.EnsureDownloaded(url, () =>
                {
                    string? file = ProfileImageDownloadCache.TryGetCached(url);
                    if (file is not null) Draw(target, file);
                });
                return;
            }

            // A profile's own photo goes through the rig photo cache, keyed with the display name.
            // A design link goes through the profile image cache.
            string? path = await RigPhotoDownloadCache.ResolveAsync(_player?.DisplayName, url, null, CancellationToken.None);
            if (path is null) return;

            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync(() => Draw(target, path));
                return;
            }

            Draw(target, path);
        }
        catch
        {
            // The panel keeps its specs without the photo.
        }
    }

    private static void Draw(Image target, string file)
    {
        try
        {
            // The bitmap is decoded with the 1600 and 0 arguments to GatedBitmap. A null result
            // leaves the image blank rather than throwing.
            var bitmap = EvmeRen.Helpers.Imaging.GatedBitmap.FromFile(file, 1600, 0);
            if (bitmap is null) return;
            target.Source = bitmap;
            TellTheBoardTheCardGrew(target);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Asks the panel board this element sits on to measure again, since content that
    /// lands after the first layout changes the card's height.
    /// </summary>
    private static void TellTheBoardTheCardGrew(DependencyObject from)
    {
        try
        {
            DependencyObject? node = from;
            // The climb stops after 40 parents. Outside a ProfilePanelBoard, the element itself is
            // invalidated instead.
            for (int depth = 0; depth < 40 && node is not null; depth++)
            {
                if (node is ProfilePanelBoard board)
                {
                    board.InvalidateMeasure();
                    return;
                }
                node = VisualTreeHelper.GetParent(node);
            }

            (from as UIElement)?.InvalidateMeasure();
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Fills the standing plate in and shows it. Already on the UI thread by the
    /// time this runs, whichever path called it.
    /// </summary>
    private static void ShowStanding(Border plate, TextBlock rankText, TextBlock scoreText,
        RigMedalParts medal, LeaderboardRow row)
    {
        try
        {
            // Rank comes from the row, which LoadRigStanding has already checked to be positive.
            rankText.Text = "#" + row.Rank.ToString("N0", Culture);
            scoreText.Text = string.IsNullOrWhiteSpace(row.ValueDisplay)
                ? LocalizationManager.Tr("Gaming Rig")
                : LocalizationManager.Tr("Gaming Rig") + "  ·  " + row.ValueDisplay;
            ApplyRigMedal(plate, rankText, medal, row.Rank);
            plate.Visibility = Visibility.Visible;

            // The plate fills in a round trip after the panel was first measured,
            // so the board is asked to measure the card again.
            TellTheBoardTheCardGrew(plate);            
        }
        catch
        {
            // ignored
        }
    }

    private FrameworkElement BuildRig()
    {
        var rig = _player.Rig;
        // The panel shows a note only when there are neither parts nor a photo. Either one alone
        // is enough to build the panel.
        bool hasParts = rig?.Parts is not null && rig.Parts.Count > 0;
        // A photo linked in the design wins over the one the profile carries.
        string? designPhotoUrl = ProfileImageDownloadCache.IsHttpUrl(_design.RigPhotoUrl)
            ? _design.RigPhotoUrl
            : null;
        string? photoUrl = designPhotoUrl;

        if (photoUrl is null)
        {
            photoUrl = string.IsNullOrWhiteSpace(rig?.PhotoPath) ? null : rig!.PhotoPath;
        }

        bool hasPhoto = !string.IsNullOrWhiteSpace(photoUrl);

        if (!hasParts && !hasPhoto)
        {
            // Note returns a TextBlock, so the note can be restated in place without a rebuild.
            var note = Note(LocalizationManager.Tr("This player has not shared their setup."));
            if (note is TextBlock rigNote)
                _languageRepaintHooks.Add(() => rigNote.Text = LocalizationManager.Tr("This player has not shared their setup."));
            return note;
        }

        // The standing plate sits above whatever else the rig panel shows.
        var stack = new StackPanel();
        stack.Children.Add(BuildRigStanding());
        
        if (hasPhoto)
        {
            var photo = new Image
            {
                Stretch = Stretch.Uniform, MaxHeight = 700,
            };
            RenderOptions.SetBitmapScalingMode(photo, BitmapScalingMode.HighQuality);
            // The third argument picks the cache. It is true only when the address came from the
            // design.
            LoadRigPhotoInto(photo, photoUrl!, designPhotoUrl is not null);

            var box = new Border
            {
                CornerRadius = new CornerRadius(7),
                Margin = new Thickness(0, 0, 0, 14),
                ClipToBounds = true,
                Child = photo,
            };

            // The profile's owner has nothing to report. So does anyone
            // whose page was only ever an editing sample.
            stack.Children.Add(BuildReportableRigPhoto(box, photoUrl));
        }

        if (hasParts)
        {
            var grid = new StackPanel();
            int row = 0;
            foreach (var p in rig!.Parts!)
                grid.Children.Add(Stat(p.Label, p.Value, row++));

            stack.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderBrush = Edge, BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Child = grid,
            });
        }

        return stack;
    }

    /// <summary>Wraps the rig photo so a visitor can file a content report against it:
    /// a context menu on the photo, and a pill at the bottom right that shows while the
    /// photo is hovered.</summary>
    private FrameworkElement BuildReportableRigPhoto(Border photoBorder, string? photoUrl)
    {
        // Reporting is off for the owner, when no player is loaded, and when the design is the
        // same instance as PublicProfileCustomization.Current.
        bool showReport = !ReferenceEquals(_design, PublicProfileCustomization.Current)
            && !_isSelf && _player is not null;

        if (!showReport || string.IsNullOrWhiteSpace(photoUrl))
        {
            return photoBorder;
        }

        string label = LocalizationManager.Tr("Profile photo of their PC");
        photoBorder.ContextMenu = BuildRigPhotoReportMenu(photoUrl, label);

        // The photo's margin moves to the wrapper, so the pill is placed against the photo's own
        // edge and not inside the gap.
        var grid = new Grid { Margin = photoBorder.Margin };
        photoBorder.Margin = new Thickness(0);

        var pill = BuildRigPhotoReportPill(_player?.PublicId, photoUrl, () => ReportRigPhoto(photoUrl, label), _languageRepaintHooks);

        grid.Children.Add(photoBorder);
        grid.Children.Add(pill);

        // The pill appears only while the pointer is over the photo. It can still be clicked while
        // shown even when disabled, and the disabled check inside ignores that click.
        grid.MouseEnter += (_, _) => pill.Visibility = Visibility.Visible;
        grid.MouseLeave += (_, _) => pill.Visibility = Visibility.Collapsed;

        return grid;
    }

    /// <summary>The right-click menu on the rig photo, one report item wide.</summary>
    private System.Windows.Controls.ContextMenu BuildRigPhotoReportMenu(string contentUrl, string surfaceLabel)
    {
        var menu = ProfileMenus.New();

        // Its own variable so Refresh can relabel or disable it in place.
        var reportItem = ProfileMenus.Item("🚩", "REPORT THIS PHOTO", () => ReportRigPhoto(contentUrl, surfaceLabel));

        menu.Items.Add(reportItem);

        void Refresh()
        {
            bool already = ReportGate.Instance.HasReported(
                ReportTargetKind.RigPhoto, _player?.PublicId, null, contentUrl, null);
            if (already)
            {
                reportItem.Header = "🚩  " + ReportGate.AlreadyReportedLabel(ReportTargetKind.RigPhoto);
                reportItem.IsEnabled = false;
                reportItem.ToolTip = null;
            }
            else if (!ReportGate.Instance.CanReport)
            {
                reportItem.Header = "🚩  " + LocalizationManager.Tr("REPORT THIS PHOTO");
                reportItem.IsEnabled = false;
                reportItem.ToolTip = ReportGate.ReportingDisabledLabel();
            }
            else
            {
                reportItem.Header = "🚩  " + LocalizationManager.Tr("REPORT THIS PHOTO");
                reportItem.IsEnabled = true;
                reportItem.ToolTip = null;
            }
        }

        // Set once now and again each time the menu opens.
        Refresh();
        menu.Opened += (_, _) => Refresh();
        return menu;
    }

    /// <summary>Shows the report dialog for this profile's rig photo.</summary>
    private void ReportRigPhoto(string contentUrl, string surfaceLabel)
    {
        var player = _player;
        if (player is null || string.IsNullOrWhiteSpace(contentUrl)) return;
        var owner = Window.GetWindow(this);
        if (owner is null) return;

        var req = new ReportRequest
        {
            Kind = ReportTargetKind.RigPhoto,
            OffenderPublicId = player.PublicId,
            OffenderDisplayName = player.DisplayName,
            OffenderAvatarUrl = player.AvatarPath,
            ContentUrl = contentUrl,
            SurfaceLabel = surfaceLabel,
        };

        ReportFlow.ReportAsync(owner, req);
    }

    /// <summary>
    /// The small report pill in the corner of a rig photo. Returned as a
    /// standalone <see cref="FrameworkElement"/> so the caller can hang its own
    /// <see cref="FrameworkElement.ContextMenu"/> off the image border.
    /// </summary>
    private static FrameworkElement BuildRigPhotoReportPill(string? offenderPublicId, string contentUrl, Action onClick, List<Action>? languageRepaintHooks = null)
    {
        var pillText = new TextBlock
        {
            Text = "🚩",
            FontSize = 10.5,
            Foreground = Brushes.White,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        };
        var label = new TextBlock
        {
            FontFamily = Ui, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(pillText);
        content.Children.Add(label);
        var pill = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 12, 12),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Cursor = System.Windows.Input.Cursors.Hand,
            Visibility = System.Windows.Visibility.Collapsed,
            Child = content,
        };

        // The check is always against the person being reported.
        bool disabled = false;
        void Refresh()
        {
            // The rig photo is keyed on profile id and address with no text. Its menu and its pill
            // therefore count as the same content.
            bool already = ReportGate.Instance.HasReported(
                ReportTargetKind.RigPhoto, offenderPublicId, null, contentUrl, null);
            disabled = already || !ReportGate.Instance.CanReport;
            pill.IsEnabled = !disabled;
            pill.Cursor = disabled ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Hand;
            pill.Opacity = disabled ? 0.5 : 1;
            label.Text = already
                ? ReportGate.AlreadyReportedLabel(ReportTargetKind.RigPhoto)
                : LocalizationManager.Tr("Report this content");
            // A tooltip shows only when reporting is switched off. After a report, the label
            // itself already says so.
            pill.ToolTip = already || !disabled ? null : ReportGate.ReportingDisabledLabel();
        }

        pill.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // The release is handled even when the pill is disabled, so the photo underneath never
            // sees the click.
            if (!disabled)
            {
                onClick();
            }
        };
        Refresh();
        EvmeRen.Helpers.Social.ReportGateRefresh.OnReportStateChanged(pill, Refresh);
        languageRepaintHooks?.Add(Refresh);
        return pill;
    }
    /// <summary>The trophy, tier chip and scrim a rank plate wears. They stay hidden
    /// until a top-three rank shows them; the trophy's paths are handed back so a tier
    /// can restyle them.</summary>

    private static RigMedalParts BuildRigMedalParts()
    {
        var trophyBox = BuildTrophyBox(out var trophy);
        trophyBox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        trophyBox.Margin = new Thickness(0, 0, 12, 0);
        trophyBox.Visibility = Visibility.Collapsed;

        var chipText = new TextBlock
        {
            FontFamily = Ui, FontSize = 10.5, FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        var chip = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 3),
            Margin = new Thickness(10, 0, 8, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = chipText,
            Visibility = Visibility.Collapsed,
        };

        // A dark veil over the first-place background, so the text stays readable.
        var scrim = new Border
        {
            Background = ScrimBrush,
            CornerRadius = new CornerRadius(8),
            Visibility = Visibility.Collapsed,
        };

        return new RigMedalParts
        {
            TrophyBox = trophyBox,
            Trophy = trophy,
            Chip = chip,
            ChipText = chipText,
            Scrim = scrim,
        };
    }

    private static void ApplyRigMedal(Border plate, TextBlock rankText, RigMedalParts medal, long rank)
    {
        try
        {
            // Only ranks 1, 2 and 3 get a tier. Every other value, 0 and negatives included,
            // clears the medal.
            int tier = rank switch
            {
                1 => 1,  // gold
                2 => 2, // silver
                3 => 3, // bronze
                _ => 0,
            };

            if (tier == 0)
            {
                ClearRigMedal(plate, rankText, medal);
                return;
            }

            ApplyTrophyTier(medal.Trophy, tier);
            // Each tier's shadow is a shared frozen effect glowing in its metal colour.
            medal.TrophyBox.Effect = TierShadow(tier);
            medal.TrophyBox.Visibility = Visibility.Visible;

            medal.ChipText.Text = TierChipLabel(tier);
            medal.ChipText.Foreground = TierMetal(tier);
            medal.Chip.BorderBrush = TierMetal(tier);
            medal.Chip.Background = TierDeepTint(tier);
            medal.Chip.Visibility = Visibility.Visible;

            // First place reads a touch larger than second and third.
            rankText.FontSize = (tier == 1) ? 32 : 29;
            rankText.Foreground = TierMetal(tier);

            // First place uses the galaxy brush with the scrim over it. Second and third use a
            // plate gradient that runs from their deep tint to the plate colour.
            plate.Background = (tier == 1) ? GalaxyPlateBackground : TierPlateBackground(tier);
            plate.BorderBrush = TierMetal(tier);
            plate.BorderThickness = new Thickness(1.5);
            // Tiers add half a pixel of border. Padding grows by 2px on each side for first place
            // and by 1px for second and third, against the idle 12, 10, 12, 11.
            plate.Padding = (tier == 1)
                ? new Thickness(14, 12, 14, 13)
                : new Thickness(13, 11, 13, 12);

            // The scrim darkens only the galaxy background, so second and third hide it.
            medal.Scrim.Visibility = (tier == 1) ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
            // No tier theming, the plate keeps its idle chrome.
        }
    }

    private static void ClearRigMedal(Border plate, TextBlock rankText, RigMedalParts medal)
    {
        medal.TrophyBox.Visibility = Visibility.Collapsed;
        medal.TrophyBox.Effect = null;
        medal.Chip.Visibility = Visibility.Collapsed;
        medal.Scrim.Visibility = Visibility.Collapsed;

        // This restores exactly the chrome built in BuildRigStanding and BuildMasteryStanding. A
        // drop out of the top three looks like a plate that was never themed.
        plate.Background = Plate;
        plate.BorderBrush = Edge;
        plate.BorderThickness = new Thickness(1);
        plate.Padding = new Thickness(12, 10, 12, 11);

        rankText.FontSize = 26;
        rankText.Foreground = Bright;
    }

    private static Brush TierMetal(int tier) => tier switch
    {
        1 => GoldMetal,
        2 => SilverMetal,
        3 => BronzeMetal,
        _ => Edge,
    };

    private static Brush TierDeepTint(int tier) => tier switch
    {
        1 => GoldDeepTint,
        2 => SilverDeepTint,
        3 => BronzeDeepTint,
        _ => Plate,
    };

    private static Brush TierStampedInk(int tier) => tier switch
    {
        1 => GoldStampedInk,
        2 => SilverStampedInk,
        3 => BronzeStampedInk,
        _ => GoldStampedInk,
    };

    private static Effect? TierShadow(int tier) => tier switch
    {
        1 => GoldShadow,
        2 => SilverShadow,
        3 => BronzeShadow,
        _ => GoldShadow,
    };

    private static Brush? TierPlateBackground(int tier) => tier switch
    {
        2 => SilverPlateBackground,
        3 => BronzePlateBackground,
        _ => Plate,
    };

    private static string TierChipLabel(int tier) => tier switch
    {
        1 => LocalizationManager.Tr("WORLD'S BEST"),
        2 => LocalizationManager.Tr("SECOND BEST"),
        3 => LocalizationManager.Tr("THIRD BEST"),
        _ => string.Empty,
    };

    /// <summary>
    /// The first-place plate wears the app's galaxy brush rather than a gold gradient.
    /// Falls back to the gold metal when the resource cannot be read.
    /// </summary>
    private static Brush GalaxyPlateBackground
    {
        get
        {
            if (_galaxyPlateBackgroundCache is not null)
            {
                return _galaxyPlateBackgroundCache;
            }

            try
            {
                var app = System.Windows.Application.Current;
                // The resource is only read on the application's own thread. A call from elsewhere
                // gets gold, and nothing is cached in that case.
                if (app?.CheckAccess() == true
                    && app.TryFindResource("GalaxySentBubbleBrush") is Brush brush)
                {
                    // Only a successful lookup is cached. A miss is tried again on the next
                    // first-place plate.
                    return _galaxyPlateBackgroundCache = brush;
                }
            }
            catch
            {
                // Fall back to gold.
            }

            return GoldMetal;
        }
    }

    private static Brush BuildMetal(Color dark, Color mid, Color bright)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 1),
        };
        brush.GradientStops.Add(new GradientStop(dark, 0.0));
        brush.GradientStops.Add(new GradientStop(mid, 0.30));
        brush.GradientStops.Add(new GradientStop(bright, 0.50));
        brush.GradientStops.Add(new GradientStop(mid, 0.70));
        brush.GradientStops.Add(new GradientStop(dark, 1.0));
        brush.Freeze();
        return brush;
    }

    private static Brush BuildPlateGradient(Color start)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 1),
        };
        brush.GradientStops.Add(new GradientStop(start, 0.0));
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x11, 0x11, 0x16), 1.0));
        brush.Freeze();
        return brush;
    }

    private static Effect BuildShadow(Color glow)
    {
        var effect = new DropShadowEffect
        {
            Color = glow,
            BlurRadius = 18,
            ShadowDepth = 0,
            Opacity = 0.55,
        };
        effect.Freeze();
        return effect;
    }

    private static Brush FrozenColor(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static Brush FrozenArgb(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    // ----- trophy paths ---------------------------------------

    /// <summary>
    /// Builds the trophy glyph as a Viewbox around a 100x120 Canvas of paths.
    /// The path references come back so <see cref="ApplyTrophyTier"/> can swap stroke
    /// and fill brushes without re-parsing any geometry. The Viewbox stretch is Uniform
    /// so the 46x56 box scales the 100x120 path space cleanly.
    /// </summary>
    private static Viewbox BuildTrophyBox(out TrophyPaths paths)
    {
        // The paths are drawn in a 100x120 space. The 46x56 Viewbox scales that space uniformly.
        var canvas = new Canvas { Width = 100, Height = 120 };

        var rim = NewFilledPath("M24,8 L76,8 L74,17 L26,17 Z");
        var bowl = NewFilledPath("M26,17 L74,17 C74,45 64,66 50,66 C36,66 26,45 26,17 Z");
        var leftHandle = NewHandlePath("M26,21 C8,21 6,47 26,53");
        var rightHandle = NewHandlePath("M74,21 C92,21 94,47 74,53");
        var stem = NewFilledPath("M45,66 L55,66 L57,84 L43,84 Z");
        var baseUpper = NewFilledPath("M35,84 L65,84 L63,94 L37,94 Z");
        var plinth = NewFilledPath("M29,94 L71,94 L71,105 L29,105 Z");
        // The plaque has no stroke, and its fill is the stamped ink at 0.75 opacity.
        var plaque = new Path
        {
            Data = Geometry.Parse("M40,97 L60,97 L60,102 L40,102 Z"),
            Opacity = 0.75,
        };

        canvas.Children.Add(rim);
        canvas.Children.Add(bowl);
        canvas.Children.Add(leftHandle);
        canvas.Children.Add(rightHandle);
        canvas.Children.Add(stem);
        canvas.Children.Add(baseUpper);
        canvas.Children.Add(plinth);
        canvas.Children.Add(plaque);

        paths = new TrophyPaths
        {
            Rim = rim,
            Bowl = bowl,
            LeftHandle = leftHandle,
            RightHandle = rightHandle,
            Stem = stem,
            BaseUpper = baseUpper,
            Plinth = plinth,
            Plaque = plaque,
        };

        return new Viewbox
        {
            Width = 46,
            Height = 56,
            Stretch = Stretch.Uniform,
            Child = canvas,
        };
    }

    private static Path NewFilledPath(string data) => new()
    {
        Data = Geometry.Parse(data),
        StrokeThickness = 0.8,
    };

    private static Path NewHandlePath(string data) => new()
    {
        Data = Geometry.Parse(data),
        StrokeThickness = 6,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
    };

    private static void ApplyTrophyTier(TrophyPaths paths, int tier)
    {
        var main = TrophyMainBrush(tier);
        var rim = TrophyRimBrush(tier);
        var outline = TrophyOutlineBrush(tier);

        paths.Rim.Fill = rim;
        paths.Rim.Stroke = outline;
        paths.Bowl.Fill = main;
        paths.Bowl.Stroke = outline;
        // Handles are stroke-only on every tier so the handle colour does not split
        // away from the bowl.
        paths.LeftHandle.Stroke = main;
        // The handles are strokes only, so they take the main gradient as their stroke.
        paths.RightHandle.Stroke = main;
        paths.Stem.Fill = main;
        paths.Stem.Stroke = outline;
        paths.BaseUpper.Fill = main;
        paths.BaseUpper.Stroke = outline;
        // The plinth wears the rim gradient, so the top and the foot read darker than the body.
        paths.Plinth.Fill = rim;
        paths.Plinth.Stroke = outline;
        paths.Plaque.Fill = TierStampedInk(tier);
    }

    private static Brush TrophyMainBrush(int tier) => tier switch
    {
        1 => TrophyGoldMain,
        2 => TrophySilverMain,
        3 => TrophyBronzeMain,
        _ => TrophyGoldMain,
    };

    private static Brush TrophyRimBrush(int tier) => tier switch
    {
        1 => TrophyGoldRim,
        2 => TrophySilverRim,
        3 => TrophyBronzeRim,
        _ => TrophyGoldRim,
    };

    private static Brush TrophyOutlineBrush(int tier) => tier switch
    {
        1 => TrophyGoldOutline,
        2 => TrophySilverOutline,
        3 => TrophyBronzeOutline,
        _ => TrophyGoldOutline,
    };

    private static Brush BuildTrophyGradient(Color[] stops, double lightness)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0.5),
            EndPoint = new System.Windows.Point(1, 0.5),
        };
        for (int i = 0; i < stops.Length; i++)
        {
            var color = stops[i];
            // A lightness of 0.999 or more keeps the colours exact. Lower values scale each
            // channel and truncate. For example, 0xC9 at 0.72 becomes 144.
            var scaled = lightness >= 0.999
                ? color
                : Color.FromRgb(
                    (byte)(color.R * lightness),
                    (byte)(color.G * lightness),
                    (byte)(color.B * lightness));
            // Stops and offsets are paired by index, so every stop array must hold exactly five
            // colours to match TrophyStopOffsets.
            brush.GradientStops.Add(new GradientStop(scaled, TrophyStopOffsets[i]));
        }
        brush.Freeze();
        return brush;
    }

    private static Brush FrozenTrophySolid(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Parses an accent colour such as #RRGGBB.
    /// Unparseable input collapses to the neutral muted brush, so a row whose accent
    /// failed to save still draws rather than throwing inside the layout pass.
    /// </summary>
    private static Brush ParseBrush(string hex)
    {
        try
        {
            // Any colour string WPF's converter accepts is taken. A throw, or a null string,
            // yields Muted.
            var c = (Color)ColorConverter.ConvertFromString(hex);
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }
        catch
        {
            return Muted;
        }
    }

    private static FrameworkElement Note(string text)
    {
        var noteBlock = new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap,
            FontFamily = Ui, FontSize = 15, Foreground = Muted,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
        };
        return noteBlock;
    }

    /// <summary>
    /// One stat row: the label on the left and the value on the right. With the rank
    /// column on, the row also carries the board name and the #place.
    /// </summary>
    private static FrameworkElement Stat(
        string label,
        string value,
        int stripeIndex = -1,
        Brush? valueBrush = null,
        bool showRankColumn = false,
        long? rank = null,
        string? rankBoardName = null)
    {
        // A negative stripe index means an unstriped row, which returns the bare grid. Any index
        // of 0 or above wraps the row in a padded border.
        var grid = new Grid
        {
            // An unstriped row keeps a gutter below it; a striped one sits on
            // its own padding.
            Margin = stripeIndex < 0 ? new Thickness(0, 0, 0, 9) : new Thickness(0),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto,
            SharedSizeGroup = showRankColumn ? MasteryRowLabelSharedSizeGroup : null,
        });

        if (showRankColumn)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                // Flexible space between the label and the rank, capped so rows
                // do not scatter their numbers across a wide panel.
                Width = new GridLength(1, GridUnitType.Star),
                MaxWidth = 210,
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto,
                SharedSizeGroup = MasteryRankNameSharedSizeGroup,
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto,
                SharedSizeGroup = MasteryRankSharedSizeGroup,
                MinWidth = 62,
            });
        }
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            // The value column takes whatever is left.
            Width = new GridLength(2, GridUnitType.Star),
        });

        var hasBoardRank = showRankColumn && !string.IsNullOrWhiteSpace(rankBoardName);

        // With the rank columns the value sits in the fifth column. Without them, the value column
        // comes right after the label.
        int valueColumn = showRankColumn ? 4 : 1;

        var labelBlock = new TextBlock
        {
            Text = label, FontFamily = Ui, FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = Muted,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 165,
            Margin = new Thickness(0, 0, 12, 0),
        };
        Grid.SetColumn(labelBlock, 0);

        var valueBlock = new TextBlock
        {
            Text = value, FontFamily = Ui, FontSize = 15.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = valueBrush ?? Bright,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = string.IsNullOrWhiteSpace(value) ? null : value,
        };
        Grid.SetColumn(valueBlock, valueColumn);

        grid.Children.Add(labelBlock);
        grid.Children.Add(valueBlock);

        if (showRankColumn)
        {
            // The place on the shared board.
            var rankBlock = new TextBlock
            {
                Text = rank is { } r && r > 0 ? "#" + r.ToString("N0", Culture) : string.Empty,
                FontFamily = Ui, FontSize = 19,
                FontWeight = FontWeights.Bold,
                Foreground = MetalBrush("GsMetalGoldTextBrush"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0, 0, 14, 0),
            };
            Grid.SetColumn(rankBlock, 3);
            grid.Children.Add(rankBlock);
        }

        // The board the place counts on.
        if (hasBoardRank)
        {
            var boardBlock = new TextBlock
            {
                Text = rank is { } r && r > 0 && !string.IsNullOrWhiteSpace(rankBoardName)
                    ? rankBoardName!
                    : string.Empty,
                FontFamily = Ui, FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = MetalBrush("GsMetalGoldTextBrush"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 180,
                Margin = new Thickness(0, 0, 18, 0),
                ToolTip = rank is { } r2 && r2 > 0 && !string.IsNullOrWhiteSpace(rankBoardName) ? rankBoardName : null,
            };
            Grid.SetColumn(boardBlock, 2);
            grid.Children.Add(boardBlock);
        }

        if (stripeIndex < 0)
        {
            return grid;
        }

        var stripe = new Border
        {
            // Every second row sits on a tint, so the eye keeps its place.
            Background = stripeIndex % 2 == 1 ? Stripe : Brushes.Transparent,
            Padding = new Thickness(11, 8, 11, 8),
            Child = grid,
        };
        return stripe;
    }
        
    private static void ApplyStyle(FrameworkElement element, string key)
    {
        // The style is applied only when the key resolves to a Style. Otherwise the element keeps
        // its defaults.
        if (Application.Current?.TryFindResource(key) is Style style)
            element.Style = style;
    }

    // Always current culture at the moment of formatting, so a switched language is
    // what every number uses.
    private static System.Globalization.CultureInfo Culture =>
        System.Globalization.CultureInfo.CurrentCulture;

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>Plays the video over the card's still and adds a stop bar under it.
    /// When the player stops, the card goes back to its still and play button.</summary>
    private static void PlayInCard(Grid stage, Grid body, Border playButton, ProfileEmbed embed)
    {
        if (stage is null || body is null || embed is null)
            return;

        // One player per card.
        if (stage.Tag is ProfileInlineVideo)
            return;

        var player = new ProfileInlineVideo();
        var stop = BuildStopBar();
        stage.Tag = player;
        playButton.Visibility = Visibility.Collapsed;

        Grid.SetRow(stop, 1);
        body.Children.Add(stop);

        // Whatever stops the player hands the card back.
        void Release()
        {
            // Unsubscribes first, so a second Stopped event cannot remove the bar twice.
            player.Stopped -= Release;
            try
            {
                // The tag is cleared only if it still holds this player, so a newer player on the
                // same card is left alone.
                if (ReferenceEquals(stage.Tag, player))
                    stage.Tag = null;
                body.Children.Remove(stop);
                playButton.Visibility = Visibility.Visible;
            }
            catch
            {
                // The surface is already gone with its page.
            }
        }

        // Stopping swaps back to the still.
        void StopPressed(object sender, MouseButtonEventArgs e)
        {
            // Marking the release handled stops it from reaching the card, whose own handler would
            // otherwise start the video again straight away.
            e.Handled = true;
            player.Stop();
        }

        player.Stopped += Release;
        stop.MouseLeftButtonUp += StopPressed;
        // The handlers are attached before playback starts, so a player that stops at once still
        // hands the card back.
        player.PlayOver(stage, embed);
    }

    /// <summary>
    /// The "STOP VIDEO" bar under a playing card.
    /// </summary>
    private static Border BuildStopBar()
    {
        var label = new TextBlock
        {
            Text = LocalizationManager.Tr("STOP VIDEO"), FontFamily = Ui, FontSize = 13,
            FontWeight = FontWeights.Bold, Foreground = Muted,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        var bar = new Border
        {
            Background = Plate, BorderBrush = Edge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(0, 6, 0, 6),
            Margin = new Thickness(0, 8, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand, Child = label,
        };

        // The bar lights on hover.
        bar.MouseEnter += (_, _) =>
        {
            bar.BorderBrush = Bright;
            label.Foreground = Bright;
        };
        bar.MouseLeave += (_, _) =>
        {
            bar.BorderBrush = Edge;
            label.Foreground = Muted;
        };

        return bar;
    }

    private FrameworkElement BuildVideos()
    {
        var embeds = _design.Embeds;
        if (embeds is null || embeds.Count == 0)
        {
            // Restated through a hook because the videos panel is never rebuilt on a language
            // switch.
            var note = Note(LocalizationManager.Tr("This player has not shared any videos."));
            if (note is TextBlock videoNote)
                _languageRepaintHooks.Add(() => videoNote.Text = LocalizationManager.Tr("This player has not shared any videos."));
            return note;
        }

        // One video fills the card height the host allotted, so a profile that
        // lists a single video is not left with an empty panel beneath it.
        if (embeds.Count == 1)
        {
            // The lone card fills, so its stage is sized by MinHeight rather than by a fixed
            // height.
            return BuildVideoCard(embeds[0], fill: true);
        }

        var stack = new StackPanel();
        foreach (var e in embeds)
        {
            stack.Children.Add(BuildVideoCard(e, fill: false));
        }
        return stack;
    }

    private FrameworkElement BuildVideoCard(ProfileEmbed embed, bool fill)
    {
        var accent = ParseBrush(embed.AccentHex);

        // A wide still with a play button. The whole card plays the video.
        double? sizedForWidth = null;
        var stage = new Grid { Background = Frozen(0x08, 0x08, 0x0A) };
        if (!fill)
        {
            stage.Height = 170;
            // The height follows the width at 16:9, held between 170 and 420.
            stage.SizeChanged += (_, e) =>
            {
                if (!e.WidthChanged) return;
                // Widths within 24px of the last width acted on are ignored. This avoids relayout
                // loops as the height change shifts the scrollbar.
                if (!ShouldResize(e.NewSize.Width, ref sizedForWidth)) return;
                // The height is 9/16 of the width, held between 170 and 420. For example, 400 wide
                // gives 225, 200 wide gives 170, and 900 wide gives 420.
                double w = Math.Round(e.NewSize.Width * 9 / 16);
                if (w < 170) w = 170;
                if (w > 420) w = 420;
                if (Math.Abs(stage.Height - w) > 0.5) stage.Height = w;
            };
        }
        else
        {
            stage.MinHeight = 170;
            stage.SizeChanged += (_, e) =>
            {
                if (!e.WidthChanged) return;
                if (!ShouldResize(e.NewSize.Width, ref sizedForWidth)) return;
                double w = Math.Round(e.NewSize.Width * 9 / 16);
                if (w < 170) w = 170;
                if (w > 420) w = 420;
                // A filling card sets only MinHeight, so the star row can still stretch it taller
                // than 16:9.
                if (Math.Abs(stage.MinHeight - w) > 0.5) stage.MinHeight = w;
            };
        }

        // The accent washes the diagonal so the stage is never a flat grey
        // block, then the still sits over it once it lands.
        var wash = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 1),
        };
        // The cast holds because ParseBrush always returns a SolidColorBrush.
        wash.GradientStops.Add(new GradientStop(((SolidColorBrush)accent).Color, 0));
        wash.GradientStops.Add(new GradientStop(Color.FromRgb(0x0A, 0x0A, 0x0C), 1));
        wash.Opacity = 0.34;
        wash.Freeze();
        stage.Children.Add(new Border { Background = wash });

        // The still is loaded asynchronously.
        var still = new Image { Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
        stage.Children.Add(still);
        stage.Children.Add(new Border
        {
            Background = Frozen(0, 0, 0), Opacity = 0.22, IsHitTestVisible = false,
        });
        LoadStillAsync(still, embed);

        var glyph = new Path
        {
            Data = Geometry.Parse("M 0,0 L 15,9 L 0,18 Z"),
            Fill = accent, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        var playButton = new Border
        {
            Width = 54, Height = 54, CornerRadius = new CornerRadius(27),
            Background = Frozen(242, 242, 242), BorderBrush = accent, BorderThickness = new Thickness(2),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = glyph, IsHitTestVisible = false,
        };
        stage.Children.Add(playButton);

        // Top-left, since the flag sits top-right.
        stage.Children.Add(new Border
        {
            Background = Frozen(0x0A, 0x0A, 0x0A), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 3), Margin = new Thickness(8, 8, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top, IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = embed.ServiceName, FontFamily = Ui, FontSize = 13, FontWeight = FontWeights.Bold,
                Foreground = accent,
            },
        });

        if (_visitorView && !_isSelf && _player is not null)
        {
            var flag = BuildReportFlag(LocalizationManager.Tr("Profile video"), embed.Title, embed.Url);
            flag.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            flag.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            flag.Margin = new Thickness(0, 8, 8, 0);
            stage.Children.Add(flag);
        }

        var clip = new Border
        {
            CornerRadius = new CornerRadius(7),
            ClipToBounds = true,
            Child = stage,
        };

        // The stage is the whole card. The title sits under it as a small
        // caption; the middle row holds the stop bar while playing.
        var cardBody = new Grid();
        cardBody.RowDefinitions.Add(new RowDefinition
        {
            Height = fill ? new GridLength(1, GridUnitType.Star) : GridLength.Auto,
        });
        cardBody.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        cardBody.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid.SetRow(clip, 0);
        cardBody.Children.Add(clip);

        var title = new TextBlock
        {
            Text = embed.Title, FontFamily = Ui, FontSize = 15.5, FontWeight = FontWeights.SemiBold,
            Foreground = Bright, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(2, 9, 2, 0),
        };
        Grid.SetRow(title, 2);
        cardBody.Children.Add(title);

        Brush idle = Edge;
        var card = new Border
        {
            Background = Plate,
            BorderBrush = idle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            // Bottom margin on a stacked card, flush when it fills a panel alone.
            Margin = fill ? new Thickness(0) : new Thickness(0, 0, 0, 10),
            Padding = new Thickness(8, 8, 8, 10),
            Cursor = Cursors.Hand,
            Child = cardBody,
            ToolTip = LocalizationManager.Tr("Play this video"),
        };

        // The card lights up in the video's own accent on hover, the same cue the
        // link rows use.
        card.MouseEnter += (_, _) =>
        {
            card.BorderBrush = accent;
            playButton.Background = accent;
            glyph.Fill = Frozen(0x0A, 0x0A, 0x0A);
        };
        card.MouseLeave += (_, _) =>
        {
            card.BorderBrush = idle;
            playButton.Background = Frozen(242, 242, 242);
            glyph.Fill = accent;
        };

        card.MouseLeftButtonUp += (_, _) => PlayInCard(stage, cardBody, playButton, embed);

        if (_visitorView && !_isSelf && _player is not null)
        {
            card.ContextMenu = BuildReportMenu(LocalizationManager.Tr("Profile video"), embed.Title, embed.Url);
        }

        // Only the tooltip is restated on a language switch. The stop bar's label keeps the
        // language it was built in.
        _languageRepaintHooks.Add(() =>
            card.ToolTip = LocalizationManager.Tr("Play this video"));
        return card;
    }

    /// <returns>
    /// True when the card changed width by more than a small step since the last resize,
    /// and records the width it resized for.
    /// </returns>
    private static bool ShouldResize(double width, ref double? sizedForWidth)
    {
        // A width of 1 or less happens before layout and is not acted on.
        if (width <= 1) return false;
        if (sizedForWidth is { } last && last > 0 && Math.Abs(width - last) <= 24) return false;
        sizedForWidth = width;
        return true;
    }

    private FrameworkElement BuildSpotlight()
    {
        var clip = _design.SpotlightClip ?? string.Empty;
        if (string.IsNullOrWhiteSpace(clip))
            return Note(LocalizationManager.Tr("This player has not shared a spotlight clip."));

        // The clip text goes through the translation table, so a known key shows in
        // the viewer's language.
        string displayed = LocalizationManager.Tr(clip);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = displayed, FontFamily = Ui, FontSize = 18,
            FontWeight = FontWeights.SemiBold, Foreground = Bright, TextWrapping = TextWrapping.Wrap,
        });
        var header = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var caption = new TextBlock
        {
            Text = LocalizationManager.Tr("Pinned to their Spotlight"), FontFamily = Ui, FontSize = 15,
            Foreground = Muted,
        };
        Grid.SetColumn(caption, 0);
        header.Children.Add(caption);

        if (_visitorView && !_isSelf && _player is not null)
        {
            // The spotlight text files with the same flag the links use.
            stack.ContextMenu = BuildReportMenu(LocalizationManager.Tr("Profile spotlight"), displayed);
            var flag = BuildReportFlag(LocalizationManager.Tr("Profile spotlight"), displayed);
            Grid.SetColumn(flag, 1);
            header.Children.Add(flag);
        }

        stack.Children.Add(header);
        return stack;
    }

    /// <summary>
    /// Loads the video still from the embed's thumbnail candidates. A Twitch video with
    /// none resolves its candidates first.
    /// </summary>
    private static async void LoadStillAsync(System.Windows.Controls.Image? target, ProfileEmbed? embed)
    {
        if (target is null || embed is null) return;
        try
        {
            var candidates = embed.ThumbnailCandidates;

            // Only Twitch embeds resolve their candidates when none are stored. Other kinds with
            // no candidates show no still.
            if (candidates.Count == 0 && embed.Kind == ProfileEmbedKind.Twitch)
            {
                // ConfigureAwait(true) resumes on the UI thread, which setting target.Source
                // requires.
                candidates = await EvmeRen.Services.Profile.TwitchStillResolver
                    .ResolveAsync(embed, CancellationToken.None).ConfigureAwait(true);
            }

            if (candidates.Count == 0) return;

            var img = await EvmeRen.Helpers.Imaging.VideoStillLoader.LoadFirstAsync(candidates).ConfigureAwait(true);
            if (img is not null) target.Source = img;
        }
        catch
        {
            // A still is decoration, the play button works without it.
        }
    }

    private sealed record MasteryBoardLine(
        string Name,
        long? Rank,
        string Value,
        Brush? ValueBrush = null,
        string? BoardKey = null);

    private sealed class RigMedalParts
    {
        public Viewbox TrophyBox = null!;
        public TrophyPaths Trophy = null!;
        public Border Chip = null!;
        public TextBlock ChipText = null!;
        public Border Scrim = null!;
    }

    private sealed class TrophyPaths
    {
        public Path Rim = null!;
        public Path Bowl = null!;
        public Path LeftHandle = null!;
        public Path RightHandle = null!;
        public Path Stem = null!;
        public Path BaseUpper = null!;
        public Path Plinth = null!;
        public Path Plaque = null!;
    }
}
