/*
 * Fetches roadmap polls and posts votes over HTTP, and turns the JSON replies into RoadmapPoll and
 * RoadmapOption models. FetchAsync walks the "polls" array through ParsePoll. ParseOptions is
 * shared between ParsePoll and VoteAsync, so poll listings and vote replies read options in the
 * same shape. Failures come back as result records with Ok false and empty lists instead of
 * exceptions, so callers only branch on flags. The only shared state is one static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Roadmap;

namespace EvmeRen.Services.Server;

/// <summary>HTTP client for the server-side roadmap + polls.
/// GET returns the polls with their counts; the Bearer token is attached
/// only when the caller is signed in (the response includes `canVote`).
/// POST /api/roadmap/vote is JWT-only — the caller must be signed in.</summary>
public sealed class ServerRoadmapClient
{
    /// <summary>
    /// One HttpClient serves every instance. A request that runs past 15 seconds is cancelled and
    /// ends up in the method's catch block like any other failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// This is null when the parameterless constructor is used. FetchAsync then sends without a
    /// Bearer, and VoteAsync returns "not_signed_in" without touching the network.
    /// </summary>
    private readonly ServerAuthBridge? _auth;

    public ServerRoadmapClient() : this(null) { }
    public ServerRoadmapClient(ServerAuthBridge? auth) { _auth = auth; }

    public sealed record RoadmapFetchResult(
        bool Ok,
        bool CanVote,
        IReadOnlyList<RoadmapPoll> Polls);

    public async Task<RoadmapFetchResult> FetchAsync(CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://server.example/api/roadmap");
            // The token is read on each call, so a token the bridge has replaced since the last
            // request is used.
            string? token = _auth?.AccessToken;
            if (!string.IsNullOrEmpty(token)) req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            // A non-success status is reported as a failure without parsing the body.
            if (!resp.IsSuccessStatusCode)
                return new RoadmapFetchResult(false, false, System.Array.Empty<RoadmapPoll>());
            string json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // This is true only for a JSON literal true. A missing property, false, or the string
            // "true" all give false.
            bool canVote = root.TryGetProperty("canVote", out JsonElement cv) && cv.ValueKind == JsonValueKind.True;
            var polls = new List<RoadmapPoll>();
            // A missing or non-array "polls" still gives Ok true with an empty list, which callers
            // can tell apart from a failed request.
            if (root.TryGetProperty("polls", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement p in arr.EnumerateArray()) polls.Add(ParsePoll(p));
            }
            return new RoadmapFetchResult(true, canVote, polls);
        }
        catch
        {
            // The catch handles network errors, timeouts, cancellation and malformed JSON alike.
            return new RoadmapFetchResult(false, false, System.Array.Empty<RoadmapPoll>());
        }
    }

    public sealed record RoadmapVoteResult(
        bool Ok,
        string? Error,
        int? MyVote,
        long TotalVotes,
        IReadOnlyList<RoadmapOption> Options);

    public async Task<RoadmapVoteResult> VoteAsync(long pollId, int optionIndex, CancellationToken ct = default)
    {
        string? token = _auth?.AccessToken;
        // The sign-in check sits outside the try, so "not_signed_in" is never mistaken for
        // "network".
        if (string.IsNullOrEmpty(token))
            return new RoadmapVoteResult(false, "not_signed_in", null, 0, System.Array.Empty<RoadmapOption>());
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://server.example/api/roadmap/vote")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["pollId"]      = pollId.ToString(),
                    ["optionIndex"] = optionIndex.ToString(),
                })
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            // Unlike FetchAsync, the status code is not checked here. An error reply such as
            // {"ok":false,"error":"..."} is parsed and its error string is passed to the caller. A
            // non-JSON body throws and is reported as "network".
            string json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            JsonElement r = doc.RootElement;
            bool ok = r.TryGetProperty("ok", out JsonElement okEl) && okEl.ValueKind == JsonValueKind.True;
            string? err = r.TryGetProperty("error", out JsonElement eEl) && eEl.ValueKind == JsonValueKind.String
                ? eEl.GetString() : null;
            // GetInt32 throws for a number that has a fraction or does not fit in an int, which
            // also lands in the "network" branch.
            int? myVote = r.TryGetProperty("myVote", out JsonElement mvEl) && mvEl.ValueKind == JsonValueKind.Number
                ? mvEl.GetInt32() : (int?)null;
            long total = r.TryGetProperty("totalVotes", out JsonElement tEl) && tEl.ValueKind == JsonValueKind.Number
                ? tEl.GetInt64() : 0;
            // Options are read from the root of the vote reply, using the same layout as inside a
            // poll.
            IReadOnlyList<RoadmapOption> options = ParseOptions(r);
            return new RoadmapVoteResult(ok, err, myVote, total, options);
        }
        catch
        {
            return new RoadmapVoteResult(false, "network", null, 0, System.Array.Empty<RoadmapOption>());
        }
    }

    private static RoadmapPoll ParsePoll(JsonElement p)
    {
        // Each field falls back when its property is missing or has the wrong kind. For example,
        // {"id":7} gives Id 7, Question "", TotalVotes 0, MyVote null, Closed false and no
        // options.
        var poll = new RoadmapPoll
        {
            Id         = p.TryGetProperty("id",         out JsonElement a) && a.ValueKind == JsonValueKind.Number ? a.GetInt64() : 0L,
            Question   = p.TryGetProperty("question",   out JsonElement b) && b.ValueKind == JsonValueKind.String ? b.GetString() ?? "" : "",
            TotalVotes = p.TryGetProperty("totalVotes", out JsonElement c) && c.ValueKind == JsonValueKind.Number ? c.GetInt64() : 0L,
            MyVote     = p.TryGetProperty("myVote",     out JsonElement d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : (int?)null,
            Closed     = p.TryGetProperty("closed",     out JsonElement e) && e.ValueKind == JsonValueKind.True,
            Options    = new List<RoadmapOption>(ParseOptions(p)),
        };
        return poll;
    }

    private static IReadOnlyList<RoadmapOption> ParseOptions(JsonElement parent)
    {
        var opts = new List<RoadmapOption>();
        // Index is taken from the JSON, not from the option's position in the array. An option
        // without an index gets 0, so two options can share index 0. A "percent" such as 33.5
        // makes GetInt32 throw, and the whole fetch or vote then fails.
        if (parent.TryGetProperty("options", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement o in arr.EnumerateArray())
            {
                opts.Add(new RoadmapOption
                {
                    Index   = o.TryGetProperty("index",   out JsonElement a) && a.ValueKind == JsonValueKind.Number ? a.GetInt32() : 0,
                    Text    = o.TryGetProperty("text",    out JsonElement b) && b.ValueKind == JsonValueKind.String ? b.GetString() ?? "" : "",
                    Votes   = o.TryGetProperty("votes",   out JsonElement c) && c.ValueKind == JsonValueKind.Number ? c.GetInt64() : 0L,
                    Percent = o.TryGetProperty("percent", out JsonElement d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : 0,
                });
            }
        }
        return opts;
    }
}
