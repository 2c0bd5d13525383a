using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using EvmeRen.Models.Profile;

namespace EvmeRen.Controls.PublicProfile;

/// <summary>
/// Edits the battlestation: choose which rig blocks the public profile shows, name the rig, and add
/// a photo of it. Turning a block off only hides it on the profile.
/// </summary>
public partial class EditBattlestationSection : UserControl
{
    /// <summary>
    /// True while the model is being copied into the controls, so the change handlers do not write
    /// those same values back.
    /// </summary>
    private bool _loading;

    public EditBattlestationSection()
    {
        InitializeComponent();
        // The model is read on Loaded rather than in the constructor, so the controls show
        // whatever the profile holds at the time the section appears.
        RoutedEventHandler activeRegion = (_, _) => LoadFromModel();
        Loaded += activeRegion;
        Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, ShowPhotoName);
    }

    // ------------------------------------------------------------------
    // Reading the profile into the controls
    // ------------------------------------------------------------------

    private void LoadFromModel()
    {
        _loading = true;
        try
        {
            var c = PublicProfileCustomization.Current;
            RigNameBox.Text = c.RigName;

            FieldCpu.IsChecked = c.IsFieldVisible("Rig.Cpu");
            FieldGpu.IsChecked = c.IsFieldVisible("Rig.Gpu");
            FieldMemory.IsChecked = c.IsFieldVisible("Rig.Memory");
            FieldStorage.IsChecked = c.IsFieldVisible("Rig.Storage");
            FieldDisplay.IsChecked = c.IsFieldVisible("Rig.Display");
            FieldPeripherals.IsChecked = c.IsFieldVisible("Rig.Peripherals");
            FieldScore.IsChecked = c.IsFieldVisible("Rig.Score");
            FieldPhoto.IsChecked = c.IsFieldVisible("Rig.Photo");

            ShowPhotoName();
        }
        finally
        {
            // Cleared in finally so that one failing read cannot leave every handler ignoring
            // later edits.
            _loading = false;
        }
    }

    // ------------------------------------------------------------------
    // Handlers
    // ------------------------------------------------------------------

    /// <summary>
    /// Every switch carries the key it controls in its Tag, so one handler serves them all instead of
    /// eight near copies.
    /// </summary>
    private void Field_Click(object sender, RoutedEventArgs e)
    {
        // Skipped while loading because setting IsChecked in code must not be taken as the user's
        // choice.
        if (_loading) return;
        if (sender is not ToggleButton button) return;
        // The Tag is the key handed to the model, e.g. "Rig.Gpu"; a switch with an empty or
        // missing Tag is ignored.
        if (button.Tag is not string key || key.Length == 0) return;

        PublicProfileCustomization.Current.SetFieldVisible(key, button.IsChecked == true);
    }

    private void RigName_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        PublicProfileCustomization.Current.RigName = RigNameBox.Text;
    }

    private async void ChoosePhoto_Click(object sender, RoutedEventArgs e)
    {
        var path = Helpers.Profile.ProfileImagePicker.Pick();
        if (string.IsNullOrEmpty(path)) return;

        PublicProfileCustomization.Current.RigPhotoPath = path;

        // Choosing a photo turns its block on, otherwise the picture that was just picked would not
        // appear anywhere on the profile and the step would look like it had done nothing.
        PublicProfileCustomization.Current.SetFieldVisible("Rig.Photo", true);
        // The switch is set by hand because the model change above does not move it; this happens
        // outside loading, and setting IsChecked does not raise Click anyway.
        FieldPhoto.IsChecked = true;

        ShowPhotoName();
        // The file name is shown before sharing starts, so the label has content while the upload
        // runs.
        await Helpers.Profile.ProfileImageSharing.ShareAsync("rig", path, PhotoFileText);
    }

    private async void ClearPhoto_Click(object sender, RoutedEventArgs e)
    {
        var current = PublicProfileCustomization.Current;
        // Path and shared address are cleared together; the Photo block's visibility is left as it
        // was.
        current.RigPhotoPath = string.Empty;
        current.RigPhotoUrl = string.Empty;
        ShowPhotoName();

        await Services.Profile.ProfileImageUploadService.DeleteAsync("rig");
    }

    /// <summary>
    /// Shows the file name without its folder, or the translated fallback; this also runs after a
    /// language switch.
    /// </summary>
    private void ShowPhotoName()
    {
        var path = PublicProfileCustomization.Current.RigPhotoPath;
        PhotoFileText.Text = string.IsNullOrWhiteSpace(path)
            ? Helpers.Localization.LocalizationManager.Tr("No picture chosen.")
            : System.IO.Path.GetFileName(path);
    }
}
