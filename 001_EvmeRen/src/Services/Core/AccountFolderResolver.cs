using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Services.Security;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Core;

/// <summary>
/// Resolves the signed-in account's numeric user id and switches the session onto that
/// account's own data folder.
/// </summary>
public sealed class AccountFolderResolver
{
    /// <summary>Resolves the userId (cached L6DB2 first, then one /api/auth/me call when the
    /// cache is empty), migrates legacy data into the account folder, persists the account
    /// pointer and switches the session to the account. An unresolved userId leaves the
    /// session on the global root.</summary>
    public async Task EnsureAccountResolvedAsync(string? accessToken = null)
    {
        try
        {
            // Already partitioned this session — nothing to do.
            if (SettingsService.GetCurrentAccountUserId() != null) return;

            // A cached id of 0 or below is treated as missing, the same as a null one.
            var userId = TryGetCachedUserId();
            if (userId == null || userId <= 0)
                userId = await FetchUserIdAsync(accessToken);
            if (userId == null || userId <= 0)
            {
                try { CrashLogger.Breadcrumb("AccountFolderResolver: UserId unresolved (no cache + /me failed); session stays on global root"); } catch { }
                return; // unknown identity → stay global, never partition blind
            }

            // Migrate legacy root-level data into the account folder. Non-fatal.
            try { LegacyDataMigrator.MigrateRootIntoUserFolderIfNeeded(userId.Value); } catch { }
            // Migrate the legacy retro save. Non-fatal.
            try { LegacyDataMigrator.MigrateLegacyRetroIfNeeded(userId.Value); } catch { }
            // Persist the account pointer for the next launch.
            try { new AccountPointerStore().Write(userId.Value); } catch { }

            // Runs only after migration and pointer persistence, so the session switches onto a
            // folder that already holds the migrated data.
            SettingsService.SetCurrentAccount(userId);
        }
        catch { /* never block startup; worst case this session stays global */ }
        // Unresolved, the session stays on the global root: release the AccountResolvedTask waiters.
        finally { SettingsService.ResolveToGlobalRootIfUnresolved(); }
    }

    private static long? TryGetCachedUserId()
    {
        try
        {
            // Any missing service, empty cache or absent user collapses to null rather than
            // throwing.
            var uid = App.Services?.GetService<L6DB2Cache>()?.Current?.UserId;
            return (uid != null && uid > 0) ? uid : null;
        }
        catch { return null; }
    }

    /// <summary>Authorized single-field read against the API. Never
    /// throws; any failure → null so the caller stays on the global root.</summary>
    private static async Task<long?> FetchUserIdAsync(string? accessToken)
    {
        // With no token there is nothing to authorize, so no request is sent.
        if (string.IsNullOrEmpty(accessToken)) return null;
        try
        {
            // A per-call client with a 15-second timeout bounds how long startup can wait on /me.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.example/api/auth/me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing "ok" or a false one both mean unresolved; GetBoolean throws on a
            // non-boolean value and lands in the catch, which also returns null.
            if (!root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean()) return null;
            if (!root.TryGetProperty("user", out var user)) return null;
            // Only a JSON number is accepted as the id; a string or missing id yields null.
            if (user.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number)
            {
                var id = idEl.GetInt64();
                return id > 0 ? id : null;
            }
            return null;
        }
        catch { return null; }
    }
}
