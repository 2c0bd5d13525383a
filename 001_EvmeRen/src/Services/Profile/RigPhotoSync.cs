using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Profile
{
    // The account's rig photo as the server holds it: its address and whether the owner has
    // hidden it from visitors, and the switch that hides or shows it. Same endpoint and
    // bearer token as RigPhotoUploadService.
    public static class RigPhotoSync
    {
        private const string Endpoint = "https://profile-host.example/api/me/rig-photo";
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

        // Signed out, offline or an unreadable reply throws, so the caller keeps its fallback.
        public static async Task<(string? Url, bool Hidden)> GetStateAsync(CancellationToken ct = default)
        {
            string token = TokenOrNull() ?? throw new InvalidOperationException("not_signed_in");
            using var req = new HttpRequestMessage(HttpMethod.Get, Endpoint);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.RootElement;
            string? url = root.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
            bool hidden = root.TryGetProperty("hidden", out var h) && h.ValueKind == JsonValueKind.True;
            return (url, hidden);
        }

        // True when the server took the change.
        public static async Task<bool> SetHiddenAsync(bool hidden, CancellationToken ct = default)
        {
            string? token = TokenOrNull();
            if (string.IsNullOrEmpty(token)) return false;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, Endpoint + "/visibility")
                {
                    Content = new StringContent(JsonSerializer.Serialize(new { hidden }), Encoding.UTF8, "application/json"),
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        private static string? TokenOrNull()
        {
            try { return App.Services?.GetService<ServerAuthBridge>()?.AccessToken; }
            catch { return null; }
        }
    }
}
