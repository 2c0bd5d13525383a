using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Models.Social;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Social;

/// <summary>
/// The default <see cref="IPresenceService"/>: sets this user's status on the server (starting from
/// the saved default), keeps it alive with a heartbeat, and passes friends' presence pushes on to
/// the friend list and to listeners.
/// </summary>
public sealed class PresenceService : IPresenceService
{
    /// <summary>How often a live status is confirmed to the server.</summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(60);

    private readonly ISocialApiClient _api;
    private readonly IFriendService _friends;
    private readonly PendingActionsApplier _applier;
    private readonly object _gate = new();
    private PresenceStatus _status = PresenceStatus.Offline;
    private System.Threading.Timer? _heartbeat;
    private bool _started;

    public PresenceService(ISocialApiClient api, IFriendService friends, PendingActionsApplier applier)
    {
        _api = api;
        _friends = friends;
        _applier = applier;
    }

    public PresenceStatus CurrentStatus { get { lock (_gate) return _status; } }

    public event Action<PresenceStatus>? OwnStatusChanged;
    public event Action<string, string, DateTime?>? FriendPresenceChanged;

    public void Start()
    {
        lock (_gate)
        {
            if (_started) return;
            _started = true;
        }
        _applier.PresenceUpdated += OnPresencePush;
        _ = SetStatusAsync(FromWire(SocialPreferences.DefaultPresence));
    }

    public async Task SetStatusAsync(PresenceStatus status, CancellationToken ct = default)
    {
        bool changed;
        lock (_gate)
        {
            changed = _status != status;
            _status = status;
            // Offline sends no heartbeat; every other status keeps the session alive.
            _heartbeat?.Dispose();
            _heartbeat = status == PresenceStatus.Offline ? null
                : new System.Threading.Timer(_ => _ = Beat(), null, HeartbeatInterval, HeartbeatInterval);
        }
        if (changed)
        {
            try { OwnStatusChanged?.Invoke(status); } catch { /* UI subscriber */ }
        }
        try
        {
            if (status == PresenceStatus.Offline) await _api.SendPresenceOfflineAsync(ct).ConfigureAwait(false);
            else await _api.SetPresenceAsync(ToWire(status), ct).ConfigureAwait(false);
        }
        catch { /* offline; the next heartbeat or change tries again */ }
    }

    public void GoOffline() => _ = SetStatusAsync(PresenceStatus.Offline);

    private async Task Beat()
    {
        try { await _api.SendPresenceHeartbeatAsync().ConfigureAwait(false); }
        catch { }
    }

    private void OnPresencePush(JsonElement payload)
    {
        try
        {
            if (payload.ValueKind != JsonValueKind.Object) return;
            var id = Str(payload, "publicId") ?? Str(payload, "fromPublicId");
            var presence = Str(payload, "presence") ?? Str(payload, "status");
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(presence)) return;
            DateTime? lastSeen = DateTime.TryParse(Str(payload, "lastSeenUtc"), null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var d) ? d : null;
            _friends.ApplyPresence(id, presence, lastSeen);
            try { FriendPresenceChanged?.Invoke(id, presence, lastSeen); } catch { /* UI subscriber */ }
        }
        catch { /* malformed push */ }
    }

    /// <summary>The server's names: online, away, invisible, offline.</summary>
    public static string ToWire(PresenceStatus status) => status.ToString().ToLowerInvariant();

    /// <summary>Unknown or missing names read as online, like the saved default.</summary>
    public static PresenceStatus FromWire(string? wire) => (wire ?? "").Trim().ToLowerInvariant() switch
    {
        "away" => PresenceStatus.Away,
        "invisible" => PresenceStatus.Invisible,
        "offline" => PresenceStatus.Offline,
        _ => PresenceStatus.Online,
    };

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
