/*
 * Subscribes to the messaging service's reaction, edit, unsend and typing events for its whole
 * lifetime. Each push goes to whatever conversation the supplied delegate returns at that moment.
 * The delegate is called again on every event, so switching threads needs no resubscription, and a
 * null result drops the push. Dispose detaches all four handlers once; later calls do nothing.
 */
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Forwards real-time relay pushes (reactions, edits, unsends, typing) to the
/// currently open DM thread only.
/// </summary>
public sealed class MessageActionPushRouter : IDisposable
{
    private readonly IMessagingService _messaging;
    /// <summary>
    /// This is evaluated on each push rather than captured once, so the target is whichever thread
    /// is open when the event fires.
    /// </summary>
    private readonly Func<ConversationViewModel?> _openThread;
    private bool _disposed;

    public MessageActionPushRouter(
        IMessagingService messaging,
        Func<ConversationViewModel?> openThread)
    {
        _messaging = messaging ?? throw new ArgumentNullException(nameof(messaging));
        _openThread = openThread ?? throw new ArgumentNullException(nameof(openThread));
        _messaging.ReactionUpdated += OnReaction;
        _messaging.MessageEdited += OnEdited;
        _messaging.MessageUnsent += OnUnsent;
        _messaging.TypingReceived += OnTyping;
    }

    private void OnReaction(long conversationId, long messageId, IReadOnlyList<MessageReactionEntry> reactions)
    {
        // The conversation and message ids are passed on unchanged; matching them against the open
        // thread is left to the view model. Exceptions are swallowed so they never propagate back
        // into the event raise.
        try { _openThread()?.ApplyReactionUpdate(conversationId, messageId, reactions); }
        catch { /* best-effort UI */ }
    }

    private void OnEdited(long conversationId, long messageId, string content, DateTime editedUtc, int editCount)
    {
        try { _openThread()?.ApplyEditedPush(conversationId, messageId, content, editedUtc, editCount); }
        catch { /* best-effort UI */ }
    }

    private void OnUnsent(long conversationId, long messageId, DateTime unsentUtc)
    {
        try { _openThread()?.ApplyUnsentPush(conversationId, messageId, unsentUtc); }
        catch { /* best-effort UI */ }
    }

    private void OnTyping(string fromPublicId, long conversationId)
    {
        try { _openThread()?.ApplyTypingPush(fromPublicId); }
        catch { /* best-effort UI */ }
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls harmless.
        if (_disposed) return;
        _disposed = true;
        try
        {
            _messaging.ReactionUpdated -= OnReaction;
            _messaging.MessageEdited -= OnEdited;
            _messaging.MessageUnsent -= OnUnsent;
            _messaging.TypingReceived -= OnTyping;
        }
        catch { /* best-effort */ }
    }
}
