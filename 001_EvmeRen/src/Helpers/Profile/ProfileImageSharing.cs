/*
 * Uploads a local picture for a profile slot through ProfileImageUploadService and, on success,
 * stores the returned URL on PublicProfileCustomization.Current. ShareAsync shows progress and the
 * outcome in an optional TextBlock, mapping known error codes to localized reasons.
 * ShareQuietlyAsync does the same upload with no feedback and swallows exceptions. Apply writes
 * the setting on the UI thread, running inline when already there or when no dispatcher exists.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Profile;
using EvmeRen.Services.Profile;

namespace EvmeRen.Helpers.Profile;

public static class ProfileImageSharing
{
    public static async Task ShareAsync(string slot, string localPath, TextBlock? label)
    {
        string fileName = Path.GetFileName(localPath);

        if (label != null) label.Text = LocalizationManager.Tr("Sharing picture...");

        var result = await ProfileImageUploadService.UploadAsync(slot, localPath);
        // A success result without a usable URL is treated the same as a failure.
        if (result.Ok && !string.IsNullOrWhiteSpace(result.Url))
        {
            Apply(slot, result.Url!);
            if (label != null) label.Text = fileName;
            return;
        }

        if (label == null) return;
        // Unknown or null error codes get the generic message.
        string why = result.Error switch
        {
            "not_signed_in"      => LocalizationManager.Tr("sign in to share this picture"),
            "file_too_large"     => LocalizationManager.Tr("too large to share"),
            "server_unavailable" => LocalizationManager.Tr("could not reach the server, only you can see it"),
            _                    => LocalizationManager.Tr("could not be shared, only you can see it"),
        };
        label.Text = fileName + " - " + why;
    }

    public static async Task ShareQuietlyAsync(string slot, string localPath)
    {
        try
        {
            var result = await ProfileImageUploadService.UploadAsync(slot, localPath);
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Url)) Apply(slot, result.Url!);
        }
        catch
        {
        }
    }

    private static void Apply(string slot, string url)
    {
        var app = System.Windows.Application.Current;
        // CheckAccess is true on the UI thread, where the update runs directly; from any other
        // thread it is queued with BeginInvoke.
        if (app?.Dispatcher == null || app.Dispatcher.CheckAccess()) ApplyOnUi();
        else app.Dispatcher.BeginInvoke(new System.Action(ApplyOnUi));

        void ApplyOnUi()
        {
            var custom = PublicProfileCustomization.Current;
            // Only "banner" and "rig" are matched; any other slot name sets the background image.
            if (slot == "banner") custom.BannerImageUrl = url;
            else if (slot == "rig") custom.RigPhotoUrl = url;
            else custom.BackgroundImageUrl = url;
        }
    }
}
