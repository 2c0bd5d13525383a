using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace EvmeRen.Services.Core;

/// <summary>
/// Talks to the server's sign-in endpoint (<c>POST /api/auth/login</c>) and keeps the
/// encrypted "remember me" record on disk.
/// </summary>
public partial class SignInService
{
    private const string BaseUrl = "https://sync.example";

    /// <summary>
    /// One shared client for all sign-ins; the 15 second timeout surfaces as an exception and so as
    /// a transient "network" result.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    // One machine-bound, encrypted store in the global data folder.
    private static readonly string StorePath =
        Path.Combine(SettingsService.GetGlobalDataFolderPath(), "J56DF.sysdat");

    public async Task<SignInResult> SignInAsync(string emailOrUsername, string password)
    {
        // Null inputs are sent as empty fields so the form content can still be built and the
        // server gives the verdict.
        var form = new Dictionary<string, string>
        {
            ["emailOrUsername"] = emailOrUsername ?? "",
            ["password"] = password ?? "",
            ["machineId"] = MachineIdentity.GetMachineId()
        };
        try
        {
            using var resp = await Http.PostAsync(BaseUrl + "/api/auth/login", new FormUrlEncodedContent(form));
            var json = await resp.Content.ReadAsStringAsync();
            // Success is read from the raw body text, not from the status code, so a 2xx reply
            // without "ok":true falls through to the failure checks below.
            if (json.Contains("\"ok\":true"))
            {
                return new SignInResult(true, null, Extract(json, "access_token"), Extract(json, "refresh_token"));
            }

            // No status, a server error, a request timeout or a rate limit is not a verdict on
            // the credentials, and neither is a body without the verdict envelope.
            var status = (int)resp.StatusCode;
            // Status 0, 5xx, 408 and 429 say nothing about the credentials, so the caller may
            // retry instead of showing "wrong password".
            var transient = status == 0 || status >= 500 || status == 408 || status == 429;
            var hasJsonVerdict = json.Contains("\"ok\":false") || json.Contains("\"error\":");
            if (transient || !hasJsonVerdict)
                return new SignInResult(false, "network", null, null, IsTransient: true);

            System.DateTime? suspUntil = null;
            // An unparsable or empty suspendedUntilUtc leaves the expiry null rather than failing
            // the whole result.
            if (Extract(json, "suspendedUntilUtc") is { Length: > 0 } raw && System.DateTime.TryParse(raw, out var su))
                suspUntil = su.ToUniversalTime();
            var err = Extract(json, "error");
            var reason = Extract(json, "reason");
            // A ban error without an explicit reason is still reported as "banned", so callers can
            // treat IP and machine bans like account bans.
            if (string.IsNullOrEmpty(reason) && err is "ip_banned" or "machine_banned")
                reason = "banned";
            return new SignInResult(false, err, null, null, reason, Extract(json, "banReason"), suspUntil);
        }
        catch
        {
            // A thrown request carries no server verdict at all.
            return new SignInResult(false, "network", null, null, IsTransient: true);
        }
    }

    /// <summary>Loads the saved email/username + plaintext password (decrypted), or <c>null</c> if nothing is saved / on any error.</summary>
    public SavedCredentials? LoadSaved()
    {
        try
        {
            if (!File.Exists(StorePath))
            {
                return null;
            }

            var outer = File.ReadAllText(StorePath);
            var inner = EvmeRen.Services.Security.EncryptionService.DecryptStableLocal(outer);
            if (inner == null)
                return null;
            var lines = inner.Split('\n');
            // Fewer than five lines means a truncated or foreign record; indexing lines[4] below
            // relies on this check.
            if (lines.Length < 5)
                return null;
            // A store not yet under the stable key is re-encrypted and persisted right away.
            if (!EvmeRen.Services.Security.EncryptionService.IsStableLocalCiphertext(outer))
                try { lock (_writeLock) WriteEncryptedAtomic(inner); } catch { }
            // The record must name this device to be accepted.
            var currentMachineId = MachineIdentity.GetMachineId();
            // A record copied from another device decrypts but is refused here, because the
            // machine ID on line 4 must match exactly.
            if (!string.Equals(lines[4], currentMachineId, StringComparison.Ordinal))
                return null;
            var email = lines[0];
            // An empty password line means no password was remembered, so it is returned as null
            // and the user must type it again.
            var savedPassword = lines[1].Length > 0 ? lines[1] : null;
            if (string.IsNullOrEmpty(email)) return null;
            return new SavedCredentials(email, savedPassword);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Serializes every write to the store.
    private static readonly object _writeLock = new();

    /// <summary>
    /// Writes the encrypted store through a <c>.tmp</c> file + replace, with a
    /// copy-over-and-delete fallback. Caller holds <see cref="_writeLock"/>.
    /// </summary>
    private static void WriteEncryptedAtomic(string payload)
    {
        var path = StorePath;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        var encrypted = EvmeRen.Services.Security.EncryptionService.EncryptStableLocal(payload);
        var tmpPath = path + ".tmp";
        // Writing the whole payload to the .tmp file first means a crash mid-write leaves the old
        // store intact.
        File.WriteAllText(tmpPath, encrypted);
        if (File.Exists(path))
        {
            try { File.Replace(tmpPath, path, null); }
            catch
            {
                // The fallback is not atomic, but it still keeps the .tmp file in place until the
                // copy has succeeded.
                File.Copy(tmpPath, path, true);
                try { File.Delete(tmpPath); } catch { }
            }
        }
        else
            File.Move(tmpPath, path);
    }

    /// <summary>Persists the credentials + the tokens the server hands out on sign-in.</summary>
    public void Save(string emailOrUsername, string savedPassword, string accessToken, string refreshToken)
    {
        lock (_writeLock)
        {
            try
            {
                var machineId = MachineIdentity.GetMachineId();

                // Layout matches what LoadSaved wants: line[0] = email/username, line[1] = password,
                // line[2] = access token, line[3] = refresh token, line[4] = machine ID.
                var content = emailOrUsername + "\n" + (savedPassword ?? "") + "\n" + accessToken + "\n" + refreshToken + "\n" + machineId;
                WriteEncryptedAtomic(content);
            }
            catch (Exception e)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("SignInService.Save failed: " + e.Message);
            }
        }
    }

    /// <summary>Updates saved tokens (after refresh) so the next launch can restore the session. No-op when nothing is saved.</summary>
    public void UpdateTokens(string accessToken, string refreshToken)
    {
        lock (_writeLock)
        {
            try
            {
                // Tokens are only attached to an existing record; without a prior Save nothing is
                // written.
                if (!File.Exists(StorePath)) return;
                var decrypted = EvmeRen.Services.Security.EncryptionService.DecryptStableLocal(File.ReadAllText(StorePath));
                if (decrypted == null) return;
                var lines = decrypted.Split('\n');
                if (lines.Length < 5) return;
                // An empty new token keeps the stored one, so a refresh that returns only an
                // access token does not wipe the refresh token.
                var updatedAccess = string.IsNullOrEmpty(accessToken) ? lines[2] : accessToken;
                var updatedRefresh = string.IsNullOrEmpty(refreshToken) ? lines[3] : refreshToken;
                // Five lines: email, password, access, refresh, machine ID.
                var fields = new[] { lines[0], lines[1], updatedAccess, updatedRefresh, lines[4] };
                var content = string.Join("\n", fields);
                WriteEncryptedAtomic(content);
            }
            catch (Exception e)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("SignInService.UpdateTokens failed: " + e.Message);
            }
        }
    }

    /// <summary>Forgets the saved credentials. Does not terminate the server-side sessions.</summary>
    public void Clear()
    {
        // Ending the activity session is best-effort and must not stop the file from being
        // deleted.
        try { EvmeRen.Services.Server.ActivityEvents.EndSession(); } catch { }
        try
        {
            if (File.Exists(StorePath))
            {
                File.Delete(StorePath);
            }
        }
        catch (Exception)
        {
            // ignore
        }
    }

    private static string? Extract(string json, string key)
    {
        var prefix = "\"" + key + "\":\"";
        var idx = json.IndexOf(prefix, StringComparison.Ordinal);
        if (idx < 0) return null;
        idx += prefix.Length;
        // Extract stops at the first quote after the value starts, so a value holding an escaped
        // quote comes back cut short; it only suits plain token, code and date strings.
        var endIdx = json.IndexOf('"', idx);
        return endIdx < 0 ? null : json[idx..endIdx];
    }

    /// <summary>Result of a sign-in attempt: success + the session tokens, or the error string.</summary>
    public record SignInResult(
        bool Ok,
        string? Error,
        string? AccessToken,
        string? RefreshToken,
        // The server's reason for a blocked account, e.g. "banned".
        string? Reason = null,
        // Human-readable reason from the server's banReason.
        string? BanReason = null,
        // Expiry (UTC) of the account's active suspension.
        DateTime? SuspendedUntilUtc = null,
        // True when the failure carries no verdict on the credentials.
        bool IsTransient = false);

    /// <summary>The remembered email + plaintext password for re-sign-in.</summary>
    public record SavedCredentials(string EmailOrUsername, string? SavedPassword);
}

public sealed class SoundOption(string key, string display)
{
    public string Key { get; } = key;
    public string Display { get; } = display;
    public override string ToString() => Display;
}
