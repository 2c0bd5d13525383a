using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace EvmeRen.Services.Server;

/// <summary>
/// Reports this machine's hardware to the account via POST /api/me/specs: CPU / GPU / RAM
/// (name, VRAM, MHz, type), OS + build, every drive's model / letters / used / total, the
/// attached devices and the library counts. Same auth refresh-retry pattern as
/// <see cref="LibraryClient"/>: sends the access token, retries once on 401 after a silent refresh.
/// Failures are swallowed - a missed spec sync must never affect the app.
/// </summary>
public sealed class SystemSpecsClient
{
    /// <summary>
    /// One shared HttpClient per process for all uploads from this class; the 15s timeout caps each
    /// attempt, so a request that is retried after a refresh can take up to about 30s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly ServerAuthBridge _auth;
    private readonly SystemSpecsService _specs = new();

    // Library counts we've discovered, fed by ReportPcLibraryCount. -1 until known so the
    // first upload doesn't accidentally claim "0 PC games" before the library scanner ran.
    private volatile int _pcGames = -1;
    /// <summary>
    /// Unlike _pcGames this one starts at 0, so an upload before any scanner report sends 0
    /// installed games.
    /// </summary>
    private volatile int _installedPcGames = 0;
    private readonly object _debounceLock = new();
    private CancellationTokenSource? _debounceCts;

    public SystemSpecsClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>
    /// Lets a library scanner report what it found so the profile carries real library counts.
    /// Throttled: rapid repeated calls collapse into one upload after a 5s quiet window.
    /// Safe to call from any thread, before the user is signed in.
    /// </summary>
    public void ReportPcLibraryCount(int pcGames, int installedPcGames)
    {
        // Negative counts reported by a scanner are stored as 0, so -1 can only persist in
        // _pcGames until the first report arrives.
        _pcGames          = pcGames          < 0 ? 0 : pcGames;
        _installedPcGames = installedPcGames < 0 ? 0 : installedPcGames;

        CancellationTokenSource cts;
        // Swapping the token under the lock means only the newest call's delay survives. For
        // example, three calls 1s apart upload once, about 5s after the third.
        lock (_debounceLock)
        {
            // The replaced source is cancelled but not disposed; its pending Task.Delay throws,
            // and the catch below drops that.
            _debounceCts?.Cancel();
            _debounceCts = cts = new CancellationTokenSource();
        }

        var ct = cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
                // The same token flows into the upload, so a newer report also aborts an upload
                // that is already in flight.
                if (!ct.IsCancellationRequested) await UploadAsync(ct);
            }
            catch { /* dropped sync is fine - next session uploads again */ }
        });
    }

    /// <summary>Gathers this PC's specs and uploads them (signed-in). Returns true on success.</summary>
    public async Task<bool> UploadAsync(CancellationToken ct = default)
        => (await UploadAndReadScoreAsync(false, ct).ConfigureAwait(false)) is not null;

    /// <summary>
    /// Uploads this PC's specs and returns the server's Rig Score.
    /// Returns null on any error (network, auth, etc.); returns 0 when the upload succeeded
    /// but the response carried no score.
    ///
    /// <paramref name="benchRun"/> is sent to the server as the "benchRun" flag; background
    /// auto-uploads pass the default false.
    /// </summary>
    public async Task<double?> UploadAndReadScoreAsync(bool benchRun = false, CancellationToken ct = default)
    {
        try
        {
            // Checked before gathering specs so that a signed-out user pays no hardware or ROM
            // scan cost.
            var token = _auth.AccessToken;
            // No access token = signed out -> skip.
            if (string.IsNullOrEmpty(token)) return null;

            // Gathering runs on the thread pool because it is synchronous and may be slow. The
            // token only prevents the start; it does not stop a gather that has already begun.
            var rig   = await Task.Run(() => _specs.GatherRig(), ct);
            // The library counts can be -1 ("not yet discovered") if the launcher
            // scanner hasn't run; clamp to zero so we never tell the server we own a
            // negative number of games.
            int pcGames          = _pcGames          < 0 ? 0 : _pcGames;
            int installedPcGames = _installedPcGames < 0 ? 0 : _installedPcGames;
            // Never throws; 0 is sent when the ROM service is unavailable.
            int roms = await ReadRomCountAsync();

            // Numbers use InvariantCulture so that a comma-decimal locale still sends "16.5" and
            // not "16,5". The "0.###" fields keep at most three decimals, so 12.34567 is sent as
            // "12.346".
            var form = new Dictionary<string, string>
            {
                ["cpu"]              = rig.CpuName ?? "",
                ["gpu"]              = rig.GpuName ?? "",
                ["gpuVramGb"]        = rig.GpuVramGb.ToString(CultureInfo.InvariantCulture),
                ["ramGb"]            = rig.RamGb.ToString(CultureInfo.InvariantCulture),
                ["ramSpeedMhz"]      = rig.RamSpeedMhz.ToString(CultureInfo.InvariantCulture),
                ["ramType"]          = rig.RamType ?? "",
                ["windows"]          = rig.Windows ?? "",
                ["windowsBuild"]     = rig.WindowsBuild ?? "",
                ["storageUsedGb"]    = Math.Round(rig.StorageUsedGb, 1).ToString(CultureInfo.InvariantCulture),
                ["storageTotalGb"]   = Math.Round(rig.StorageTotalGb, 1).ToString(CultureInfo.InvariantCulture),
                ["driveCount"]       = rig.DriveCountForDisplay.ToString(CultureInfo.InvariantCulture),
                ["pcGames"]          = pcGames         .ToString(CultureInfo.InvariantCulture),
                ["installedPcGames"] = installedPcGames.ToString(CultureInfo.InvariantCulture),
                ["roms"]             = roms            .ToString(CultureInfo.InvariantCulture),
                ["cpuVendor"]        = rig.CpuVendor ?? "",
                ["cpuCores"]         = rig.CpuCores.ToString(CultureInfo.InvariantCulture),
                ["cpuThreads"]       = rig.CpuThreads.ToString(CultureInfo.InvariantCulture),
                ["cpuBaseClockGhz"]  = rig.CpuBaseClockGhz.ToString(CultureInfo.InvariantCulture),
                ["cpuMaxClockGhz"]   = rig.CpuMaxClockGhz.ToString(CultureInfo.InvariantCulture),
                ["gpuVendor"]        = rig.GpuVendor ?? "",
                ["gpuCoreClockMhz"]  = rig.GpuCoreClockMhz.ToString(CultureInfo.InvariantCulture),
                ["gpuMemoryClockMhz"]= rig.GpuMemoryClockMhz.ToString(CultureInfo.InvariantCulture),
                ["gpuDriver"]        = rig.GpuDriver ?? "",
                ["ramSlotsUsed"]     = rig.RamSlotsUsed.ToString(CultureInfo.InvariantCulture),
                ["ramSlotsTotal"]    = rig.RamSlotsTotal.ToString(CultureInfo.InvariantCulture),
                ["motherboard"]      = rig.Motherboard ?? "",
                ["resolution"]       = rig.Resolution ?? "",
                ["refreshHz"]        = rig.RefreshHz.ToString(CultureInfo.InvariantCulture),
                ["displayCount"]     = rig.DisplayCount.ToString(CultureInfo.InvariantCulture),
                // Captured benchmark values.
                ["gpuBandwidthGbs"]  = rig.GpuBandwidthGbs.ToString("0.###", CultureInfo.InvariantCulture),
                ["cpuSingleMops"] = rig.CpuSingleMops.ToString("0.###", CultureInfo.InvariantCulture),
                ["cpuMultiMops"]  = rig.CpuMultiMops.ToString("0.###", CultureInfo.InvariantCulture),
                ["ramBandwidthGbs"] = rig.RamBandwidthGbs.ToString("0.###", CultureInfo.InvariantCulture),
                ["benchMeasured"]   = rig.BenchMeasured ? "1" : "0",
                ["benchRun"]        = benchRun ? "1" : "0",
                // Second GPU details.
                ["gpuCount"]          = rig.GpuCount.ToString(CultureInfo.InvariantCulture),
                ["gpuSecondName"]     = rig.GpuSecondName ?? "",
                ["gpuSecondBandwidthGbs"] = rig.GpuSecondBandwidthGbs.ToString("0.###", CultureInfo.InvariantCulture),
                // GPU-link flags.
                ["gpuLinked"]      = rig.GpuLinked ? "1" : "0",
                ["gpuLinkKind"]    = rig.GpuLinkKind ?? "",
                ["gpuLinkedCount"] = rig.GpuLinkedCount.ToString(CultureInfo.InvariantCulture),
                // Per-drive breakdown as JSON. Empty when nothing was enumerated successfully.
                ["drivesJson"]    = SerializeDrives(rig.Drives),
                // External devices, machine identity, device OEM and chassis.
                ["devicesJson"]     = SerializeDevices(rig),
                ["machineId"]       = EvmeRen.Services.Core.MachineIdentity.GetMachineId(),
                ["deviceManufacturer"] = rig.DeviceManufacturer ?? "",
                ["deviceModel"]        = rig.DeviceModel ?? "",
                ["chassisType"]        = rig.ChassisType.ToString(CultureInfo.InvariantCulture),
                ["pcSystemType"]       = rig.PcSystemType.ToString(CultureInfo.InvariantCulture),
                ["hasBattery"]         = rig.HasBattery ? "1" : "0",
                ["computerName"]       = rig.ComputerName ?? "",
            };

            // The builder is a factory because an HttpRequestMessage cannot be sent twice; the
            // retry after a 401 needs a fresh request and fresh content.
            using var resp = await SendWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Post, "https://cloud.example/api/me/specs")
                {
                    Content = new FormUrlEncodedContent(form)
                }, ct);

            // A null response covers being signed out mid-upload, a failed refresh, or a second
            // 401.
            if (resp is null || !resp.IsSuccessStatusCode) return null;

            // The server's POST response may carry `rigScore`. Pull it out; if the server
            // replied 200 but didn't include a score, return 0.0 to mean "uploaded but unknown".
            try
            {
                // Any parse failure here still counts as a successful upload, so the method
                // returns 0.0, never null, once a 2xx was received.
                var body = await resp.Content.ReadAsStringAsync(ct);
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                // A score sent as a string or null is ignored rather than parsed, and 0.0 is
                // returned.
                if (doc.RootElement.TryGetProperty("rigScore", out var scoreEl)
                    && scoreEl.ValueKind == System.Text.Json.JsonValueKind.Number
                    && scoreEl.TryGetDouble(out var score))
                {
                    return score;
                }
            }
            catch { /* response shape unexpected - treat as success without score */ }
            return 0.0;
        }
        catch { return null; /* dropped sync is fine - next session uploads again */ }
    }

    /// <summary>
    /// JSON-encode the gathered drives into a compact array.
    /// Each entry: { model, letters, kind, totalGb, usedGb }. Trimmed to 24 drives max.
    /// </summary>
    private static string SerializeDrives(IReadOnlyList<EvmeRen.Models.Rig.RigDrive> drives)
    {
        try
        {
            if (drives is null || drives.Count == 0) return "";
            // Drives past the 24th are dropped silently, so the JSON can list fewer drives than
            // driveCount.
            var arr = new List<object>(Math.Min(drives.Count, 24));
            for (int i = 0; i < drives.Count && i < 24; i++)
            {
                var d = drives[i];
                arr.Add(new
                {
                    model   = Trim(d.Model,   64),
                    letters = Trim(d.Letters, 24),
                    kind    = Trim(d.Kind,    8),
                    totalGb = Math.Round(d.TotalGb, 1),
                    usedGb  = Math.Round(d.UsedGb,  1),
                });
            }
            // Anonymous-type property names become the JSON keys as written in lowercase, for
            // example {"model":"...","totalGb":931.5}.
            return System.Text.Json.JsonSerializer.Serialize(arr);
        }
        catch { return ""; }
    }

    /// <summary>
    /// JSON-encode the gathered peripherals into a compact array. Concatenates
    /// Controllers + Audio + Displays + Peripherals in that order; each entry carries a `kind`
    /// discriminator. Only the first 40 devices are considered; entries without a name or
    /// kind are skipped.
    /// </summary>
    private static string SerializeDevices(EvmeRen.Models.Rig.RigSpecs rig)
    {
        try
        {
            if (rig is null) return "";
            // Order is Controllers → Audio → Displays → Peripherals.
            var all = new List<EvmeRen.Models.Rig.RigDevice>();
            if (rig.Controllers is not null) all.AddRange(rig.Controllers);
            if (rig.Audio       is not null) all.AddRange(rig.Audio);
            if (rig.Displays    is not null) all.AddRange(rig.Displays);
            if (rig.Peripherals is not null) all.AddRange(rig.Peripherals);
            // Returns an empty string, not "[]", when nothing is present, which matches
            // SerializeDrives.
            if (all.Count == 0) return "";
            var arr = new List<object>(Math.Min(all.Count, 40));
            // The 40 cap counts skipped entries too, so fewer than 40 devices may be emitted even
            // when more valid ones exist later in the list.
            for (int i = 0; i < all.Count && i < 40; i++)
            {
                var d = all[i];
                // Null or blank names and kinds are skipped rather than sent as empty strings.
                if (d is null || string.IsNullOrWhiteSpace(d.Name) || string.IsNullOrWhiteSpace(d.Kind)) continue;
                arr.Add(new
                {
                    name   = Trim(d.Name,   64),
                    kind   = Trim(d.Kind,   16),
                    detail = Trim(d.Detail, 48),
                    count  = d.Count < 1 ? 1 : d.Count,
                });
            }
            // If every entry was skipped, the result is "" rather than an empty array.
            return arr.Count == 0 ? "" : System.Text.Json.JsonSerializer.Serialize(arr);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Null is treated as empty. Whitespace is trimmed before the length cap, so "  abc  " with max
    /// 2 gives "ab".
    /// </summary>
    private static string Trim(string s, int max)
    {
        s = (s ?? "").Trim();
        return s.Length > max ? s.Substring(0, max) : s;
    }

    /// <summary>
    /// Counts local ROMs that are neither hidden nor missing. Returns 0 on any error so the
    /// upload never bails because retrogaming scanning is unavailable.
    /// </summary>
    private static async Task<int> ReadRomCountAsync()
    {
        try
        {
            // App.Services may be null early in startup; in that case the count is 0 rather than
            // an error.
            var svc = App.Services?.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
            if (svc is null) return 0;
            // A failed load still counts the games already held in memory.
            try { await svc.LoadAsync(); } catch { /* count whatever is already loaded */ }
            return svc.Games?.Count(g => g is { Hidden: false, IsMissing: false }) ?? 0;
        }
        catch { return 0; }
    }

    /// <summary>Same refresh-retry pattern as LibraryClient.</summary>
    private async Task<HttpResponseMessage?> SendWithAuthAsync(Func<HttpRequestMessage> build, CancellationToken ct)
    {
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return null;

            var req = build();
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var resp = await Http.SendAsync(req, ct);
            // Only the first 401 triggers a refresh; a 401 on the second attempt is returned to
            // the caller, which treats it as failure.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                // The 401 response is disposed here because it is replaced; the caller owns and
                // disposes only the returned response.
                resp.Dispose();
                if (await _auth.RefreshAsync(ct)) continue;
                return null;
            }
            return resp;
        }
        return null;
    }
}
