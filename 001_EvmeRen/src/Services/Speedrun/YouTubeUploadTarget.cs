/*
 * Turns a finished recording into an unlisted YouTube video link. SubmitAsync checks the recording
 * exists and builds a title, then UploadRecordingAsync loads the stream store, gets a bearer token
 * from EnsureAccessTokenAsync, opens a resumable session carrying the JSON metadata and sends the
 * whole file in a single PUT. EnsureAccessTokenAsync reuses the stored access token while it has
 * more than two minutes left; otherwise it trades the refresh token for a new one and saves the
 * token and expiry back through the store. Upload failures come back as null rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

// YouTube VOD upload. The OAuth tokens live in the stream config and are
// refreshed when expired. The recording is pushed with YouTube's resumable
// upload protocol and published as unlisted; the watch URL is returned as the
// submission's ExternalUrl.
public sealed class YouTubeUploadTarget : ISpeedrunSubmissionTarget
{
    private readonly SpeedrunStreamStore _streamStore;

    public YouTubeUploadTarget(SpeedrunStreamStore streamStore) => _streamStore = streamStore;

    public string Key => "youtube";
    public string DisplayName => "YouTube";
    /// <summary>
    /// Either token is enough, and expiry is not checked here, so an expired access token with no
    /// refresh token still reports as connected.
    /// </summary>
    public bool IsConnected => !string.IsNullOrEmpty(_streamStore.Current.YouTubeAccessToken) || !string.IsNullOrEmpty(_streamStore.Current.YouTubeRefreshToken);

    public async Task<SubmissionTargetResult> SubmitAsync(SubmissionPackage package)
    {
        if (string.IsNullOrEmpty(package.RecordingPath) || !File.Exists(package.RecordingPath)) return SubmissionTargetResult.Failed("no recording");
        // The title is built as "<game> - <category> speedrun", for example "Foo - Any% speedrun";
        // no progress reporter is passed.
        string? url = await UploadRecordingAsync(package.RecordingPath, package.GameTitle + " - " + package.CategoryName + " speedrun", null).ConfigureAwait(false);
        return url is null ? SubmissionTargetResult.Failed("upload failed") : new SubmissionTargetResult { Ok = true, Status = SpeedrunSubmissionStatus.Submitted, ExternalUrl = url };
    }

    public async Task<string?> UploadRecordingAsync(string path, string title, IProgress<double>? progress)
    {
        // The store is loaded first because EnsureAccessTokenAsync reads _streamStore.Current.
        await _streamStore.EnsureLoadedAsync().ConfigureAwait(false);
        string? token = await EnsureAccessTokenAsync().ConfigureAwait(false);
        // The file is checked again here because this public method can be called without going
        // through SubmitAsync.
        if (string.IsNullOrEmpty(token) || !File.Exists(path)) return null;
        try
        {
            progress?.Report(0.05);
            long length = new FileInfo(path).Length;
            // The timeout covers the whole file body sent in one request, so a slower upload is
            // cancelled, caught below and returns null.
            using var http = new HttpClient { Timeout = TimeSpan.FromHours(2) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Step 1: initiate resumable session with the video metadata.
            string meta = "{\"snippet\":{\"title\":" + JsonEncode(title) + ",\"description\":" + JsonEncode("Uploaded by EvmeRen Speedrun.") + "},\"status\":{\"privacyStatus\":\"unlisted\",\"selfDeclaredMadeForKids\":false}}";
            using var startReq = new HttpRequestMessage(HttpMethod.Post, "https://www.googleapis.com/upload/youtube/v3/videos?uploadType=resumable&part=snippet,status");
            // The metadata is built by string concatenation, and JsonEncode turns each text value
            // into a quoted, escaped JSON string, so quotes in a game title keep the body valid.
            startReq.Content = new StringContent(meta, Encoding.UTF8, "application/json");
            // The declared byte count must match what the PUT sends, which is why the same length
            // is set as ContentLength below.
            startReq.Content.Headers.Add("X-Upload-Content-Length", length.ToString());
            startReq.Content.Headers.Add("X-Upload-Content-Type", "video/*");
            HttpResponseMessage startResp = await http.SendAsync(startReq).ConfigureAwait(false);
            // The session URI comes back in the Location header, and without it there is nowhere
            // to send the file.
            if (!startResp.IsSuccessStatusCode || startResp.Headers.Location is null) return null;
            Uri uploadUri = startResp.Headers.Location;
            progress?.Report(0.1);

            // Step 2: PUT the full file body.
            using var fs = File.OpenRead(path);
            using var putReq = new HttpRequestMessage(HttpMethod.Put, uploadUri);
            // The file is streamed in one request with no resume on interruption, so progress
            // jumps from 0.1 straight to 1.0.
            putReq.Content = new StreamContent(fs);
            putReq.Content.Headers.ContentType = new MediaTypeHeaderValue("video/*");
            putReq.Content.Headers.ContentLength = length;
            HttpResponseMessage putResp = await http.SendAsync(putReq).ConfigureAwait(false);
            if (!putResp.IsSuccessStatusCode) return null;
            string body = await putResp.Content.ReadAsStringAsync().ConfigureAwait(false);
            progress?.Report(1.0);

            using JsonDocument doc = JsonDocument.Parse(body);
            string? id = doc.RootElement.TryGetProperty("id", out JsonElement idEl) ? idEl.GetString() : null;
            return string.IsNullOrEmpty(id) ? null : "https://youtu.be/" + id;
        }
        catch
        {
            // Network errors, timeouts and unparsable JSON all end here as null.
            return null;
        }
    }

    private async Task<string?> EnsureAccessTokenAsync()
    {
        StreamConfig cfg = _streamStore.Current;
        // A token is only reused with at least two minutes left, so one expiring in 90 seconds is
        // refreshed.
        bool valid = !string.IsNullOrEmpty(cfg.YouTubeAccessToken) && cfg.YouTubeTokenExpiresUtc.HasValue && cfg.YouTubeTokenExpiresUtc.Value > DateTime.UtcNow.AddMinutes(2);
        if (valid) return cfg.YouTubeAccessToken;
        // With no refresh token the stored token is returned as is, possibly empty or expired, and
        // the caller's empty check decides.
        if (string.IsNullOrEmpty(cfg.YouTubeRefreshToken)) return cfg.YouTubeAccessToken;
        string clientId = LoginConfig.Get("stream.youtube_client_id", string.Empty);
        string clientSecret = LoginConfig.Get("stream.youtube_client_secret", string.Empty);
        if (string.IsNullOrEmpty(clientId)) return cfg.YouTubeAccessToken;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var form = new List<KeyValuePair<string, string>>
            {
                new("client_id", clientId),
                new("refresh_token", cfg.YouTubeRefreshToken),
                new("grant_type", "refresh_token"),
            };
            // The client secret is sent only when one is configured.
            if (!string.IsNullOrWhiteSpace(clientSecret)) form.Add(new KeyValuePair<string, string>("client_secret", clientSecret));
            HttpResponseMessage resp = await http.PostAsync("https://oauth2.googleapis.com/token", new FormUrlEncodedContent(form)).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return cfg.YouTubeAccessToken;
            using JsonDocument doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            JsonElement r = doc.RootElement;
            string? at = r.TryGetProperty("access_token", out JsonElement atEl) ? atEl.GetString() : null;
            // A missing or non-numeric expires_in is treated as 3600 seconds.
            int expiresIn = r.TryGetProperty("expires_in", out JsonElement ex) && ex.ValueKind == JsonValueKind.Number ? ex.GetInt32() : 3600;
            if (!string.IsNullOrEmpty(at))
            {
                cfg.YouTubeAccessToken = at;
                // The expiry is stored 60 seconds early but at least 60 seconds ahead: 3600 gives
                // 3540 seconds, and 30 gives 60 seconds.
                cfg.YouTubeTokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, expiresIn - 60));
                await _streamStore.SaveAsync(cfg).ConfigureAwait(false);
                return at;
            }
        }
        catch
        {
        }
        // Any failed refresh falls back to the previously stored token.
        return cfg.YouTubeAccessToken;
    }

    private static string JsonEncode(string s) => JsonSerializer.Serialize(s);
}
