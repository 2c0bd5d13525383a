/*
 * Reports local per-game playtime to the server, grouped by provider. TriggerAsync starts a
 * background run after an optional delay. RunAsync lets only one run loop go at a time through two
 * interlocked flags, so triggers that arrive mid-run collapse into one more pass. Each pass maps
 * every game's platform to a provider, filters out unwanted rows, derives a game id, dedupes,
 * rounds the minutes and hands each provider's list to ReportAsync. ReportAsync splits the list
 * into batches, and PostBatchAsync posts each batch as JSON, refreshing the token once on a 401.
 * Failures are swallowed throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Platform.Psn;

namespace EvmeRen.Services.Server;

public sealed class PlaytimeReportClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    private const string PlaytimeReportUrl = "https://platform.example/api/platform/playtime/report";

    // The PSN storefront platform label.
    private const string PsnPlatform = "PSN";

    /// <summary>
    /// Lookup ignores case, so "psn" and "Psn" both map to "psn"; games on platforms not listed
    /// here are never reported.
    /// </summary>
    private static readonly Dictionary<string, string> ProviderByPlatform = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Xbox"] = "xbox",
        ["Epic"] = "epic",
        ["GOG"] = "gog",
        ["EA"] = "ea",
        ["Valdemex"] = "valdemex",
        ["itch"] = "itch",
        ["Battlenet"] = "battlenet",
        ["Riot"] = "riot",
        ["PSN"] = "psn",
        // Custom games are reported under provider "evmeren" so they count too.
        ["EvmeRen"] = "evmeren",
    };

    private const int MaxGamesPerRequest = 5000;

    private readonly ServerAuthBridge _auth;
    /// <summary>
    /// _running is 1 while a run loop is active, and _rerunRequested records triggers that arrived
    /// during it.
    /// </summary>
    private int _running;
    private int _rerunRequested;

    /// <summary>
    /// Uses the same table RunOnceAsync checks, though a true result does not promise that a given
    /// row survives the later filters.
    /// </summary>
    public static bool IsClientReportedPlatform(string? platform) =>
        !string.IsNullOrWhiteSpace(platform) && ProviderByPlatform.ContainsKey(platform);

    public PlaytimeReportClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>
    /// getGames is called only when the run executes, so a deferred run sees the list as it is
    /// then. The returned task always completes without faulting, and the delay cannot be
    /// cancelled.
    /// </summary>
    public Task TriggerAsync(Func<IReadOnlyList<GameData>> getGames, int deferMs = 5000)
    {
        return Task.Run(async () =>
        {
            try
            {
                if (deferMs > 0) await Task.Delay(deferMs).ConfigureAwait(false);
                await RunAsync(getGames).ConfigureAwait(false);
            }
            catch
            {
            }
        });
    }

    private async Task RunAsync(Func<IReadOnlyList<GameData>> getGames)
    {
        // A run is already active: leave the rerun flag for its loop and return at once.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            Interlocked.Exchange(ref _rerunRequested, 1);
            return;
        }
        try
        {
            // Clears flags set before this pass starts, since the pass below already reads the
            // current games.
            Interlocked.Exchange(ref _rerunRequested, 0);
            do
            {
                await RunOnceAsync(getGames).ConfigureAwait(false);
            }
            while (Interlocked.CompareExchange(ref _rerunRequested, 0, 1) == 1);
        }
        finally
        {
            // Released in finally so a throwing pass cannot leave later triggers locked out.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    private async Task RunOnceAsync(Func<IReadOnlyList<GameData>> getGames)
    {
        try
        {
            // Without a token the pass ends before getGames is even called.
            if (string.IsNullOrEmpty(_auth?.AccessToken)) return;
            IReadOnlyList<GameData> games;
            try { games = getGames() ?? Array.Empty<GameData>(); }
            catch { return; }

            Dictionary<string, List<(string id, string? name, int minutes)>> byProvider =
                new(StringComparer.Ordinal);
            HashSet<string> seen = new(StringComparer.Ordinal);
            foreach (GameData g in games)
            {
                if (g == null) continue;
                // A null platform becomes empty, is not in the table, and the row is skipped.
                if (!ProviderByPlatform.TryGetValue(g.Platform ?? string.Empty, out string? provider)) continue;
                if (ServerEchoRowSignature.IsSeedPlaceholderRow(g)) continue;
                if (ServerEchoRowSignature.IsJunkEchoRow(g)) continue;
                if (string.Equals(provider, "psn", StringComparison.Ordinal)
                    && PsnLegacyTrophyBackfill.IsLegacyConsoleRow(g.AppId))
                {
                    continue;
                }
                // Xbox 360 editions are reported under their own provider.
                if (string.Equals(provider, "xbox", StringComparison.Ordinal)
                    && XboxEditionLabel.IsXbox360(g.EffectivePlatformEdition))
                {
                    provider = "xbox360";
                }
                string gameId = InternalIdHelper.ComputeInternalId(g);
                if (string.Equals(provider, "evmeren", StringComparison.Ordinal))
                {
                    // Normalized CrossDeviceKey so the same custom game dedupes across platforms.
                    string titleKey = LocalGameIdentity.CrossDeviceKey(g.Name);
                    if (string.IsNullOrWhiteSpace(titleKey))
                    {
                        continue;
                    }
                    // A blank key skips the row; otherwise the id becomes "evmeren:" plus the key.
                    gameId = "evmeren:" + titleKey;
                }
                // Generated row ids can't dedupe across devices; use the storefront AppId instead.
                if ((string.Equals(provider, "epic", StringComparison.Ordinal)
                     || string.Equals(provider, "gog", StringComparison.Ordinal))
                    && ServerEchoRowSignature.IsGeneratedRowId(g.ID)
                    && !string.IsNullOrWhiteSpace(g.AppId))
                {
                    // For example, provider "gog" with AppId " 123 " gives "gog:123".
                    gameId = provider + ":" + g.AppId.Trim();
                }
                if (string.IsNullOrEmpty(gameId)) continue;
                // With no colon IndexOf gives -1, so payloadStart is 0 and the check is skipped.
                // "gog:123" gives 4 and checks "123", and a trailing colon makes payloadStart
                // equal the length, which is also skipped.
                int payloadStart = gameId.IndexOf(':') + 1;
                if (payloadStart > 0 && payloadStart < gameId.Length
                    && ServerEchoRowSignature.IsClientEchoAppId(gameId.Substring(payloadStart)))
                {
                    continue;
                }
                // Dedupe per (provider, gameId); the first row wins.
                if (!seen.Add(provider + "|" + gameId)) continue;
                double minutes = ReportedMinutesFor(g);
                // Negative, NaN and infinite minutes are reported as 0.
                if (minutes < 0 || double.IsNaN(minutes) || double.IsInfinity(minutes)) minutes = 0;
                if (!byProvider.TryGetValue(provider, out List<(string id, string? name, int minutes)>? list))
                {
                    list = new List<(string id, string? name, int minutes)>();
                    byProvider[provider] = list;
                }
                // Math.Round rounds halves to even here: 2.5 gives 2 and 3.5 gives 4.
                list.Add((gameId, g.Name, (int)Math.Round(minutes)));
            }

            if (byProvider.Count == 0) return;
            foreach (KeyValuePair<string, List<(string id, string? name, int minutes)>> kv in byProvider)
            {
                // Providers are posted one after another without cancellation, and a failed
                // provider neither stops the rest nor is seen here.
                await ReportAsync(kv.Key, kv.Value, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch
        {
        }
    }

    // PSN: trust the stored playtime value. Everything else: the effective-minutes view.
    private static double ReportedMinutesFor(GameData? g)
    {
        // PSN rows use the stored minutes, and any value that is not positive gives 0; other
        // platforms use the resolver, and an exception there gives 0.
        if (g == null) return 0;
        if (string.Equals(g.Platform, PsnPlatform, StringComparison.OrdinalIgnoreCase))
        {
            double psn = g.PlaytimeMinutes;
            return psn > 0 ? psn : 0;
        }
        try
        {
            return PlaytimeDisplayResolver.EffectiveGameMinutes(g);
        }
        catch
        {
            return 0;
        }
    }

    public async Task<bool> ReportAsync(string provider, IReadOnlyList<(string id, string? name, int minutes)> games, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(provider)) return false;
        // A blank provider or an empty list returns false; otherwise the result is true only if
        // every non-empty batch was accepted.
        if (games == null || games.Count == 0) return false;
        bool allAccepted = true;
        for (int i = 0; i < games.Count; i += MaxGamesPerRequest)
        {
            // For 12000 games the batches are 5000, 5000 and 2000; at i = 10000, take = min(5000,
            // 2000) = 2000.
            int take = Math.Min(MaxGamesPerRequest, games.Count - i);
            List<ReportGame> batch = new(take);
            for (int j = i; j < i + take; j++)
            {
                (string id, string? name, int minutes) entry = games[j];
                if (string.IsNullOrWhiteSpace(entry.id)) continue;
                int mins = entry.minutes < 0 ? 0 : entry.minutes;
                string? trimmedName = entry.name?.Trim();
                // A blank name is sent as null and one longer than 255 characters is cut to 255.
                if (string.IsNullOrEmpty(trimmedName)) trimmedName = null;
                else if (trimmedName.Length > 255) trimmedName = trimmedName.Substring(0, 255);
                batch.Add(new ReportGame { gameId = entry.id, name = trimmedName, playtimeMinutes = mins });
            }
            // A batch left empty by blank ids is skipped and does not count as a failure.
            if (batch.Count == 0) continue;
            bool ok = await PostBatchAsync(provider, batch, allowRefresh: true, ct).ConfigureAwait(false);
            if (!ok) allAccepted = false;
        }
        return allAccepted;
    }

    /// <summary>
    /// Lower-case property names make the default serializer emit gameId, name and playtimeMinutes
    /// exactly.
    /// </summary>
    private sealed class ReportGame
    {
        public string gameId { get; set; } = "";
        public string? name { get; set; }
        public int playtimeMinutes { get; set; }
    }

    private async Task<bool> PostBatchAsync(string provider, List<ReportGame> batch, bool allowRefresh, CancellationToken ct)
    {
        string? token = _auth?.AccessToken;
        if (string.IsNullOrEmpty(token)) return false;
        try
        {
            // Produces {"provider":...,
            // "games":[{"gameId":...,"name":...,"playtimeMinutes":...}]}, and a null name is
            // written as null with default options.
            string body = JsonSerializer.Serialize(new { provider, games = batch });
            using HttpRequestMessage req = new(HttpMethod.Post, PlaytimeReportUrl);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            // On a 401, one refresh is tried and the retry passes false, so a second 401 returns
            // false through the status check.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRefresh)
            {
                if (await _auth.RefreshAsync(ct).ConfigureAwait(false))
                    return await PostBatchAsync(provider, batch, allowRefresh: false, ct).ConfigureAwait(false);
                return false;
            }
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            // Any exception, cancellation included, counts as a rejected batch.
            return false;
        }
    }
}
