/*
 * Disposable chat connection contract. Events report messages, connection changes, authentication
 * failure and waiting, and SendAsync reports success as a bool.
 */
namespace EvmeRen.Services.Speedrun;

public interface ISpeedrunChatClient : IDisposable
{
    event Action<string, string, string> MessageReceived;
    event Action<bool> ConnectionChanged;
    event Action AuthenticationFailed;
    event Action WaitingForBroadcast;
    bool IsConnected { get; }
    bool EchoesOwnMessages { get; }
    void Stop();
    Task<bool> SendAsync(string text);
}
