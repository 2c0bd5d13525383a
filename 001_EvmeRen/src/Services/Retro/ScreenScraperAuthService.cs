/*
 * Holds the signed-in ScreenScraper account for the app. The constructor starts loading the saved
 * encrypted session without waiting, so Current is an empty session until that load finishes and
 * raises SessionChanged. SignInAsync needs a client from AttachClient to verify credentials; on
 * success it writes the session file before replacing the in-memory session. SignOut resets
 * memory, deletes the file and notifies, with errors swallowed throughout.
 */
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Retro;

/// <summary>
/// Manages the end-user ScreenScraper account lifecycle: sign in, local
/// session persistence (encrypted via SecureFileService), sign out, and
/// session-changed notification.
/// </summary>
public sealed class ScreenScraperAuthService : IScreenScraperAuthService
{
    private readonly SecureFileService _secureFileService;
    private ScreenScraperClient? _client;

    /// <summary>
    /// Load, write and delete all use this one file in the app's data folder.
    /// </summary>
    private static string SessionPath => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "K7QXP.sysdat");

    private ScreenScraperSession _current = new();

    public ScreenScraperSession Current => _current;
    public bool IsSignedIn => _current.IsValid;
    public bool IsAvailable => _client?.IsConfigured ?? false;

    public event EventHandler? SessionChanged;

    public ScreenScraperAuthService(SecureFileService secureFileService)
    {
        _secureFileService = secureFileService;
        // Not awaited; load errors are swallowed inside, leaving the signed-out default.
        _ = LoadSessionAsync();
    }

    public void AttachClient(ScreenScraperClient client) => _client = client;

    /// <summary>
    /// Verifies the credential against ScreenScraper's endpoint
    /// (ssuserInfos.php), then persists an encrypted local session.
    /// True on success, false on any rejection.
    /// </summary>
    public async Task<bool> SignInAsync(string username, string password, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return false;
        if (_client is null) return false;

        try
        {
            // The username is trimmed, but the password is sent and stored exactly as typed.
            var user = await _client.VerifyMemberAsync(username.Trim(), password, ct).ConfigureAwait(false);
            if (user is null) return false;

            var session = new ScreenScraperSession
            {
                Username = username.Trim(),
                Password = password,
                Level = ReadInt(user.Value, "niveau"),
                MaxThreads = Math.Max(1, ReadInt(user.Value, "maxthreads")),
                MaxDownloadSpeedKbps = Math.Max(0, ReadInt(user.Value, "maxdownloadspeed")),
                MaxRequestsPerDay = ReadInt(user.Value, "maxrequestsperday"),
                SignedInUtc = DateTime.UtcNow
            };
            // Writing first means a failed write returns false and leaves the previous session in
            // place.
            await _secureFileService.WriteSecure(SessionPath, session).ConfigureAwait(false);
            _current = session;
            RaiseChanged();
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch { return false; }
    }

    public void SignOut()
    {
        _current = new ScreenScraperSession();
        try
        {
            if (System.IO.File.Exists(SessionPath)) System.IO.File.Delete(SessionPath);
        }
        catch { }
        RaiseChanged();
    }

    private async Task LoadSessionAsync()
    {
        try
        {
            var session = await _secureFileService.ReadSecure<ScreenScraperSession>(SessionPath).ConfigureAwait(false);
            // An invalid or missing stored session leaves the signed-out default untouched and
            // raises no event.
            if (session is not null && session.IsValid)
            {
                _current = session;
                RaiseChanged();
            }
        }
        catch { }
    }

    private static int ReadInt(System.Text.Json.JsonElement element, string property)
    {
        try
        {
            if (!element.TryGetProperty(property, out var v)) return 0;
            // Accepts a JSON number or a numeric string, so "5" gives 5; a non-integer number
            // makes GetInt32 throw and the catch returns 0.
            return v.ValueKind == System.Text.Json.JsonValueKind.Number
                ? v.GetInt32()
                : int.TryParse(v.GetString(), out var n) ? n : 0;
        }
        catch { return 0; }
    }

    private void RaiseChanged()
    {
        // A throwing handler cannot abort sign-in, sign-out or session loading.
        try { SessionChanged?.Invoke(this, EventArgs.Empty); }
        catch { }
    }
}
