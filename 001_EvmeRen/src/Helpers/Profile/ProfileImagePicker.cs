/*
 * Shows a file-open dialog filtered to common image types and returns the chosen path, or an empty
 * string when the user cancels or the dialog throws.
 */
using Microsoft.Win32;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers.Profile;

public static class ProfileImagePicker
{
    public static string Pick()
    {
        try
        {
            var dialog = new OpenFileDialog
            {
                Title = LocalizationManager.Tr("Choose a picture"),
                Filter = "Image files (*.jpg;*.jpeg;*.png;*.bmp;*.webp)|*.jpg;*.jpeg;*.png;*.bmp;*.webp",
                CheckFileExists = true
            };
            return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
        }
        catch
        {
            return string.Empty; 
        }
    }
}
