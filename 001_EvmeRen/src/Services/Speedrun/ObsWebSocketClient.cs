/*
 * Speaks the obs-websocket v5 protocol over one ClientWebSocket. ConnectAsync opens the socket,
 * starts a background receive loop and waits up to 8 seconds for the handshake that the loop
 * drives: a Hello message triggers SendIdentifyAsync, and an Identified message completes
 * _identified. SendRequestAsync registers a completion source in _pending under a numeric id,
 * sends the request, and waits for HandleMessage to match the response by requestId. Every send
 * goes through a one-slot semaphore so frames never interleave. Errors surface as false or null,
 * not as exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Speedrun
{
    /// <summary>
    /// Client WebSocket minimale per obs-websocket v5: Hello(op 0) → Identify(op 1) con auth
    /// SHA256(base64(SHA256(password+salt))+challenge) → Identified(op 2); request/response ok(op
    /// 6 → op 7). Usato dall'engine OBS per Start/Stop Record (il path è nella risposta).
    /// </summary>
    public sealed class ObsWebSocketClient : IDisposable
    {
        /// <summary>
        /// Maps requestId to the waiting caller; the requester removes its entry in finally, and
        /// DisconnectAsync completes any that remain with null.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement?>> _pending
            = new ConcurrentDictionary<string, TaskCompletionSource<JsonElement?>>();

        /// <summary>
        /// Serializes SendAsync calls, because ClientWebSocket allows only one send in progress at
        /// a time.
        /// </summary>
        private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);

        private ClientWebSocket? _ws;
        private CancellationTokenSource? _cts;
        private Task? _recvLoop;
        private string? _password;
        /// <summary>
        /// Completed with true by Identified, or with false by the timeout, a failed Identify send
        /// or the end of the receive loop; each connection attempt gets a new instance.
        /// </summary>
        private TaskCompletionSource<bool>? _identified;
        /// <summary>
        /// Incremented atomically so concurrent requests get distinct ids.
        /// </summary>
        private int _reqCounter;

        public bool IsConnected { get; private set; }

        public async Task<bool> ConnectAsync(string host, int port, string? password, CancellationToken ct = default)
        {
            // Any previous connection is torn down first, which also fails its pending requests
            // with null.
            await DisconnectAsync().ConfigureAwait(false);
            try
            {
                _password = password;
                // RunContinuationsAsynchronously keeps the awaiting ConnectAsync from running
                // inline on the receive-loop thread when HandleMessage completes it.
                _identified = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                _ws = new ClientWebSocket();
                var uri = new Uri($"ws://{host}:{port}");
                await _ws.ConnectAsync(uri, _cts.Token).ConfigureAwait(false);

                // The loop has to be running before the wait below, because the loop is what
                // answers Hello with Identify.
                _recvLoop = Task.Run(() => ReceiveLoopAsync(_cts.Token));

                // If no Identified arrives within 8 seconds, the timeout completes the handshake
                // with false; whichever TrySetResult runs first decides the result.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                using (timeout.Token.Register(() => _identified.TrySetResult(false)))
                {
                    bool ok = await _identified.Task.ConfigureAwait(false);
                    IsConnected = ok;
                    // A failed handshake does not leave an open socket behind.
                    if (!ok) await DisconnectAsync().ConfigureAwait(false);
                    return ok;
                }
            }
            catch
            {
                IsConnected = false;
                await DisconnectAsync().ConfigureAwait(false);
                return false;
            }
        }

        public async Task<bool> StartRecordAsync()
        {
            JsonElement? resp = await SendRequestAsync("StartRecord").ConfigureAwait(false);
            // A successful response becomes non-null even without responseData, so non-null means
            // OBS reported success.
            return resp != null;
        }

        public async Task<string?> StopRecordAsync()
        {
            JsonElement? resp = await SendRequestAsync("StopRecord").ConfigureAwait(false);
            // Reads outputPath from the StopRecord response data; a success without a string
            // outputPath also gives null, the same as a failure.
            if (resp != null && resp.Value.ValueKind == JsonValueKind.Object
                && resp.Value.TryGetProperty("outputPath", out JsonElement p)
                && p.ValueKind == JsonValueKind.String)
                return p.GetString();
            return null;
        }

        public async Task<bool> StartStreamAsync()
        {
            JsonElement? resp = await SendRequestAsync("StartStream").ConfigureAwait(false);
            return resp != null;
        }

        public async Task<bool> StopStreamAsync()
        {
            JsonElement? resp = await SendRequestAsync("StopStream").ConfigureAwait(false);
            return resp != null;
        }

        public async Task<bool> SetSceneAsync(string sceneName)
        {
            if (string.IsNullOrWhiteSpace(sceneName)) return false;
            // The anonymous object serializes as {"sceneName": ...} inside requestData.
            JsonElement? resp = await SendRequestAsync("SetCurrentProgramScene", new { sceneName }).ConfigureAwait(false);
            return resp != null;
        }

        public async Task<bool> SetStreamServiceSettingsAsync(string server, string key)
        {
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(key)) return false;
            // Sets a custom RTMP destination; both server and key must be non-blank, or nothing is
            // sent.
            object data = new
            {
                streamServiceType = "rtmp_custom",
                streamServiceSettings = new { server, key }
            };
            JsonElement? resp = await SendRequestAsync("SetStreamServiceSettings", data).ConfigureAwait(false);
            return resp != null;
        }

        public async Task<JsonElement?> SendRequestAsync(string requestType, object? requestData = null, int timeoutMs = 8000)
        {
            // Returns null at once instead of queueing when the socket is closed or identification
            // has not finished.
            if (_ws == null || _ws.State != WebSocketState.Open || !IsConnected)
                return null;

            string id = Interlocked.Increment(ref _reqCounter).ToString();
            var tcs = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending so that a fast response cannot arrive before its entry
            // exists.
            _pending[id] = tcs;

            try
            {
                var d = new Dictionary<string, object?>
                {
                    ["requestType"] = requestType,
                    ["requestId"] = id
                };
                if (requestData != null) d["requestData"] = requestData;
                await SendOpAsync(6, d).ConfigureAwait(false);

                // When the timeout expires (8000 ms by default), the wait completes with null, the
                // same result as a failed request.
                using (var timeout = new CancellationTokenSource(timeoutMs))
                using (timeout.Token.Register(() => tcs.TrySetResult(null)))
                {
                    JsonElement? resp = await tcs.Task.ConfigureAwait(false);
                    return resp;
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                // Removing the entry in finally keeps _pending from filling with timed-out
                // requests; HandleMessage ignores a late response for an id that was removed.
                _pending.TryRemove(id, out _);
            }
        }

        public async Task DisconnectAsync()
        {
            IsConnected = false;
            // Cancelling _cts ends the receive loop; CloseAsync below uses CancellationToken.None,
            // so this cancel does not affect it.
            try { _cts?.Cancel(); } catch { }
            try
            {
                if (_ws != null && _ws.State == WebSocketState.Open)
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
            try { _ws?.Dispose(); } catch { }
            _ws = null;

            // Every waiting request is released with null, so no caller has to wait for its own
            // timeout.
            foreach (var kv in _pending)
                kv.Value.TrySetResult(null);
            _pending.Clear();
        }

        private async Task ReceiveLoopAsync(CancellationToken ct)
        {
            // Chunks are gathered in sb until EndOfMessage, so messages larger than the 16 KB
            // buffer are put back together.
            var buf = new byte[16 * 1024];
            var sb = new StringBuilder();
            // Captures this connection's handshake source so the finally block only fails the
            // handshake it belongs to.
            TaskCompletionSource<bool>? identified = _identified;
            try
            {
                while (_ws != null && _ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    sb.Clear();
                    WebSocketReceiveResult res;
                    do
                    {
                        res = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false);
                        if (res.MessageType == WebSocketMessageType.Close) return;
                        sb.Append(Encoding.UTF8.GetString(buf, 0, res.Count));
                    }
                    while (!res.EndOfMessage);

                    // Messages are handled inline, one at a time, in arrival order.
                    HandleMessage(sb.ToString());
                }
            }
            catch
            {
                // socket chiuso o annullato
            }
            finally
            {
                // Whatever ends the loop (a close frame, an error or cancellation), its own pending
                // handshake fails, and the client is marked disconnected if no newer connection
                // has replaced this one.
                if (ReferenceEquals(identified, _identified))
                    IsConnected = false;
                identified?.TrySetResult(false);
            }
        }

        private void HandleMessage(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;
                if (!root.TryGetProperty("op", out JsonElement opEl)) return;
                // A non-numeric op makes GetInt32 throw; the catch below drops that message.
                int op = opEl.GetInt32();
                // A missing d leaves a default (Undefined) element, which every handler checks
                // before use.
                JsonElement d = root.TryGetProperty("d", out JsonElement dEl) ? dEl : default;

                switch (op)
                {
                    case 0: // Hello
                        // Not awaited, so the loop keeps receiving; SendIdentifyAsync reports its
                        // own failure through _identified.
                        _ = SendIdentifyAsync(d);
                        break;
                    case 2: // Identified
                        _identified?.TrySetResult(true);
                        break;
                    case 7: // RequestResponse
                        if (d.ValueKind == JsonValueKind.Object
                            && d.TryGetProperty("requestId", out JsonElement ridEl)
                            && ridEl.ValueKind == JsonValueKind.String
                            && _pending.TryGetValue(ridEl.GetString()!, out var tcs))
                        {
                            // Only requestStatus.result being true counts as success; for example
                            // {"requestStatus":{"result":false}} completes the caller with null.
                            bool ok = d.TryGetProperty("requestStatus", out JsonElement statusEl)
                                      && statusEl.TryGetProperty("result", out JsonElement resEl)
                                      && resEl.ValueKind == JsonValueKind.True;
                            // Clone is needed because doc is disposed when this method returns; a
                            // success without responseData gets an empty object, so the caller
                            // still sees non-null.
                            if (ok && d.TryGetProperty("responseData", out JsonElement respData))
                                tcs.TrySetResult(respData.Clone());
                            else if (ok)
                                tcs.TrySetResult(JsonDocument.Parse("{}").RootElement.Clone());
                            else
                                tcs.TrySetResult(null);
                        }
                        break;
                }
            }
            catch
            {
            }
        }

        private async Task SendIdentifyAsync(JsonElement hello)
        {
            try
            {
                object? authField = null;
                if (hello.ValueKind == JsonValueKind.Object
                    && hello.TryGetProperty("authentication", out JsonElement authEl)
                    && authEl.ValueKind == JsonValueKind.Object)
                {
                    // A missing challenge or salt is treated as an empty string.
                    string challenge = authEl.TryGetProperty("challenge", out JsonElement c) ? c.GetString() ?? "" : "";
                    string salt = authEl.TryGetProperty("salt", out JsonElement s) ? s.GetString() ?? "" : "";
                    // Authentication is only computed when Hello carries an authentication object;
                    // a null password is hashed as empty.
                    authField = ComputeAuth(_password ?? string.Empty, salt, challenge);
                }

                var identify = new Dictionary<string, object?>
                {
                    ["rpcVersion"] = 1,
                    ["eventSubscriptions"] = 0
                };
                if (authField != null)
                    identify["authentication"] = authField;

                await SendOpAsync(1, identify).ConfigureAwait(false);
            }
            catch
            {
                _identified?.TrySetResult(false);
            }
        }

        private async Task SendOpAsync(int op, object? data)
        {
            // When the socket is not open, the message is dropped without an error.
            if (_ws == null || _ws.State != WebSocketState.Open) return;
            var envelope = new Dictionary<string, object?>
            {
                ["op"] = op,
                ["d"] = data
            };
            // The message is serialized before taking the gate, so the gate is held only for the
            // send itself.
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(envelope);
            await _sendGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _sendGate.Release();
            }
        }

        private static string ComputeAuth(string password, string salt, string challenge)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // One SHA256 instance computes both hashes: first the secret from password and
                // salt, then the response from secret and challenge.
                string secret = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password + salt)));
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(secret + challenge)));
            }
        }

        public void Dispose()
        {
            try { DisconnectAsync(); } catch { }
            // The cancellation source and the send gate are disposed after disconnection has been
            // started.
            try { _cts?.Dispose(); } catch { }
            try { _sendGate.Dispose(); } catch { }
        }
    }
}
