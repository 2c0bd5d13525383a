using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace EvmeRen.Services.Platform.Psn
{
    // What the linked PSN account is doing right now, polled from:
    //   GET .../userProfile/v1/internal/users/me/basicPresences?type=primary
    //   Authorization: Bearer <access token>
    //   200 -> { "basicPresence": { "availability": "availableToPlay",
    //            "primaryPlatformInfo": { "platform": "PS4", ... },
    //            "gameTitleInfoList": [ { "titleName", "npTitleId",
    //                                     "npTitleIconUrl", "launchPlatform" } ],
    //            "lastAvailableDate": "..." } }
    //
    // SCOPE: primary account only.
    //
    // PRIVACY: reads presence about the account itself with its own token.
    // Never writes.
    public sealed class PsnPresenceService : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15),
        };

        private const string PresenceUrl = "https://m.np.playstation.com/api/userProfile/v1/internal/users/me/basicPresences?type=primary";
        private const int PollSeconds = 30;
        private const int BackoffSeconds = 300;
        private const int FailuresBeforeBackoff = 3;
        private const int RepairRetrySeconds = 60;

        public sealed class PsnPresence
        {
            public bool IsOnline { get; init; }
            public bool IsPlaying => !string.IsNullOrWhiteSpace(NpTitleId) || !string.IsNullOrWhiteSpace(TitleName);
            public bool IsUnknown { get; init; }
            public string ConsolePlatform { get; init; } = string.Empty;
            public string TitleName { get; init; } = string.Empty;
            public string NpTitleId { get; init; } = string.Empty;
            public string IconUrl { get; init; } = string.Empty;
        }

        public event Action<PsnPresence> PresenceChanged;
        public event Action ReconnectRequired;

        private readonly Func<string> _tokenProvider;
        private readonly Func<CancellationToken, Task<TokenRenewalOutcome>> _tokenRepair;
        private System.Threading.CancellationTokenSource _cts;
        private int _consecutiveFailures;
        private bool _reconnectRaised;   // raise ReconnectRequired at most once per disconnect
        private bool _linkRevoked;       // sticky outcome: repair said the user is unlinked
        private PsnPresence _last;
        private DateTime _nextRepairUtc = DateTime.MinValue; // repair throttle: busy/endpoint ≠ revoked

        /// <summary>
        /// Stop sets _cts to null, so IsRunning is false right away even while the old loop is
        /// still finishing its current await.
        /// </summary>
        public bool IsRunning => _cts != null && !_cts.IsCancellationRequested;

        // tokenProvider returns the current access token (null/empty when the
        // transport is not connected — the loop then idles).
        // tokenRepair renews a rejected token.
        public PsnPresenceService(
            Func<string> tokenProvider,
            Func<CancellationToken, Task<TokenRenewalOutcome>> tokenRepair = null)
        {
            _tokenProvider = tokenProvider ?? (() => null);
            _tokenRepair = tokenRepair;
        }

        public void Start()
        {
            if (IsRunning) return;
            _cts = new System.Threading.CancellationTokenSource();
            var loopToken = _cts.Token;
            // Each loop captures its own token, so a Start after Stop runs a new loop while the
            // old one stops on its cancelled token.
            _ = Task.Run(() => LoopAsync(loopToken));
        }

        public void Stop()
        {
            try { _cts?.Cancel(); } catch { }
            _cts = null;
            // Clearing _last makes the first good poll after a restart always fire
            // PresenceChanged, even if the state is the same as before.
            _last = null; // a later start re-fires the first observation
            _consecutiveFailures = 0;
            _reconnectRaised = false;
            _linkRevoked = false;
            // A restart gets a fresh repair attempt.
            _nextRepairUtc = DateTime.MinValue;
        }

        private async Task LoopAsync(System.Threading.CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                int waitSeconds = PollSeconds;
                try
                {
                    var token = _tokenProvider();
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        // While disconnected, all state is reset so a reconnect behaves like a
                        // fresh start: immediate repair and a first event fired again.
                        _last = null;
                        _consecutiveFailures = 0;
                        _linkRevoked = false; // a fresh connection may resume repair
                        _nextRepairUtc = DateTime.MinValue; // a fresh connection repairs immediately
                    }
                    else
                    {
                        var (presence, authFailed) = await FetchAsync(token, ct).ConfigureAwait(false);
                        if (authFailed)
                        {
                            // Repair-first: renew the token in place. Only when the
                            // repair reports the user is unlinked do we fall back to
                            // the reconnect prompt.
                            var outcome = TokenRenewalOutcome.Deferred; // throttled → same as busy/endpoint-fail: retry
                            // While a repair is throttled or the link is marked revoked, the
                            // outcome stays Deferred, so polling goes on every RepairRetrySeconds
                            // without calling repair.
                            if (_tokenRepair != null && !_linkRevoked && DateTime.UtcNow >= _nextRepairUtc)
                            {
                                // Throttle repair to once every RepairRetrySeconds.
                                _nextRepairUtc = DateTime.UtcNow.AddSeconds(RepairRetrySeconds);
                                try
                                {
                                    outcome = await _tokenRepair(ct).ConfigureAwait(false);
                                }
                                catch
                                {
                                    outcome = TokenRenewalOutcome.TemporaryFailure;
                                }
                            }

                            if (outcome == TokenRenewalOutcome.Renewed)
                            {
                                // A valid token is available again. Poll promptly.
                                waitSeconds = PollSeconds;
                            }
                            else if (outcome == TokenRenewalOutcome.Revoked)
                            {
                                // Sony rejected our own refresh → the one true "relink" case.
                                _linkRevoked = true;
                                if (!_reconnectRaised)
                                {
                                    _reconnectRaised = true;
                                    try { ReconnectRequired?.Invoke(); } catch { }
                                }
                                // After a revocation, polling continues every 300 seconds. It only
                                // recovers through a successful poll or a reset caused by an empty
                                // token.
                                waitSeconds = BackoffSeconds; // stop polling a dead link
                            }
                            else
                            {
                                // Busy / throttled / endpoint-fail: not proof we're
                                // unlinked. Retry repair shortly.
                                waitSeconds = RepairRetrySeconds;
                            }
                        }
                        else if (presence == null)
                        {
                            // Transient (timeout/5xx/parse): back off after
                            // repeated failures.
                            _consecutiveFailures++;
                            // Example: the third failure in a row sets a 300-second wait; each
                            // later failure keeps it until a good poll resets the count.
                            if (_consecutiveFailures >= FailuresBeforeBackoff)
                                waitSeconds = BackoffSeconds;
                        }
                        else
                        {
                            _consecutiveFailures = 0;
                            _reconnectRaised = false; // recovered; allow a future prompt
                            _linkRevoked = false;     // fresh auth — clear the sticky repair outcome
                            _nextRepairUtc = DateTime.MinValue; // re-establish repair eagerness for the next poll
                            // Unchanged presence is not re-sent, so consumers see only
                            // transitions. Unknown presence is also delivered, and consumers must
                            // ignore it.
                            if (HasChanged(_last, presence))
                            {
                                _last = presence;
                                try { PresenceChanged?.Invoke(presence); } catch { }
                            }
                        }
                    }
                }
                catch { }

                // Stop cancels this delay; the catch then ends the loop instead of polling once
                // more.
                try { await Task.Delay(TimeSpan.FromSeconds(waitSeconds), ct).ConfigureAwait(false); }
                catch { break; } // Stop() while delaying
            }
        }

        // (presence, authFailed): 200 → parsed; 401/403 → authFailed;
        // non-success, unparseable or transport error → (null, false) (transient).
        private static async Task<(PsnPresence presence, bool authFailed)> FetchAsync(
            string token, System.Threading.CancellationToken ct)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, PresenceUrl);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
                // Only 401 and 403 count as auth failures here. Other statuses, such as 429 or
                // 5xx, are treated as transient.
                if (res.StatusCode == HttpStatusCode.Unauthorized ||
                    res.StatusCode == HttpStatusCode.Forbidden)
                    return (null, true);
                if (!res.IsSuccessStatusCode) return (null, false);
                var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return (Parse(body), false);
            }
            catch
            {
                return (null, false); // timeout / DNS / TLS — transient
            }
        }

        // Raw shape: { "basicPresence": { "availability": "availableToPlay",
        // "gameTitleInfoList": [ {titleName,npTitleId,npTitleIconUrl,launchPlatform} ],
        // "primaryPlatformInfo": {platform}, "lastAvailableDate": "..." } }
        // An empty or non-object body parses as null; a missing basicPresence
        // parses as IsUnknown so a consumer never mistakes it for "playing".
        private static PsnPresence Parse(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;

                if (!root.TryGetProperty("basicPresence", out var basic) ||
                    basic.ValueKind != JsonValueKind.Object)
                    return new PsnPresence { IsUnknown = true };

                var availability = ReadString(basic, "availability");
                var consolePlatform = string.Empty;
                if (basic.TryGetProperty("primaryPlatformInfo", out var pp) &&
                    pp.ValueKind == JsonValueKind.Object)
                    consolePlatform = ReadString(pp, "platform");

                var title = string.Empty;
                string npTitleId = string.Empty;
                var icon = string.Empty;
                if (basic.TryGetProperty("gameTitleInfoList", out var list) &&
                    list.ValueKind == JsonValueKind.Array)
                {
                    // Only the first object entry is used. launchPlatform fills the console
                    // platform only when primaryPlatformInfo did not supply it.
                    foreach (var entry in list.EnumerateArray())
                    {
                        if (entry.ValueKind != JsonValueKind.Object) continue;
                        npTitleId = ReadString(entry, "npTitleId");
                        title = ReadString(entry, "titleName");
                        icon = ReadString(entry, "npTitleIconUrl");
                        if (string.IsNullOrWhiteSpace(consolePlatform))
                            consolePlatform = ReadString(entry, "launchPlatform");
                        break;
                    }
                }

                // A presence object with no availability, no platform and no
                // title id carries nothing readable: unknown.
                var hasSignal = !string.IsNullOrWhiteSpace(availability)
                             || !string.IsNullOrWhiteSpace(consolePlatform)
                             || !string.IsNullOrWhiteSpace(npTitleId);
                // A title name alone is not counted as a signal, so a presence with only titleName
                // is reported as unknown.
                if (!hasSignal) return new PsnPresence { IsUnknown = true };

                return new PsnPresence
                {
                    IsOnline = string.Equals(availability, "availableToPlay", StringComparison.OrdinalIgnoreCase),
                    ConsolePlatform = consolePlatform,
                    TitleName = title,
                    NpTitleId = npTitleId,
                    IconUrl = icon,
                };
            }
            catch
            {
                return null;
            }
        }

        private static bool HasChanged(PsnPresence previous, PsnPresence current)
        {
            if (previous == null) return true;
            // IconUrl and ConsolePlatform are not compared, so a change in only those fields does
            // not raise an event.
            return previous.IsOnline != current.IsOnline
                || previous.IsUnknown != current.IsUnknown
                || !string.Equals(previous.NpTitleId, current.NpTitleId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(previous.TitleName, current.TitleName, StringComparison.Ordinal);
        }

        private static string ReadString(JsonElement obj, string name)
        {
            try
            {
                return obj.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String
                    ? prop.GetString() ?? string.Empty
                    : string.Empty;
            }
            catch { return string.Empty; }
        }

        public void Dispose() => Stop();
    }
}
