using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Server;

/// <summary>
/// Carries the wallet the app kept locally before the server held it (the stable-local
/// encrypted <c>XK9LP.sysdat</c>, or the older <c>wallet.sysdat</c>, in the data folder) over to
/// the signed-in account once. The server decides what it credits; the client only sends the
/// file's JSON and remembers that the server took it. With no local wallet there is
/// nothing to carry and the migration counts as done.
/// </summary>
public sealed class WalletMigrationClient
{
    private const string MigratePath = "/api/wallet/migrate";
    private static readonly string[] LocalWalletFiles = { "XK9LP.sysdat", "wallet.sysdat" };

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly IsolatedSettingsStore Done = new("WM4TQ.sysdat", Array.Empty<string>());

    private readonly ServerAuthBridge _auth;

    public WalletMigrationClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    public bool AlreadyMigrated => Done.Get<bool>("migrated", false) || ReadLocalWallet() == null;

    /// <summary>True when the server accepted the local wallet (or there was none); false leaves it for the next start.</summary>
    public async Task<bool> MigrateOnceAsync(CancellationToken ct = default)
    {
        if (AlreadyMigrated) return true;
        var wallet = ReadLocalWallet();
        if (wallet == null) return true;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var token = _auth?.AccessToken;
            if (string.IsNullOrEmpty(token)) return false;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, ServerAuthBridge.BaseUrl + MigratePath)
                {
                    Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["wallet"] = wallet }),
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    if (await _auth!.RefreshAsync(ct).ConfigureAwait(false)) continue;
                    return false;
                }
                if (!resp.IsSuccessStatusCode) return false;
                Done.Set("migrated", true);
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }
        return false;
    }

    /// <summary>The local wallet's JSON, or null when there is none or it doesn't decrypt.</summary>
    private static string? ReadLocalWallet()
    {
        foreach (var name in LocalWalletFiles)
        {
            try
            {
                var path = Path.Combine(SettingsService.GetDataFolderPath(), name);
                if (!File.Exists(path)) continue;
                var json = EncryptionService.DecryptStableLocal(File.ReadAllText(path));
                if (!string.IsNullOrWhiteSpace(json)) return json;
            }
            catch { }
        }
        return null;
    }
}
