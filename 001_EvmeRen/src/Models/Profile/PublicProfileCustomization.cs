/*
 * Holds one user's public profile appearance settings as a bindable WPF model. It has scalar
 * settings with clamping; collections of links, embeds, pinned unlocks and panel order; and
 * computed brushes, corners, spacing and visibilities that views read. Each setter returns early
 * on an unchanged value, raises its own name, then raises the derived names that read it, so
 * bindings query the computed values again. Image brushes use a local file first, then a cached
 * download, else start a download whose callback raises the derived names again. CaptureState and
 * ApplyState convert to and from a string-based snapshot, and ApplyState resets to defaults before
 * running each present field through the public setters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Profile;

namespace EvmeRen.Models.Profile;

public sealed class PublicProfileCustomization : INotifyPropertyChanged
{
    /// <summary>
    /// Bumped each time the hidden-field set changes. A HashSet raises no notifications, so
    /// FieldRevision's PropertyChanged is the only signal that IsFieldVisible answers may differ.
    /// </summary>
    private int _fieldRevision;

    /// <summary>
    /// Enforced both by PinUnlock and by ApplyStateCore when it loads saved pins.
    /// </summary>
    public const int MaxPinnedUnlocks = 3;

    public static PublicProfileCustomization Current { get; } = new();

    /// <summary>
    /// A separate instance built from the same field initialisers, so it holds the stock settings
    /// unless something assigns its properties.
    /// </summary>
    public static PublicProfileCustomization Defaults { get; } = new();

    /// <summary>
    /// The field initialisers and the assignments in ResetToDefaults hold the same default values.
    /// Changing one without the other makes a new instance differ from a reset one.
    /// </summary>
    private Color _accentColor = Color.FromRgb(46, 196, 182);
    public Color AccentColor
    {
        get => _accentColor;
        set
        {
            if (_accentColor == value) return;
            _accentColor = value;
            Raise();
            // AccentBrush, AccentSoftBrush, AccentMetalBrush and BannerBrush are all computed from
            // the accent, so all four are raised.
            RaiseAccentDerived();
        }
    }

    private ProfileCornerStyle _cornerStyle = ProfileCornerStyle.Cut;
    public ProfileCornerStyle CornerStyle
    {
        get => _cornerStyle;
        set
        {
            if (_cornerStyle == value) return;
            _cornerStyle = value;
            Raise();
            // PanelCorner, InsetCorner and ChipCorner are switches on CornerStyle and must be
            // re-read after it changes.
            Raise(nameof(PanelCorner));
            Raise(nameof(InsetCorner));
            Raise(nameof(ChipCorner));
        }
    }

    private ProfileDensity _density = ProfileDensity.Comfortable;
    public ProfileDensity Density
    {
        get => _density;
        set
        {
            if (_density == value) return;
            _density = value;
            Raise();
            // PanelPadding, PanelGap and RowGap depend only on Density.
            Raise(nameof(PanelPadding));
            Raise(nameof(PanelGap));
            Raise(nameof(RowGap));
        }
    }

    private double _heroWidthFraction = 1.0;
    public double HeroWidthFraction
    {
        get => _heroWidthFraction;
        set
        {
            // Clamps to the range 0.4 to 1.0, so an input of 1.3 stores 1.0 and an input of 0.1
            // stores 0.4.
            double clamped = value < 0.4 ? 0.4 : value > 1.0 ? 1.0 : value;
            // After clamping, a difference below 0.0005 counts as no change. Moving from 0.7 to
            // 0.7002 raises nothing.
            if (Math.Abs(_heroWidthFraction - clamped) < 0.0005) return;
            _heroWidthFraction = clamped;
            Raise();
            Raise(nameof(HeroWidthPercentText));
        }
    }

    /// <summary>
    /// Rounds to a whole percent in the current culture. For example, 0.754 gives 75.4, which
    /// rounds to 75 and shows as "75%".
    /// </summary>
    public string HeroWidthPercentText =>
        Math.Round(HeroWidthFraction * 100).ToString(CultureInfo.CurrentCulture) + "%";

    private double _nameScale = 1.0;
    public double NameScale
    {
        get => _nameScale;
        set
        {
            // Clamps to 0.7 through 1.8. NameFontSize scales with this value, so it is raised here
            // together with the percent text.
            double clamped = value < 0.7 ? 0.7 : value > 1.8 ? 1.8 : value;
            if (Math.Abs(_nameScale - clamped) < 0.0005) return;
            _nameScale = clamped;
            Raise();
            Raise(nameof(NameFontSize));
            Raise(nameof(NameScalePercentText));
        }
    }

    public string NameScalePercentText =>
        Math.Round(NameScale * 100).ToString(CultureInfo.CurrentCulture) + "%";

    private ProfileBannerStyle _bannerStyle = ProfileBannerStyle.AccentWash;
    public ProfileBannerStyle BannerStyle
    {
        get => _bannerStyle;
        set
        {
            if (_bannerStyle == value) return;
            _bannerStyle = value;
            Raise();
            Raise(nameof(BannerBrush));
        }
    }

    private ProfileBackgroundMode _backgroundMode = ProfileBackgroundMode.Default;
    public ProfileBackgroundMode BackgroundMode
    {
        get => _backgroundMode;
        // Mode, both colours, image path, image URL and dim all feed PageBackgroundBrush,
        // BackgroundDimOpacity and BackgroundVisibility, so each of their setters calls
        // RaiseBackgroundDerived.
        set { if (_backgroundMode == value) return; _backgroundMode = value; Raise(); RaiseBackgroundDerived(); }
    }

    private Color _backgroundColor = Color.FromRgb(16, 20, 26);
    public Color BackgroundColor
    {
        get => _backgroundColor;
        set { if (_backgroundColor == value) return; _backgroundColor = value; Raise(); RaiseBackgroundDerived(); }
    }

    private Color _backgroundColorTwo = Color.FromRgb(5, 6, 8);
    public Color BackgroundColorTwo
    {
        get => _backgroundColorTwo;
        set { if (_backgroundColorTwo == value) return; _backgroundColorTwo = value; Raise(); RaiseBackgroundDerived(); }
    }

    private string _backgroundImagePath = string.Empty;
    public string BackgroundImagePath
    {
        get => _backgroundImagePath;
        set
        {
            // Null is stored as an empty string. The getter therefore never returns null, and
            // setting null over "" raises nothing.
            string v = value ?? string.Empty;
            if (_backgroundImagePath == v) return;
            _backgroundImagePath = v;
            Raise();
            RaiseBackgroundDerived();
        }
    }

    private string _backgroundImageUrl = string.Empty;
    public string BackgroundImageUrl
    {
        get => _backgroundImageUrl;
        set
        {
            string v = value ?? string.Empty;
            if (_backgroundImageUrl == v) return;
            _backgroundImageUrl = v;
            Raise();
            RaiseBackgroundDerived();
        }
    }

    private double _backgroundDim = 0.55;
    public double BackgroundDim
    {
        get => _backgroundDim;
        set
        {
            // Clamps to 0.25 through 0.9 with a 0.001 change tolerance. A saved 0.1 becomes 0.25.
            double c = value < 0.25 ? 0.25 : value > 0.9 ? 0.9 : value;
            if (Math.Abs(_backgroundDim - c) < 0.001) return;
            _backgroundDim = c;
            Raise();
            RaiseBackgroundDerived();
        }
    }

    private string _bannerImagePath = string.Empty;
    public string BannerImagePath
    {
        get => _bannerImagePath;
        set
        {
            string v = value ?? string.Empty;
            if (_bannerImagePath == v) return;
            _bannerImagePath = v;
            Raise();
            // The banner image brush and its visibility both come from the path or the URL, so
            // both are raised.
            Raise(nameof(BannerImageBrush));
            Raise(nameof(BannerImageVisibility));
        }
    }

    private string _bannerImageUrl = string.Empty;
    public string BannerImageUrl
    {
        get => _bannerImageUrl;
        set
        {
            string v = value ?? string.Empty;
            if (_bannerImageUrl == v) return;
            _bannerImageUrl = v;
            Raise();
            Raise(nameof(BannerImageBrush));
            Raise(nameof(BannerImageVisibility));
        }
    }

    /// <summary>
    /// AddLink and RemoveLink fire LayoutChanged. Adding to or removing from this collection
    /// directly raises only the collection's own notifications.
    /// </summary>
    public ObservableCollection<ProfileLink> Links { get; } = new();

    public ObservableCollection<ProfileEmbed> Embeds { get; } = new();

    /// <summary>
    /// Normalises the raw text and rejects it, returning false with nothing changed, when
    /// ProfileUrlParser disallows it. A blank label is replaced by the parser's suggested label,
    /// and any other label is trimmed. Nothing here checks whether the same URL is already in
    /// Links.
    /// </summary>
    public bool AddLink(string rawUrl, string? label = null)
    {
        string normalized = ProfileUrlParser.Normalize(rawUrl);
        if (!ProfileUrlParser.IsAllowed(normalized)) return false;

        var kind = ProfileUrlParser.DetectLinkKind(normalized);
        string resolvedLabel = string.IsNullOrWhiteSpace(label)
            ? ProfileUrlParser.SuggestLabel(normalized)
            : label.Trim();

        Links.Add(new ProfileLink(normalized, resolvedLabel, kind));
        LayoutChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// A null argument or an item not in Links leaves everything unchanged and fires no event.
    /// </summary>
    public void RemoveLink(ProfileLink link)
    {
        if (link != null && Links.Remove(link))
            LayoutChanged?.Invoke();
    }

    /// <summary>
    /// Uses the same allow check as AddLink, but the stored ProfileEmbed comes from
    /// ProfileUrlParser.Parse with the optional title.
    /// </summary>
    public bool AddEmbed(string rawUrl, string? title = null)
    {
        string normalized = ProfileUrlParser.Normalize(rawUrl);
        if (!ProfileUrlParser.IsAllowed(normalized)) return false;

        Embeds.Add(ProfileUrlParser.Parse(normalized, title));
        LayoutChanged?.Invoke();
        return true;
    }

    public void RemoveEmbed(ProfileEmbed embed)
    {
        if (embed != null && Embeds.Remove(embed))
            LayoutChanged?.Invoke();
    }

    private bool _showRankBadge = true;
    public bool ShowRankBadge
    {
        get => _showRankBadge;
        set { if (_showRankBadge == value) return; _showRankBadge = value; Raise(); Raise(nameof(RankBadgeVisibility)); }
    }

    private ProfileBadgeSize _badgeSize = ProfileBadgeSize.Medium;
    public ProfileBadgeSize BadgeSize
    {
        get => _badgeSize;
        set { if (_badgeSize == value) return; _badgeSize = value; Raise(); Raise(nameof(BadgePixels)); }
    }

    private string _tagline = string.Empty;
    public string Tagline
    {
        get => _tagline;
        set
        {
            string v = value ?? string.Empty;
            if (_tagline == v) return;
            _tagline = v;
            Raise();
            Raise(nameof(TaglineVisibility));
        }
    }

    private string _equippedTitle = string.Empty;
    public string EquippedTitle
    {
        get => _equippedTitle;
        set
        {
            string v = value ?? string.Empty;
            if (_equippedTitle == v) return;
            _equippedTitle = v;
            Raise();
            Raise(nameof(TitleVisibility));
        }
    }

    private bool _showLevel = true;
    public bool ShowLevel
    {
        get => _showLevel;
        set { if (_showLevel == value) return; _showLevel = value; Raise(); Raise(nameof(LevelVisibility)); }
    }

    private bool _showPlatforms = true;
    public bool ShowPlatforms
    {
        get => _showPlatforms;
        set { if (_showPlatforms == value) return; _showPlatforms = value; Raise(); Raise(nameof(PlatformsVisibility)); }
    }

    private bool _showPresence = true;
    public bool ShowPresence
    {
        get => _showPresence;
        set { if (_showPresence == value) return; _showPresence = value; Raise(); Raise(nameof(PresenceVisibility)); }
    }

    /// <summary>
    /// Returns a new array on each read. It seeds _hiddenFields here and restores the set in
    /// ResetToDefaults.
    /// </summary>
    private static string[] DefaultHiddenFields => new[] { "Mastery.Cr", "Spot.Hover" };

    /// <summary>
    /// Ordinal comparison makes field keys case-sensitive.
    /// </summary>
    private readonly HashSet<string> _hiddenFields = new(DefaultHiddenFields, StringComparer.Ordinal);

    public int FieldRevision => _fieldRevision;

    /// <summary>
    /// A null or empty key always counts as not visible.
    /// </summary>
    public bool IsFieldVisible(string? key) =>
        !string.IsNullOrEmpty(key) && !_hiddenFields.Contains(key);

    public void SetFieldVisible(string? key, bool visible)
    {
        if (string.IsNullOrEmpty(key)) return;
        // HashSet.Remove and HashSet.Add report whether the set changed. Hiding an already hidden
        // key therefore returns early without bumping the revision.
        bool changed = visible ? _hiddenFields.Remove(key) : _hiddenFields.Add(key);
        if (!changed) return;
        _fieldRevision++;
        Raise(nameof(FieldRevision));
    }

    private ProfileChartStyle _masteryChart = ProfileChartStyle.Donut;
    public ProfileChartStyle MasteryChart
    {
        get => _masteryChart;
        set { if (_masteryChart == value) return; _masteryChart = value; Raise(); }
    }

    public ObservableCollection<string> PinnedUnlocks { get; } = new();

    /// <summary>
    /// A blank name returns false. A name already pinned returns true without a second copy, using
    /// ordinal string equality. A fourth distinct name returns false once three are pinned.
    /// </summary>
    public bool PinUnlock(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (PinnedUnlocks.Contains(name)) return true;
        if (PinnedUnlocks.Count >= MaxPinnedUnlocks) return false;
        PinnedUnlocks.Add(name);
        return true;
    }

    /// <summary>
    /// Unpinning a name that is not pinned does nothing.
    /// </summary>
    public void UnpinUnlock(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        PinnedUnlocks.Remove(name);
    }

    private int _activityRangeMonths = 12;
    public int ActivityRangeMonths
    {
        get => _activityRangeMonths;
        set
        {
            // Clamps to 3 through 12 months, so 0 becomes 3 and 24 becomes 12.
            int clamped = value < 3 ? 3 : value > 12 ? 12 : value;
            if (_activityRangeMonths == clamped) return;
            _activityRangeMonths = clamped;
            Raise();
        }
    }

    private bool _shareActivity = true;
    public bool ShareActivity
    {
        get => _shareActivity;
        set { if (_shareActivity == value) return; _shareActivity = value; Raise(); }
    }

    private string _activityDigest = string.Empty;
    public string ActivityDigest
    {
        get => _activityDigest;
        set
        {
            string v = value ?? string.Empty;
            if (_activityDigest == v) return;
            _activityDigest = v;
            Raise();
        }
    }

    /// <summary>
    /// Builds a digest for the current range only while sharing is on, and clears it otherwise.
    /// Assigning through the setter raises PropertyChanged only when the text actually differs.
    /// </summary>
    public void RefreshActivityDigest()
    {
        ActivityDigest = ShareActivity
            ? ProfileActivityDigest.Build(ActivityRangeMonths)
            : string.Empty;
    }

    private string _spotlightClip = string.Empty;
    public string SpotlightClip
    {
        get => _spotlightClip;
        set
        {
            string v = value ?? string.Empty;
            if (_spotlightClip == v) return;
            _spotlightClip = v;
            Raise();
        }
    }

    private string _rigName = "PROJECT MONARCH";
    public string RigName
    {
        get => _rigName;
        set
        {
            string v = value ?? string.Empty;
            if (_rigName == v) return;
            _rigName = v;
            Raise();
        }
    }

    private string _rigPhotoPath = string.Empty;
    public string RigPhotoPath
    {
        get => _rigPhotoPath;
        set
        {
            string v = value ?? string.Empty;
            if (_rigPhotoPath == v) return;
            _rigPhotoPath = v;
            Raise();
            Raise(nameof(RigPhotoBrush));
            Raise(nameof(RigPhotoVisibility));
        }
    }

    private string _rigPhotoUrl = string.Empty;
    public string RigPhotoUrl
    {
        get => _rigPhotoUrl;
        set
        {
            string v = value ?? string.Empty;
            if (_rigPhotoUrl == v) return;
            _rigPhotoUrl = v;
            Raise();
            Raise(nameof(RigPhotoBrush));
            Raise(nameof(RigPhotoVisibility));
        }
    }

    /// <summary>
    /// Starts with Identity in the first slot. MovePanel will not move another panel onto
    /// Identity's slot, and SetVisibleOrder leaves that slot unchanged.
    /// </summary>
    public ObservableCollection<ProfilePanelKind> PanelOrder { get; } = new()
    {
        ProfilePanelKind.Identity,
        ProfilePanelKind.Battlestation,
        ProfilePanelKind.Mastery,
        ProfilePanelKind.HallOfFame,
        ProfilePanelKind.Spotlight,
        ProfilePanelKind.Embeds,
        ProfilePanelKind.Links,
        ProfilePanelKind.Activity,
    };

    /// <summary>
    /// Hiding a panel leaves its slot in PanelOrder, so it returns to the same place when shown
    /// again.
    /// </summary>
    private readonly HashSet<ProfilePanelKind> _hiddenPanels = new();

    public bool IsPanelVisible(ProfilePanelKind panel) => !_hiddenPanels.Contains(panel);

    public void SetPanelVisible(ProfilePanelKind panel, bool visible)
    {
        // As with hidden fields, only a real change to the set fires LayoutChanged.
        bool changed = visible ? _hiddenPanels.Remove(panel) : _hiddenPanels.Add(panel);
        if (changed) LayoutChanged?.Invoke();
    }

    /// <summary>
    /// Moves a panel by delta slots. An unknown panel or a target outside the list does nothing.
    /// </summary>
    public void MovePanel(ProfilePanelKind panel, int delta)
    {
        int i = PanelOrder.IndexOf(panel);
        int j = i + delta;
        if (i < 0 || j < 0 || j >= PanelOrder.Count) return;

        // A target holding Identity is skipped by one more delta. With Identity at index 0,
        // MovePanel(Battlestation, -1) computes j = 0, then j = -1, and returns without moving.
        if (PanelOrder[j] == ProfilePanelKind.Identity)
        {
            j += delta;
            if (j < 0 || j >= PanelOrder.Count) return;
        }

        PanelOrder.Move(i, j);
        LayoutChanged?.Invoke();
    }

    /// <summary>
    /// Takes the order of the visible panels and writes it only into the slots those panels already
    /// hold, so hidden panels keep their positions. For example, with order [Identity,
    /// Battlestation, Mastery, HallOfFame, ...] and visibleOrder [Identity, Mastery,
    /// Battlestation], the queue is [Mastery, Battlestation]. The result is [Identity, Mastery,
    /// Battlestation, HallOfFame, ...].
    /// </summary>
    public void SetVisibleOrder(IReadOnlyList<ProfilePanelKind> visibleOrder)
    {
        if (visibleOrder == null || visibleOrder.Count == 0) return;

        var queue = new Queue<ProfilePanelKind>(visibleOrder.Where(k => k != ProfilePanelKind.Identity));
        var visibleSet = new HashSet<ProfilePanelKind>(visibleOrder);
        var desired = new List<ProfilePanelKind>(PanelOrder.Count);

        foreach (var k in PanelOrder)
        {
            if (k != ProfilePanelKind.Identity && visibleSet.Contains(k) && queue.Count > 0)
                desired.Add(queue.Dequeue());
            else
                desired.Add(k);
        }

        // Returns without moving anything or firing LayoutChanged when the computed order equals
        // the current one.
        bool same = true;
        for (int i = 0; i < desired.Count; i++)
            if (PanelOrder[i] != desired[i]) { same = false; break; }
        if (same) return;

        // Fills slots from front to back. After each step, slots 0 through target match desired,
        // so the panel for the next slot is always found in an unsettled position.
        for (int target = 0; target < desired.Count; target++)
        {
            int from = PanelOrder.IndexOf(desired[target]);
            if (from >= 0 && from != target) PanelOrder.Move(from, target);
        }
        LayoutChanged?.Invoke();
    }

    /// <summary>
    /// Fired after link, embed, panel-visibility and panel-order changes, and at the end of
    /// ResetToDefaults and ApplyStateCore.
    /// </summary>
    public event Action? LayoutChanged;

    private ProfilePrivacy _privacy = ProfilePrivacy.Everyone;
    public ProfilePrivacy Privacy
    {
        get => _privacy;
        set { if (_privacy == value) return; _privacy = value; Raise(); }
    }

    /// <summary>
    /// Assigns through the public setters, so only properties that actually change raise
    /// PropertyChanged. Links and Embeds are not cleared here; ApplyStateCore clears them
    /// separately.
    /// </summary>
    public void ResetToDefaults()
    {
        AccentColor = Color.FromRgb(46, 196, 182);
        CornerStyle = ProfileCornerStyle.Cut;
        Density = ProfileDensity.Comfortable;
        BannerStyle = ProfileBannerStyle.AccentWash;

        ShowRankBadge = true;
        BadgeSize = ProfileBadgeSize.Medium;
        Tagline = string.Empty;
        EquippedTitle = string.Empty;
        ShowLevel = true;
        ShowPlatforms = true;
        ShowPresence = true;
        Privacy = ProfilePrivacy.Everyone;

        BackgroundMode = ProfileBackgroundMode.Default;
        BackgroundColor = Color.FromRgb(16, 20, 26);
        BackgroundColorTwo = Color.FromRgb(5, 6, 8);
        BackgroundImagePath = string.Empty;
        BackgroundImageUrl = string.Empty;
        BackgroundDim = 0.55;
        BannerImagePath = string.Empty;
        BannerImageUrl = string.Empty;
        HeroWidthFraction = 1.0;
        NameScale = 1.0;
        MasteryChart = ProfileChartStyle.Donut;
        RigPhotoPath = string.Empty;
        RigPhotoUrl = string.Empty;
        RigName = "PROJECT MONARCH";
        ActivityRangeMonths = 12;
        ShareActivity = true;
        ActivityDigest = string.Empty;
        SpotlightClip = string.Empty;
        PinnedUnlocks.Clear();

        _hiddenFields.Clear();
        foreach (var d in DefaultHiddenFields) _hiddenFields.Add(d);
        // The revision is bumped even when the set already held only the defaults.
        _fieldRevision++;
        Raise(nameof(FieldRevision));

        _hiddenPanels.Clear();
        var canonical = new[]
        {
            ProfilePanelKind.Identity,
            ProfilePanelKind.Battlestation,
            ProfilePanelKind.Mastery,
            ProfilePanelKind.HallOfFame,
            ProfilePanelKind.Spotlight,
            ProfilePanelKind.Embeds,
            ProfilePanelKind.Links,
            ProfilePanelKind.Activity,
        };
        // Uses the same front-to-back placement as SetVisibleOrder to restore the initial panel
        // order.
        for (int i = 0; i < canonical.Length; i++)
        {
            int from = PanelOrder.IndexOf(canonical[i]);
            if (from >= 0 && from != i) PanelOrder.Move(from, i);
        }
        LayoutChanged?.Invoke();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name when none is passed.
    /// </summary>
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Each read builds a new frozen brush. A frozen brush cannot be modified and can be used from
    /// threads other than the one that made it.
    /// </summary>
    public Brush AccentBrush => Frozen(AccentColor);
    public Brush AccentSoftBrush => Frozen(WithAlpha(AccentColor, 36));
    public Brush AccentMetalBrush
    {
        get
        {
            // Draws a diagonal from top left to bottom right. The ends are the accent shaded by
            // 45%, the accent sits at 0.35 and 0.65, and a 55% tint toward white sits in the
            // middle.
            var b = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 1) };
            b.GradientStops.Add(new GradientStop(Shade(AccentColor, 0.45), 0.0));
            b.GradientStops.Add(new GradientStop(AccentColor, 0.35));
            b.GradientStops.Add(new GradientStop(Tint(AccentColor, 0.55), 0.50));
            b.GradientStops.Add(new GradientStop(AccentColor, 0.65));
            b.GradientStops.Add(new GradientStop(Shade(AccentColor, 0.45), 1.0));
            b.Freeze();
            return b;
        }
    }

    public Brush BannerBrush
    {
        get
        {
            // Only None is checked here. Every other banner style gets the same accent wash below.
            if (BannerStyle == ProfileBannerStyle.None)
                return Frozen(Color.FromRgb(11, 11, 11));

            var b = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 0) };
            // Draws left to right: the accent at alpha 58 fades to alpha 20 at 42% of the width,
            // then to a fully transparent colour at the right edge.
            b.GradientStops.Add(new GradientStop(WithAlpha(AccentColor, 58), 0.0));
            b.GradientStops.Add(new GradientStop(WithAlpha(AccentColor, 20), 0.42));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(0, 11, 11, 11), 1.0));
            b.Freeze();
            return b;
        }
    }

    private void RaiseAccentDerived()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccentBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccentSoftBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccentMetalBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BannerBrush)));
    }

    public Brush PageBackgroundBrush
    {
        get
        {
            // Default mode returns a fully transparent brush (alpha 0), so the page background
            // shows through.
            switch (BackgroundMode)
            {
                case ProfileBackgroundMode.Solid:
                    return Frozen(BackgroundColor);
                case ProfileBackgroundMode.Gradient:
                {
                    var b = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(0.85, 1) };
                    b.GradientStops.Add(new GradientStop(BackgroundColor, 0.0));
                    b.GradientStops.Add(new GradientStop(BackgroundColorTwo, 1.0));
                    b.Freeze();
                    return b;
                }
                case ProfileBackgroundMode.Image:
                {
                    // Image mode falls back to an opaque dark colour while no file is available.
                    // The callback raises the derived names again once a download is ready.
                    string src = ResolveImageSource(
                        BackgroundImagePath, BackgroundImageUrl, RaiseBackgroundDerived);
                    return LoadImageBrush(src, 1920) ?? Frozen(Color.FromRgb(8, 8, 8));
                }
                default:
                    return Frozen(Color.FromArgb(0, 8, 8, 8));
            }
        }
    }

    /// <summary>
    /// Dimming applies only in Image mode. In the other modes the overlay opacity is 0.
    /// </summary>
    public double BackgroundDimOpacity =>
        BackgroundMode == ProfileBackgroundMode.Image ? BackgroundDim : 0.0;

    public Visibility BackgroundVisibility =>
        BackgroundMode == ProfileBackgroundMode.Default ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Decodes at 1600 pixels wide. Each read resolves and decodes again, and BannerImageVisibility
    /// reads this property too.
    /// </summary>
    public Brush? BannerImageBrush =>
        LoadImageBrush(ResolveImageSource(BannerImagePath, BannerImageUrl, RaiseBannerDerived), 1600);

    private void RaiseBannerDerived()
    {
        Raise2(nameof(BannerImageBrush));
        Raise2(nameof(BannerImageVisibility));
    }

    /// <summary>
    /// Uses an existing local file first. Otherwise it returns "" for anything that
    /// ProfileImageDownloadCache.IsHttpUrl rejects, and returns a cached copy when one exists.
    /// Failing that, it calls EnsureDownloaded with onReady, which raises the brush names again so
    /// bindings re-read them, and returns "" for now.
    /// </summary>
    private static string ResolveImageSource(string localPath, string url, Action onReady)
    {
        if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
            return localPath;
        if (!ProfileImageDownloadCache.IsHttpUrl(url)) return string.Empty;
        string cached = ProfileImageDownloadCache.TryGetCached(url);
        if (!string.IsNullOrEmpty(cached)) return cached;
        ProfileImageDownloadCache.EnsureDownloaded(url, onReady);
        return string.Empty;
    }

    public Visibility BannerImageVisibility =>
        BannerImageBrush == null ? Visibility.Collapsed : Visibility.Visible;

    private void RaiseBackgroundDerived()
    {
        Raise2(nameof(PageBackgroundBrush));
        Raise2(nameof(BackgroundDimOpacity));
        Raise2(nameof(BackgroundVisibility));
    }

    /// <summary>
    /// Works like Raise with an explicit name; the callback methods use it to raise other
    /// properties' names.
    /// </summary>
    private void Raise2(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Returns null for a blank path, a missing file or any exception while decoding. OnLoad
    /// caching reads the whole image during EndInit. DecodePixelWidth caps the decoded width.
    /// Freezing both the bitmap and the brush makes the result unmodifiable.
    /// </summary>
    private static ImageBrush? LoadImageBrush(string path, int decodeWidth)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (!File.Exists(path)) return null;
        try
        {
            return Helpers.Imaging.ImageDecodeGate.Run<ImageBrush?>(() =>
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new System.Uri(path, UriKind.Absolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bmp.DecodePixelWidth = decodeWidth;
                bmp.EndInit();
                bmp.Freeze();
                var ib = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Center };
                ib.Freeze();
                return ib;
            });
        }
        catch { return null; }
    }

    /// <summary>
    /// CornerRadius takes topLeft, topRight, bottomRight, bottomLeft. The Cut style therefore
    /// rounds only the top-right and bottom-left corners, by 12.
    /// </summary>
    public CornerRadius PanelCorner => CornerStyle switch
    {
        ProfileCornerStyle.Rounded => new CornerRadius(12),
        ProfileCornerStyle.Square => new CornerRadius(0),
        _ => new CornerRadius(0, 12, 0, 12),
    };

    /// <summary>
    /// The Cut inset rounds the opposite diagonal from the panel: top left and bottom right, by 10.
    /// </summary>
    public CornerRadius InsetCorner => CornerStyle switch
    {
        ProfileCornerStyle.Rounded => new CornerRadius(10),
        ProfileCornerStyle.Square => new CornerRadius(0),
        _ => new CornerRadius(10, 0, 10, 0),
    };

    public CornerRadius ChipCorner =>
        CornerStyle == ProfileCornerStyle.Square ? new CornerRadius(0) : new CornerRadius(4);

    /// <summary>
    /// Thickness takes left, top, right, bottom. Compact uses 13/11 and comfortable uses 18/16.
    /// </summary>
    public Thickness PanelPadding =>
        Density == ProfileDensity.Compact ? new Thickness(13, 11, 13, 11) : new Thickness(18, 16, 18, 16);

    public Thickness PanelGap =>
        Density == ProfileDensity.Compact ? new Thickness(4) : new Thickness(7);

    public Thickness RowGap =>
        Density == ProfileDensity.Compact ? new Thickness(0, 0, 0, 6) : new Thickness(0, 0, 0, 10);

    public Brush? RigPhotoBrush =>
        LoadImageBrush(ResolveImageSource(RigPhotoPath, RigPhotoUrl, RaiseRigPhotoDerived), 900);

    private void RaiseRigPhotoDerived()
    {
        Raise2(nameof(RigPhotoBrush));
        Raise2(nameof(RigPhotoVisibility));
    }

    /// <summary>
    /// Shows the photo only when a brush loads and the "Rig.Photo" field key is not hidden.
    /// </summary>
    public Visibility RigPhotoVisibility =>
        RigPhotoBrush != null && IsFieldVisible("Rig.Photo")
            ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The base size is 32 unless the application resource "Fs32" is a positive double. The result
    /// is scaled and rounded to one decimal, so 32 × 1.15 gives 36.8.
    /// </summary>
    public double NameFontSize
    {
        get
        {
            double baseSize = 32;
            if (System.Windows.Application.Current?.TryFindResource("Fs32") is double d && d > 0)
                baseSize = d;
            return Math.Round(baseSize * NameScale, 1);
        }
    }

    /// <summary>
    /// Medium, and any value not listed, maps to 78 pixels.
    /// </summary>
    public double BadgePixels => BadgeSize switch
    {
        ProfileBadgeSize.Small => 56,
        ProfileBadgeSize.Large => 104,
        _ => 78,
    };

    public Visibility RankBadgeVisibility =>
        ShowRankBadge ? Visibility.Visible : Visibility.Collapsed;

    public Visibility TaglineVisibility =>
        string.IsNullOrWhiteSpace(Tagline) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility TitleVisibility =>
        string.IsNullOrWhiteSpace(EquippedTitle) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility LevelVisibility =>
        ShowLevel ? Visibility.Visible : Visibility.Collapsed;

    public Visibility PlatformsVisibility =>
        ShowPlatforms ? Visibility.Visible : Visibility.Collapsed;

    public Visibility PresenceVisibility =>
        ShowPresence ? Visibility.Visible : Visibility.Collapsed;

    private static Visibility Vis(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static Color WithAlpha(Color c, byte alpha) =>
        Color.FromArgb(alpha, c.R, c.G, c.B);

    /// <summary>
    /// Multiplies each channel by (1 - amount), and the byte cast truncates. Red 196 shaded by 0.45
    /// gives 196 × 0.55 = 107.8, stored as 107. FromRgb sets alpha to 255.
    /// </summary>
    private static Color Shade(Color c, double amount) =>
        Color.FromRgb(
            (byte)(c.R * (1 - amount)),
            (byte)(c.G * (1 - amount)),
            (byte)(c.B * (1 - amount)));

    /// <summary>
    /// Moves each channel toward 255. Red 46 tinted by 0.55 gives 46 + 209 × 0.55 = 160.95, stored
    /// as 160.
    /// </summary>
    private static Color Tint(Color c, double amount) =>
        Color.FromRgb(
            (byte)(c.R + (255 - c.R) * amount),
            (byte)(c.G + (255 - c.G) * amount),
            (byte)(c.B + (255 - c.B) * amount));

    /// <summary>
    /// The parameterless form captures everything, including local file paths.
    /// </summary>
    internal ProfileCustomizationState CaptureState()
    {
        return CaptureState(false);
    }

    /// <summary>
    /// When forPublish is true, the three local image paths become null and only their URLs are
    /// kept. ActivityDigest is null whenever sharing is off. Colours are written with invariant
    /// formatting as "#AARRGGBB", and enums as their names, to be read back by TryColor and
    /// TryEnum.
    /// </summary>
    internal ProfileCustomizationState CaptureState(bool forPublish)
    {
        var snapshot = new ProfileCustomizationState
        {
            Version = 1,
            AccentColor = AccentColor.ToString(CultureInfo.InvariantCulture),
            CornerStyle = CornerStyle.ToString(),
            Density = Density.ToString(),
            BannerStyle = BannerStyle.ToString(),
            HeroWidthFraction = HeroWidthFraction,
            NameScale = NameScale,
            BackgroundMode = BackgroundMode.ToString(),
            BackgroundColor = BackgroundColor.ToString(CultureInfo.InvariantCulture),
            BackgroundColorTwo = BackgroundColorTwo.ToString(CultureInfo.InvariantCulture),
            BackgroundImagePath = forPublish ? null : BackgroundImagePath,
            BackgroundImageUrl = BackgroundImageUrl,
            BackgroundDim = BackgroundDim,
            BannerImagePath = forPublish ? null : BannerImagePath,
            BannerImageUrl = BannerImageUrl,
            ShowRankBadge = ShowRankBadge,
            BadgeSize = BadgeSize.ToString(),
            Tagline = Tagline,
            EquippedTitle = EquippedTitle,
            ShowLevel = ShowLevel,
            ShowPlatforms = ShowPlatforms,
            ShowPresence = ShowPresence,
            Privacy = Privacy.ToString(),
            MasteryChart = MasteryChart.ToString(),
            ActivityRangeMonths = ActivityRangeMonths,
            ShareActivity = ShareActivity,
            ActivityDigest = ShareActivity ? ActivityDigest : null,
            SpotlightClip = SpotlightClip,
            RigName = RigName,
            RigPhotoPath = forPublish ? null : RigPhotoPath,
            RigPhotoUrl = RigPhotoUrl,
            PinnedUnlocks = new List<string>(PinnedUnlocks),
            HiddenFields = new List<string>(_hiddenFields),
            HiddenPanels = new List<string>(),
            PanelOrder = new List<string>(),
            Links = new List<ProfileCustomizationState.SavedLink>(),
            Embeds = new List<ProfileCustomizationState.SavedEmbed>(),
        };
        // Hidden panels and the full panel order are stored as enum names, not numbers.
        foreach (var p in _hiddenPanels) snapshot.HiddenPanels.Add(p.ToString());
        foreach (var p in PanelOrder) snapshot.PanelOrder.Add(p.ToString());
        foreach (var l in Links) snapshot.Links.Add(new ProfileCustomizationState.SavedLink { Url = l.Url, Label = l.Label });
        foreach (var e in Embeds) snapshot.Embeds.Add(new ProfileCustomizationState.SavedEmbed { Url = e.Url, Title = e.Title });
        return snapshot;
    }

    /// <summary>
    /// A null snapshot is ignored. IsRestoring is cleared in finally, so it drops back to false
    /// even if applying throws.
    /// </summary>
    internal void ApplyState(ProfileCustomizationState? s)
    {
        if (s == null) return;
        IsRestoring = true;
        try { ApplyStateCore(s); }
        finally { IsRestoring = false; }
    }

    /// <summary>
    /// True only while ApplyStateCore runs, so PropertyChanged and LayoutChanged handlers can tell
    /// a restore apart from single edits.
    /// </summary>
    internal bool IsRestoring { get; private set; }

    private void ApplyStateCore(ProfileCustomizationState s)
    {
        // Resets first, so any field missing from the snapshot takes its default instead of
        // keeping the current value. Links and embeds are cleared here because ResetToDefaults
        // leaves them untouched.
        ResetToDefaults();
        Links.Clear();
        Embeds.Clear();

        // Every field goes through its setter only when present and parseable, so the setters'
        // clamps apply to saved data too. A saved NameScale of 3.0, for example, loads as 1.8.
        if (TryColor(s.AccentColor, out var accent)) AccentColor = accent;
        if (TryEnum<ProfileCornerStyle>(s.CornerStyle, out var corner)) CornerStyle = corner;
        if (TryEnum<ProfileDensity>(s.Density, out var density)) Density = density;
        if (TryEnum<ProfileBannerStyle>(s.BannerStyle, out var banner)) BannerStyle = banner;
        if (s.HeroWidthFraction is double hw) HeroWidthFraction = hw;
        if (s.NameScale is double ns) NameScale = ns;
        if (TryEnum<ProfileBackgroundMode>(s.BackgroundMode, out var pageBg)) BackgroundMode = pageBg;
        if (TryColor(s.BackgroundColor, out var bgc)) BackgroundColor = bgc;
        if (TryColor(s.BackgroundColorTwo, out var bgc2)) BackgroundColorTwo = bgc2;
        // A published snapshot has null paths, so these stay empty from the reset.
        if (s.BackgroundImagePath != null) BackgroundImagePath = s.BackgroundImagePath;
        if (s.BackgroundImageUrl != null) BackgroundImageUrl = s.BackgroundImageUrl;
        if (s.BackgroundDim is double bd) BackgroundDim = bd;
        if (s.BannerImagePath != null) BannerImagePath = s.BannerImagePath;
        if (s.BannerImageUrl != null) BannerImageUrl = s.BannerImageUrl;
        if (s.ShowRankBadge is bool rb) ShowRankBadge = rb;
        if (TryEnum<ProfileBadgeSize>(s.BadgeSize, out var badge)) BadgeSize = badge;
        if (s.Tagline != null) Tagline = s.Tagline;
        if (s.EquippedTitle != null) EquippedTitle = s.EquippedTitle;
        if (s.ShowLevel is bool lvl) ShowLevel = lvl;
        if (s.ShowPlatforms is bool plat) ShowPlatforms = plat;
        if (s.ShowPresence is bool pres) ShowPresence = pres;
        if (TryEnum<ProfilePrivacy>(s.Privacy, out var privacy)) Privacy = privacy;
        if (TryEnum<ProfileChartStyle>(s.MasteryChart, out var masteryChart)) MasteryChart = masteryChart;
        if (s.ActivityRangeMonths is int range) ActivityRangeMonths = range;
        if (s.ShareActivity is bool share) ShareActivity = share;
        if (s.ActivityDigest != null) ActivityDigest = s.ActivityDigest;
        if (s.SpotlightClip != null) SpotlightClip = s.SpotlightClip;
        if (s.RigName != null) RigName = s.RigName;
        if (s.RigPhotoPath != null) RigPhotoPath = s.RigPhotoPath;
        if (s.RigPhotoUrl != null) RigPhotoUrl = s.RigPhotoUrl;
        // Blank names are skipped, and loading stops once MaxPinnedUnlocks names are in.
        if (s.PinnedUnlocks != null)
        {
            PinnedUnlocks.Clear();
            foreach (var name in s.PinnedUnlocks)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (PinnedUnlocks.Count >= MaxPinnedUnlocks) break;
                PinnedUnlocks.Add(name);
            }
        }
        // Replaces the hidden set entirely when the list is present, so an empty list makes every
        // non-empty key visible.
        if (s.HiddenFields != null)
        {
            _hiddenFields.Clear();
            foreach (var key in s.HiddenFields)
                if (!string.IsNullOrWhiteSpace(key)) _hiddenFields.Add(key);
            _fieldRevision++;
            Raise(nameof(FieldRevision));
        }
        // Names that TryEnum rejects are dropped.
        if (s.HiddenPanels != null)
        {
            _hiddenPanels.Clear();
            foreach (var name in s.HiddenPanels)
                if (TryEnum<ProfilePanelKind>(name, out var p)) _hiddenPanels.Add(p);
        }
        ApplySavedPanelOrder(s.PanelOrder);
        // Links and embeds go back through AddLink and AddEmbed, so they are normalised and
        // allow-checked again. Rejected URLs are dropped without notice, and each add fires
        // LayoutChanged before the final one below.
        if (s.Links != null)
            foreach (var l in s.Links)
                if (!string.IsNullOrWhiteSpace(l?.Url)) AddLink(l.Url, l.Label);
        if (s.Embeds != null)
            foreach (var e in s.Embeds)
                if (!string.IsNullOrWhiteSpace(e?.Url)) AddEmbed(e.Url, e.Title);

        LayoutChanged?.Invoke();
    }

    /// <summary>
    /// Builds the target order from the saved names, dropping unknown or repeated names, then
    /// appends the missing kinds in their current order. For example, saved ["Links", "Bogus",
    /// "Mastery", "Links"] gives [Links, Mastery, Identity, Battlestation, HallOfFame, Spotlight,
    /// Embeds, Activity].
    /// </summary>
    private void ApplySavedPanelOrder(List<string>? savedOrder)
    {
        if (savedOrder == null || savedOrder.Count == 0) return;
        var desired = new List<ProfilePanelKind>(PanelOrder.Count);
        foreach (var name in savedOrder)
            if (TryEnum<ProfilePanelKind>(name, out var p) && !desired.Contains(p))
                desired.Add(p);
        foreach (var p in PanelOrder)
            if (!desired.Contains(p)) desired.Add(p);
        // The counts differ only when a saved name parses to a defined kind absent from
        // PanelOrder. In that case the reset order is kept.
        if (desired.Count != PanelOrder.Count) return;
        for (int i = 0; i < desired.Count; i++)
        {
            int from = PanelOrder.IndexOf(desired[i]);
            if (from >= 0 && from != i) PanelOrder.Move(from, i);
        }
    }

    /// <summary>
    /// Parsing is case-sensitive. IsDefined rejects numeric text such as "42", and combinations
    /// such as "A, B", which TryParse accepts but which name no single member.
    /// </summary>
    private static bool TryEnum<T>(string? name, out T value) where T : struct, System.Enum
    {
        value = default;
        return !string.IsNullOrWhiteSpace(name)
            && System.Enum.TryParse<T>(name, false, out value)
            && System.Enum.IsDefined(typeof(T), value);
    }

    /// <summary>
    /// ColorConverter accepts named colours and hex forms. Text it cannot parse returns false with
    /// color left at default, whether the converter throws or returns a non-Color.
    /// </summary>
    private static bool TryColor(string? text, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            var converted = ColorConverter.ConvertFromString(text);
            if (converted is Color c)
            {
                color = c;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }
}
