using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Toolkit.Uwp.Notifications;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Services.Core;

public partial class UpdateService
{
    // Plain GETs against the fixed update endpoints (version.txt, changelog.txt).
    // The URLs are constant — never derive them from any saved setting.
    private readonly HttpClient _httpClient;
    // Client for the installer binary download only.
    private readonly HttpClient _downloadClient;

    public UpdateService()
    {
        _httpClient = HttpClientService.Client;
        _downloadClient = HttpClientService.DownloadClient;
    }

    /// <summary>
    /// Fetches the remote version string from version.txt.
    /// Returns null on any failure so the caller can fall back to cached state.
    /// </summary>
    public async Task<string> FetchRemoteVersionAsync(TimeSpan timeout)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            var response = await _httpClient.GetAsync("https://updates.example/version.txt", cts.Token);
            response.EnsureSuccessStatusCode();
            string versionText = (await response.Content.ReadAsStringAsync(cts.Token)).Trim();
            return string.IsNullOrEmpty(versionText) ? null : versionText;
        }
        catch { return null; }
    }

    /// <summary>
    /// Fetches only the changelog section for the given release version from the
    /// shared changelog.txt file. Returns null on any failure so callers can show a
    /// neutral fallback message.
    /// </summary>
    public async Task<string> FetchChangelogAsync(string version, TimeSpan timeout)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            var response = await _httpClient.GetAsync("https://updates.example/changelog.txt", cts.Token);
            response.EnsureSuccessStatusCode();
            string fullText = await response.Content.ReadAsStringAsync(cts.Token);
            return ExtractChangelogSection(fullText, version);
        }
        catch { return null; }
    }

    /// <summary>
    /// Pulls a single version's section out of the shared changelog.txt body.
    ///
    /// File format:
    ///
    ///     YYYY-MM-DD AM|PM HH:MM (vX.Y.Z.W)
    ///     -----------------------------------------------
    ///     Bullet 1
    ///     Bullet 2
    ///
    ///     (an empty line separates entries)
    ///
    /// When no header matches the requested version, the first entry is returned.
    /// </summary>
    internal static string ExtractChangelogSection(string fullText, string version)
    {
        if (string.IsNullOrWhiteSpace(fullText)) return null;
        try
        {
            // Normalise line endings so trailing \r never leaks into header matching.
            string[] lines = fullText.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');

            // Header = a line ending (ignoring trailing whitespace) with "(vX.Y.Z.W)".
            var headerIndexes = new System.Collections.Generic.List<int>();
            for (int i = 0; i < lines.Length; i++)
            {
                if (ChangelogHeaderRegex.IsMatch(lines[i].TrimEnd())) headerIndexes.Add(i);
            }
            if (headerIndexes.Count == 0) return null;

            int sectionIndex = -1;
            if (!string.IsNullOrWhiteSpace(version))
            {
                string wanted = "(v" + version.Trim() + ")";
                for (int i = 0; i < headerIndexes.Count; i++)
                {
                    if (lines[headerIndexes[i]].TrimEnd()
                            .EndsWith(wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        sectionIndex = i;
                        break;
                    }
                }
            }
            // No header matched the remote version — fall back to the first entry.
            if (sectionIndex < 0) sectionIndex = 0;

            int bodyStart = headerIndexes[sectionIndex] + 1;
            if (bodyStart < lines.Length && lines[bodyStart].TrimStart().StartsWith("---", StringComparison.Ordinal))
                bodyStart++;

            int bodyEnd = sectionIndex + 1 < headerIndexes.Count ? headerIndexes[sectionIndex + 1] : lines.Length;

            var body = new StringBuilder();
            for (int i = bodyStart; i < bodyEnd; i++) body.Append(lines[i]).Append('\n');
            string section = body.ToString().Trim('\n', '\r', ' ', '\t');
            return string.IsNullOrWhiteSpace(section) ? null : section;
        }
        catch
        {
            // Fallback-by-design: a parse surprise must never break the update prompt.
            return null;
        }
    }

    private static readonly Regex ChangelogHeaderRegex = new Regex(
        @"\(v(?<ver>\d+\.\d+\.\d+\.\d+)\)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Returns true when remoteVersion is strictly newer than the running binary.
    /// </summary>
    public bool IsNewerVersion(string remoteVersion)
    {
        try
        {
            string current = GetCurrentVersion();
            return Version.Parse(remoteVersion) > Version.Parse(current);
        }
        catch { return false; }
    }

    public async Task<string> DownloadUpdateAsync(IProgress<double> progress, CancellationToken ct = default)
    {
        string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EvmeRen_Update.exe");
        try
        {
            // Linked token fires on either the 60 s stall timer below or the
            // caller's CancellationToken.
            using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            stallCts.CancelAfter(60_000);

            var response = await _downloadClient.GetAsync(
                "https://updates.example/EvmeRen.exe",
                HttpCompletionOption.ResponseHeadersRead,
                stallCts.Token);
            response.EnsureSuccessStatusCode();

            long totalBytes = response.Content.Headers.ContentLength ?? 0;
            long totalRead = 0;

            using (var contentStream = await response.Content.ReadAsStreamAsync(stallCts.Token))
            using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[81920];
                int bytesRead;

                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, stallCts.Token)) > 0)
                {
                    // Reset the stall timer on every successful read so only a
                    // sustained idle period cancels. Outer ct cancel still aborts immediately.
                    stallCts.CancelAfter(60_000);
                    await fileStream.WriteAsync(buffer, 0, bytesRead, ct);
                    totalRead += bytesRead;

                    if (totalBytes > 0)
                    {
                        progress?.Report((double)totalRead / totalBytes * 100);
                    }
                }

                await fileStream.FlushAsync(ct);
            }

            // Verify the streamed file reached the advertised Content-Length before
            // handing it off to the swap-and-relaunch script. The batch will overwrite
            // the executable with whatever's at the temp path, so a truncated download
            // would break the install. Skipped when the server doesn't advertise a
            // Content-Length — there's no length to compare against.
            if (totalBytes > 0 && totalRead != totalBytes)
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                return null;
            }

            return tempPath;
        }
        catch
        {
            // Clean up partial download on failure
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            return null;
        }
    }

    public string GetCurrentVersion()
    {
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.1";
    }
}

public class UpdateInfo
{
    public DateTime ReleaseDate { get; set; }

    public string Version { get; set; } = string.Empty;

    public string ReleaseNotes { get; set; } = string.Empty;

    public string DownloadUrl { get; set; } = string.Empty;
}

/// <summary>
/// Raises a Windows toast announcing that a downloaded release is ready to install.
/// Skipped when desktop toasts are disabled in the toast preferences; the toast is built
/// and shown off the calling thread, and any failure is swallowed.
/// </summary>
public static class UpdateToastNotifier
{
    /// <param name="version">Target release shown in the toast text (e.g. "0.8.2.5").</param>
    public static void ShowUpdateAvailable(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return;

        if (!ToastPreferences.IsEnabled("Desktop"))
            return;

        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                ShowCore(version);
            }
            catch
            {
            }
        });
    }

    private static void ShowCore(string version)
    {
        var title = LocalizationManager.Tr("New Update!");
        var message = string.Format(LocalizationManager.Tr("Version {0} is ready to install, click here!"), version);

        var content = new ToastContentBuilder()
            .AddArgument("action", "openUpdateReady")
            .AddText(title)
            .AddText(message);

        // Pin the blended-alpha PNG as the toast's app-logo override; without it the
        // default app logo is used.
        string logoPath = ToastImageProvider.EnsureBlendedLogoOnDisk();
        if (!string.IsNullOrEmpty(logoPath))
        {
            try
            {
                content.AddAppLogoOverride(
                    new System.Uri(logoPath),
                    ToastGenericAppLogoCrop.None,
                    null,
                    null);
            }
            catch
            {
            }
        }

        content.Show();
    }
}
