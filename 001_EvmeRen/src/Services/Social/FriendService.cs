using System.Linq;
using System.Text.Json;
using EvmeRen.Models.Social;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Social;

/// <summary>
/// The default <see cref="IFriendService"/>: keeps the friend and block lists from the social API,
/// refreshes them after each change and on the server's friend pushes, and counts unread messages
/// per friend between refreshes.
/// </summary>
public sealed class FriendService : IFriendService
{
    private readonly ISocialApiClient _api;
    private readonly PendingActionsApplier _applier;
    private readonly object _gate = new();
    private List<FriendEntry> _friends = new();
    private List<BlockedUser> _blocked = new();
    private bool _started;

    public FriendService(ISocialApiClient api, PendingActionsApplier applier)
    {
        _api = api;
        _applier = applier;
    }

    public IReadOnlyList<FriendEntry> Friends { get { lock (_gate) return _friends.ToList(); } }
    public IReadOnlyList<BlockedUser> Blocked { get { lock (_gate) return _blocked.ToList(); } }

    /// <summary>Requests waiting on this user's answer.</summary>
    public int PendingRequestCount
    {
        get { lock (_gate) return _friends.Count(f => f.Status == "pending" && f.Direction == "incoming"); }
    }

    /// <summary>Unread messages across accepted friends.</summary>
    public int TotalUnread
    {
        get { lock (_gate) return _friends.Where(f => f.Status == "accepted").Sum(f => Math.Max(0, f.UnreadCount)); }
    }

    public event Action? FriendsChanged;
    public event Action<FriendEntry>? RequestReceived;

    /// <summary>Subscribes to the friend pushes once and loads the lists.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_started) return;
            _started = true;
        }
        _applier.FriendRequestReceived += OnFriendRequest;
        _applier.FriendAccepted += OnFriendPush;
        _applier.FriendRemoved += OnFriendPush;
        _ = RefreshAsync();
    }

    /// <summary>A failed read (signed out, offline) keeps the lists as they were.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        IReadOnlyList<FriendEntry>? friends;
        IReadOnlyList<BlockedUser>? blocked;
        try
        {
            friends = await _api.GetFriendsAsync(ct).ConfigureAwait(false);
            blocked = await _api.GetBlockedAsync(ct).ConfigureAwait(false);
        }
        catch { return; }
        if (friends is null) return;
        lock (_gate)
        {
            _friends = friends.Where(f => !string.IsNullOrEmpty(f.PublicId)).ToList();
            if (blocked is not null) _blocked = blocked.ToList();
        }
        RaiseChanged();
    }

    public FriendEntry? TryGet(string publicId)
    {
        if (string.IsNullOrEmpty(publicId)) return null;
        lock (_gate) return _friends.FirstOrDefault(f => Same(f.PublicId, publicId));
    }

    public Task<SocialActionResult> SendRequestAsync(string target, CancellationToken ct = default)
        => MutateAsync(() => _api.SendRequestAsync(target, ct), ct);
    public Task<SocialActionResult> AcceptAsync(string publicId, CancellationToken ct = default)
        => MutateAsync(() => _api.AcceptAsync(publicId, ct), ct);
    public Task<SocialActionResult> DeclineAsync(string publicId, CancellationToken ct = default)
        => MutateAsync(() => _api.DeclineAsync(publicId, ct), ct);
    public Task<SocialActionResult> CancelAsync(string publicId, CancellationToken ct = default)
        => MutateAsync(() => _api.CancelAsync(publicId, ct), ct);
    public Task<SocialActionResult> RemoveAsync(string publicId, CancellationToken ct = default)
        => MutateAsync(() => _api.RemoveAsync(publicId, ct), ct);
    public Task<SocialActionResult> BlockAsync(string publicId, CancellationToken ct = default)
        => MutateAsync(() => _api.BlockAsync(publicId, ct), ct);
    public Task<SocialActionResult> UnblockAsync(string publicId, CancellationToken ct = default)
        => MutateAsync(() => _api.UnblockAsync(publicId, ct), ct);

    public Task<IReadOnlyList<FriendSearchResult>> SearchAsync(string query, CancellationToken ct = default)
        => _api.SearchAsync(query, ct);

    /// <summary>Runs one change and reloads the lists when the server accepted it.</summary>
    private async Task<SocialActionResult> MutateAsync(Func<Task<SocialActionResult>> action, CancellationToken ct)
    {
        var result = await action().ConfigureAwait(false) ?? new SocialActionResult { Ok = false, Error = "network" };
        if (result.Ok) await RefreshAsync(ct).ConfigureAwait(false);
        return result;
    }

    public void ApplyPresence(string publicId, string presence, DateTime? lastSeenUtc)
    {
        if (string.IsNullOrEmpty(publicId) || string.IsNullOrEmpty(presence)) return;
        bool changed = false;
        lock (_gate)
        {
            var f = _friends.FirstOrDefault(x => Same(x.PublicId, publicId));
            if (f != null && (f.Presence != presence || (lastSeenUtc.HasValue && f.LastSeenUtc != lastSeenUtc)))
            {
                f.Presence = presence;
                if (lastSeenUtc.HasValue) f.LastSeenUtc = lastSeenUtc;
                changed = true;
            }
        }
        if (changed) RaiseChanged();
    }

    public void NoteIncomingMessage(string fromPublicId)
    {
        bool changed = false;
        lock (_gate)
        {
            var f = _friends.FirstOrDefault(x => Same(x.PublicId, fromPublicId));
            if (f != null) { f.UnreadCount++; changed = true; }
        }
        if (changed) RaiseChanged();
    }

    public void ClearUnread(string publicId)
    {
        bool changed = false;
        lock (_gate)
        {
            var f = _friends.FirstOrDefault(x => Same(x.PublicId, publicId));
            if (f != null && f.UnreadCount != 0) { f.UnreadCount = 0; changed = true; }
        }
        if (changed) RaiseChanged();
    }

    /// <summary>A new request: reload, then announce the requester's row.</summary>
    private async void OnFriendRequest(JsonElement payload)
    {
        try
        {
            var from = Str(payload, "fromPublicId") ?? Str(payload, "publicId") ?? "";
            await RefreshAsync().ConfigureAwait(false);
            var entry = TryGet(from) ?? new FriendEntry
            {
                PublicId = from,
                DisplayName = Str(payload, "fromDisplayName") ?? Str(payload, "displayName") ?? from,
                AvatarPath = Str(payload, "fromAvatarPath") ?? Str(payload, "avatarPath"),
                Status = "pending",
                Direction = "incoming",
            };
            if (string.IsNullOrEmpty(entry.PublicId)) return;
            try { RequestReceived?.Invoke(entry); } catch { /* a toast must not break the push */ }
        }
        catch { /* malformed push */ }
    }

    private void OnFriendPush(JsonElement payload) => _ = RefreshAsync();

    private void RaiseChanged()
    {
        try { FriendsChanged?.Invoke(); } catch { /* UI subscriber */ }
    }

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
