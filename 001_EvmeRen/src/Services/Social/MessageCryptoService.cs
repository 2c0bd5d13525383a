namespace EvmeRen.Services.Social;

/// <summary>
/// Turns message text into the content sent to the server and back. The program has no key
/// exchange between accounts (no call publishes or fetches a key), and the server searches and
/// unfurls message content, so the wire content is the text itself: outbound text goes out as
/// written and inbound content is shown as received. A null becomes an empty string either way.
/// </summary>
public sealed class MessageCryptoService : IMessageCryptoService
{
    public string PrepareOutbound(string plaintext) => plaintext ?? string.Empty;

    public string DecodeInbound(string wireContent) => wireContent ?? string.Empty;
}
