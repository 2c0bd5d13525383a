using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Server
{
    /// <summary>
    /// Snoozes an inbound game invite: the receiver keeps the invite but mutes the "a game was
    /// shared" desktop popup. POST /api/invite/snooze.
    ///
    /// Fail-shut to a normal negative: returns false on any error so the caller keeps its
    /// local one-shot snooze and never silently drops a toast the server never acted on.
    /// </summary>
    public sealed class InviteSnoozeClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        private readonly ServerAuthBridge _auth;

        public InviteSnoozeClient(ServerAuthBridge auth)
        {
            _auth = auth;
        }

        /// <summary>
        /// POSTs the snooze. Handles the 401 → refresh → retry-once shape. Returns false on any
        /// failure, unauthenticated, or unauthorized-after-retry.
        /// </summary>
        public async Task<bool> SnoozeAsync(string publicId, CancellationToken ct = default)
        {
            try
            {
                // A blank id fails before any network call.
                if (string.IsNullOrWhiteSpace(publicId)) return false;

                var token = _auth.AccessToken;
                if (string.IsNullOrEmpty(token)) return false;

                var body = new Dictionary<string, string> { ["publicId"] = publicId.Trim() };

                var resp = await SendOnceAsync(token, body, ct).ConfigureAwait(false);
                // One refresh and retry on 401; the first response is disposed before the new one
                // replaces it.
                if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    resp.Dispose();
                    if (!await _auth.RefreshAsync(ct).ConfigureAwait(false)) return false;
                    var fresh = _auth.AccessToken;
                    if (string.IsNullOrEmpty(fresh)) return false;
                    resp = await SendOnceAsync(fresh, body, ct).ConfigureAwait(false);
                }

                // Null stands for a transport failure or timeout, reported as false like any other
                // failure.
                if (resp == null) return false;
                using (resp)
                {
                    return resp.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }

        private static async Task<HttpResponseMessage?> SendOnceAsync(string token, Dictionary<string, string> body, CancellationToken ct)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.example/api/invite/snooze")
                {
                    Content = new FormUrlEncodedContent(body),
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                return await Http.SendAsync(req, ct).ConfigureAwait(false);
            }
            catch { return null; }
        }
    }
}
