/*
 * Fetches relayed messages from the server with the cached bearer token and turns each JSON entry
 * into a DiscordMessageDto. FetchMessagesAsync builds the URL, sends one GET and hands each array
 * item to the static Parse, keeping only the entries Parse accepts. A missing token, a non-2xx
 * status, a body without a "messages" array or any exception all yield an empty list, so callers
 * see failure and "no messages" the same way.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Social;
using NetHttp = System.Net.Http;

namespace EvmeRen.Services.Server;

public sealed class DiscordRelayClient
{
    /// <summary>
    /// One client is shared by every instance, so the 15-second timeout applies to all relay
    /// requests.
    /// </summary>
    private static readonly NetHttp.HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private readonly ServerAuthBridge _auth;

    public DiscordRelayClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    public async Task<IReadOnlyList<DiscordMessageDto>> FetchMessagesAsync(
        DateTime? since = null,
        CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return Array.Empty<DiscordMessageDto>();

        try
        {
            var url = "https://server.example/api/discord/messages";
            // The since value is converted to UTC, written in round-trip ISO 8601 form and
            // URL-escaped so characters such as ':' and '+' survive in the query string.
            if (since.HasValue) url += "?since=" + Uri.EscapeDataString(since.Value.ToUniversalTime().ToString("o"));

            var req = new NetHttp.HttpRequestMessage(NetHttp.HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return Array.Empty<DiscordMessageDto>();

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);

            var root = doc.RootElement;
            if (!root.TryGetProperty("messages", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<DiscordMessageDto>();

            var list = new List<DiscordMessageDto>();
            foreach (var m in arr.EnumerateArray())
            {
                var dto = Parse(m);
                // Entries that Parse rejects are skipped rather than failing the whole fetch.
                if (dto != null) list.Add(dto);
            }

            return list;
        }
        catch
        {
            return Array.Empty<DiscordMessageDto>();
        }
    }

    /// <summary>
    /// Public and static so any caller can turn a single element into a DTO. Missing or wrongly
    /// typed fields fall back to defaults, and the result is null for a non-object, empty content
    /// or any exception.
    /// </summary>
    public static DiscordMessageDto? Parse(JsonElement m)
    {
        try
        {
            if (m.ValueKind != JsonValueKind.Object) return null;

            // A number with a fraction or out of Int64 range makes GetInt64 throw, and the catch
            // below turns that into null for the entry.
            var id = m.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number
                ? idEl.GetInt64()
                : 0L;

            var source = m.TryGetProperty("source", out var srcEl) && srcEl.ValueKind == JsonValueKind.String
                ? (srcEl.GetString() ?? "dm")
                : "dm";

            var authorName = m.TryGetProperty("authorName", out var aEl) && aEl.ValueKind == JsonValueKind.String
                ? (aEl.GetString() ?? "")
                : "";

            var content = m.TryGetProperty("content", out var cEl) && cEl.ValueKind == JsonValueKind.String
                ? (cEl.GetString() ?? "")
                : "";

            // Defaults to the current time when createdUtc is absent or unparseable;
            // TryGetDateTime is only tried after DateTime.TryParse has failed.
            var created = DateTime.UtcNow;
            if (m.TryGetProperty("createdUtc", out var cuEl))
            {
                if (cuEl.ValueKind == JsonValueKind.String && DateTime.TryParse(cuEl.GetString(), out var parsed))
                {
                    created = parsed.ToUniversalTime();
                }
                else if (cuEl.ValueKind == JsonValueKind.String && cuEl.TryGetDateTime(out var dt))
                {
                    created = dt.ToUniversalTime();
                }
            }

            // Accepts JSON true or a string that bool.TryParse reads as true, such as "True";
            // anything else counts as false.
            var isMention =
                m.TryGetProperty("isMention", out var menEl) &&
                (menEl.ValueKind == JsonValueKind.True ||
                 (menEl.ValueKind == JsonValueKind.String && bool.TryParse(menEl.GetString(), out var r) && r));

            var channelName = m.TryGetProperty("channelName", out var chEl) && chEl.ValueKind == JsonValueKind.String
                ? (chEl.GetString() ?? "")
                : "";

            // Content is checked only after every field is read; an entry with empty or missing
            // content is dropped.
            if (string.IsNullOrEmpty(content)) return null;

            return new DiscordMessageDto
            {
                Id = id,
                Source = source,
                AuthorName = authorName,
                Content = content,
                CreatedUtc = created,
                IsMention = isMention,
                ChannelName = channelName
            };
        }
        catch
        {
            return null;
        }
    }
}
