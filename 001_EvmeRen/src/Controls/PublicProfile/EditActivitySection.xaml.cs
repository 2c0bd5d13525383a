/*
 * Connects the activity-sharing editor to the shared PublicProfileCustomization.Current model. On
 * Loaded it copies the model's share flag, per-field visibility and range months into the toggles,
 * and each click writes one value back. The _loading flag stops that write-back while the controls
 * are being filled.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using EvmeRen.Models.Profile;

namespace EvmeRen.Controls.PublicProfile;

public partial class EditActivitySection
{
    /// <summary>
    /// Set only while LoadFromModel runs, so Click handlers fired by programmatic IsChecked changes
    /// do not write back to the model.
    /// </summary>
    private bool _loading;

    public EditActivitySection()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadFromModel();
    }

    private void LoadFromModel()
    {
        _loading = true;
        try
        {
            var m = PublicProfileCustomization.Current;
            ShareActivity.IsChecked = m.ShareActivity;
            FieldGrid.IsChecked = m.IsFieldVisible("Activity.Grid");
            FieldObsession.IsChecked = m.IsFieldVisible("Activity.Obsession");
            FieldFeed.IsChecked = m.IsFieldVisible("Activity.Feed");
            FieldHours.IsChecked = m.IsFieldVisible("Activity.Hours");
            FieldFeedUnlocks.IsChecked = m.IsFieldVisible("Activity.Feed.Unlocks");
            FieldFeedLevels.IsChecked = m.IsFieldVisible("Activity.Feed.Levels");
            FieldFeedAdded.IsChecked = m.IsFieldVisible("Activity.Feed.Added");
            // If the stored months are not 3, 6 or 12, no range toggle ends up checked.
            Range3.IsChecked = m.ActivityRangeMonths == 3;
            Range6.IsChecked = m.ActivityRangeMonths == 6;
            Range12.IsChecked = m.ActivityRangeMonths == 12;
        }
        finally { _loading = false; }
    }

    private void Field_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        if (sender is not ToggleButton t) return;
        var fieldKey = t.Tag as string;
        // The field key comes from the toggle's Tag, so a toggle without a non-empty string Tag is
        // ignored.
        if (fieldKey is null || string.IsNullOrEmpty(fieldKey)) return;
        PublicProfileCustomization.Current.SetFieldVisible(fieldKey, t.IsChecked == true);
    }

    private void ShareActivity_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        PublicProfileCustomization.Current.ShareActivity = ShareActivity.IsChecked == true;
    }

    private void Range_Click(object sender, RoutedEventArgs e)
    {
        var clicked = sender as ToggleButton;
        // Makes the three toggles act as a single choice, and this runs even during loading. If
        // sender is not a ToggleButton, all three end up unchecked and the fallback below stores
        // 12.
        foreach (var b in new[] { Range3, Range6, Range12 }) b.IsChecked = ReferenceEquals(b, clicked);
        if (_loading) return;
        PublicProfileCustomization.Current.ActivityRangeMonths =
            Range3.IsChecked == true ? 3 : Range6.IsChecked == true ? 6 : 12;
    }
}
