using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Social;
using EvmeRen.Models.Social;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Social;

/// <summary>
/// Share cards: any page hands its <see cref="ShareContent"/> to <see cref="RequestShare"/>, the
/// main window opens the share dialog on <see cref="ShareRequested"/>, and the dialog renders the
/// card and copies, saves, opens a site or posts it to Discord through this service.
/// </summary>
public sealed class ShareService
{
    /// <summary>Raised for each share; the main window listens and shows the dialog.</summary>
    public event Action<ShareContent>? ShareRequested;

    public void RequestShare(ShareContent content)
    {
        if (content == null) return;
        try { ShareRequested?.Invoke(content); }
        catch (Exception ex) { CrashLogger.Breadcrumb("ShareService.RequestShare (suppressed): " + ex.Message); }
    }

    /// <summary>Renders the card to a PNG and a bitmap through the share-card renderer; an empty
    /// result when it can't be drawn.</summary>
    public ShareCardResult Render(ShareContent content) => ShareCardRenderer.Render(content);

    public bool CopyImage(BitmapSource? image) => ImageClipboard.CopyImage(image);

    /// <summary>Copies the card into Pictures; the saved path, or null.</summary>
    public string? SaveImage(string? pngPath) => ShareImageSaver.SaveToPictures(pngPath);

    public void Reveal(string? path) => ShareImageSaver.RevealInExplorer(path);

    /// <summary>Puts the card on the clipboard (to paste into the post) and opens the site's
    /// compose page with the caption; Discord, which has no compose page, opens the app.</summary>
    public void OpenPlatform(SharePlatform platform, BitmapSource? image, string? caption)
    {
        CopyImage(image);
        var url = SharePlatformUrlBuilder.BuildComposeUrl(platform, caption ?? string.Empty)
                  ?? (platform == SharePlatform.Discord ? "discord://" : null);
        if (url == null) return;
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception ex) { CrashLogger.Breadcrumb("ShareService.OpenPlatform (suppressed): " + ex.Message); }
    }

    /// <summary>Posts the card with its caption to the community Discord through the program's
    /// server. False when the service is missing, the image can't be read or the post is refused.</summary>
    public async Task<bool> ShareToDiscordAsync(string? pngPath, string? caption, string kind)
    {
        var client = App.Services?.GetService<OverlayBroadcastClient>();
        if (client == null || string.IsNullOrWhiteSpace(pngPath) || !File.Exists(pngPath)) return false;
        try
        {
            var image = Convert.ToBase64String(await File.ReadAllBytesAsync(pngPath).ConfigureAwait(false));
            var result = await client.BroadcastAsync("bragging", caption ?? string.Empty, string.Empty, image,
                default, (kind ?? string.Empty).ToLowerInvariant()).ConfigureAwait(false);
            return result.Posted;
        }
        catch { return false; }
    }
}
