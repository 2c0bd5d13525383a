/*
 * Periodically asks a cloud endpoint to sync the signed-in user's PSN trophies and reports each
 * outcome as a result record. Start launches a background loop that waits a startup delay and then
 * calls SyncAsync once per interval until it is cancelled or the user is signed out. Each pass
 * posts an empty form with the bearer token from ServerAuthBridge, and a 401 allows one token
 * refresh followed by a single repeated pass. Failures come back as a result with Ok false and a
 * status string instead of an exception, and results parsed from a successful response are
 * appended to a debug log file.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Server
{
    /// <summary>
    /// Cloud-backed PSN trophy sync.
    ///
    /// <para>This client just runs a lightweight background loop calling the
    /// <c>psn-trophy-sync</c> action for the signed-in user. The client stores
    /// nothing — the cloud owns the data and settles credits.</para>
    /// </summary>
    public sealed class PsnTrophySyncClient
    {
        /// <summary>How often the cloud sync is requested.</summary>
        public static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(20);

        /// <summary>
        /// Wait before the first pass after Start; cancelling during this wait ends the loop
        /// without ever syncing.
        /// </summary>
        private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(45);

        private readonly ServerAuthBridge _auth;
        /// <summary>
        /// Replaced on every Start after the previous source is cancelled, so only the most
        /// recently started loop keeps running.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Shared by all instances; when the 60-second timeout expires, SyncAsync catches the
        /// exception and reports "error".
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(60),
        };

        /// <summary>
        /// The counters are zero whenever a pass fails before parsing or the response omits a
        /// field.
        /// </summary>
        public sealed record PsnTrophySyncResult(
            bool Ok,
            string Status,
            int TitlesBaselined,
            int TitlesDetailed,
            int NewTrophies,
            int PaidTrophies,
            long AwardedCr);

        public PsnTrophySyncClient(ServerAuthBridge auth) => _auth = auth;

        public void Start()
        {
            try
            {
                _cts?.Cancel();
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                // The task is discarded, and LoopAsync handles its own cancellation and sync
                // failures.
                _ = Task.Run(() => LoopAsync(ct), ct);
            }
            catch { }
        }

        public void Stop()
        {
            try { _cts?.Cancel(); } catch { }
        }

        private async Task LoopAsync(CancellationToken ct)
        {
            try { await Task.Delay(StartupDelay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            while (!ct.IsCancellationRequested)
            {
                // Checked before every pass, so signing out stops the loop for good and Start must
                // be called again after signing back in.
                if (!_auth.IsSignedIn) break; // no account to sync
                try { await SyncAsync(ct).ConfigureAwait(false); }
                catch { /* a failed pass always retries next interval */ }

                // If cancellation arrives during SyncAsync, that pass returns "error" and this
                // delay then throws at once, which exits the loop.
                try { await Task.Delay(SyncInterval, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Runs one cloud pass over the user's connected PSN accounts. Safe to call
        /// on demand.
        /// </summary>
        public Task<PsnTrophySyncResult> SyncAsync(CancellationToken ct = default)
            => SyncAsync(ct, retried: false);

        private async Task<PsnTrophySyncResult> SyncAsync(CancellationToken ct, bool retried)
        {
            var token = _auth.AccessToken;
            // Returns before any network call when there is no token.
            if (string.IsNullOrEmpty(token))
                return new PsnTrophySyncResult(false, "not_signed_in", 0, 0, 0, 0, 0);

            try
            {
                using var req = new HttpRequestMessage(
                    HttpMethod.Post, "https://cloud.example/api/actions/psn-trophy-sync")
                {
                    Content = new FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string>())
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                // Trace: if the first 401 is followed by a successful refresh, the pass repeats
                // with retried set to true, and a second 401 then returns "unauthorized". If the
                // refresh fails, "unauthorized" is returned straight away.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // After a successful refresh the whole pass is repeated once, so the retry reads
                    // the new AccessToken rather than reusing the old one.
                    if (!retried && await _auth.RefreshAsync(ct).ConfigureAwait(false))
                        return await SyncAsync(ct, retried: true).ConfigureAwait(false);
                    return new PsnTrophySyncResult(false, "unauthorized", 0, 0, 0, 0, 0);
                }

                if (!resp.IsSuccessStatusCode)
                    return new PsnTrophySyncResult(false, "error", 0, 0, 0, 0, 0);

                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var result = Parse(json);
                Log(result);
                return result;
            }
            catch
            {
                // Network errors, timeouts and cancellation all end up here, so cancelling an
                // on-demand call gives "error" rather than throwing.
                return new PsnTrophySyncResult(false, "error", 0, 0, 0, 0, 0);
            }
        }

        private static PsnTrophySyncResult Parse(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var r = doc.RootElement;
                // Only a JSON literal true counts as success; a "true" string or the number 1
                // gives false.
                bool ok = r.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                string status = r.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String
                    ? s.GetString() ?? string.Empty : string.Empty;
                return new PsnTrophySyncResult(
                    ok,
                    status,
                    ReadInt(r, "titlesBaselined"),
                    ReadInt(r, "titlesDetailed"),
                    ReadInt(r, "newTrophies"),
                    ReadInt(r, "paidTrophies"),
                    ReadLong(r, "awardedCr"));
            }
            catch { return new PsnTrophySyncResult(false, "error", 0, 0, 0, 0, 0); }
        }

        /// <summary>
        /// Missing or non-numeric values read as 0, as do values outside Int32, for example
        /// 3000000000.
        /// </summary>
        private static int ReadInt(JsonElement r, string name)
            => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

        private static long ReadLong(JsonElement r, string name)
            => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var i) ? i : 0;

        private static void Log(PsnTrophySyncResult r)
        {
            try
            {
                // Stamped with local time; a failed write is swallowed so it never changes the
                // returned result.
                DebugLog.WriteToDebugFiles("psn-trophy-sync.txt",
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] status={r.Status} baselined={r.TitlesBaselined} " +
                    $"detailed={r.TitlesDetailed} new={r.NewTrophies} paid={r.PaidTrophies} " +
                    $"cr={r.AwardedCr}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
