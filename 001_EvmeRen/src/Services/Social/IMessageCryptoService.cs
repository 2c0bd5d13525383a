/*
 * Contract that converts plaintext to wire content and back, both synchronously.
 */
namespace EvmeRen.Services.Social;

public interface IMessageCryptoService
{
    string PrepareOutbound(string plaintext);
    string DecodeInbound(string wireContent);
}
