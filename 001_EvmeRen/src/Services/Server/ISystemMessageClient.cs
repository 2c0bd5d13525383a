/*
 * Contract for fetching messages with an unread count and for marking them read. Both calls return
 * nullable results, so callers must handle a missing answer.
 */
using EvmeRen.Models.Messaging;

namespace EvmeRen.Services.Server;

public interface ISystemMessageClient
{
    Task<(IReadOnlyList<SystemMessage> messages, int unread)?> GetAsync(CancellationToken ct = default);
    Task<int?> MarkReadAsync(long? id, string kind = "user", CancellationToken ct = default);
}
