using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Core;
namespace EvmeRen.Services.Server;
/// <summary>
/// One-time silent backfill of the caller's public profile country flag.
/// <para>
/// The first time a server snapshot shows an empty <c>CountryCode</c>, this
/// service saves the device's region (TwoLetterISORegionName) through the
/// profile self-edit client, and on success stores a per-user
/// <c>RegionAutoFilled_&lt;id&gt;</c> setting so the backfill runs at most
/// once per user.
/// </para>
/// </summary>
public sealed class RegionAutoFillService
{
    private const string DoneKeyPrefix = "RegionAutoFilled_";
    private readonly L6DB2Cache _cache;
    private readonly ProfileSelfEditClient _profileClient;
    private readonly ServerAuthBridge _auth;
    /// <summary>
    /// Last user id that fired an attempt during this session. Latches so
    /// repeated snapshot changes don't re-fire the call. Cleared on app
    /// restart so a transient failure gets retried on the next session.
    /// </summary>
    private long _attemptedUserId = -1L;
    public RegionAutoFillService(L6DB2Cache cache, ProfileSelfEditClient profileClient, ServerAuthBridge auth)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _profileClient = profileClient ?? throw new ArgumentNullException(nameof(profileClient));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _cache.SnapshotChanged += OnSnapshotChanged;
        // If a snapshot was already cached when we were constructed, evaluate
        // immediately rather than waiting for the next change.
        var current = _cache.Current;
        // The handler runs here from the constructor as well, so a snapshot cached before the
        // subscription is still handled.
        if (current is not null) OnSnapshotChanged(current);
    }
    private void OnSnapshotChanged(L6DB2Cache.Snapshot snap)
    {
        try
        {
            if (snap is null) return;
            if (!_cache.HasServerSnapshot) return;                    // no usable snapshot yet
            if (!string.IsNullOrWhiteSpace(snap.CountryCode)) return; // user already set their own
            if (string.IsNullOrEmpty(_auth.AccessToken)) return;
            var userId = snap.UserId;
            if (userId <= 0) return;
            var doneKey = DoneKeyPrefix + userId;
            // The persisted flag is set only after a confirmed save, which makes the backfill once
            // per user across sessions.
            if (SettingsService.GetSetting<bool>(doneKey, defaultValue: false)) return;
            // Latch: a repeated fire for the same user bails.
            var prev = Interlocked.Exchange(ref _attemptedUserId, userId);
            // Switching to another user and back lets the first user fire again, because the latch
            // holds a single id.
            if (prev == userId) return;
            var code = DetectRegionCode();
            // When no valid region is found, the latch still holds this user, so no retry happens
            // until the next session.
            if (code is null) return;
            // Fire-and-forget. On failure the setting stays unset, so the
            // next session retries.
            _ = PushAsync(code, snap, doneKey);
        }
        catch { /* never throws from a subscriber */ }
    }
    private async Task PushAsync(string countryCode, L6DB2Cache.Snapshot snap, string doneKey)
    {
        try
        {
            var displayName = string.IsNullOrWhiteSpace(snap.DisplayName) ? null : snap.DisplayName;
            var bio = snap.Bio;
            // Send the existing DisplayName + Bio back unchanged; only
            // CountryCode actually changes on this call.
            var r = await _profileClient.SaveAsync(displayName, bio, countryCode, default);
            // Both a success flag and a country code in the reply are needed before the attempt is
            // recorded as done.
            if (r.Ok && !string.IsNullOrWhiteSpace(r.CountryCode))
            {
                SettingsService.SetSetting(doneKey, true);
            }
        }
        catch { /* never throws */ }
    }
    /// <summary>
    /// Best-effort two-letter ISO 3166-1 alpha-2 country code from the device.
    /// <see cref="RegionInfo.TwoLetterISORegionName"/> returns "IV" for the
    /// Invariant Culture, which fails our validity gate; we then fall through
    /// to the UI culture's region.
    /// </summary>
    private static string? DetectRegionCode()
    {
        string? code = null;
        try { code = RegionInfo.CurrentRegion?.TwoLetterISORegionName; } catch { }
        if (!IsValid(code))
        {
            try
            {
                var ci = CultureInfo.CurrentUICulture;
                if (ci is not null && !ci.IsNeutralCulture && !string.IsNullOrEmpty(ci.Name))
                {
                    // A neutral culture such as "en" has no region, so only specific cultures are
                    // passed to RegionInfo.
                    code = new RegionInfo(ci.Name).TwoLetterISORegionName; // e.g. en-US -> US
                }
            }
            catch { /* culture lookup / RegionInfo can throw; swallow */ }
        }
        return IsValid(code) ? code!.ToUpperInvariant() : null;
    }
    private static bool IsValid(string? code)
    {
        if (string.IsNullOrWhiteSpace(code) || code.Length != 2) return false;
        var up = code.ToUpperInvariant();
        // "IV" and "ZZ" are two letters long but are not usable country codes, so they are
        // rejected by name.
        if (up == "IV" || up == "ZZ") return false;
        return up[0] >= 'A' && up[0] <= 'Z' && up[1] >= 'A' && up[1] <= 'Z';
    }
}
