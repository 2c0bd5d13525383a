/*
 * Reports active play time per game to the server, reads back the pending CR/GS/XP totals and
 * releases them to the account when a game ends. Each public call first reads the access token
 * from the auth bridge and returns null without sending anything when it is missing. PostAsync and
 * GetAsync send the bearer request, and on a 401 they refresh the token once and repeat. Only the
 * release survives a failure, because it is put on the action queue, while a failed accrue or
 * fetch is dropped. A release response can also carry a progression object, which is handed to the
 * pending-actions applier before the awarded amounts are parsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Server
{
    /// <summary>
    /// Lebenszeichen + CR-Akkumulation fuer den Play-to-Add-Schuerfer.
    /// waehrend ein Spiel laeuft tickt der Client mit den AKTIV gespielten
    /// Sekunden. Ohne Login -> nichts. Transport: 15s-Timeout,
    /// 401 -> einmal refresh+retry; ein fehlgeschlagener Release landet
    /// auf der actions-Queue.
    /// </summary>
    public sealed class PlayToAddClient
    {
        private const string AccruePath = "/api/play-to-add/accrue";
        private const string PendingPath = "/api/play-to-add/pending";
        // Spiel beendet -> angesammelte CR auf das Konto
        private const string ReleasePath = "/api/play-to-add/release";

        /// <summary>
        /// One client is shared by all instances so connections are reused. When the 15 s timeout
        /// is hit, the send throws, and the public methods catch that and turn it into null or a
        /// queued release.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        private readonly ServerAuthBridge _auth;
        private readonly ActionQueue _queue;

        public PlayToAddClient(ServerAuthBridge auth, ActionQueue queue)
        {
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
            _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        }

        /// <summary>Tick aus dem Sessions-Monitor.
        ///   Der Server gibt bei jedem Tick die aktuellen Pending-Werte zurueck.
        ///   Returns null bei kein Login / kein Netz.</summary>
        public async Task<PendingTotals?> AccrueAsync(string gameKey, string displayName, long activeSeconds, CancellationToken ct = default)
        {
            // A blank key or a missing token sends no request and returns null, so the caller
            // cannot tell "not logged in" from "network down".
            if (string.IsNullOrWhiteSpace(gameKey)) return null;
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return null;
            // activeSeconds is written with the invariant culture so the number carries no
            // locale-specific separators, and a null display name is sent as an empty field.
            var form = new Dictionary<string, string>
            {
                ["gameKey"] = gameKey,
                ["displayName"] = displayName ?? string.Empty,
                ["activeSeconds"] = activeSeconds.ToString(CultureInfo.InvariantCulture)
            };
            // Any exception, including timeout and cancellation, ends in null, and unlike a
            // release a lost tick is not queued.
            try
            {
                var (ok, body) = await PostAsync(AccruePath, form, token, retryOn401: true, ct);
                if (!ok) return null;
                return ParsePending(body);
            }
            catch { return null; }
        }

        /// <summary>Aktuelle Pending-Werte HOLEN — KEIN Accrual, nur die Anzeige.
        ///    Gleicher Server-Shape wie beim Accrual.</summary>
        public async Task<PendingTotals?> FetchPendingAsync(string gameKey, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(gameKey)) return null;
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return null; // kein Login → nichts anzuzeigen
            // The key is percent-escaped, e.g. "a b&c" becomes "a%20b%26c", so it cannot break the
            // query string.
            var url = $"https://playvault.example{PendingPath}?gameKey={Uri.EscapeDataString(gameKey)}";
            try
            {
                var (ok, body) = await GetAsync(url, token, retryOn401: true, ct);
                return ok ? ParsePending(body) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Cr, Gs and Xp are 0 when the server omits them, and HasPending is either taken from the
        /// server or derived from the three totals.
        /// </summary>
        public readonly record struct PendingTotals(long Cr, long Gs, long Xp, string DisplayName, bool HasPending);

        /// <summary>Spiel beendet -> angesammelte CR auf das Konto gutschreiben.
        ///   Kein Login / Fehler -> in die actions-Queue;
        ///   bei Erfolg liefert der Server den Gutschriftsbetrag (awardedCr/awardedGs/
        ///   awardedXp), der hier direkt geparst wird; Null = nichts gutgeschrieben bzw.
        ///   kein Login/Netz.</summary>
        public async Task<(long Cr, long Gs, long Xp)?> ReleaseAsync(string gameKey, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(gameKey)) return null;
            // The same form object is both sent and queued, so a queued release replays exactly
            // this request.
            var form = new Dictionary<string, string> { ["gameKey"] = gameKey };
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token))
            {
                // Without a login the release is not lost: it is queued for later and null is
                // returned.
                _queue.Enqueue(ReleasePath, form);
                return null;
            }
            try
            {
                // On success the progression is applied first, then the amounts are parsed from
                // the same body.
                var (ok, body) = await PostAsync(ReleasePath, form, token, retryOn401: true, ct);
                if (!ok)
                {
                    // A non-2xx status, or a 401 whose refresh or retry failed, also puts the
                    // release on the queue.
                    _queue.Enqueue(ReleasePath, form);
                    return null;
                }
                // die Progression kommt in der Release-Response mit
                ApplyProgressionFromResponse(body);
                // Betrag direkt aus DIESER Response
                return ParseAwarded(body);
            }
            catch
            {
                // Exceptions such as a timeout, cancellation or a failed send also queue the
                // release, so every failed attempt ends in the queue.
                _queue.Enqueue(ReleasePath, form);
                return null;
            }
        }

        /// <summary>
        /// Sends the form as a URL-encoded POST with the bearer token. On a 401 with retryOn401
        /// set, it refreshes and calls itself once with retryOn401 false, so at most two requests
        /// go out. A second 401 then falls through to the status check and yields (false, "").
        /// </summary>
        private async Task<(bool ok, string body)> PostAsync(
            string path, Dictionary<string, string> form, string token, bool retryOn401, CancellationToken ct)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "https://playvault.example" + path)
            {
                Content = new FormUrlEncodedContent(form)
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);

            if (resp.StatusCode == HttpStatusCode.Unauthorized && retryOn401)
            {
                if (await _auth.RefreshAsync(ct))
                {
                    var fresh = _auth.AccessToken;
                    if (!string.IsNullOrEmpty(fresh))
                        return await PostAsync(path, form, fresh, retryOn401: false, ct);
                }
                // The refresh failed or produced no token, so failure is reported without sending
                // again.
                return (false, string.Empty);
            }

            // Only 2xx counts as success, and the body is read only then, so callers get an empty
            // body on every failure.
            var ok = (int)resp.StatusCode is >= 200 and < 300;
            return (ok, ok ? await resp.Content.ReadAsStringAsync(ct) : string.Empty);
        }

        /// <summary>
        /// Uses the same one-time 401 refresh and retry as PostAsync, but for a ready-made URL and
        /// without a body.
        /// </summary>
        private async Task<(bool ok, string body)> GetAsync(string url, string token, bool retryOn401, CancellationToken ct)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);

            if (resp.StatusCode == HttpStatusCode.Unauthorized && retryOn401)
            {
                if (await _auth.RefreshAsync(ct))
                {
                    var fresh = _auth.AccessToken;
                    if (!string.IsNullOrEmpty(fresh))
                        return await GetAsync(url, fresh, retryOn401: false, ct);
                }
                return (false, string.Empty);
            }

            var ok = (int)resp.StatusCode is >= 200 and < 300;
            return (ok, ok ? await resp.Content.ReadAsStringAsync(ct) : string.Empty);
        }

        /// <summary>
        /// Returns null for an empty body, invalid JSON or an explicit "ok": false, and a missing
        /// ok field counts as success.
        /// </summary>
        private static PendingTotals? ParsePending(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var r = doc.RootElement;
                if (r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False) return null;
                var cr = GetLong(r, "pendingCr");
                var gs = GetLong(r, "pendingGs");
                var xp = GetLong(r, "pendingXp");
                // displayName is used only when it is a JSON string; otherwise it is empty.
                var dn = r.TryGetProperty("displayName", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() ?? "" : "";
                // An explicit hasPending wins and only a literal true counts, so "hasPending": 1
                // gives false. Without the field, e.g. {"pendingCr": 5}, any positive total gives
                // true.
                var hasPending = r.TryGetProperty("hasPending", out var hp)
                    ? hp.ValueKind == JsonValueKind.True
                    : cr > 0 || gs > 0 || xp > 0;
                return new PendingTotals(cr, gs, xp, dn, hasPending);
            }
            catch { return null; }
        }

        /// <summary>
        /// Missing awarded fields become 0, so a 2xx body without them gives (0, 0, 0) rather than
        /// null. Only an empty or unparsable body gives null.
        /// </summary>
        private static (long Cr, long Gs, long Xp)? ParseAwarded(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var r = doc.RootElement;
                return (GetLong(r, "awardedCr"), GetLong(r, "awardedGs"), GetLong(r, "awardedXp"));
            }
            catch { return null; }
        }

        /// <summary>
        /// Yields 0 for a missing property, a non-number, or a number that does not fit a long,
        /// such as 1.5 or 1e20.
        /// </summary>
        private static long GetLong(JsonElement r, string prop)
            => r.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

        private static void ApplyProgressionFromResponse(string body)
        {
            // A cheap substring check skips the JSON parse for bodies that cannot contain the key.
            // The parse below still requires "progression" to be a top-level object.
            if (string.IsNullOrEmpty(body) || body.IndexOf("progression", StringComparison.Ordinal) < 0) return;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("progression", out var progression)
                    || progression.ValueKind != JsonValueKind.Object)
                    return;
                // If the service provider or the applier is unavailable, the progression is
                // skipped without notice.
                var applier = App.Services?.GetService<PendingActionsApplier>();
                // The payload is cloned because the document is disposed when this method returns,
                // while the applier task is not awaited and may still read it. That task runs with
                // CancellationToken.None, independent of the caller's token.
                if (applier == null) return;
                // gleicher Apply-Pfad wie die actions-Queue
                _ = applier.ApplyOneAsync(new PendingActionsApplier.PendingAction
                {
                    Id = null,
                    Type = "progression_update",
                    Payload = progression.Clone()
                }, CancellationToken.None);
            }
            catch { }
        }
    }
}
