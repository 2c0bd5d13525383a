using System.Globalization;
using System.IO;
using System.Net.Http;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Core;

public class ActivationResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

public class VerifyOutcome
{
    public ActivationState State { get; set; }
    /// <summary>Set when State == Suspended.</summary>
    public DateTime? SuspendedUntilUtc { get; set; }
}

/// <summary>Invite-code activation. The verified record is stored encrypted and bound to this
/// machine, so a copied file is useless; the server is asked again at launch and periodically.</summary>
public class ActivationService
{
    private const string BaseUrl = "https://api.example";
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromHours(72);
    public static readonly TimeSpan ReverifyInterval = TimeSpan.FromHours(4);
    /// <summary>
    /// Resolved once when the type first loads, so the global folder path must be available by
    /// then.
    /// </summary>
    private static readonly string StorePath =
        Path.Combine(SettingsService.GetGlobalDataFolderPath(), "XV92K.sysdat");

    // Bounded so a stalled server can't hang a verification; a timeout counts as offline
    // (Unknown), which falls back to the grace window.
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>Invoked (off the UI thread) when the background re-verify finds the stored code
    /// revoked, banned or suspended. Subscribers should drop the session.</summary>
    public event Action<VerifyOutcome>? AccessLocked;

    /// <summary>True if a verified activation record exists on this machine.</summary>
    public bool HasLocalActivation() => TryLoad(out _, out _);

    /// <summary>Asks the server directly whether the stored code still checks out - does NOT
    /// clear anything or enforce the grace window. Returns
    /// <see cref="ActivationState.Unknown"/> when there's no code or the server can't be reached - never destructive.</summary>
    public async Task<VerifyOutcome> PeekServerAsync()
    {
        // No local record reports Unknown rather than NeedsActivation, so peeking never tells the
        // caller to re-activate.
        if (!TryLoad(out var code, out _)) return new VerifyOutcome { State = ActivationState.Unknown };
        return await VerifyWithServerAsync(code);
    }

    /// <summary>Authoritative check. Refreshes the record on success, clears it when the code is
    /// rejected or banned, and applies the offline grace window when the server can't be
    /// reached. Callers decide what to do with the verdict.</summary>
    public async Task<VerifyOutcome> CheckAsync()
    {
        if (!TryLoad(out var code, out var lastVerified))
            return new VerifyOutcome { State = ActivationState.NeedsActivation };

        var outcome = await VerifyWithServerAsync(code);
        switch (outcome.State)
        {
            case ActivationState.Activated:
                // A successful check rewrites the record with the current time, restarting the
                // 72-hour offline grace.
                Touch(code);
                return outcome;
            case ActivationState.Rejected:
            case ActivationState.Banned:
                // Only an explicit rejection or ban deletes the record; Suspended keeps it.
                ClearLocal();
                return outcome;
            case ActivationState.Suspended:
                // Timed: the code stays stored, just suspended until a date.
                return outcome;
            // Unknown covers offline, timeout and unrecognised replies. For example, last verified
            // 70 hours ago still passes; 73 hours ago returns GraceExpired.
            default:
                // Server unreachable: allow within the grace window, then require a connection.
                return (DateTime.UtcNow - lastVerified) <= OfflineGrace
                    ? new VerifyOutcome { State = ActivationState.Activated }
                    : new VerifyOutcome { State = ActivationState.GraceExpired };
        }
    }

    /// <summary>Re-verifies the stored code every <see cref="ReverifyInterval"/> until the token
    /// fires. If the server reports the code rejected, banned or suspended, it raises
    /// <see cref="AccessLocked"/> and stops.</summary>
    public void StartBackgroundVerification(CancellationToken token)
    {
        // Runs on the thread pool, so AccessLocked subscribers must marshal to the UI thread
        // themselves.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                // The wait comes first, so the first background check happens one interval after
                // start, not immediately.
                try { await Task.Delay(ReverifyInterval, token); }
                catch (OperationCanceledException) { break; }
                // Cancellation may arrive just after the delay finishes; this stops a request from
                // starting after shutdown.
                if (token.IsCancellationRequested) break;

                try
                {
                    if (!TryLoad(out var code, out _)) continue; // no record (cleared elsewhere) - keep waiting
                    var outcome = await VerifyWithServerAsync(code);
                    if (outcome.State == ActivationState.Activated) Touch(code);
                    else if (outcome.State is ActivationState.Rejected or ActivationState.Banned or ActivationState.Suspended)
                    {
                        // Suspended counts as locked too.
                        AccessLocked?.Invoke(outcome);
                        break; // locked out - stop the loop, the session is done
                    }
                    // Unknown (offline / transient error): leave the record alone, try again next interval.
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop continues, so one bad cycle doesn't
                    // end background verification.
                    CrashLogger.Breadcrumb($"ActivationService re-verify (suppressed): {ex.Message}");
                }
            }
        }, token);
    }

    /// <summary>Redeems an invite code. On success the activation is recorded locally.</summary>
    public async Task<ActivationResult> ActivateAsync(string code)
    {
        // Codes are trimmed and upper-cased so entry case and stray spaces don't cause a mismatch.
        code = (code ?? string.Empty).Trim().ToUpperInvariant();
        if (code.Length == 0) return new ActivationResult { Ok = false, Error = "Please enter your invite code." };
        // The machine id is sent with the code, binding the server-side activation to this
        // machine.
        var machineId = MachineIdentity.GetMachineId();
        try
        {
            var form = new Dictionary<string, string> { ["code"] = code, ["machineId"] = machineId };
            using var resp = await Http.PostAsync($"{BaseUrl}/api/activate", new FormUrlEncodedContent(form));
            var json = await resp.Content.ReadAsStringAsync();
            // Success is detected by a raw substring match, so it depends on the server writing
            // "ok":true with no space.
            if (json.Contains("\"ok\":true"))
            {
                // Never show success unless this PC can later prove the local record.
                var saveError = SaveAndVerify(code);
                // A code the server accepted but that can't be stored locally is reported as
                // failure, since TryLoad would not find it on the next launch.
                if (saveError != null) return new ActivationResult
                {
                    Ok = false,
                    Error = LocalizationManager.Tr("Your code was accepted, but we couldn't finish setting " +
                                                  "up on this PC. Please try again.")
                };
                return new ActivationResult { Ok = true };
            }
            return new ActivationResult { Ok = false, Error = ExtractError(json) };
        }
        catch
        {
            return new ActivationResult
            {
                Ok = false,
                Error = "Could not reach the activation server. Check your internet connection and try again.",
            };
        }
    }

    // ---------- server ----------
    private async Task<VerifyOutcome> VerifyWithServerAsync(string code)
    {
        var machineId = MachineIdentity.GetMachineId();
        try
        {
            var form = new Dictionary<string, string> { ["code"] = code, ["machineId"] = machineId };
            using var resp = await Http.PostAsync($"{BaseUrl}/api/verify", new FormUrlEncodedContent(form));
            var json = await resp.Content.ReadAsStringAsync();
            // Uses the same raw substring match as activation.
            if (json.Contains("\"ok\":true")) return new VerifyOutcome { State = ActivationState.Activated };

            // Server responded but the code no longer checks out. Only an explicit ban,
            // suspension or revocation counts - any other response must not destroy a
            // still-valid local record.
            var machineBanned = json.Contains("ip_banned") || json.Contains("machine_banned");
            // The reason is taken as the first "reason" string value; an empty result matches none
            // of the cases below.
            var reason = ExtractReason(json);
            if (machineBanned || reason == "banned")
                return new VerifyOutcome { State = ActivationState.Banned };
            if (reason == "suspended")
                return new VerifyOutcome { State = ActivationState.Suspended, SuspendedUntilUtc = ExtractSuspendedUntil(json) };
            if (reason == "revoked_code" || reason == "not_activated")
                return new VerifyOutcome { State = ActivationState.Rejected };

            // Anything unrecognised is treated like offline, so the record survives and the grace
            // window applies.
            return new VerifyOutcome { State = ActivationState.Unknown }; // unrecognised response - keep record, grace applies
        }
        catch
        {
            return new VerifyOutcome { State = ActivationState.Unknown }; // offline → trust record (grace)
        }
    }

    private void Save(string code) => SaveAndVerify(code);

    private string? SaveAndVerify(string code)
    {
        try
        {
            var dir = Path.GetDirectoryName(StorePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Record layout is code, machine id, then UTC time in round-trip "o" format, one per
            // line; TryLoad depends on this order.
            var payload = code + "\n" + MachineIdentity.GetMachineId() + "\n" + DateTime.UtcNow.ToString("o");
            var encrypted = EncryptionService.EncryptString(payload);
            // The encryption round trip is checked before writing, so a value that can't be
            // decrypted never replaces the existing file.
            if (string.IsNullOrEmpty(encrypted) || EncryptionService.DecryptString(encrypted) != payload)
                return "encryption returned an invalid value";
            File.WriteAllText(StorePath, encrypted);
            var verification = EncryptionService.DecryptString(File.ReadAllText(StorePath));
            // Reading the file back confirms it decrypts from disk; null means success.
            return verification == null ? "verification readback failed" : null;
        }
        catch (Exception ex) { return ex.GetType().Name; }
    }
    private void Touch(string code) => Save(code);

    private bool TryLoad(out string code, out DateTime lastVerifiedUtc)
    {
        code = string.Empty;
        lastVerifiedUtc = DateTime.MinValue;
        try
        {
            if (!File.Exists(StorePath)) return false;
            var plain = EncryptionService.DecryptString(File.ReadAllText(StorePath));
            if (plain == null) return false;
            var parts = plain.Split('\n');
            if (parts.Length < 3) return false;
            // A record written on another machine fails here, so a copied file is treated as no
            // activation.
            if (!string.Equals(parts[1], MachineIdentity.GetMachineId(), StringComparison.Ordinal)) return false;
            // RoundtripKind keeps the stored UTC kind, so the subtraction against UtcNow in the
            // grace check is not shifted by the local offset.
            if (!DateTime.TryParse(parts[2], null, DateTimeStyles.RoundtripKind, out lastVerifiedUtc)) return false;
            code = parts[0];
            // An empty code is treated as no record.
            return code.Length > 0;
        }
        catch { return false; }
    }

    private void ClearLocal()
    {
        try { if (File.Exists(StorePath)) File.Delete(StorePath); } catch { /* ignore */ }
    }

    // ---------- json helpers ----------
    private static string ExtractError(string json)
    {
        var key = "\"error\":\"";
        var i = json.IndexOf(key, StringComparison.Ordinal);
        if (i < 0) return LocalizationManager.Tr("Activation failed. Please check your code and try again.");
        i += key.Length;
        // The value ends at the next quote, so an escaped quote inside the server's message cuts
        // it short.
        var end = json.IndexOf('"', i);
        return end < 0 ? LocalizationManager.Tr("Activation failed.") : json.Substring(i, end - i);
    }

    private static string ExtractReason(string json)
    {
        // {"ok":false,"reason":"..."} from /api/verify
        var key = "\"reason\":\"";
        var i = json.IndexOf(key, StringComparison.Ordinal);
        if (i < 0) return "";
        i += key.Length;
        var end = json.IndexOf('"', i);
        return end < 0 ? "" : json.Substring(i, end - i);
    }

    private static DateTime? ExtractSuspendedUntil(string json)
    {
        // {"ok":false,"reason":"suspended","suspendedUntil":"<iso>"} from /api/verify
        var key = "\"suspendedUntil\":\"";
        var i = json.IndexOf(key, StringComparison.Ordinal);
        if (i < 0) return null;
        i += key.Length;
        var end = json.IndexOf('"', i);
        // A missing or unparseable date gives null, leaving the suspension end unknown.
        return end < 0 ? null : DateTime.TryParse(json.Substring(i, end - i), null, DateTimeStyles.RoundtripKind, out var d) ? d : null;
    }
}
