/*
 * Sends a description-translation request to the server as a form POST carrying the user's bearer
 * token, and turns the JSON reply into a TranslateResult. Local checks for a token and for
 * non-blank text and target language run first, with no network call. The reply is parsed whatever
 * the HTTP status. A JSON true "ok" together with non-blank "text" is a success. Otherwise the
 * result carries the server's error or "translation_failed", and cr and fee are kept on both
 * paths. Any exception, including cancellation and an unparseable body, becomes "network".
 */
using System;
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
    /// Talks to the server's /api/translate/description endpoint (authenticated with the existing
    /// Bearer token) to translate a game description. The result is the translated text (or an
    /// error kind).
    ///
    /// Client-side error kinds: not_signed_in, bad_request, translation_failed, network; other
    /// kinds are passed through from the server's "error" field.
    /// </summary>
    public sealed class DescriptionTranslateClient
    {
        /// <summary>
        /// Cr and Fee stay 0 on locally produced failures and when the reply lacks them as
        /// integers.
        /// </summary>
        public sealed record class TranslateResult(bool Ok, string? Text, string? Error, long Cr = 0, long Fee = 0);

        /// <summary>
        /// A reply slower than 45 s throws, and the catch below reports it as "network".
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        private readonly ServerAuthBridge _auth;
        public DescriptionTranslateClient(ServerAuthBridge auth) => _auth = auth;

        /// <summary>Translates a game description.</summary>
        public async Task<TranslateResult> TranslateAsync(string gameId, string text, string targetLang,
            CancellationToken ct = default)
        {
            // The token is read once, and no refresh or retry follows a 401.
            string? token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token))
                return new TranslateResult(false, null, "not_signed_in");
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(targetLang))
                return new TranslateResult(false, null, "bad_request");
            try
            {
                // A null gameId is sent as empty, while text and targetLang are already known to
                // be non-blank.
                var form = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["gameId"] = gameId ?? string.Empty,
                    ["targetLang"] = targetLang,
                    ["text"] = text
                };
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    "https://playhub.example/api/translate/description")
                {
                    Content = new FormUrlEncodedContent(form)
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using HttpResponseMessage resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                // The status code is not checked, so error replies are parsed the same way as
                // successes, and a non-JSON body throws into the catch.
                string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using JsonDocument doc = JsonDocument.Parse(body);
                JsonElement root = doc.RootElement;
                // Only the JSON literal true counts. A string "true" or the number 1 leaves ok
                // false.
                bool ok = root.TryGetProperty("ok", out JsonElement okEl) &&
                            okEl.ValueKind == JsonValueKind.True;
                // GetString throws if "error" is neither a string nor null, and that exception
                // ends in the catch as "network".
                string? err = root.TryGetProperty("error", out JsonElement errEl) ? errEl.GetString() : null;
                // The value must be a JSON number that fits in Int64. For example, 3.5 fails
                // TryGetInt64 and yields 0.
                long cr = root.TryGetProperty("cr", out JsonElement crEl) && crEl.ValueKind == JsonValueKind.Number && crEl.TryGetInt64(out long c) ? c : 0;
                long fee = root.TryGetProperty("fee", out JsonElement feeEl) && feeEl.ValueKind == JsonValueKind.Number && feeEl.TryGetInt64(out long f) ? f : 0;
                if (!ok)
                    return new TranslateResult(false, null, err ?? "translation_failed", cr, fee);
                string? translated = root.TryGetProperty("text", out JsonElement tEl) ? tEl.GetString() : null;
                // A blank translation is a failure even when ok is true, but it still carries cr
                // and fee.
                if (string.IsNullOrWhiteSpace(translated))
                    return new TranslateResult(false, null, "translation_failed", cr, fee);
                return new TranslateResult(true, translated, null, cr, fee);
            }
            catch (Exception ex)
            {
                // Only the exception message is recorded, and the caller sees the single kind
                // "network".
                CrashLogger.Breadcrumb("DescriptionTranslateClient (suppressed): " + ex.Message);
                return new TranslateResult(false, null, "network");
            }
        }
    }
}
