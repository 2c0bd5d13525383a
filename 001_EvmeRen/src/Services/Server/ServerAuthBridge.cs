using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Server;

/// <summary>
/// Holds per-user session tokens (access + refresh), reads them back from the
/// encrypted <c>J56DF.sysdat</c> store, and exchanges the refresh token for a new
/// pair via <c>/api/auth/refresh</c> -- with rotation, the exchange returns a fresh
/// refresh token that replaces the old one.
/// </summary>
public sealed class ServerAuthBridge
{
    public const string BaseUrl = "https://backend.example";
    // Dedicated client for the refresh call, carrying the app version header.
    private static readonly HttpClient RefreshHttp = CreateRefreshHttp();

    private static HttpClient CreateRefreshHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        AppVersionHeader.Apply(http);
        return http;
    }

    // Encrypted session file in the global data folder.
    private static readonly string StorePath = Path.Combine(
        SettingsService.GetGlobalDataFolderPath(),
        "J56DF.sysdat");

    // Serializes refresh attempts so an expired token isn't refreshed N times over.
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private string? _access;
    private string? _refresh;

    public string? AccessToken
    {
        // A null field triggers a disk read on every get until a token is found, so signed-out
        // callers read the file each time.
        get { if (_access != null) return _access; LoadFromDisk(); return _access; }
    }

    public string? RefreshToken
    {
        get { if (_refresh != null) return _refresh; LoadFromDisk(); return _refresh; }
    }

    public bool IsSignedIn => !string.IsNullOrEmpty(AccessToken);

    /// <summary>
    /// Sets the memory copy only; nothing is written to the encrypted store here.
    /// </summary>
    public void SetTokens(string access, string? refresh)
    {
        _access = access;
        _refresh = refresh;
    }

    /// <summary>
    /// Clears memory only; the next token read can load the stored tokens again from disk.
    /// </summary>
    public void Clear()
    {
        _access = null;
        _refresh = null;
    }

    private void LoadFromDisk()
    {
        try
        {
            if (!File.Exists(StorePath)) return;
            string? payload = EncryptionService.DecryptStableLocal(File.ReadAllText(StorePath));
            if (payload == null) return;
            // Newline-separated fields: [2] access token, [3] refresh token, [4] machine id.
            var parts = payload.Split('\n');
            // Fewer than five fields means an unrecognized layout, so no tokens are loaded.
            if (parts.Length < 5) return;
            // Bound to its writing machine: a file copied from another PC must not
            // authenticate here.
            if (!string.Equals(parts[4], MachineIdentity.GetMachineId(), StringComparison.Ordinal)) return;
            // Empty fields become null so callers' IsNullOrEmpty checks agree with the null-based
            // caching.
            _access = string.IsNullOrEmpty(parts[2]) ? null : parts[2];
            _refresh = string.IsNullOrEmpty(parts[3]) ? null : parts[3];
        }
        catch { /* missing or corrupted session file -> no tokens */ }
    }

    /// <summary>
    /// Exchanges the stored refresh token for a new access/refresh pair (rotation). Returns
    /// true on success and replaces both tokens (in memory and back to the encrypted store).
    /// Returns false if the refresh token is missing or the server rejects it.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_refresh)) LoadFromDisk();
        if (string.IsNullOrEmpty(_refresh)) return false;

        // Waiting callers run the exchange again after the first finishes, each with the refresh
        // token current at that moment.
        await Gate.WaitAsync(ct);
        try
        {
            // The refresh token is read after entering the gate, so a waiter sends the rotated
            // token, not the one it saw before waiting.
            var form = new System.Collections.Generic.Dictionary<string, string> { ["refresh_token"] = _refresh! };
            using var resp = await RefreshHttp.PostAsync(BaseUrl + "/api/auth/refresh", new FormUrlEncodedContent(form), ct);
            var json = await resp.Content.ReadAsStringAsync(ct);
            string? newAccess, newRefresh;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // The body is parsed whatever the HTTP status; only an ok value of true counts as
                // success.
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("ok", out var okEl)
                    || okEl.ValueKind != JsonValueKind.True)
                    return false;
                newAccess = root.TryGetProperty("access_token", out var a) && a.ValueKind == JsonValueKind.String
                    ? a.GetString()
                    : null;
                newRefresh = root.TryGetProperty("refresh_token", out var r) && r.ValueKind == JsonValueKind.String
                    ? r.GetString()
                    : null;
            }
            catch { return false; }

            // A missing or empty token in the reply keeps the previous value instead of clearing
            // it.
            if (!string.IsNullOrEmpty(newAccess)) _access = newAccess;
            if (!string.IsNullOrEmpty(newRefresh)) _refresh = newRefresh;
            // If saving to disk fails, the new pair lives only in memory until restart.
            try { new SignInService().UpdateTokens(_access!, _refresh); } catch { /* keep in memory */ }
            return _access != null;
        }
        catch { return false; }
        finally { Gate.Release(); }
    }
}
