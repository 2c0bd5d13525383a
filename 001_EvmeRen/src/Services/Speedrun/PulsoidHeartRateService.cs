/*
 * Streams live heart-rate readings from Pulsoid. StartAsync cancels any earlier session and runs
 * RunLoopAsync on the thread pool. Each pass of the loop checks the token over HTTP, opens the
 * real-time WebSocket and passes every complete message to HandleFrame, which parses the BPM,
 * updates CurrentBpm and raises HeartRateChanged. SetState raises StateChanged only when the state
 * actually changes. _lock guards the session fields, so a finishing loop clears them only if no
 * newer session has replaced it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun
{
    /// <summary>
    /// Client del Pulsoid WebSocket real-time. Ascolta `wss://dev.pulsoid.net/api/v1/data/real_time`
    /// e sputa BPM via `HeartRateChanged` + stato connessione via `StateChanged`.
    ///
    ///   token rifiutato da /validate (401/403) → Off, niente retry
    ///   disconnessione o errore di connect     → Reconnecting + backoff esponenziale (cap 30s) + jitter
    ///   dopo una sessione connessa             → il backoff riparte da 1s
    ///   JSON parse più robusto                 → supporta heart_rate int o string ("70")
    /// </summary>
    public sealed class PulsoidHeartRateService : IDisposable
    {
        private const string ValidateUrl = "https://dev.pulsoid.net/api/v1/token/validate";
        /// <summary>
        /// The token is added as a query parameter and escaped at connect time.
        /// </summary>
        private const string RealTimeWsUrl = "wss://dev.pulsoid.net/api/v1/data/real_time?access_token=";

        /// <summary>
        /// One static HttpClient shared by all instances for token checks.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();

        /// <summary>
        /// Unknown covers network errors, timeouts and any non-success status other than 401/403;
        /// the loop retries on it.
        /// </summary>
        private enum TokenCheck { Valid, Invalid, Unknown }

        private readonly object _lock = new object();
        private CancellationTokenSource? _cts;
        private Task? _loop;
        private ClientWebSocket? _ws;
        /// <summary>
        /// Starts as Off; SetState compares against it to suppress repeated notifications.
        /// </summary>
        private HeartRateState _lastState = HeartRateState.Off;

        /// <summary>
        /// Both events are raised on the loop's thread-pool thread; StateChanged is also raised
        /// from the thread that calls Stop.
        /// </summary>
        public event Action<int>? HeartRateChanged;
        public event Action<HeartRateState>? StateChanged;

        public int? CurrentBpm { get; private set; }
        public HeartRateState State => _lastState;

        public async Task<bool> ValidateTokenAsync(string token, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(token)) return false;
            try
            {
                // The token is trimmed before checking, the same as in StartAsync.
                TokenCheck result = await CheckTokenAsync(token.Trim(), ct).ConfigureAwait(false);
                // Unknown, for example when the network is down, gives false just as Invalid does.
                return result == TokenCheck.Valid;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch
            {
                return false;
            }
        }

        public Task StartAsync(string token)
        {
            // Cancels any running session first; a blank token then leaves the service Off.
            Stop();
            if (string.IsNullOrWhiteSpace(token)) return Task.CompletedTask;

            var cts = new CancellationTokenSource();
            string trimmed = token.Trim();

            lock (_lock)
            {
                _cts = cts;
                // The loop gets its own cts so its finally block can tell whether it is still the
                // current session.
                _loop = Task.Run(() => RunLoopAsync(trimmed, cts));
            }
            // Returns at once; connection progress is reported only through StateChanged.
            return Task.CompletedTask;
        }

        public void Stop()
        {
            CancellationTokenSource? cts;
            lock (_lock)
            {
                cts = _cts;
                _cts = null;
                _loop = null;
            }

            // Cancel runs outside the lock; the loop disposes cts itself when it exits.
            try { cts?.Cancel(); } catch { }
            // CurrentBpm is cleared and Off is raised straight away, without waiting for the loop
            // to finish.
            CurrentBpm = null;
            SetState(HeartRateState.Off);
        }

        private async Task RunLoopAsync(string token, CancellationTokenSource cts)
        {
            CancellationToken ct = cts.Token;
            // Counts consecutive failed connects and drives the backoff.
            int attempt = 0;

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    SetState(HeartRateState.Connecting);

                    TokenCheck check;
                    // The token is checked on every pass, reconnects included; transport errors
                    // become Unknown and do not stop the loop.
                    try { check = await CheckTokenAsync(token, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    catch { check = TokenCheck.Unknown; }

                    // Only an explicit 401/403 ends the loop without a retry.
                    if (check == TokenCheck.Invalid)
                    {
                        SetState(HeartRateState.Off);
                        break;
                    }

                    bool connected = false;
                    ClientWebSocket ws = new ClientWebSocket();
                    lock (_lock) { _ws = ws; }

                    try
                    {
                        string encoded = Uri.EscapeDataString(token);
                        var uri = new Uri(RealTimeWsUrl + encoded);
                        await ws.ConnectAsync(uri, ct).ConfigureAwait(false);
                        connected = true;
                        // A successful connect resets the failure count.
                        attempt = 0;
                        // Stays here for the whole session and returns when the server closes;
                        // socket errors go to the catch below.
                        await ReceiveLoopAsync(ws, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { }
                    catch { }
                    finally
                    {
                        // Each pass disposes its own socket and clears _ws only if _ws still
                        // points to that socket.
                        try { ws.Dispose(); } catch { }
                        lock (_lock)
                        {
                            if (ReferenceEquals(_ws, ws)) _ws = null;
                        }
                    }

                    if (ct.IsCancellationRequested) break;

                    SetState(HeartRateState.Reconnecting);

                    // Dopo una sessione connessa il backoff riparte dal primo gradino (1s).
                    attempt = connected ? 1 : attempt + 1;
                    // For example, three failed connects in a row give attempts 1, 2, 3 and waits
                    // of about 1s, 2s and 4s; after a session that connected, the wait goes back
                    // to about 1s.
                    try { await Task.Delay(BackoffMs(attempt), ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
            catch
            {
            }
            finally
            {
                // Off is set here only on cancellation; when the loop stopped on an invalid token,
                // the state is already Off.
                if (ct.IsCancellationRequested) SetState(HeartRateState.Off);
                lock (_lock)
                {
                    // A loop that a newer StartAsync has replaced leaves the newer session's
                    // fields alone.
                    if (ReferenceEquals(_cts, cts))
                    {
                        _cts = null;
                        _loop = null;
                    }
                }
                // The loop owns its cts and disposes it; Stop only cancels it.
                try { cts.Dispose(); } catch { }
            }
        }

        private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
        {
            // Chunks are gathered until EndOfMessage, so messages larger than 8 KB are put back
            // together.
            var buf = new byte[8 * 1024];
            var sb = new StringBuilder();
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                sb.Clear();
                WebSocketReceiveResult res;
                do
                {
                    res = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false);
                    if (res.MessageType == WebSocketMessageType.Close) return;
                    sb.Append(Encoding.UTF8.GetString(buf, 0, res.Count));
                } while (!res.EndOfMessage);

                HandleFrame(sb.ToString());
            }
        }

        private void HandleFrame(string json)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;
                // Expects a shape like {"data":{"heart_rate":70}}; any other shape is ignored
                // without an error.
                if (root.ValueKind != JsonValueKind.Object) return;
                if (!root.TryGetProperty("data", out JsonElement data)) return;
                if (data.ValueKind != JsonValueKind.Object) return;
                if (!data.TryGetProperty("heart_rate", out JsonElement hrEl)) return;

                // heart_rate può venire come number o come string ("70"): gestiamo entrambi.
                int bpm;
                if (hrEl.ValueKind == JsonValueKind.Number)
                {
                    // A non-integer number is rounded with Math.Round's default banker's rounding:
                    // 72.6 gives 73, and 72.5 gives 72.
                    if (!hrEl.TryGetInt32(out bpm))
                    {
                        if (hrEl.TryGetDouble(out double d)) bpm = (int)Math.Round(d);
                        else return;
                    }
                }
                else if (hrEl.ValueKind == JsonValueKind.String && int.TryParse(hrEl.GetString(), out int s2))
                {
                    bpm = s2;
                }
                else return;

                // Zero or negative readings are dropped without any change of state.
                if (bpm <= 0) return;

                // Connected is reported on the first valid reading, not when the socket opens, so
                // a socket that sends no data stays Connecting.
                if (_lastState != HeartRateState.Connected) SetState(HeartRateState.Connected);
                CurrentBpm = bpm;
                // Handler exceptions are swallowed so they cannot end the receive loop.
                try { HeartRateChanged?.Invoke(bpm); } catch { }
            }
            catch
            {
            }
        }

        private static async Task<TokenCheck> CheckTokenAsync(string token, CancellationToken ct)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, ValidateUrl);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Validation is capped at 10 seconds and still follows the caller's token.
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                using HttpResponseMessage resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                    return TokenCheck.Invalid;
                if (resp.IsSuccessStatusCode) return TokenCheck.Valid;
                return TokenCheck.Unknown;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's cancellation is rethrown; the 10-second timeout also throws
                // OperationCanceledException, but the filter skips it, so it becomes Unknown.
                throw;
            }
            catch
            {
                return TokenCheck.Unknown;
            }
        }

        // Backoff esponenziale 1s, 2s, 4s, ... con cap a 30s + jitter fino a 500ms.
        private static int BackoffMs(int attempt)
        {
            // For example, attempt 1 gives shift 0 and 1000 ms, and attempt 5 gives 16000 ms;
            // attempt 6 gives 32000, capped to 30000. The shift stops at 6, so attempt 7 and
            // higher stay at 30000, and the jitter adds 0 to 499 ms.
            int shift = Math.Min(Math.Max(attempt - 1, 0), 6);
            long delay = 1000L << shift;
            int capped = (int)Math.Min(delay, 30000L);
            return capped + Random.Shared.Next(0, 500);
        }

        private void SetState(HeartRateState state)
        {
            // Repeated states are suppressed; for example, Stop followed by the loop's finally
            // sets Off twice but raises only one event.
            if (_lastState == state) return;
            _lastState = state;
            try { StateChanged?.Invoke(state); } catch { }
        }

        public void Dispose()
        {
            // Same as Stop; the shared static HttpClient is left open.
            Stop();
        }
    }
}
