using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace EvmeRenSetup.Services;

/// <summary>Update source. The version is fetched with a small first request so the
/// app executable is only downloaded when the server's version is strictly newer than
/// the one this installer shipped (bundled PayloadVersion.txt).</summary>
public sealed class UpdateCheckService
{
    public const string VersionUrl = "https://update.example/version.txt";
    public const string ExeUrl = "https://update.example/EvmeRen.exe";
    public const string BundledVersionResource = "EvmeRenSetup.PayloadVersion.txt";

    /// <summary>Resolved once; null if the resource is missing or empty.</summary>
    public static string? BundledVersion { get; } = LoadBundledVersion();

    private static string? LoadBundledVersion()
    {
        try
        {
            using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BundledVersionResource);
            if (stream == null) return null;
            using StreamReader reader = new(stream, Encoding.UTF8);
            string v = reader.ReadToEnd().Trim();
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        catch
        {
            return null;
        }
    }

    private static HttpClient CreateClient(TimeSpan timeout)
    {
        HttpClient client = new() { Timeout = timeout };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("EvmeRenSetup");
        return client;
    }

    /// <summary>null = check failed / offline (caller treats silently).</summary>
    public async Task<string?> GetLatestVersionAsync(CancellationToken ct)
    {
        try
        {
            using HttpClient client = CreateClient(TimeSpan.FromSeconds(8));
            string raw = (await client.GetStringAsync(VersionUrl, ct).ConfigureAwait(false)).Trim();
            return string.IsNullOrWhiteSpace(raw) ? null : raw;
        }
        catch { return null; }
    }

    /// <summary>Streams EvmeRen.exe to <paramref name="destPath"/> with byte progress 0–1.</summary>
    public async Task DownloadLatestExeAsync(string destPath, IProgress<double>? progress, CancellationToken ct)
    {
        using HttpClient client = CreateClient(TimeSpan.FromMinutes(15));
        using var resp = await client.GetAsync(ExeUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        long? total = resp.Content.Headers.ContentLength;
        string dir = Path.GetDirectoryName(destPath)!;
        Directory.CreateDirectory(dir);

        using Stream src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using FileStream dst = new(destPath, FileMode.Create, FileAccess.Write, FileShare.None);

        byte[] buffer = new byte[1024 * 1024];
        long done = 0;
        double lastPct = -1;
        int read;
        while ((read = await src.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
            done += read;
            if (total is > 0)
            {
                double pct = (double)done / total.Value;
                if (pct - lastPct >= 0.004 || done >= total) // ~0.4% granularity
                {
                    lastPct = pct;
                    progress?.Report(Math.Clamp(pct, 0, 1));
                }
            }
        }
        progress?.Report(1);
    }

    /// <summary>True when the server version is strictly newer than the bundled one;
    /// false if either is missing or unparsable.</summary>
    public static bool IsNewer(string? server, string? bundled)
    {
        Version? s = ParseVersion(server);
        Version? b = ParseVersion(bundled);
        if (s == null || b == null) return false;
        return s > b;
    }

    /// <summary>Normalizes 1.5 / 1.7.2 to 4-part for comparison.</summary>
    private static Version? ParseVersion(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        try
        {
            s = s.Trim().TrimStart('v', 'V');
            string[] parts = s.Split('.');
            int[] n = new int[4];
            for (int i = 0; i < 4; i++)
                n[i] = i < parts.Length && int.TryParse(parts[i].Trim(), out int v) && v >= 0 ? v : 0;
            return new Version(n[0], n[1], n[2], n[3]);
        }
        catch { return null; }
    }
}
