/*
 * Fills the hall-of-fame section from the shared profile customization: up to three pinned unlock
 * names go into fixed rows, and field-visibility settings toggle the challenge card, the badge
 * section and a gold highlight on the first row. ApplyPins runs on load and on every change to
 * PinnedUnlocks, while ApplyFields runs through ProfileFields.Watch. Both end in ApplyGlow, so the
 * highlight is reapplied whichever path fires.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Profile;
using EvmeRen.Models.Profile;

namespace EvmeRen.Controls.PublicProfile;

/// <summary>
/// Hall of Fame section: pinned unlocks, active challenges, badges.
/// </summary>
public partial class ProfileHallOfFameBlock : UserControl
{
    /// <summary>
    /// These static brushes are shared by every instance; freezing makes them immutable, so one
    /// object can back many controls.
    /// </summary>
    private static readonly Brush PlainEdge = Frozen(38, 38, 47);
    private static readonly Brush GoldEdge = Frozen(74, 58, 18);
    private static readonly Brush PlainFill = Frozen(17, 17, 22);
    private static readonly Brush GoldFill = Frozen(19, 16, 21);

    public ProfileHallOfFameBlock()
    {
        InitializeComponent();
        ProfileFields.Watch(this, ApplyFields);
        // Subscribing on Loaded and removing the handler on Unloaded keeps the shared
        // PinnedUnlocks collection from holding this control's handler while it is out of the
        // tree.
        Loaded += (_, _) =>
        {
            PublicProfileCustomization.Current.PinnedUnlocks.CollectionChanged += OnPinsChanged;
            ApplyPins();
        };
        Unloaded += (_, _) =>
            PublicProfileCustomization.Current.PinnedUnlocks.CollectionChanged -= OnPinsChanged;
    }

    private void OnPinsChanged(object? sender, NotifyCollectionChangedEventArgs e) => ApplyPins();

    private void ApplyFields()
    {
        ProfileFields.Apply("Fame.Challenge", ChallengeCard);
        ProfileFields.Apply("Fame.Badges", BadgeSection);
        ApplyGlow();
    }

    private void ApplyPins()
    {
        var pins = PublicProfileCustomization.Current.PinnedUnlocks;
        // Only the first three pins get rows, so a fourth or later entry is ignored. A missing
        // index passes null, which collapses that row.
        SetRow(PinRow1, PinTitle1, pins.Count > 0 ? pins[0] : null);
        SetRow(PinRow2, PinTitle2, pins.Count > 1 ? pins[1] : null);
        SetRow(PinRow3, PinTitle3, pins.Count > 2 ? pins[2] : null);
        NoPinsText.Visibility = pins.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyGlow();
    }

    private static void SetRow(System.Windows.Controls.Border row, TextBlock title, string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) { row.Visibility = Visibility.Collapsed; return; }
        title.Text = name;
        row.Visibility = Visibility.Visible;
    }

    private void ApplyGlow()
    {
        // Only PinRow1 receives the gold edge and fill; rows two and three keep the styling from
        // their markup.
        var glow = PublicProfileCustomization.Current.IsFieldVisible("Fame.Glow");
        PinRow1.BorderBrush = glow ? GoldEdge : PlainEdge;
        PinRow1.Background = glow ? GoldFill : PlainFill;
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
