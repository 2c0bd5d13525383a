/*
 * Applies a batch of server-pushed pending actions to the local account cache, raises one event
 * per action type for the rest of the app, then acknowledges the handled action ids to the server.
 * ApplyAsync walks the batch and routes each action through ApplyOne. ApplyOne changes the shared
 * L6DB2Cache snapshot, calls _cache.Update, and then raises the matching event. Only ids of
 * actions that finish without throwing are collected, and one form POST acks them all. Account
 * wipe actions are held back from the loop and acked with the rest, and only then acted on,
 * because the wipe restarts the process.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Controls;

namespace EvmeRen.Services.Server;

/// <summary>
/// Keeps no state between batches; the ack list and the deferred wipes are local to each ApplyAsync
/// call, and the cache snapshot and injected collaborators are what it shares with the rest of the
/// app.
/// </summary>
public sealed class PendingActionsApplier
{
    /// <summary>
    /// Supplies the bearer token for acks and is handed to the playtime sync call.
    /// </summary>
    private readonly ServerAuthBridge _auth;
    private readonly L6DB2Cache _cache;
    /// <summary>
    /// Optional; when null, config_updated skips the remote fetch and only raises ConfigChanged.
    /// </summary>
    private readonly RemoteConfigClient? _configClient;
    /// <summary>
    /// One static client is shared by every instance; each ack request gives up after 15 seconds or
    /// when the caller's token is cancelled.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public PendingActionsApplier(ServerAuthBridge auth, L6DB2Cache cache, RemoteConfigClient? configClient = null)
    {
        _auth = auth;
        _cache = cache;
        _configClient = configClient;
    }

    /// <summary>
    /// Most events below are raised synchronously from ApplyOne on the thread that called
    /// ApplyAsync, after any cache update for that action, and receive the raw payload element. A
    /// handler that throws there is caught by the batch loop, so that action stays off the ack
    /// list. ConfigChanged is raised later from RefreshConfigAsync, and AccountWiped from
    /// TriggerAccountWipe.
    /// </summary>
    public event Action<JsonElement>? ProgressionUpdated;
    public event Action<JsonElement>? EntitlementGranted;
    public event Action<JsonElement>? PrestigeUp;
    public event Action<JsonElement>? EntitlementRevoked;
    public event Action<JsonElement>? Banned;
    public event Action<JsonElement>? Suspended;
    public event Action<JsonElement>? Unsuspended;
    public event Action<JsonElement>? ProfileUpdated;
    public event Action<JsonElement>? PulsePriceAlert;
    public event Action<JsonElement>? Message;
    public event Action<JsonElement>? CatalogUpdated;
    public event Action<JsonElement>? UserSyncDocUpdated;
    public event Action<JsonElement>? ConfigChanged;
    public event Action<JsonElement>? HelpUpdated;
    public event Action<JsonElement>? RankUpdated;
    public event Action<JsonElement>? FriendRequestReceived;
    public event Action<JsonElement>? FriendAccepted;
    public event Action<JsonElement>? DiscordMessageReceived;
    public event Action<JsonElement>? FriendRemoved;
    public event Action<JsonElement>? PresenceUpdated;
    public event Action<JsonElement>? DirectMessageReceived;
    public event Action<JsonElement>? MessageRead;
    public event Action<JsonElement>? MessageDelivered;
    public event Action<JsonElement>? MessageReaction;
    public event Action<JsonElement>? MessageEdited;
    public event Action<JsonElement>? MessageUnsent;
    public event Action<JsonElement>? TypingReceived;
    public event Action<JsonElement>? GameInviteReceived;
    public event Action<JsonElement>? PartyInviteSent;
    public event Action<JsonElement>? PartyBusy;
    public event Action<JsonElement>? ProfileLikeReceived;
    public event Action<JsonElement>? ForceLoggedOut;
    public event Action<JsonElement>? EmailChanged;
    public event Action<JsonElement>? ForceReverify;
    public event Action<JsonElement>? AccountWiped;
    /// <summary>
    /// Carries no payload; raised only when a pro_update flips IsProActive from true to false, and
    /// exceptions from its handlers are swallowed.
    /// </summary>
    public event Action? ProDowngraded;
    public event Action<JsonElement>? DonationReceived;
    public event Action<JsonElement>? ProStipendGranted;
    public event Action<JsonElement>? AvatarDisabled;

    /// <summary>
    /// Actions are processed in enumeration order, so a later action sees the cache as earlier ones
    /// left it. Example: a batch with ids 7 (ban), 8 (account_wiped) and 9 (typing) applies 7 and
    /// 9, acks "7,9,8" in one request, then runs the wipe for 8.
    /// </summary>
    public async Task ApplyAsync(IEnumerable<PendingAction> actions, CancellationToken ct = default)
    {
        // Only ids of actions that finished without an exception land here; an action with a null
        // Id is applied but never acked.
        var ackIds = new List<long>();
        var wipeActions = new List<PendingAction>();
        foreach (var a in actions)
        {
            // The account wipe has to run LAST: it kills and relaunches the process,
            // which would orphan the rest of the batch. So it is deferred past every
            // other action in the same batch.
            if (a.Type == "account_wiped") { wipeActions.Add(a); continue; }
            try
            {
                // The stipend is written to the pending store before ApplyOne runs, so it is
                // recorded even if a ProStipendGranted handler throws; in that case the action is
                // left unacked.
                if (a.Type == "pro_stipend_granted")
                {
                    // Persist the owed stipend before anything can kill the process. The id is
                    // stable across SSE and poll delivery; without one, a timestamp id is used.
                    var owedId = a.Id.HasValue ? a.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                               : "sse:" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    await EvmeRen.Services.Career.PendingStipendStore.AddAsync(owedId);
                }
                // Types that match no case do nothing, so they are still acked when they carry an
                // id.
                ApplyOne(a.Type, a.Payload);
                if (a.Id.HasValue) ackIds.Add(a.Id.Value);
            }
            catch { /* skip malformed actions */ }
        }
        // The id of every wipe action is acked, but only the last wipe in the batch is acted on
        // below.
        foreach (var w in wipeActions) if (w.Id.HasValue) ackIds.Add(w.Id.Value);
        // Ack everything, wipe actions included, before the wipe relaunches the process.
        // A network failure is swallowed by AckAsync (the actions are redelivered on the
        // next poll); either way the deferred wipe still runs below.
        if (ackIds.Count > 0) await AckAsync(ackIds, ct);
        // ^1 picks the final deferred wipe; earlier wipes in the same batch are acked without
        // running.
        if (wipeActions.Count > 0) TriggerAccountWipe(wipeActions[^1]);
    }

    /// <summary>
    /// A wipe that the coordinator already reports as applied is logged and skipped, and
    /// AccountWiped is not raised for it. Otherwise the wipe is started and then the event is
    /// raised.
    /// </summary>
    private void TriggerAccountWipe(PendingAction a)
    {
        string? wipeId = ExtractWipeId(a.Payload);
        bool applied;
        // Any exception from the check counts as not applied, so the wipe goes ahead.
        try { applied = new EvmeRen.Services.Core.AccountWipeCoordinator().HasAppliedWipe(wipeId); }
        catch { applied = false; }
        try { DebugLog.WriteToDebugFiles("account-wipe-diag.txt", $"{DateTime.Now:HH:mm:ss.fff} [applier] account_wiped id={a.Id} wipeId={wipeId} alreadyApplied={applied}{Environment.NewLine}"); } catch { }
        if (applied) return;
        try
        {
            // With a WPF application present, BeginInvoke queues the wipe onto its dispatcher to
            // run later on the UI thread; without one, it runs inline on the calling thread.
            // Exceptions from either path are swallowed.
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d != null) d.BeginInvoke(new Action(() => { try { EvmeRen.Services.Core.AccountSignOutService.WipeLocalAccountAndRelaunch(wipeId); } catch { } }));
            else EvmeRen.Services.Core.AccountSignOutService.WipeLocalAccountAndRelaunch(wipeId);
        }
        catch { }
        // When the dispatcher path is taken, this event fires before the queued wipe has run. It
        // sits outside any try, so a handler exception reaches the caller of ApplyAsync after the
        // ack has already been sent.
        AccountWiped?.Invoke(a.Payload);
    }
    /// <summary>
    /// Accepts either an object payload or a JSON string that itself encodes an object, and returns
    /// wipeId only when that property is a string. Example: {"wipeId":"w1"} and the string
    /// "{\"wipeId\":\"w1\"}" both give "w1"; {"wipeId":5}, an empty string or unparsable text give
    /// null.
    /// </summary>
    private static string? ExtractWipeId(JsonElement payload)
    {
        try
        {
            if (payload.ValueKind == JsonValueKind.String)
            {
                var s = payload.GetString(); if (string.IsNullOrEmpty(s)) return null;
                // The parsed document is disposed when the block ends; GetString returns a new
                // string, so the result outlives it.
                using var d = JsonDocument.Parse(s);
                return d.RootElement.ValueKind == JsonValueKind.Object
                    && d.RootElement.TryGetProperty("wipeId", out var w) && w.ValueKind == JsonValueKind.String ? w.GetString() : null;
            }
            if (payload.ValueKind == JsonValueKind.Object)
                return payload.TryGetProperty("wipeId", out var wv) && wv.ValueKind == JsonValueKind.String ? wv.GetString() : null;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// A single action still goes through the full batch path, so it is acked, and an account_wiped
    /// action still triggers the wipe.
    /// </summary>
    public Task ApplyOneAsync(PendingAction action, CancellationToken ct = default)
        => ApplyAsync(new[] { action }, ct);

    /// <summary>
    /// current is the cache's snapshot object; most cases change it in place and hand it back
    /// through _cache.Update. When no snapshot is loaded, the cases skip the cache work but still
    /// raise their event.
    /// </summary>
    private void ApplyOne(string type, JsonElement payload)
    {
        var current = _cache.Current;
        switch (type)
        {
            case "progression_update":
                if (current != null)
                {
                    // A push older than the confirmed state is rejected outright.
                    long pushGs = payload.TryGetProperty("gs", out var pgs) ? pgs.GetInt64() : current.Gs;
                    int pushLevel = payload.TryGetProperty("level", out var plv) ? plv.GetInt32() : current.Level;
                    int pushPrestige = payload.TryGetProperty("prestige", out var ppr) ? ppr.GetInt32() : current.Prestige;
                    long pushVersion = payload.TryGetProperty("serverVersion", out var psv) ? psv.GetInt64() : 0L;
                    // A rejected push breaks out of the switch before ProgressionUpdated, so
                    // listeners never see it, yet the action is still acked.
                    if (_cache.IsStaleMoneyPush(pushGs, pushLevel, pushPrestige, pushVersion))
                    {
                        try { DebugLog.WriteToDebugFiles("stale-account-bar-diag.txt", $"{DateTime.Now:HH:mm:ss.fff} [progression_update] REJECTED stale push gs={pushGs} level={pushLevel} ver={pushVersion} (confirmed value is newer){Environment.NewLine}"); } catch { }
                        break;
                    }
                    // Apply partial: the payload may carry any subset of the progression fields.
                    if (payload.TryGetProperty("cr", out var cr)) current.Cr = cr.GetInt64();
                    if (payload.TryGetProperty("xp", out var xp)) current.Xp = xp.GetInt64();
                    if (payload.TryGetProperty("gs", out var gs)) current.Gs = gs.GetInt64();
                    if (payload.TryGetProperty("gsSeasonal", out var gsSeasonal)) current.GsSeasonal = gsSeasonal.GetInt64();
                    if (payload.TryGetProperty("level", out var level)) current.Level = level.GetInt32();
                    if (payload.TryGetProperty("prestige", out var p)) current.Prestige = p.GetInt32();
                    if (payload.TryGetProperty("xpTo55", out var xto55)) current.XpTo55 = xto55.GetInt64();
                    if (payload.TryGetProperty("prestigeXpBase", out var pxb)) current.PrestigeXpBase = pxb.GetInt64();
                    if (payload.TryGetProperty("prestigeTokens", out var pt)) current.PrestigeTokens = pt.GetInt64();
                    if (payload.TryGetProperty("serverVersion", out var sv)) current.ProgressionServerVersion = sv.GetInt64();
                    if (payload.TryGetProperty("remainingDailyCap", out var rc)) current.DailyCapRemainingToday = rc.GetInt64();
                    // Fresh leaderboard rank after this change.
                    if (payload.TryGetProperty("leaderboardScore", out var ls)) current.LeaderboardScore = ls.GetInt64();
                    // JSON null clears the rank and a number sets it; any other kind throws, and
                    // the action is left unacked.
                    if (payload.TryGetProperty("leaderboardRank", out var lr)) current.LeaderboardRank = lr.ValueKind == JsonValueKind.Null ? null : lr.GetInt64();
                    // Uses the same Update overload and arguments as rank_update; the other cases
                    // use the single-argument form.
                    _cache.Update(current, false, true);
                }
                ProgressionUpdated?.Invoke(payload);
                break;
            case "prestige_up":
                // Only raises the cached prestige; an older push never lowers it.
                {
                    // A missing prestige reads as 0, which neither changes the cache nor presents
                    // the overlay.
                    int newPrestige = payload.TryGetProperty("prestige", out var ppu) ? ppu.GetInt32() : 0;
                    long newTokens = payload.TryGetProperty("prestigeTokens", out var ptk) ? ptk.GetInt64() : 0L;
                    // Example: with cached prestige 3, the push {"prestige":4,"prestigeTokens":2}
                    // stores 4 and 2. A repeat of that push leaves the cache alone but still
                    // presents the overlay and raises PrestigeUp.
                    if (current != null && newPrestige > current.Prestige)
                    {
                        current.Prestige = newPrestige;
                        // A zero or missing token count keeps the cached tokens.
                        if (newTokens > 0) current.PrestigeTokens = newTokens;
                        _cache.Update(current);
                    }
                    // The overlay is presented whenever prestige is positive, whether or not the
                    // cache changed.
                    if (newPrestige > 0) PrestigeUpOverlay.Present(newPrestige, newTokens, null);
                    PrestigeUp?.Invoke(payload);
                }
                break;
            case "entitlement_grant":
                if (current != null && payload.TryGetProperty("itemKey", out var ig))
                {
                    var key = ig.GetString();
                    if (!string.IsNullOrEmpty(key))
                    {
                        // The key array is copied into a new list and a new array is assigned,
                        // rather than edited in place. Duplicates are skipped, so granting "x"
                        // twice leaves one "x".
                        var keys = new List<string>(current.EntitlementKeys);
                        if (!keys.Contains(key)) keys.Add(key);
                        current.EntitlementKeys = keys.ToArray();
                        _cache.Update(current);
                    }
                }
                EntitlementGranted?.Invoke(payload);
                break;
            case "entitlement_revoke":
                if (current != null && payload.TryGetProperty("itemKey", out var ir))
                {
                    var key = ir.GetString();
                    if (!string.IsNullOrEmpty(key))
                    {
                        var keys = new List<string>(current.EntitlementKeys);
                        // Remove drops only the first match; revoking a key that is absent still
                        // assigns an equal array and calls Update.
                        keys.Remove(key);
                        current.EntitlementKeys = keys.ToArray();
                        _cache.Update(current);
                    }
                }
                EntitlementRevoked?.Invoke(payload);
                break;
            case "pro_update":
                if (current != null)
                {
                    bool wasPro = current.IsProActive;
                    // Only JSON true turns Pro on; false, null or any other kind turns it off.
                    if (payload.TryGetProperty("isProActive", out var ia))
                        current.IsProActive = ia.ValueKind == JsonValueKind.True;
                    if (payload.TryGetProperty("proPlan", out var pp)) current.ProPlan = pp.ValueKind == JsonValueKind.String ? pp.GetString() : null;
                    if (payload.TryGetProperty("proUntilUtc", out var pu))
                        current.ProUntilUtc = pu.ValueKind == JsonValueKind.String && DateTime.TryParse(pu.GetString(), out var d)
                            ? d.ToUniversalTime() : (DateTime?)null;
                    // Unlike the fields above, these two flags reset to false whenever the payload
                    // leaves them out.
                    current.ProCancelAtPeriodEnd = payload.TryGetProperty("proCancelAtPeriodEnd", out var cp) && cp.ValueKind == JsonValueKind.True;
                    current.ProRefunded = payload.TryGetProperty("proRefunded", out var rf) && rf.ValueKind == JsonValueKind.True;
                    _cache.Update(current);
                    // Checked after the cache update, so handlers see the downgraded state. A
                    // pro_update that arrives with no snapshot raises no event at all.
                    if (wasPro && !current.IsProActive) { try { ProDowngraded?.Invoke(); } catch { } }
                }
                break;
            case "donation_received":
                // Latch the one-time donated flag in the cache (idempotent).
                if (current != null && !current.HasDonated)
                {
                    current.HasDonated = true;
                    _cache.Update(current);
                }
                DonationReceived?.Invoke(payload);
                break;
            // The stipend was already persisted in ApplyAsync; here only the event is raised.
            case "pro_stipend_granted":
                ProStipendGranted?.Invoke(payload);
                break;
            case "ban":
                if (current != null)
                {
                    current.Status = "banned";
                    // JSON null stores a null reason; a reason of any other non-string kind
                    // throws, and the action stays unacked.
                    if (payload.TryGetProperty("reason", out var r)) current.BanReason = r.GetString();
                    _cache.Update(current);
                }
                Banned?.Invoke(payload);
                break;
            case "suspend":
                if (current != null)
                {
                    current.Status = "suspended";
                    // A missing or unparsable untilUtc keeps whatever expiry was cached before.
                    if (payload.TryGetProperty("untilUtc", out var u) && u.ValueKind == JsonValueKind.String && DateTime.TryParse(u.GetString(), out var dt))
                    {
                        current.SuspendedUntilUtc = dt.ToUniversalTime();
                    }
                    _cache.Update(current);
                }
                Suspended?.Invoke(payload);
                break;
            case "unsuspend":
                if (current != null)
                {
                    current.Status = "active";
                    current.SuspendedUntilUtc = null;
                    _cache.Update(current);
                }
                Unsuspended?.Invoke(payload);
                break;
            // Clears both the ban reason and any suspension, and reports through the same
            // Unsuspended event as unsuspend.
            case "unban":
                if (current != null)
                {
                    current.Status = "active";
                    current.BanReason = null;
                    current.SuspendedUntilUtc = null;
                    _cache.Update(current);
                }
                Unsuspended?.Invoke(payload);
                break;
            case "profile_update":
                if (current != null)
                {
                    // username changes only when it is given as a string; a null leaves it
                    // untouched, unlike the three fields below.
                    if (payload.TryGetProperty("username", out var u) && u.ValueKind == JsonValueKind.String)
                        current.Username = u.GetString();
                    // An absent field leaves the cached value untouched; JSON null clears it.
                    if (payload.TryGetProperty("displayName", out var dn))
                        current.DisplayName = dn.ValueKind == JsonValueKind.Null ? null : dn.GetString();
                    if (payload.TryGetProperty("bio", out var bio))
                        current.Bio = bio.ValueKind == JsonValueKind.Null ? null : bio.GetString();
                    if (payload.TryGetProperty("countryCode", out var cc))
                        current.CountryCode = cc.ValueKind == JsonValueKind.Null ? null : cc.GetString();
                    if (payload.TryGetProperty("avatarPath", out var av) && av.ValueKind == JsonValueKind.String)
                    {
                        var newPath = av.GetString();
                        current.AvatarPath = newPath;
                        // Proactively download the new avatar so the UI updates even if the
                        // viewer isn't currently fetching. Fire-and-forget.
                        if (!string.IsNullOrEmpty(newPath) && current.UserId != 0)
                        {
                            // The returned task is discarded, so download failures do not affect
                            // this action or its ack.
                            _ = Services.Profile.AvatarUploadService.DownloadAndCacheAsync(newPath, current.UserId);
                        }
                    }
                    _cache.Update(current);
                }
                ProfileUpdated?.Invoke(payload);
                break;
            case "message":
                Message?.Invoke(payload);
                break;
            case "catalog_updated":
                CatalogUpdated?.Invoke(payload);
                break;
            case "pulse_price_alert":
                PulsePriceAlert?.Invoke(payload);
                break;
            case "config_updated":
                // Reflect the new config into the cache before notifying so the
                // handler sees it.
                _ = RefreshConfigAsync(payload);
                break;
            case "help_updated":
                HelpUpdated?.Invoke(payload);
                break;
            case "rank_update":
                // Live leaderboard rank and score only; stored as a rank update, not a money push.
                if (current != null)
                {
                    if (payload.TryGetProperty("leaderboardRank", out var lr))
                        current.LeaderboardRank = lr.ValueKind == JsonValueKind.Null ? null : lr.GetInt64();
                    if (payload.TryGetProperty("leaderboardScore", out var ls))
                        current.LeaderboardScore = ls.GetInt64();
                    _cache.Update(current, false, true);
                }
                RankUpdated?.Invoke(payload);
                break;
            case "friend_request":
                FriendRequestReceived?.Invoke(payload);
                break;
            case "friend_accept":
                FriendAccepted?.Invoke(payload);
                break;
            case "discord_message":
                DiscordMessageReceived?.Invoke(payload);
                break;
            case "friend_removed":
                FriendRemoved?.Invoke(payload);
                break;
            case "presence_update":
                PresenceUpdated?.Invoke(payload);
                break;
            case "direct_message":
                DirectMessageReceived?.Invoke(payload);
                break;
            case "message_read":
                MessageRead?.Invoke(payload);
                break;
            case "message_delivered":
                MessageDelivered?.Invoke(payload);
                break;
            case "message_reaction":
                MessageReaction?.Invoke(payload);
                break;
            case "message_edited":
                MessageEdited?.Invoke(payload);
                break;
            case "message_unsent":
                MessageUnsent?.Invoke(payload);
                break;
            case "typing":
                TypingReceived?.Invoke(payload);
                break;
            case "game_invite":
                GameInviteReceived?.Invoke(payload);
                break;
            case "party_invite_sent":
                PartyInviteSent?.Invoke(payload);
                break;
            case "party_busy":
                PartyBusy?.Invoke(payload);
                break;
            case "profile_like":
                ProfileLikeReceived?.Invoke(payload);
                break;
            // Both type names raise the same event.
            case "force_logout":
            case "session_revoke":
                ForceLoggedOut?.Invoke(payload);
                break;
            case "email_changed":
                EmailChanged?.Invoke(payload);
                break;
            // Both type names raise the same event.
            case "activation_force_reverify":
            case "force_reverify":
                ForceReverify?.Invoke(payload);
                break;
            case "avatar_disabled":
                // Clear the cached image and avatarPath so every place that shows an
                // avatar falls back to the default; AvatarDisabled stops refetching.
                if (current != null)
                {
                    current.AvatarDisabled = true;
                    current.AvatarPath = null;
                    // The local image cache is deleted only when the user id is known.
                    if (current.UserId != 0)
                        Services.Profile.AvatarUploadService.DeleteLocalCache(current.UserId);
                    _cache.Update(current);
                }
                AvatarDisabled?.Invoke(payload);
                break;
            // Only clears the flag; no event is raised and no avatar is fetched here.
            case "avatar_enabled":
                if (current != null)
                {
                    current.AvatarDisabled = false;
                    _cache.Update(current);
                }
                break;
            case "reporting_permission":
                // Only an explicit {"allowed": false} blocks reporting; anything
                // else (broken payload, unrecognized shape) stays permissive.
                {
                    bool canReport = true;
                    // Example: {"allowed":false} blocks reporting; {"allowed":"no"}, {} or a
                    // non-object payload leaves canReport true.
                    if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("allowed", out var ar))
                    {
                        if (ar.ValueKind == JsonValueKind.False) canReport = false;
                        else if (ar.ValueKind == JsonValueKind.True) canReport = true;
                    }
                    EvmeRen.Services.Social.ReportGate.Instance.SetCanReport(canReport);
                }
                break;
            case "leaderboard_hidden":
            case "leaderboard_unhidden":
                // Nothing to apply locally; accepted so the action gets acked.
                break;
            case "playtime_updated":
                // This call and the two sync calls below are not awaited; whatever they return is
                // discarded, and the action is acked straight away.
                RealtimeSyncCoordinator.PlaytimeUpdatedAsync(_auth);
                break;
            case "evmerentime_updated":
                // Nothing to apply locally.
                break;
            case "library_updated":
                RealtimeSyncCoordinator.LibraryUpdatedAsync();
                break;
            case "usergameprefs_updated":
                RealtimeSyncCoordinator.UserGamePrefsUpdatedAsync();
                break;
            case "usersync_updated":
                UserSyncDocUpdated?.Invoke(payload);
                break;
        }
    }

    /// <summary>
    /// A missing client, a failed fetch, a null result or a missing snapshot all leave the cached
    /// config as it was. ConfigChanged is raised in every case.
    /// </summary>
    private async Task RefreshConfigAsync(JsonElement payload)
    {
        try
        {
            if (_configClient != null)
            {
                var fresh = await _configClient.FetchAsync();
                var snap = _cache.Current;
                if (fresh != null && snap != null)
                {
                    snap.RemoteConfig = fresh.Values;
                    snap.RemoteConfigVersion = fresh.Version;
                    _cache.Update(snap);
                }
            }
        }
        catch { /* keep previous values */ }
        ConfigChanged?.Invoke(payload);
    }

    /// <summary>
    /// Without an access token nothing is sent, and the ids stay unacked. Example: ids [12, 15]
    /// post the form field ids=12,15 with bearer auth. Any exception, cancellation through ct
    /// included, is swallowed, and the response is disposed without its status being read.
    /// </summary>
    private async Task AckAsync(List<long> ids, CancellationToken ct)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return;
        try
        {
            var form = new Dictionary<string, string>
            {
                ["ids"] = string.Join(",", ids),
                ["appliedClientVersion"] = "client/phase6"
            };
            using var httpReq = new HttpRequestMessage(HttpMethod.Post, "https://service.example/api/actions/ack")
            {
                Content = new FormUrlEncodedContent(form)
            };
            httpReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(httpReq, ct);
        }
        catch { /* retried next poll */ }
    }

    /// <summary>
    /// Type defaults to an empty string, which matches no case in ApplyOne. A default Payload has
    /// kind Undefined, so a case that calls TryGetProperty on it throws, and that action stays off
    /// the ack list.
    /// </summary>
    public sealed class PendingAction
    {
        public long? Id { get; init; }
        public string Type { get; init; } = "";
        public JsonElement Payload { get; init; }
    }
}
