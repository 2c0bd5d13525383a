/*
 * Contract for the user's own status, with OwnStatusChanged, friends' presence through
 * FriendPresenceChanged, and GoOffline as a synchronous call.
 */
using EvmeRen.Models.Social;

namespace EvmeRen.Services.Social;

public interface IPresenceService
{
    PresenceStatus CurrentStatus { get; }
    event Action<PresenceStatus> OwnStatusChanged;
    event Action<string, string, DateTime?> FriendPresenceChanged;
    void Start();
    Task SetStatusAsync(PresenceStatus status, CancellationToken ct = default);
    void GoOffline();
}
