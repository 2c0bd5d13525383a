using System.Diagnostics;

namespace EvmeRen.Controls.PublicProfile;

/// <summary>
/// Opens a profile's links and videos in the browser. Only absolute http and https addresses
/// are opened, so a link on someone's profile can't start a program or open a file.
/// </summary>
public static class ProfileLinksBlock
{
    public static void Open(string? url)
    {
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri)) return;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
        try { Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true }); }
        catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("ProfileLinksBlock.Open (suppressed): " + ex.Message); }
    }
}
