/*
 * Contract for a cached message list and unread count, refreshed and marked read asynchronously,
 * with Changed signalling updates.
 */
using EvmeRen.Models.Messaging;

namespace EvmeRen.Services.Server;

public interface ISystemMessageService
{
    IReadOnlyList<SystemMessage> Messages { get; }
    int Unread { get; }
    event Action Changed;
    void Start();
    Task RefreshAsync();
    Task MarkReadAsync(long id, string kind = "user");
    Task MarkAllReadAsync();
}
