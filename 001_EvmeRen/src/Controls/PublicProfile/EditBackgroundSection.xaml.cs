/*
 * Edits the background settings held in PublicProfileCustomization.Current. Every handler writes
 * straight into that shared object, and SyncGroups reads the mode back to decide which groups and
 * headings show. SyncGroups runs on load, after a mode click and after a language switch. Picking
 * an image stores its local path and passes it to the sharing helper, which gets the caption to
 * update. Clearing an image wipes both the path and the URL, then asks the upload service to
 * delete that slot.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using EvmeRen.Models.Profile;

namespace EvmeRen.Controls.PublicProfile;

/// <summary>
/// Edits the profile page's background: the look, the colours it uses, the picture with its dimming,
/// and the banner.
/// </summary>
public partial class EditBackgroundSection : System.Windows.Controls.UserControl
{
    public EditBackgroundSection()
    {
        InitializeComponent();
        // Syncing on Loaded makes the visible groups match a mode that was already stored before
        // the control appeared.
        RoutedEventHandler activeRegion = (_, _) => SyncGroups();
        Loaded += activeRegion;
        // A language switch re-translates the colour heading through SyncGroups and the fallback
        // picture captions.
        Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, () =>
        {
            SyncGroups();
            RefreshPictureLabels();
        });
    }

    // Re-sets the picture captions after a language switch. Only the "No picture chosen." fallback
    // is refreshed; a chosen file's name stays as-is.
    private void RefreshPictureLabels()
    {
        var c = PublicProfileCustomization.Current;
        if (string.IsNullOrWhiteSpace(c.BackgroundImagePath))
            BackgroundFileText.Text = Helpers.Localization.LocalizationManager.Tr("No picture chosen.");
        if (string.IsNullOrWhiteSpace(c.BannerImagePath))
            BannerFileText.Text = Helpers.Localization.LocalizationManager.Tr("No picture chosen.");
    }

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        // If the sender is not a ToggleButton, this is null: no button matches, all four are
        // unchecked and the mode falls back to Default.
        var pressed = sender as System.Windows.Controls.Primitives.ToggleButton;

        // Makes the four buttons act as a radio group. Clicking the already checked one toggles it
        // off first, and this loop checks it again.
        foreach (var btn in new[] { BgDefault, BgSolid, BgGradient, BgImage })
            btn.IsChecked = ReferenceEquals(btn, pressed);

        PublicProfileCustomization.Current.BackgroundMode =
            ReferenceEquals(pressed, BgSolid) ? ProfileBackgroundMode.Solid
            : ReferenceEquals(pressed, BgGradient) ? ProfileBackgroundMode.Gradient
            : ReferenceEquals(pressed, BgImage) ? ProfileBackgroundMode.Image
            : ProfileBackgroundMode.Default;

        SyncGroups();
    }

    private void SyncGroups()
    {
        var mode = PublicProfileCustomization.Current.BackgroundMode;

        // The colour group is shown for the flat and the blended look; the picture group for a picture.
        ColorGroup.Visibility = mode is ProfileBackgroundMode.Solid or ProfileBackgroundMode.Gradient
            ? Visibility.Visible : Visibility.Collapsed;
        // Solid hides the second colour row but does not reset BackgroundColorTwo in the model.
        SecondColorGroup.Visibility = mode == ProfileBackgroundMode.Gradient
            ? Visibility.Visible : Visibility.Collapsed;
        PictureGroup.Visibility = mode == ProfileBackgroundMode.Image
            ? Visibility.Visible : Visibility.Collapsed;

        // A gradient calls its two colours the ends; the others have one.
        ColorHeading.Text = mode == ProfileBackgroundMode.Gradient
            ? Helpers.Localization.LocalizationManager.Tr("Starts from")
            : Helpers.Localization.LocalizationManager.Tr("Background color");

        // Also refreshes the dim caption, so it is filled in on first load before the slider has
        // moved.
        UpdateDimText();
    }

    private void Swatch_Click(object sender, RoutedEventArgs e)
    {
        var pressed = sender as System.Windows.Controls.Primitives.ToggleButton;

        // Only the pressed chip reads as the current choice.
        foreach (var chip in FirstSwatches()) chip.IsChecked = ReferenceEquals(chip, pressed);

        // A chip whose Tag fails to parse stays checked while the model keeps its previous colour.
        if (TryColor(pressed, out var color))
        {
            PublicProfileCustomization.Current.BackgroundColor = color;
            // Keeps the wheel showing the swatch colour. A failure there is swallowed, so the
            // colour already written to the model stands.
            try { BgWheel.SetColor(color); } catch { }
        }
    }

    private void Swatch2_Click(object sender, RoutedEventArgs e)
    {
        var pressed = sender as System.Windows.Controls.Primitives.ToggleButton;
        foreach (var chip in SecondSwatches()) chip.IsChecked = ReferenceEquals(chip, pressed);
        if (TryColor(pressed, out var color))
            PublicProfileCustomization.Current.BackgroundColorTwo = color;
    }

    private void Wheel_ColorChanged(object sender, Color color)
    {
        // The wheel only drives the first colour; the gradient's other end comes only from the
        // second swatch row.
        PublicProfileCustomization.Current.BackgroundColor = color;

        // Nothing should read as the pressed swatch once a freehand colour is live.
        foreach (var chip in FirstSwatches()) chip.IsChecked = false;
    }

    private System.Windows.Controls.Primitives.ToggleButton[] FirstSwatches() =>
        [
            BgSwatchInk, BgSwatchForest, BgSwatchPlum, BgSwatchWine,
            BgSwatchOcean, BgSwatchEmber, BgSwatchSlate, BgSwatchBlack,
        ];

    private System.Windows.Controls.Primitives.ToggleButton[] SecondSwatches() =>
        [
            Bg2Black, Bg2Ink, Bg2Teal, Bg2Violet, Bg2Crimson, Bg2Gold,
        ];

    /// <summary>Reads a colour such as "#RRGGBB" off the swatch's Tag.</summary>
    private static bool TryColor(
        System.Windows.Controls.Primitives.ToggleButton? button, out Color color)
    {
        // Callers use the colour only when the method returns true, so Black here is only a
        // placeholder for the out parameter.
        color = Colors.Black;
        // A null button, a non-string Tag or a blank Tag returns false without attempting a parse.
        if (button?.Tag is not string hex || string.IsNullOrWhiteSpace(hex)) return false;
        try
        {
            // ColorConverter also accepts named colours. Text it cannot read throws, and the catch
            // turns that into false.
            color = (Color)ColorConverter.ConvertFromString(hex);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async void ChooseBackground_Click(object sender, RoutedEventArgs e)
    {
        var path = PickImage();
        // An empty path means nothing was picked, so the model and the caption are left as they
        // were.
        if (path.Length == 0) return;
        // The path is stored before the share is awaited, so the model already holds it while
        // sharing runs.
        PublicProfileCustomization.Current.BackgroundImagePath = path;
        await ShareAsync("background", path, BackgroundFileText);
    }

    private async void ClearBackground_Click(object sender, RoutedEventArgs e)
    {
        var current = PublicProfileCustomization.Current;
        // Path, URL and caption are reset before the delete is awaited, so the control shows the
        // cleared state at once.
        current.BackgroundImagePath = string.Empty;
        current.BackgroundImageUrl = string.Empty;
        BackgroundFileText.Text = Helpers.Localization.LocalizationManager.Tr("No picture chosen.");

        await Services.Profile.ProfileImageUploadService.DeleteAsync("background");
    }

    private async void ChooseBanner_Click(object sender, RoutedEventArgs e)
    {
        var path = PickImage();
        if (path.Length == 0) return;
        PublicProfileCustomization.Current.BannerImagePath = path;
        await ShareAsync("banner", path, BannerFileText);
    }

    private async void ClearBanner_Click(object sender, RoutedEventArgs e)
    {
        var current = PublicProfileCustomization.Current;
        current.BannerImagePath = string.Empty;
        current.BannerImageUrl = string.Empty;
        BannerFileText.Text = Helpers.Localization.LocalizationManager.Tr("No picture chosen.");

        await Services.Profile.ProfileImageUploadService.DeleteAsync("banner");
    }

    /// <summary>
    /// The slot strings passed here must match the ones given to DeleteAsync, so that a clear
    /// removes what a choose shared.
    /// </summary>
    private static Task ShareAsync(
        string slot, string localPath, System.Windows.Controls.TextBlock label)
        => Helpers.Profile.ProfileImageSharing.ShareAsync(slot, localPath, label);

    private static string PickImage() => Helpers.Profile.ProfileImagePicker.Pick();

    private void Dim_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider value is stored unchanged as a fraction; only the caption scales it to a
        // percentage.
        PublicProfileCustomization.Current.BackgroundDim = e.NewValue;
        UpdateDimText();
    }

    private void UpdateDimText()
    {
        // For example, a dim of 0.6 becomes 60 after scaling and rounding, and the caption shows
        // "60%".
        var percent = (int)Math.Round(PublicProfileCustomization.Current.BackgroundDim * 100d);
        DimValueText.Text = percent.ToString(System.Globalization.CultureInfo.CurrentCulture) + "%";
    }
}
