/*
 * Keeps an in-memory snapshot of the inbox and reloads it through ISystemMessageClient on Start,
 * on every server push from PendingActionsApplier, and whenever CurrentLanguage changes. Reads
 * take _gate and return copies, while _refreshLock makes overlapping refresh triggers run one
 * after another. Mark-read calls update the server first and change the local copy only when the
 * server call succeeds. Changed fires after each successful update, and exceptions thrown by its
 * handlers are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Models.Messaging;

namespace EvmeRen.Services.Server;

/// <summary>Singleton, UI-agnostic cache + source of truth for the inbox. Refreshes on a
/// server push and a language change.</summary>
public sealed class SystemMessageService : ISystemMessageService
{
    private readonly ISystemMessageClient _client;
    private readonly PendingActionsApplier _applier;
    /// <summary>
    /// Guards _messages, which RefreshAsync replaces as a whole and the mark-read methods change
    /// item by item.
    /// </summary>
    private readonly object _gate = new();
    private List<SystemMessage> _messages = new();
    /// <summary>
    /// Lets one refresh run at a time; later callers wait without a timeout.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _refreshLock = new(1, 1);

    public SystemMessageService(ISystemMessageClient client, PendingActionsApplier applier)
    {
        _client = client;
        _applier = applier;
        // The push payload is ignored; every push triggers a full refresh.
        _applier.Message += OnServerMessagePush;
        EvmeRen.Helpers.Localization.LocalizationManager.Instance.PropertyChanged += (_, e) =>
        {
            // Fire-and-forget, so the language change handler doesn't wait for the fetch.
            if (e.PropertyName == "CurrentLanguage") _ = RefreshAsync();
        };
    }

    /// <summary>
    /// A new list is returned, but it holds the same message objects, so their Read flags can still
    /// change after the call.
    /// </summary>
    public IReadOnlyList<SystemMessage> Messages { get { lock (_gate) return _messages.ToList(); } }
    /// <summary>
    /// Counted from the local Read flags; the unread value returned by the server is not stored.
    /// </summary>
    public int Unread { get { lock (_gate) return _messages.Count(m => !m.Read); } }
    public event Action? Changed;

    /// <summary>Kick off an initial fetch (non-blocking).</summary>
    public void Start() => _ = RefreshAsync();

    private void OnServerMessagePush(System.Text.Json.JsonElement _payload) => _ = RefreshAsync();

    public async Task RefreshAsync()
    {
        await _refreshLock.WaitAsync();
        try
        {
            var result = await _client.GetAsync();
            // On failure the previous snapshot stays and Changed is not raised.
            if (result is null) return; // silent failure — keep last snapshot
            lock (_gate) _messages = result.Value.messages.ToList();
            try
            {
                // Warm the image cache for any remote images referenced in these messages.
                foreach (var m in result.Value.messages)
                    EvmeRen.Helpers.Imaging.MessageImageLoader.PrefetchFromHtml(m.Body);
            }
            catch { }
            // Raised outside _gate but while the refresh lock is still held.
            RaiseChanged();
        }
        finally { _refreshLock.Release(); }
    }

    public async Task MarkReadAsync(long id, string kind = "user")
    {
        if (string.IsNullOrWhiteSpace(kind)) kind = "user";
        // The server is updated first; if it fails, the local state stays as it was.
        var newUnread = await _client.MarkReadAsync(id, kind);
        if (newUnread is null) return;
        lock (_gate)
        {
            // Both id and kind must match; if no local message matches, Changed still fires.
            var m = _messages.FirstOrDefault(x => x.Id == id && x.Kind == kind);
            if (m != null) m.Read = true;
        }
        RaiseChanged();
    }

    public async Task MarkAllReadAsync()
    {
        var newUnread = await _client.MarkReadAsync(null);
        if (newUnread is null) return;
        bool mutated;
        // mutated is computed before flags are set, so Changed fires only when something was
        // actually unread.
        lock (_gate) { mutated = _messages.Any(m => !m.Read); foreach (var m in _messages) m.Read = true; }
        if (mutated) RaiseChanged();
    }

    /// <summary>
    /// A throwing subscriber can't break a refresh or a mark-read call.
    /// </summary>
    private void RaiseChanged() { try { Changed?.Invoke(); } catch { } }
}
