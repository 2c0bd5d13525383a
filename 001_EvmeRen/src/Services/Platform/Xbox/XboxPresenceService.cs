using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace EvmeRen.Services.Platform.Xbox
{
    // What the linked Xbox account is doing right now, polled from:
    //   GET https://userpresence.xboxlive.com/users/me?level=all
    //   Authorization: XBL3.0 x=<uhs>;<xsts>   x-xbl-contract-version: 3
    //   200 -> { "state": "Online", "devices": [ { "type": "XboxSeriesX",
    //            "titles": [ { "id", "name", "placement": "Full", "state": "Active" } ] } ] }
    //
    // Mirrors PsnPresenceService: a 30 s poll, only transitions are raised, 401/403 asks the
    // token repair first and raises ReconnectRequired once when the link is revoked.
    public sealed class XboxPresenceService : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private const string PresenceUrl = "https://userpresence.xboxlive.com/users/me?level=all";
        private const int PollSeconds = 30;
        private const int BackoffSeconds = 300;
        private const int FailuresBeforeBackoff = 3;
        private const int RepairRetrySeconds = 60;

        /// <summary>Dashboard and shell titles; being on them is being online, not playing.</summary>
        private static readonly HashSet<string> ShellTitleNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "Home", "Xbox App", "Xbox", "Online", "Xbox 360 Dashboard", "Xbox Dashboard",
        };

        public sealed class XboxPresence
        {
            public bool IsOnline { get; init; }
            public bool IsPlaying => !string.IsNullOrWhiteSpace(TitleId) || !string.IsNullOrWhiteSpace(TitleName);
            public bool IsUnknown { get; init; }
            public string ConsolePlatform { get; init; } = string.Empty;
            public string TitleName { get; init; } = string.Empty;
            public string TitleId { get; init; } = string.Empty;
        }

        public event Action<XboxPresence>? PresenceChanged;
        public event Action? ReconnectRequired;

        private readonly Func<(string? Uhs, string? Xsts)> _authProvider;
        private readonly Func<CancellationToken, Task<TokenRenewalOutcome>>? _tokenRepair;
        private CancellationTokenSource? _cts;
        private int _consecutiveFailures;
        private bool _reconnectRaised;
        private bool _linkRevoked;
        private XboxPresence? _last;
        private DateTime _nextRepairUtc = DateTime.MinValue;

        public bool IsRunning => _cts != null && !_cts.IsCancellationRequested;

        public XboxPresenceService(
            Func<(string?, string?)> authProvider,
            Func<CancellationToken, Task<TokenRenewalOutcome>>? tokenRepair = null)
        {
            _authProvider = authProvider ?? (() => (null, null));
            _tokenRepair = tokenRepair;
        }

        public void Start()
        {
            if (IsRunning) return;
            _cts = new CancellationTokenSource();
            var loopToken = _cts.Token;
            _ = Task.Run(() => LoopAsync(loopToken));
        }

        public void Stop()
        {
            try { _cts?.Cancel(); } catch { }
            _cts = null;
            _last = null;
            _consecutiveFailures = 0;
            _reconnectRaised = false;
            _linkRevoked = false;
            _nextRepairUtc = DateTime.MinValue;
        }

        private async Task LoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                int waitSeconds = PollSeconds;
                try
                {
                    var (uhs, xsts) = _authProvider();
                    if (string.IsNullOrWhiteSpace(uhs) || string.IsNullOrWhiteSpace(xsts))
                    {
                        // Not connected: reset so a reconnect behaves like a fresh start.
                        _last = null;
                        _consecutiveFailures = 0;
                        _linkRevoked = false;
                        _nextRepairUtc = DateTime.MinValue;
                    }
                    else
                    {
                        var (presence, authFailed) = await FetchAsync(uhs!, xsts!, ct).ConfigureAwait(false);
                        if (authFailed)
                        {
                            var outcome = TokenRenewalOutcome.Deferred;
                            if (_tokenRepair != null && !_linkRevoked && DateTime.UtcNow >= _nextRepairUtc)
                            {
                                _nextRepairUtc = DateTime.UtcNow.AddSeconds(RepairRetrySeconds);
                                try { outcome = await _tokenRepair(ct).ConfigureAwait(false); }
                                catch { outcome = TokenRenewalOutcome.TemporaryFailure; }
                            }

                            if (outcome == TokenRenewalOutcome.Renewed) waitSeconds = PollSeconds;
                            else if (outcome == TokenRenewalOutcome.Revoked)
                            {
                                _linkRevoked = true;
                                if (!_reconnectRaised)
                                {
                                    _reconnectRaised = true;
                                    try { ReconnectRequired?.Invoke(); } catch { }
                                }
                                waitSeconds = BackoffSeconds;
                            }
                            else waitSeconds = RepairRetrySeconds;
                        }
                        else if (presence == null)
                        {
                            _consecutiveFailures++;
                            if (_consecutiveFailures >= FailuresBeforeBackoff) waitSeconds = BackoffSeconds;
                        }
                        else
                        {
                            _consecutiveFailures = 0;
                            _reconnectRaised = false;
                            _linkRevoked = false;
                            _nextRepairUtc = DateTime.MinValue;
                            if (HasChanged(_last, presence))
                            {
                                _last = presence;
                                try { PresenceChanged?.Invoke(presence); } catch { }
                            }
                        }
                    }
                }
                catch { }

                try { await Task.Delay(TimeSpan.FromSeconds(waitSeconds), ct).ConfigureAwait(false); }
                catch { break; }
            }
        }

        private static async Task<(XboxPresence? presence, bool authFailed)> FetchAsync(string uhs, string xsts, CancellationToken ct)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, PresenceUrl);
                req.Headers.TryAddWithoutValidation("Authorization", $"XBL3.0 x={uhs};{xsts}");
                req.Headers.TryAddWithoutValidation("x-xbl-contract-version", "3");
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
                if (res.StatusCode == HttpStatusCode.Unauthorized || res.StatusCode == HttpStatusCode.Forbidden)
                    return (null, true);
                if (!res.IsSuccessStatusCode) return (null, false);
                var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return (Parse(body), false);
            }
            catch
            {
                return (null, false);
            }
        }

        /// <summary>
        /// The first active, full-screen (or snapped) non-shell title on any device is the game;
        /// the device type is the console. A body without "state" is unknown.
        /// </summary>
        internal static XboxPresence? Parse(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;
                string state = ReadString(root, "state");
                if (string.IsNullOrWhiteSpace(state)) return new XboxPresence { IsUnknown = true };

                string console = string.Empty, titleId = string.Empty, titleName = string.Empty;
                if (root.TryGetProperty("devices", out var devices) && devices.ValueKind == JsonValueKind.Array)
                {
                    foreach (var device in devices.EnumerateArray())
                    {
                        if (device.ValueKind != JsonValueKind.Object) continue;
                        string type = ReadString(device, "type");
                        if (string.IsNullOrWhiteSpace(console)) console = type;
                        if (!device.TryGetProperty("titles", out var titles) || titles.ValueKind != JsonValueKind.Array) continue;
                        foreach (var title in titles.EnumerateArray())
                        {
                            if (title.ValueKind != JsonValueKind.Object) continue;
                            string name = ReadString(title, "name");
                            string placement = ReadString(title, "placement");
                            string tstate = ReadString(title, "state");
                            if (ShellTitleNames.Contains(name)) continue;
                            if (!string.Equals(tstate, "Active", StringComparison.OrdinalIgnoreCase)) continue;
                            if (string.Equals(placement, "Background", StringComparison.OrdinalIgnoreCase)) continue;
                            titleId = ReadString(title, "id");
                            titleName = name;
                            console = type;
                            break;
                        }
                        if (titleName.Length > 0 || titleId.Length > 0) break;
                    }
                }

                return new XboxPresence
                {
                    IsOnline = string.Equals(state, "Online", StringComparison.OrdinalIgnoreCase),
                    ConsolePlatform = console,
                    TitleId = titleId,
                    TitleName = titleName,
                };
            }
            catch { return null; }
        }

        private static bool HasChanged(XboxPresence? previous, XboxPresence current)
        {
            if (previous == null) return true;
            return previous.IsOnline != current.IsOnline
                || previous.IsUnknown != current.IsUnknown
                || !string.Equals(previous.TitleId, current.TitleId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(previous.TitleName, current.TitleName, StringComparison.Ordinal);
        }

        private static string ReadString(JsonElement obj, string name)
        {
            try
            {
                if (!obj.TryGetProperty(name, out var prop)) return string.Empty;
                return prop.ValueKind switch
                {
                    JsonValueKind.String => prop.GetString() ?? string.Empty,
                    JsonValueKind.Number => prop.GetRawText(),
                    _ => string.Empty,
                };
            }
            catch { return string.Empty; }
        }

        public void Dispose() => Stop();
    }
}
