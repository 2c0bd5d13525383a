/*
 * Keeps a Twitch IRC chat session alive over a WebSocket. Start normalizes the token, login and
 * channel, then runs RunLoopAsync on the thread pool. That loop connects, sends the capability,
 * PASS, NICK and JOIN lines, and passes the socket to ReadLoopAsync until it closes or fails,
 * reconnecting with doubling backoff. ReadLoopAsync turns frames into CRLF-ended lines for
 * HandleLineAsync, which answers PINGs, detects auth rejection, marks the session connected and
 * turns PRIVMSG lines into MessageReceived. Stop and SendAsync share _socket and _cts with the
 * loop and act on whatever session is current, and events fire on background threads.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Twitch chat over IRC-over-WebSocket (wss://irc-ws.chat.twitch.tv:443). Handles PING
/// keepalives, IRCv3 message tags and the "Login authentication failed" rejection for a
/// bad OAuth token, and receives and sends chat messages.
/// </summary>
public sealed class TwitchChatClient : ISpeedrunChatClient, IDisposable
{
    private const string Gateway = "wss://irc-ws.chat.twitch.tv:443";

    /// <summary>
    /// The arguments are author, the color tag (null when absent) and the message text.
    /// </summary>
    public event Action<string, string?, string>? MessageReceived;
    public event Action<bool>? ConnectionChanged;
    public event Action? AuthenticationFailed;
    public event Action? WaitingForBroadcast;
    public bool IsConnected { get; private set; }

    /// <summary>Twitch does not echo a client's own outgoing PRIVMSG back to it.</summary>
    public bool EchoesOwnMessages => false;

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;
    private volatile bool _disposed;
    /// <summary>
    /// Once set, no more reconnects happen until the next Start resets it.
    /// </summary>
    private volatile bool _authFailed;
    private string _token = string.Empty;
    private string _login = string.Empty;
    private string _channel = string.Empty;

    public void Start(string token, string login, string? channel = null)
    {
        // Stop runs first so a restart tears down any earlier loop and socket, even when the new
        // arguments are then rejected.
        Stop();
        if (_disposed) return;

        _token = (token ?? string.Empty).Trim();
        _login = (login ?? string.Empty).Trim().ToLowerInvariant();
        // With no channel given, the client joins the login's own channel: login " MyName " gives
        // "myname" and JOIN #myname.
        _channel = string.IsNullOrWhiteSpace(channel) ? _login : channel.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(_token) || string.IsNullOrEmpty(_login)) return;

        _authFailed = false;
        _cts = new CancellationTokenSource();
        // The loop captures its own token, so a later Stop or Start that replaces _cts still
        // cancels the right loop.
        var ct = _cts.Token;
        _ = Task.Run(() => RunLoopAsync(ct));
    }

    public void Stop()
    {
        // Cancel ends pending delays and awaits, while Abort unblocks a waiting ReceiveAsync. Each
        // step has its own try so one failure doesn't skip the other.
        try { _cts?.Cancel(); } catch { }
        try { _socket?.Abort(); } catch { }
        _socket = null;
        _cts = null;
        if (IsConnected)
        {
            IsConnected = false;
            try { ConnectionChanged?.Invoke(false); } catch { }
        }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        var backoffMs = 2000;

        while (!ct.IsCancellationRequested && !_authFailed && !_disposed)
        {
            try
            {
                using var ws = new ClientWebSocket();
                _socket = ws;
                await ws.ConnectAsync(new Uri(Gateway), ct).ConfigureAwait(false);

                await SendRawAsync(ws, "CAP REQ :twitch.tv/tags twitch.tv/commands", ct).ConfigureAwait(false);
                await SendRawAsync(ws, $"PASS oauth:{_token}", ct).ConfigureAwait(false);
                await SendRawAsync(ws, $"NICK {_login}", ct).ConfigureAwait(false);
                await SendRawAsync(ws, $"JOIN #{_channel}", ct).ConfigureAwait(false);

                // Backoff resets once the handshake lines are sent, before the server has accepted
                // them. Failures then wait 2000, 4000, 8000 and 16000 ms, then 30000 ms from then
                // on.
                backoffMs = 2000;
                await ReadLoopAsync(ws, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Reconnect with backoff.
            }
            finally
            {
                // Whatever ended the session, a disconnect is reported once.
                if (IsConnected)
                {
                    IsConnected = false;
                    try { ConnectionChanged?.Invoke(false); } catch { }
                }
            }

            if (ct.IsCancellationRequested || _authFailed || _disposed)
                break;
            try { await Task.Delay(backoffMs, ct).ConfigureAwait(false); } catch { break; }
            backoffMs = Math.Min(backoffMs * 2, 30000);
        }
    }

    private async Task ReadLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Messages larger than the buffer take several ReceiveAsync calls, which the inner loop
        // accumulates until EndOfMessage.
        var buffer = new byte[8192];
        var sb = new StringBuilder();

        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, ct).ConfigureAwait(false); } catch { }
                    return;
                }
                sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            } while (!result.EndOfMessage);

            var all = sb.ToString();
            // For "PING :x\r\n:a PRIV", "PING :x" is handled and ":a PRIV" stays in sb, to be
            // joined with the next message.
            while (true)
            {
                var idx = all.IndexOf("\r\n", StringComparison.Ordinal);
                if (idx < 0) break;
                var line = all.Substring(0, idx);
                all = all.Substring(idx + 2);
                await HandleLineAsync(ws, line, ct).ConfigureAwait(false);
            }

            sb.Clear();
            sb.Append(all);
        }
    }

    private async Task HandleLineAsync(ClientWebSocket ws, string line, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(line)) return;

        if (line.StartsWith("PING", StringComparison.Ordinal))
        {
            await SendRawAsync(ws, "PONG :tmi.twitch.tv", ct).ConfigureAwait(false);
            return;
        }

        // Setting the flag doesn't close the socket; the read loop continues until the server
        // closes, and then the run loop doesn't reconnect.
        if (line.IndexOf("Login authentication failed", StringComparison.OrdinalIgnoreCase) >= 0
            || line.IndexOf("Improperly formatted auth", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            _authFailed = true;
            try { AuthenticationFailed?.Invoke(); } catch { }
            return;
        }

        // 001 (RPL_WELCOME) or our own JOIN echo confirms the IRC session is live.
        if (!IsConnected &&
            (line.IndexOf(" 001 ", StringComparison.Ordinal) >= 0 ||
             line.IndexOf($" JOIN #{_channel}", StringComparison.OrdinalIgnoreCase) >= 0))
        {
            // The !IsConnected check means ConnectionChanged(true) fires once per session.
            IsConnected = true;
            try { ConnectionChanged?.Invoke(true); } catch { }
        }

        if (line.IndexOf(" PRIVMSG ", StringComparison.Ordinal) >= 0)
        {
            var parsed = ParsePrivmsg(line);
            // Lines with no author are dropped, but empty text is still delivered.
            if (!string.IsNullOrEmpty(parsed.Author) && parsed.Text is not null)
            {
                try { MessageReceived?.Invoke(parsed.Author, parsed.Color, parsed.Text); } catch { }
            }
        }
    }

    private static (string Author, string? Color, string? Text) ParsePrivmsg(string line)
    {
        string? color = null;
        string? displayName = null;
        var rest = line;

        if (line.StartsWith("@", StringComparison.Ordinal))
        {
            var sp = line.IndexOf(' ');
            if (sp < 0) return (string.Empty, null, null);
            var tags = line.Substring(1, sp - 1);
            rest = line.Substring(sp + 1);

            foreach (var part in tags.Split(';'))
            {
                var eq = part.IndexOf('=');
                // Parts with no '=' or with an empty key are skipped, and an empty value leaves
                // color or displayName null.
                if (eq <= 0) continue;
                var key = part.Substring(0, eq);
                var val = part.Substring(eq + 1);
                if (key == "color" && !string.IsNullOrEmpty(val)) color = val;
                else if (key == "display-name" && !string.IsNullOrEmpty(val)) displayName = val;
            }
        }

        var author = displayName ?? string.Empty;
        if (string.IsNullOrEmpty(author) && rest.StartsWith(":", StringComparison.Ordinal))
        {
            // ":nick!nick@nick.tmi.twitch.tv PRIVMSG #chan :text"
            var bang = rest.IndexOf('!');
            // When display-name is missing, the nick comes from the prefix; bang > 1 requires a
            // nick of at least one character.
            if (bang > 1) author = rest.Substring(1, bang - 1);
        }

        var pm = rest.IndexOf(" PRIVMSG ", StringComparison.Ordinal);
        if (pm < 0) return (author, color, null);
        var textStart = rest.IndexOf(" :", pm, StringComparison.Ordinal);
        var text = textStart >= 0 ? rest.Substring(textStart + 2) : string.Empty;
        return (author, color, text);
    }

    /// <summary>Sends a chat message over the live IRC session.</summary>
    public async Task<bool> SendAsync(string text)
    {
        // Taking a local copy means a Stop that nulls _socket mid-call doesn't affect this send.
        var ws = _socket;
        if (ws is null || ws.State != WebSocketState.Open || string.IsNullOrWhiteSpace(text))
            return false;
        // CR and LF become spaces so the text can't end the IRC line early and start a second
        // command.
        text = text.Replace("\r", " ").Replace("\n", " ").Trim();
        if (text.Length == 0) return false;

        try
        {
            // If _cts has already been cleared, the send runs without cancellation.
            await SendRawAsync(ws, $"PRIVMSG #{_channel} :{text}", _cts?.Token ?? CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static async Task SendRawAsync(ClientWebSocket ws, string line, CancellationToken ct)
    {
        // Each raw line gets the IRC CRLF terminator and goes out as one complete text frame.
        var bytes = Encoding.UTF8.GetBytes(line + "\r\n");
        await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before Stop so a running loop exits at its next check and any later
        // Start does nothing.
        _disposed = true;
        Stop();
    }
}
