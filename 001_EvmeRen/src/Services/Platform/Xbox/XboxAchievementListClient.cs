using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Xbox
{
    /// <summary>
    /// Pulls the per-title achievement list from Microsoft's achievements service
    /// (<b>achievements.xboxlive.com/users/xuid(X)/achievements?titleId=…</b>) and maps it to
    /// <see cref="GameAchievementEntry"/> rows — name, description, icons, earned state +
    /// unlock time and hidden flag.
    /// </summary>
    /// <remarks>
    /// Failures are absorbed silently and surface through <see cref="FetchStatus"/>.
    /// </remarks>
    public sealed class XboxAchievementListClient
    {
        /// <summary>
        /// One shared client for every fetch; the 30-second timeout surfaces as an exception and so
        /// maps to Error.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>Outcome of a single achievements fetch. 'Ok' is the only state that means "rows
        /// were read"; every failure collapses to a non-Ok status.</summary>
        public enum FetchStatus
        {
            /// <summary>Successfully retrieved at least one achievement row.</summary>
            Ok,
            /// <summary>titleId was empty OR the response carried no achievements. The caller
            /// should treat it as "this game has no achievements", not "fetch failed".</summary>
            None,
            /// <summary>The xuid or the auth header is empty/blank.</summary>
            NotSignedIn,
            /// <summary>Network error, non-2xx HTTP response, empty body or JSON parse failure.</summary>
            Error,
        }

        /// <param name="Status">How the fetch resolved.</param>
        /// <param name="Entries">The mapped roster on <see cref="FetchStatus.Ok"/>; an empty array
        /// otherwise.</param>
        public sealed record Result(FetchStatus Status, IReadOnlyList<GameAchievementEntry> Entries)
        {
            /// <summary>
            /// Failure results always carry an empty array, never null, so callers can enumerate
            /// Entries without a status check.
            /// </summary>
            public static Result Of(FetchStatus s) => new(s, Array.Empty<GameAchievementEntry>());
        }

        /// <summary>
        /// Fetch the full achievement list for one titleId. Returns a <see cref="Result"/> — 'Ok'
        /// carries the mapped rows; every failure (empty titleId, NotSignedIn, network / HTTP /
        /// parse error, or the title has no roster) collapses to a non-Ok status.
        /// </summary>
        /// <remarks>
        /// AUTH CONTRACT: the caller passes the full Xbox Live authorization header value; this
        /// method adds the x-xbl-contract-version=2 header itself.
        /// </remarks>
        public async Task<Result> FetchAsync(string xuid, string authHeader, string titleId,
                                              CancellationToken ct = default)
        {
            // Checked before titleId, so a signed-out user sees NotSignedIn even when titleId is
            // also blank.
            if (string.IsNullOrWhiteSpace(xuid) || string.IsNullOrWhiteSpace(authHeader)) return Result.Of(FetchStatus.NotSignedIn);
            // An empty titleId reports None rather than Error, because there is no game to ask
            // about.
            if (string.IsNullOrWhiteSpace(titleId)) return Result.Of(FetchStatus.None);

            string body;
            try
            {
                // maxItems caps at 1000 — a single-page fetch; rows beyond the cap are not read.
                string url = $"https://achievements.xboxlive.com/users/xuid({xuid})/achievements?titleId={titleId}&maxItems=1000";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.TryAddWithoutValidation("Authorization", authHeader);
                req.Headers.TryAddWithoutValidation("x-xbl-contract-version", "2");
                // Force English labels — the endpoint localises 'name'/'description' according to
                // Accept-Language.
                req.Headers.TryAddWithoutValidation("Accept-Language", "en-US");

                // Cancellation through ct ends up in the OperationCanceledException catch and is
                // reported as Error, not rethrown.
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                // Any non-2xx status, including an expired authorization, maps to Error without
                // reading the body.
                if (!resp.IsSuccessStatusCode) return Result.Of(FetchStatus.Error);
                body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return Result.Of(FetchStatus.Error); }
            catch { return Result.Of(FetchStatus.Error); }

            // A blank 2xx body counts as Error; only a parsed body without achievements counts as
            // None.
            if (string.IsNullOrWhiteSpace(body)) return Result.Of(FetchStatus.Error);

            try
            {
                using var doc = JsonDocument.Parse(body);

                JsonElement arr;
                // A missing or non-array achievements property is treated as "no roster" (None),
                // not as a parse failure.
                if (!doc.RootElement.TryGetProperty("achievements", out arr) || arr.ValueKind != JsonValueKind.Array)
                    return Result.Of(FetchStatus.None);
                if (arr.GetArrayLength() == 0) return Result.Of(FetchStatus.None);

                var entries = new List<GameAchievementEntry>(arr.GetArrayLength());
                foreach (JsonElement a in arr.EnumerateArray())
                {
                    string id          = GetStr(a, "id");
                    string name        = GetStr(a, "name");
                    // Description, falling back to `lockedDescription` when the row carries no
                    // plain description.
                    string desc        = GetStr(a, "description");
                    // Only an empty description falls back; a whitespace-only description is kept
                    // as it is.
                    if (string.IsNullOrEmpty(desc)) desc = GetStr(a, "lockedDescription");

                    // Earned ↔ progressState == 'Achieved'; anything else renders as locked.
                    bool earned = string.Equals(GetStr(a, "progressState"), "Achieved", StringComparison.OrdinalIgnoreCase);
                    // GetBool yields false for a missing or non-boolean isSecret, so rows default
                    // to visible.
                    bool isSecret = GetBool(a, "isSecret");

                    // Icon — prefer explicit Icon mediaAsset; fall back to the first asset of any
                    // type so dialog never renders a blank slot when the title simply tagged the
                    // achievement with a different type.
                    string icon = string.Empty;
                    if (a.TryGetProperty("mediaAssets", out JsonElement assets) && assets.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement m in assets.EnumerateArray())
                        {
                            // An Icon asset with an empty url does not stop the loop, so a later
                            // Icon asset can still supply the url.
                            if (string.Equals(GetStr(m, "type"), "Icon", StringComparison.OrdinalIgnoreCase))
                            {
                                icon = GetStr(m, "url");
                                if (!string.IsNullOrEmpty(icon)) break;
                            }
                        }
                        // The fallback reads the first asset's url even if that asset was an Icon
                        // with an empty url, in which case icon stays empty.
                        if (string.IsNullOrEmpty(icon) && assets.GetArrayLength() > 0)
                            icon = GetStr(assets[0], "url");
                    }

                    DateTime? when = null;
                    if (a.TryGetProperty("progression", out JsonElement prog) && prog.ValueKind == JsonValueKind.Object)
                    {
                        string ts = GetStr(prog, "timeUnlocked");
                        // The timestamp is parsed as UTC and then shown in local time. The Year >
                        // 1 check drops placeholder values of year 1 that locked rows can carry,
                        // so they get no unlock time.
                        if (!string.IsNullOrWhiteSpace(ts)
                            && DateTime.TryParse(ts, CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt)
                            && dt.Year > 1)
                        {
                            when = dt.ToLocalTime();
                        }
                    }

                    // Every array element produces a row, even one with no id and no name, in
                    // which case Id is empty.
                    entries.Add(new GameAchievementEntry
                    {
                        // Prefer the per-title achievement id; fall back to the name so the
                        // field is never empty.
                        Id            = !string.IsNullOrEmpty(id) ? id : name,
                        Name          = name,
                        Description   = desc,
                        EarnedIconUrl = icon,
                        LockedIconUrl = icon, // single mediaAsset serves both states.
                        IsEarned      = earned,
                        UnlockedAt    = when,
                        IsHidden      = isSecret,
                    });
                }

                // Rows are only dropped by the early None checks, so a non-empty array always ends
                // as Ok here.
                return entries.Count > 0
                    ? new Result(FetchStatus.Ok, entries)
                    : Result.Of(FetchStatus.None);
            }
            catch { return Result.Of(FetchStatus.Error); }
        }

        /// <summary>Defensive JSON-string getter — a missing property or a non-string value
        /// (typically null, bool, or a numeric) returns empty rather than throwing on
        /// .GetString.</summary>
        private static string GetStr(JsonElement el, string prop)
            => el.ValueKind == JsonValueKind.Object
                && el.TryGetProperty(prop, out JsonElement v)
                && v.ValueKind == JsonValueKind.String
                    ? v.GetString() ?? string.Empty
                    : string.Empty;

        /// <summary>Defensive JSON-bool getter — same contract as <see cref="GetStr"/>: anything
        /// but a JSON true returns false.</summary>
        private static bool GetBool(JsonElement el, string prop)
            => el.ValueKind == JsonValueKind.Object
                && el.TryGetProperty(prop, out JsonElement v)
                && v.ValueKind == JsonValueKind.True;
    }
}
