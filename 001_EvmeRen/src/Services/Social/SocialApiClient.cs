/*
 * Wraps an authenticated JSON-over-HTTP API for friends, blocking, presence, direct messages, link
 * previews, social settings and a hub snapshot, and turns each response into model objects. Every
 * call goes through SendAsync, which adds the bearer token from the shared auth bridge, retries
 * once after a token refresh on 401, and turns any failure into null. PostActionAsync builds on it
 * to read the common ok/error/status reply, while the GET methods read arrays with the small typed
 * field readers. Missing or mistyped fields fall back to defaults rather than failing, so callers
 * get partial data instead of exceptions.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using EvmeRen.Models.Social;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Social;

/// <summary>
/// Keeps no per-call state besides the auth bridge, so one instance can serve every request; each
/// public method maps one endpoint to one request and one parsed result.
/// </summary>
public sealed class SocialApiClient : ISocialApiClient
{
    /// <summary>
    /// One client shared by every instance, so connections are reused; a request that runs past 15
    /// seconds is cancelled, which SendAsync catches and reports as null.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Source of the bearer token and the refresh step used when the server answers 401.
    /// </summary>
    private readonly ServerAuthBridge _auth;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public SocialApiClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>
    /// Returns the parsed response body, a synthetic rate-limit document, or null for no token, a
    /// failed refresh, cancellation, an empty body or any exception (including malformed JSON). The
    /// caller owns the returned document and must dispose it.
    /// </summary>
    internal async Task<JsonDocument?> SendAsync(HttpMethod method, string path, object? jsonBody, CancellationToken ct)
    {
        // At most two passes: the second runs only after a 401 on the first pass and a successful
        // refresh, so a refresh can never loop.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The token is read again on each pass so the retry picks up the value the refresh
            // just stored.
            var token = _auth.AccessToken;
            // Without a token no request is sent at all; callers see the same null as a network
            // failure.
            if (string.IsNullOrEmpty(token)) return null;
            try
            {
                using var req = new HttpRequestMessage(method, "https://app.example" + path);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // GET calls pass null and send no content; a body object is serialized with
                // default options, so anonymous property names go out exactly as written.
                if (jsonBody is not null)
                {
                    var json = JsonSerializer.Serialize(jsonBody);
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }
                // The message is rebuilt on each pass because an HttpRequestMessage cannot be sent
                // twice.
                using var resp = await Http.SendAsync(req, ct);
                // A 401 on the second pass is not caught here; its body is read and parsed like
                // any other reply.
                if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    if (await _auth.RefreshAsync(ct)) continue;
                    return null;
                }
                // A 429 is turned into the same shape as a server error reply, so PostActionAsync
                // reports Ok false with Error "rate_limited" instead of "network".
                if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                    return JsonDocument.Parse("{\"ok\":false,\"error\":\"rate_limited\"}");
                var body = await resp.Content.ReadAsStringAsync(ct);
                // Non-2xx replies other than 401 and 429 are still parsed, so a server error body
                // with ok/error fields reaches the caller as a normal result.
                if (string.IsNullOrWhiteSpace(body)) return null;
                return JsonDocument.Parse(body);
            }
            catch (OperationCanceledException) { return null; }
            catch { return null; }
        }
        return null;
    }

    /// <summary>
    /// Shared path for every POST that answers with the common action reply. A null document
    /// becomes Error "network"; otherwise Ok is true only for a literal JSON true, so "ok": 1 or
    /// "ok": "true" count as false.
    /// </summary>
    internal async Task<SocialActionResult> PostActionAsync(string path, object? body, CancellationToken ct)
    {
        // The document is disposed when the method ends, after every string and number has been
        // copied into the result.
        using var doc = await SendAsync(HttpMethod.Post, path, body, ct);
        if (doc is null) return new SocialActionResult { Ok = false, Error = "network" };
        var root = doc.RootElement;
        var result = new SocialActionResult
        {
            Ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True,
            Error = root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String ? err.GetString() : null,
            Status = root.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String ? st.GetString() : null
        };
        // MessageId and ConversationId are set only when present as numbers, so they keep their
        // model defaults for replies that do not carry them.
        if (root.TryGetProperty("messageId", out var mid) && mid.ValueKind == JsonValueKind.Number)
            result.MessageId = mid.GetInt64();
        if (root.TryGetProperty("conversationId", out var cid) && cid.ValueKind == JsonValueKind.Number)
            result.ConversationId = cid.GetInt64();
        return result;
    }

    /// <summary>
    /// The typed readers below return a default instead of throwing when a field is missing or has
    /// another JSON kind, e.g. "count": "3" reads as 0 through Int.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Kind is checked but range is not: a number with a fraction or beyond Int32, such as
    /// 3000000000, makes GetInt32 throw, and nothing in the parsing methods catches it.
    /// </summary>
    private static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0;

    private static long Long(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt64() : 0;

    /// <summary>
    /// Only a literal true counts; false, missing, null or a string all read as false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Level is at least 1: a missing level reads as 0 through Int and is raised to 1, and a level
    /// of 7 stays 7.
    /// </summary>
    private static int RankLevel(JsonElement e)
    {
        var v = Int(e, "level");
        return v < 1 ? 1 : v;
    }

    /// <summary>
    /// Prestige is at least 0: a value of -3 is raised to 0, and a missing field reads as 0.
    /// </summary>
    private static int RankPrestige(JsonElement e)
    {
        var v = Int(e, "prestige");
        return v < 0 ? 0 : v;
    }

    /// <summary>
    /// A missing or non-string field gives a null string, which TryParse rejects, so the result is
    /// null. A timestamp without an offset is taken as UTC; one with a +02:00 offset is shifted two
    /// hours back; either way the result is UTC.
    /// </summary>
    private static DateTime? Date(JsonElement e, string name) =>
        DateTime.TryParse(Str(e, name), null,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var d) ? d : null;

    private static double? Dbl(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : null;

    /// <summary>
    /// Returns null when the request fails or the reply has no "friends" array, and an empty list
    /// when the array is empty, so callers can tell "could not load" from "no friends".
    /// </summary>
    public async Task<IReadOnlyList<FriendEntry>?> GetFriendsAsync(CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Get, "/api/friends", null, ct);
        if (doc is null || !doc.RootElement.TryGetProperty("friends", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return null;
        var list = new List<FriendEntry>();
        foreach (var f in arr.EnumerateArray())
        {
            // Text fields fall back to fixed defaults (status "pending", direction "accepted",
            // presence "offline"), while avatar, country and last-seen stay null when absent.
            list.Add(new FriendEntry
            {
                PublicId = Str(f, "publicId") ?? "",
                DisplayName = Str(f, "displayName") ?? "",
                AvatarPath = Str(f, "avatarPath"),
                CountryCode = Str(f, "countryCode"),
                Status = Str(f, "status") ?? "pending",
                Direction = Str(f, "direction") ?? "accepted",
                Presence = Str(f, "presence") ?? "offline",
                LastSeenUtc = Date(f, "lastSeenUtc"),
                UnreadCount = Int(f, "unreadCount"),
                IsPro = Bool(f, "isPro"),
                IsFounder = Bool(f, "isFounder"),
                IsAdmin = Bool(f, "isAdmin"),
                IsModerator = Bool(f, "isModerator"),
                Level = RankLevel(f),
                Prestige = RankPrestige(f)
            });
        }
        return list;
    }

    /// <summary>
    /// Each friend action sends a one-field JSON body named after its parameter, e.g. {"publicId":
    /// "..."}, and returns the common action result.
    /// </summary>
    public Task<SocialActionResult> SendRequestAsync(string target, CancellationToken ct = default) =>
        PostActionAsync("/api/friends/request", new { target }, ct);

    public Task<SocialActionResult> AcceptAsync(string publicId, CancellationToken ct = default) =>
        PostActionAsync("/api/friends/accept", new { publicId }, ct);

    public Task<SocialActionResult> DeclineAsync(string publicId, CancellationToken ct = default) =>
        PostActionAsync("/api/friends/decline", new { publicId }, ct);

    public Task<SocialActionResult> CancelAsync(string publicId, CancellationToken ct = default) =>
        PostActionAsync("/api/friends/cancel", new { publicId }, ct);

    public Task<SocialActionResult> RemoveAsync(string publicId, CancellationToken ct = default) =>
        PostActionAsync("/api/friends/remove", new { publicId }, ct);

    public Task<SocialActionResult> BlockAsync(string publicId, CancellationToken ct = default) =>
        PostActionAsync("/api/friends/block", new { publicId }, ct);

    public Task<SocialActionResult> UnblockAsync(string publicId, CancellationToken ct = default) =>
        PostActionAsync("/api/friends/unblock", new { publicId }, ct);

    /// <summary>
    /// Unlike GetFriendsAsync, a failed request and an empty block list both give an empty list
    /// here.
    /// </summary>
    public async Task<IReadOnlyList<BlockedUser>> GetBlockedAsync(CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Get, "/api/friends/blocked", null, ct);
        var list = new List<BlockedUser>();
        if (doc is null || !doc.RootElement.TryGetProperty("blocked", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var b in arr.EnumerateArray())
        {
            // A missing or unparsable block time is replaced with the current UTC time, so it
            // cannot be told apart from a block made just now.
            list.Add(new BlockedUser
            {
                PublicId = Str(b, "publicId") ?? "",
                DisplayName = Str(b, "displayName") ?? "",
                AvatarPath = Str(b, "avatarPath"),
                BlockedUtc = Date(b, "blockedUtc") ?? DateTime.UtcNow,
                IsPro = Bool(b, "isPro"),
                IsFounder = Bool(b, "isFounder"),
                IsAdmin = Bool(b, "isAdmin"),
                IsModerator = Bool(b, "isModerator"),
                Level = RankLevel(b),
                Prestige = RankPrestige(b)
            });
        }
        return list;
    }

    /// <summary>
    /// A blank query returns an empty list without a request. The query is trimmed and
    /// percent-escaped, so " a b&amp;c " is sent as q=a%20b%26c.
    /// </summary>
    public async Task<IReadOnlyList<FriendSearchResult>> SearchAsync(string query, CancellationToken ct = default)
    {
        var list = new List<FriendSearchResult>();
        if (string.IsNullOrWhiteSpace(query)) return list;
        var encoded = Uri.EscapeDataString(query.Trim());
        using var doc = await SendAsync(HttpMethod.Get, $"/api/friends/search?q={encoded}", null, ct);
        if (doc is null || !doc.RootElement.TryGetProperty("results", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var r in arr.EnumerateArray())
        {
            // Relationship defaults to "none" when the server omits it.
            list.Add(new FriendSearchResult
            {
                PublicId = Str(r, "publicId") ?? "",
                DisplayName = Str(r, "displayName") ?? "",
                AvatarPath = Str(r, "avatarPath"),
                CountryCode = Str(r, "countryCode"),
                Relationship = Str(r, "relationship") ?? "none",
                IsPro = Bool(r, "isPro"),
                IsFounder = Bool(r, "isFounder"),
                IsAdmin = Bool(r, "isAdmin"),
                IsModerator = Bool(r, "isModerator"),
                Level = RankLevel(r),
                Prestige = RankPrestige(r)
            });
        }
        return list;
    }

    /// <summary>
    /// The presence calls reduce the action result to its Ok flag, so a network failure, a rate
    /// limit and a server rejection all read as false.
    /// </summary>
    public async Task<bool> SetPresenceAsync(string status, CancellationToken ct = default)
    {
        var r = await PostActionAsync("/api/presence/set", new { status }, ct);
        return r.Ok;
    }

    public async Task<bool> SendPresenceHeartbeatAsync(CancellationToken ct = default)
    {
        // An empty anonymous object serializes to {}, so the heartbeat and offline calls still
        // send a JSON body.
        var r = await PostActionAsync("/api/presence/heartbeat", new { }, ct);
        return r.Ok;
    }

    public async Task<bool> SendPresenceOfflineAsync(CancellationToken ct = default)
    {
        var r = await PostActionAsync("/api/presence/offline", new { }, ct);
        return r.Ok;
    }

    /// <summary>
    /// The return type allows null, but this method returns an empty list on failure as well as on
    /// no conversations.
    /// </summary>
    public async Task<IReadOnlyList<Conversation>?> GetConversationsAsync(CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Get, "/api/messages/conversations", null, ct);
        var list = new List<Conversation>();
        if (doc is null || !doc.RootElement.TryGetProperty("conversations", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var c in arr.EnumerateArray())
        {
            // Missing numeric ids read as 0, and a missing last-message time becomes the current
            // UTC time.
            list.Add(new Conversation
            {
                ConversationId = Long(c, "conversationId"),
                PublicId = Str(c, "publicId") ?? "",
                DisplayName = Str(c, "displayName") ?? "",
                AvatarPath = Str(c, "avatarPath"),
                LastMessageUtc = Date(c, "lastMessageUtc") ?? DateTime.UtcNow,
                LastMessageId = Long(c, "lastMessageId"),
                LastMessagePreview = Str(c, "lastMessagePreview") ?? "",
                LastMessageMine = Bool(c, "lastMessageMine"),
                UnreadCount = Int(c, "unreadCount"),
                Pinned = Bool(c, "pinned"),
                Muted = Bool(c, "muted"),
                MutedUntilUtc = Date(c, "mutedUntilUtc"),
                ForcedUnread = Bool(c, "forcedUnread"),
                ClearedBeforeUtc = Date(c, "clearedBeforeUtc")
            });
        }
        return list;
    }

    /// <summary>
    /// Pages backwards through one conversation: pass null beforeId for the newest page, then the
    /// smallest id seen to get older messages while HasMore is true. On failure the result is an
    /// empty list with HasMore false.
    /// </summary>
    public async Task<(IReadOnlyList<DirectMessage> Messages, bool HasMore)> GetMessagesAsync(
        string withPublicId, long? beforeId = null, int take = 50, CancellationToken ct = default)
    {
        // The peer id is escaped into the path; take is sent as given with no range check here.
        var path = $"/api/messages/with/{Uri.EscapeDataString(withPublicId)}?take={take}";
        if (beforeId.HasValue) path += $"&beforeId={beforeId.Value}";
        using var doc = await SendAsync(HttpMethod.Get, path, null, ct);
        var list = new List<DirectMessage>();
        if (doc is null) return (list, false);
        var root = doc.RootElement;
        // The conversation id is read once from the reply root and copied into every message; it
        // is 0 when absent.
        var convId = root.TryGetProperty("conversationId", out var cid) && cid.ValueKind == JsonValueKind.Number
            ? cid.GetInt64() : 0;
        if (root.TryGetProperty("messages", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in arr.EnumerateArray())
            {
                list.Add(new DirectMessage
                {
                    Id = Long(m, "id"),
                    ConversationId = convId,
                    Mine = Bool(m, "mine"),
                    Content = Str(m, "content") ?? "",
                    CreatedUtc = Date(m, "createdUtc") ?? DateTime.UtcNow,
                    DeliveredUtc = Date(m, "deliveredUtc"),
                    ReadUtc = Date(m, "readUtc"),
                    ReplyToMessageId = NullableLong(m, "replyToMessageId"),
                    ReplyToPreview = Str(m, "replyToPreview"),
                    ReplyToSenderName = Str(m, "replyToSenderName"),
                    EditedUtc = Date(m, "editedUtc"),
                    EditCount = Int(m, "editCount"),
                    UnsentUtc = Date(m, "unsentUtc"),
                    Reactions = ParseReactions(m)
                });
            }
        }
        // HasMore is true only for a literal JSON true, so a reply without the field ends paging.
        var hasMore = root.TryGetProperty("hasMore", out var hm) && hm.ValueKind == JsonValueKind.True;
        return (list, hasMore);
    }

    /// <summary>
    /// Reads a "reactions" array from either a message element or a reaction reply root. Non-object
    /// items and items without an emoji are skipped, and a count of 0 or a missing count is raised
    /// to 1 by Math.Max.
    /// </summary>
    private static List<MessageReactionEntry> ParseReactions(JsonElement m)
    {
        var list = new List<MessageReactionEntry>();
        if (!m.TryGetProperty("reactions", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var r in arr.EnumerateArray())
        {
            if (r.ValueKind != JsonValueKind.Object) continue;
            var emoji = Str(r, "emoji");
            if (string.IsNullOrEmpty(emoji)) continue;
            list.Add(new MessageReactionEntry
            {
                Emoji = emoji,
                Count = Math.Max(1, Int(r, "count")),
                Mine = Bool(r, "mine")
            });
        }
        return list;
    }

    /// <summary>
    /// Same check as Long but returns null for a missing or non-numeric field.
    /// </summary>
    private static long? NullableLong(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt64() : null;

    /// <summary>
    /// The content is sent under the key "content"; a null replyToMessageId is still sent, as JSON
    /// null, because default serializer options keep null properties.
    /// </summary>
    public Task<SocialActionResult> SendMessageAsync(
        string toPublicId, string wireContent, long? replyToMessageId = null, CancellationToken ct = default) =>
        PostActionAsync("/api/messages/send", new { toPublicId, content = wireContent, replyToMessageId }, ct);

    /// <summary>
    /// Ids of 0 or below and blank emoji are rejected locally with Error "invalid" and no request;
    /// otherwise the reply's reaction list is parsed from the root with the same rules as message
    /// reactions.
    /// </summary>
    public async Task<MessageReactionResult> ReactAsync(long messageId, string emoji, CancellationToken ct = default)
    {
        if (messageId <= 0 || string.IsNullOrWhiteSpace(emoji))
            return new MessageReactionResult { Ok = false, Error = "invalid" };
        using var doc = await SendAsync(HttpMethod.Post, "/api/messages/react", new { messageId, emoji }, ct);
        if (doc is null) return new MessageReactionResult { Ok = false, Error = "network" };
        var root = doc.RootElement;
        return new MessageReactionResult
        {
            Ok = Bool(root, "ok"),
            Error = Str(root, "error"),
            Reactions = ParseReactions(root)
        };
    }

    /// <summary>
    /// Edit sends the new wire content under "content" with the message id; both edit and unsend
    /// return the common action result.
    /// </summary>
    public Task<SocialActionResult> EditMessageAsync(long messageId, string wireContent, CancellationToken ct = default) =>
        PostActionAsync("/api/messages/edit", new { messageId, content = wireContent }, ct);

    public Task<SocialActionResult> UnsendMessageAsync(long messageId, CancellationToken ct = default) =>
        PostActionAsync("/api/messages/unsend", new { messageId }, ct);

    /// <summary>
    /// Only the non-null arguments become JSON keys, so an unchanged field is absent from the body
    /// rather than sent as null. Returns null for a blank id, a failed request or ok not true.
    /// </summary>
    public async Task<Conversation?> SetConversationStateAsync(
        string withPublicId, bool? pinned, string? mutedUntilUtc, bool? forcedUnread, bool? clear, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(withPublicId)) return null;
        var body = new Dictionary<string, object?> { ["withPublicId"] = withPublicId.Trim() };
        if (pinned != null) body["pinned"] = pinned.Value;
        if (mutedUntilUtc != null) body["mutedUntilUtc"] = mutedUntilUtc;
        if (forcedUnread != null) body["forcedUnread"] = forcedUnread.Value;
        if (clear != null) body["clear"] = clear.Value;
        using var doc = await SendAsync(HttpMethod.Post, "/api/messages/conversation/state", body, ct);
        if (doc is null) return null;
        var root = doc.RootElement;
        if (!Bool(root, "ok")) return null;
        // The returned conversation carries only the state fields from the reply plus the trimmed
        // id; display name, preview and counts keep their model defaults.
        return new Conversation
        {
            ConversationId = Long(root, "conversationId"),
            PublicId = withPublicId.Trim(),
            Pinned = Bool(root, "pinned"),
            Muted = Bool(root, "muted"),
            MutedUntilUtc = Date(root, "mutedUntilUtc"),
            ForcedUnread = Bool(root, "forcedUnread"),
            ClearedBeforeUtc = Date(root, "clearedBeforeUtc")
        };
    }

    /// <summary>
    /// Queries shorter than two characters after trimming, such as " a ", return an empty success
    /// without a request.
    /// </summary>
    public async Task<MessageSearchResults> SearchMessagesAsync(
        string query, string? withPublicId, int take, long? beforeId, CancellationToken ct = default)
    {
        var q = (query ?? "").Trim();
        if (q.Length < 2) return new MessageSearchResults { Ok = true };
        // A take of 0 or below is replaced with 30; a positive take is sent unchanged.
        var path = $"/api/messages/search?q={Uri.EscapeDataString(q)}&take={(take <= 0 ? 30 : take)}";
        if (!string.IsNullOrWhiteSpace(withPublicId)) path += $"&withPublicId={Uri.EscapeDataString(withPublicId.Trim())}";
        // The pattern is false for both null and values of 0 or below, so only a positive id adds
        // a beforeId parameter.
        if (beforeId is > 0) path += $"&beforeId={beforeId.Value}";
        using var doc = await SendAsync(HttpMethod.Get, path, null, ct);
        if (doc is null) return new MessageSearchResults { Ok = false, Error = "network" };
        var root = doc.RootElement;
        var result = new MessageSearchResults
        {
            Ok = Bool(root, "ok"),
            Error = Str(root, "error"),
            HasMore = Bool(root, "hasMore"),
            ScanTruncated = Bool(root, "scanTruncated"),
        };
        if (root.TryGetProperty("results", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in arr.EnumerateArray())
            {
                // Non-object entries are skipped; a missing creation time becomes
                // default(DateTime) here rather than the current time used elsewhere.
                if (r.ValueKind != JsonValueKind.Object) continue;
                result.Hits.Add(new MessageSearchHit
                {
                    MessageId = Long(r, "messageId"),
                    ConversationId = Long(r, "conversationId"),
                    PublicId = Str(r, "publicId") ?? "",
                    DisplayName = Str(r, "displayName") ?? "",
                    Snippet = Str(r, "snippet") ?? "",
                    CreatedUtc = Date(r, "createdUtc").GetValueOrDefault(),
                    Mine = Bool(r, "mine"),
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Returns null for a blank url, a failed request, ok not true, or a reply flagged "empty"; the
    /// url is trimmed and escaped into the query string.
    /// </summary>
    public async Task<LinkPreview?> UnfurlAsync(string url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var encoded = Uri.EscapeDataString(url.Trim());
        using var doc = await SendAsync(HttpMethod.Get, $"/api/messages/unfurl?url={encoded}", null, ct);
        if (doc is null) return null;
        var root = doc.RootElement;
        if (!Bool(root, "ok") || Bool(root, "empty")) return null;
        // When the reply has no url the untrimmed input is used; the other text fields fall back
        // to empty strings rather than null.
        return new LinkPreview
        {
            Url = Str(root, "url") ?? url,
            Title = Str(root, "title") ?? "",
            Description = Str(root, "description") ?? "",
            ImageUrl = Str(root, "imageUrl") ?? "",
            SiteName = Str(root, "siteName") ?? "",
        };
    }

    /// <summary>
    /// A blank peer id gives an "invalid" result at once without any request.
    /// </summary>
    public Task<SocialActionResult> SendTypingAsync(string withPublicId, CancellationToken ct = default) =>
        string.IsNullOrWhiteSpace(withPublicId)
            ? Task.FromResult(new SocialActionResult { Ok = false, Error = "invalid" })
            : PostActionAsync("/api/messages/typing", new { withPublicId }, ct);

    /// <summary>
    /// Ids of 0 or below return an empty list without a request; a failed request also gives an
    /// empty list.
    /// </summary>
    public async Task<IReadOnlyList<MessageEditHistoryEntry>> GetEditHistoryAsync(long messageId, CancellationToken ct = default)
    {
        var list = new List<MessageEditHistoryEntry>();
        if (messageId <= 0) return list;
        using var doc = await SendAsync(HttpMethod.Get, $"/api/messages/edits/{messageId}", null, ct);
        if (doc is null || !doc.RootElement.TryGetProperty("edits", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var e in arr.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            list.Add(new MessageEditHistoryEntry
            {
                Content = Str(e, "content") ?? "",
                EditedUtc = Date(e, "editedUtc") ?? DateTime.UtcNow
            });
        }
        return list;
    }

    public async Task<bool> MarkReadAsync(string withPublicId, long upToMessageId, CancellationToken ct = default)
    {
        // The same id is sent under both withPublicId and publicId; upToMessageId names the newest
        // message covered by the mark.
        var r = await PostActionAsync("/api/messages/read", new { withPublicId, publicId = withPublicId, upToMessageId }, ct);
        return r.Ok;
    }

    public async Task<bool> MarkDeliveredAsync(string withPublicId, long upToMessageId, CancellationToken ct = default)
    {
        var r = await PostActionAsync("/api/messages/delivered", new { withPublicId, publicId = withPublicId, upToMessageId }, ct);
        return r.Ok;
    }

    /// <summary>
    /// Returns null unless the reply has ok set to literal true; missing text settings fall back to
    /// "online", "everyone" and "public", and missing flags to false.
    /// </summary>
    public async Task<SocialSettings?> GetSettingsAsync(CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Get, "/api/social/settings", null, ct);
        if (doc is null) return null;
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True) return null;
        return new SocialSettings
        {
            EmailOnRequestSent = Bool(root, "emailOnRequestSent"),
            EmailOnRequestReceived = Bool(root, "emailOnRequestReceived"),
            DefaultPresence = Str(root, "defaultPresence") ?? "online",
            AllowRequestsFrom = Str(root, "allowRequestsFrom") ?? "everyone",
            MessageToastsEnabled = Bool(root, "messageToastsEnabled"),
            ProfileVisibility = Str(root, "profileVisibility") ?? "public"
        };
    }

    /// <summary>
    /// Returns null on a failed request or ok not true; each of the play-together, feed and board
    /// arrays is read only when present as an array, so a missing one leaves that collection as
    /// created by the snapshot constructor.
    /// </summary>
    public async Task<SocialHubSnapshot?> GetHubAsync(CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Get, "/api/social/hub", null, ct);
        if (doc is null || !Bool(doc.RootElement, "ok")) return null;
        var root = doc.RootElement;
        var snap = new SocialHubSnapshot();
        if (root.TryGetProperty("playTogether", out var pt) && pt.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in pt.EnumerateArray())
            {
                snap.PlayTogether.Add(new PlayTogetherEntry
                {
                    PublicId = Str(p, "publicId") ?? "",
                    DisplayName = Str(p, "displayName") ?? "",
                    AvatarPath = Str(p, "avatarPath"),
                    Presence = Str(p, "presence") ?? "offline",
                    IsPlayingNow = Bool(p, "isPlayingNow"),
                    GameTitle = Str(p, "gameTitle"),
                    GameId = Str(p, "gameId"),
                    LastPlayedUtc = Date(p, "lastPlayedUtc")
                });
            }
        }
        if (root.TryGetProperty("feed", out var fd) && fd.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in fd.EnumerateArray())
            {
                snap.Feed.Add(new SocialFeedItem
                {
                    Id = Long(f, "id"),
                    ActorPublicId = Str(f, "actorPublicId") ?? "",
                    ActorDisplayName = Str(f, "actorDisplayName") ?? "",
                    ActorAvatarPath = Str(f, "actorAvatarPath"),
                    Verb = Str(f, "verb") ?? "",
                    ObjectTitle = Str(f, "objectTitle") ?? "",
                    ObjectImageUrl = Str(f, "imageUrl"),
                    AchievementKey = Str(f, "achievementKey"),
                    Detail = Str(f, "detail"),
                    RarityPercent = Dbl(f, "rarityPercent"),
                    CreatedUtc = Date(f, "createdUtc") ?? DateTime.UtcNow,
                    Platform = Str(f, "platform")
                });
            }
        }
        if (root.TryGetProperty("board", out var bd) && bd.ValueKind == JsonValueKind.Array)
        {
            foreach (var b in bd.EnumerateArray())
            {
                snap.Board.Add(new FriendBoardRow
                {
                    Rank = Int(b, "rank"),
                    PublicId = Str(b, "publicId") ?? "",
                    DisplayName = Str(b, "displayName") ?? "",
                    AvatarPath = Str(b, "avatarPath"),
                    Score = Long(b, "score"),
                    IsSelf = Bool(b, "isSelf"),
                    IsPro = Bool(b, "isPro"),
                    IsFounder = Bool(b, "isFounder"),
                    Level = RankLevel(b),
                    Prestige = RankPrestige(b)
                });
            }
        }
        // Without a "self" object, rank, gap and percentile keep the snapshot defaults; with one,
        // a missing percentile becomes 100.0.
        if (root.TryGetProperty("self", out var self) && self.ValueKind == JsonValueKind.Object)
        {
            snap.SelfRank = Int(self, "rank");
            snap.GapToNext = Long(self, "gapToNext");
            snap.SelfPercentile = Dbl(self, "percentile") ?? 100.0;
        }
        return snap;
    }

    /// <summary>
    /// A null settings object returns false without a request; the outgoing keys are camelCase
    /// names that match what GetSettingsAsync reads back.
    /// </summary>
    public async Task<bool> SaveSettingsAsync(SocialSettings settings, CancellationToken ct = default)
    {
        if (settings is null) return false;
        var r = await PostActionAsync("/api/social/settings", new
        {
            emailOnRequestSent = settings.EmailOnRequestSent,
            emailOnRequestReceived = settings.EmailOnRequestReceived,
            defaultPresence = settings.DefaultPresence,
            allowRequestsFrom = settings.AllowRequestsFrom,
            messageToastsEnabled = settings.MessageToastsEnabled,
            profileVisibility = settings.ProfileVisibility
        }, ct);
        return r.Ok;
    }

    /// <summary>
    /// Sends the game name, platform and app id to the given friend and returns the common action
    /// result.
    /// </summary>
    public Task<SocialActionResult> SendGameInviteAsync(
        string toPublicId, string gameName, string platform, string appId, CancellationToken ct = default) =>
        PostActionAsync("/api/social/game-invite", new { toPublicId, gameName, platform, appId }, ct);
}
