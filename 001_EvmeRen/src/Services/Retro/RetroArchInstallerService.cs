using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Retro;

/// <summary>
/// Puts a portable RetroArch and its downloads in place from the libretro buildbot: the RetroArch
/// installer (run silently into the chosen folder), core DLLs, the core info pack and the
/// controller autoconfig profiles. RetroArch itself is an outside program; this only fetches and
/// unpacks what the buildbot publishes.
/// </summary>
public class RetroArchInstallerService : IRetroArchInstaller
{
    private const string ExeName = "retroarch.exe";
    private readonly HttpClient _http;

    public RetroArchInstallerService(HttpClient http)
    {
        _http = http;
    }

    public bool IsInstalled(string directory)
        => !string.IsNullOrEmpty(directory) && File.Exists(Path.Combine(directory, ExeName));

    /// <summary>
    /// Downloads the RetroArch setup (progress 0-75) and runs it silently into
    /// <paramref name="directory"/> (75-100). A failed download or install leaves no retroarch.exe,
    /// which the caller checks.
    /// </summary>
    public async Task InstallPortableAsync(string directory, IProgress<int> progress, CancellationToken ct)
    {
        if (IsInstalled(directory)) { progress?.Report(100); return; }
        Directory.CreateDirectory(directory);

        var setupPath = Path.Combine(Path.GetTempPath(), "RetroArch-Win64-setup.exe");
        await DownloadAsync(CoreBuildbotUrls.GetRetroArchPortableZipUrl(), setupPath,
            progress == null ? null : new Progress<int>(p => progress.Report(p * 75 / 100)), ct).ConfigureAwait(false);

        progress?.Report(80);
        try
        {
            // The installer is NSIS: /S runs it without UI and /D (last, unquoted) sets the folder.
            using var process = Process.Start(new ProcessStartInfo(setupPath, "/S /D=" + directory) { UseShellExecute = true });
            if (process != null) await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            try { File.Delete(setupPath); } catch { }
        }
        progress?.Report(100);
    }

    /// <summary>True when the core's DLL is in <paramref name="coresDir"/>, downloading it if needed.</summary>
    public async Task<bool> EnsureCoreAsync(string coreName, string coresDir, IProgress<int> progress, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(coreName) || string.IsNullOrWhiteSpace(coresDir)) return false;
        var dllPath = Path.Combine(coresDir, CoreBuildbotUrls.CoreDllName(coreName));
        if (File.Exists(dllPath)) return true;

        try
        {
            Directory.CreateDirectory(coresDir);
            var zipPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(dllPath) + ".zip");
            await DownloadAsync(CoreBuildbotUrls.GetCoreZipUrl(coreName), zipPath, progress, ct).ConfigureAwait(false);
            try { ExtractAll(zipPath, coresDir, null); }
            finally { try { File.Delete(zipPath); } catch { } }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb($"RetroArchInstaller.EnsureCore {coreName} (suppressed): {ex.Message}");
        }
        return File.Exists(dllPath);
    }

    /// <summary>Downloads and unpacks the controller profiles into <paramref name="autoconfigDir"/>.</summary>
    public async Task UpdateAutoconfigProfilesAsync(string autoconfigDir, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(autoconfigDir)) return;
        Directory.CreateDirectory(autoconfigDir);
        var zipPath = Path.Combine(Path.GetTempPath(), "retroarch-joypad-autoconfig.zip");
        await DownloadAsync(CoreBuildbotUrls.GetControllerAutoConfigUrl(), zipPath, null, ct).ConfigureAwait(false);
        // The GitHub archive wraps everything in one "<repo>-master/" folder, which is dropped.
        try { ExtractAll(zipPath, autoconfigDir, stripTopFolder: true); }
        finally { try { File.Delete(zipPath); } catch { } }
    }

    /// <summary>Unpacks the core info pack unless <paramref name="infoDir"/> already holds .info files.</summary>
    public async Task EnsureCoreInfoPackAsync(string infoDir, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(infoDir)) return;
        if (Directory.Exists(infoDir) && Directory.EnumerateFiles(infoDir, "*.info").Any()) return;
        Directory.CreateDirectory(infoDir);
        var zipPath = Path.Combine(Path.GetTempPath(), "retroarch-info.zip");
        await DownloadAsync(CoreBuildbotUrls.GetCoreInfoPackUrl(), zipPath, null, ct).ConfigureAwait(false);
        try { ExtractAll(zipPath, infoDir, null); }
        finally { try { File.Delete(zipPath); } catch { } }
    }

    private async Task DownloadAsync(string url, string destPath, IProgress<int>? progress, CancellationToken ct)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        long total = response.Content.Headers.ContentLength ?? 0;
        await using var src = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            done += read;
            if (total > 0) progress?.Report((int)(done * 100 / total));
        }
        progress?.Report(100);
    }

    /// <summary>
    /// Extracts every file entry under <paramref name="destDir"/>, overwriting, and refuses any
    /// entry whose path would land outside it.
    /// </summary>
    private static void ExtractAll(string zipPath, string destDir, bool? stripTopFolder)
    {
        var root = Path.GetFullPath(destDir);
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name)) continue;
            var relative = entry.FullName.Replace('\\', '/');
            if (stripTopFolder == true)
            {
                int slash = relative.IndexOf('/');
                if (slash < 0) continue;
                relative = relative[(slash + 1)..];
            }
            var target = Path.GetFullPath(Path.Combine(root, relative));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }
}
