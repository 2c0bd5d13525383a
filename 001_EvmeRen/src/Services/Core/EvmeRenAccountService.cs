using System.IO;
using System.Text.Json;

namespace EvmeRen.Services.Core;

/// <summary>
/// The signed-in EvmeRen account as cached in the data folder (evmeren-account.json): Load reads it
/// (null when there is none), FetchAndCacheAsync writes it after a sign-in, from the account
/// snapshot the server sent if there is one, else from the name the user signed in with.
/// </summary>
public sealed class EvmeRenAccountService
{
    public sealed class CachedAccount
    {
        public string Username { get; set; } = "";
        public string? Email { get; set; }
        public DateTime CachedUtc { get; set; }
    }

    private static string FilePath => Path.Combine(SettingsService.GetPerUserDataFolderPath(), "evmeren-account.json");

    public CachedAccount? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            return JsonSerializer.Deserialize<CachedAccount>(File.ReadAllText(FilePath));
        }
        catch { return null; }
    }

    public async Task FetchAndCacheAsync(string accessToken, string emailOrUsername)
    {
        var snapshot = Services.GetService<EvmeRen.Services.Server.L6DB2Cache>()?.Current;
        bool isEmail = emailOrUsername.Contains('@');
        var account = new CachedAccount
        {
            Username = !string.IsNullOrWhiteSpace(snapshot?.Username) ? snapshot!.Username : (isEmail ? emailOrUsername.Split('@')[0] : emailOrUsername),
            Email = snapshot?.Email ?? (isEmail ? emailOrUsername : null),
            CachedUtc = DateTime.UtcNow,
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(account)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.Log.Debug($"[Account] cache write failed: {ex.Message}");
        }
    }
}
