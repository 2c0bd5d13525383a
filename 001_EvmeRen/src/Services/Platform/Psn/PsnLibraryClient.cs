using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;

namespace EvmeRen.Services.Platform.Psn
{
    // Enumerates the titles a linked PlayStation account has played, from
    // Sony's "My Games" web endpoint:
    //   GET https://m.np.playstation.com/api/gamelist/v2/users/me/titles
    //
    // Scope:
    //  * GET only. No writes to the user's PSN account.
    //  * A rejected token gets one renewal attempt (PsnTokenRenewal); after
    //    that the listing is reported as partial.
    public sealed class PsnLibraryClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private const string BaseUrl = "https://m.np.playstation.com/api/gamelist/v2/users/me/titles";

        // Paging is by offset and terminates when a page comes back short.
        private const int PageSize = 200;

        // Hard ceiling on pages fetched (200*40 = 8k titles). Guarantees
        // termination if the endpoint ever fails to end its pages.
        private const int MaxPages = 40;

        public sealed class PsnTitle
        {
            public string TitleId { get; init; } = string.Empty;
            public string Name { get; init; } = string.Empty;

            // Cover image URL as reported by the endpoint.
            public string ImageUrl { get; init; } = string.Empty;

            // Sony's library category string for the title row.
            public string Category { get; init; } = string.Empty;

            // PSN playtime in MINUTES, parsed from the endpoint's playDuration
            // field. 0 when the endpoint omits / cannot parse the field —
            // "unknown", which callers MUST treat as no-claim.
            public double PlaytimeMinutes { get; init; }

            // Timestamp of the most recent play session (Sony's
            // lastPlayedDateTime, exposed as UTC). Null when unknown.
            public DateTime? LastPlayedUtc { get; init; }

            public int EarnedBronze { get; init; }
            public int EarnedSilver { get; init; }
            public int EarnedGold { get; init; }
            public int EarnedPlatinum { get; init; }
            public int DefinedBronze { get; init; }
            public int DefinedSilver { get; init; }
            public int DefinedGold { get; init; }
            public int DefinedPlatinum { get; init; }
            public int EarnedTrophyTotal
                => EarnedBronze + EarnedSilver + EarnedGold + EarnedPlatinum;
            public int DefinedTrophyTotal
                => DefinedBronze + DefinedSilver + DefinedGold + DefinedPlatinum;

            // Trophy-set identifiers. Empty string = not present on the row.
            public string NpCommunicationId { get; init; } = string.Empty;
            public string NpServiceName { get; init; } = string.Empty;
        }

        public sealed class PsnLibrary
        {
            // Every title row in the library, including titles without trophy data.
            public List<PsnTitle> Titles { get; } = new List<PsnTitle>();

            // True only when every page of the listing fetched cleanly. A
            // partial listing (auth failure / throttle mid-way) must not be
            // mistaken for "this account played nothing": the caller uses
            // this to decide whether it is safe to prune rows the library
            // previously reported.
            public bool Complete { get; set; } = true;

            // Maximum totalItemCount seen on any page — the endpoint's own
            // reported library size for this account.
            public int ReportedTotal { get; set; }
        }

        /// <summary>
        /// Walks the listing page by page until a short or empty page, MaxPages, or a failure.
        /// Complete ends false after any transport error, read error or non-success status that is
        /// not recovered, and on a whitespace token no request is made at all.
        /// </summary>
        public async Task<PsnLibrary> GetLibraryAsync(string accessToken, CancellationToken ct = default)
        {
            var library = new PsnLibrary();
            // No token means nothing could be read, so the result is flagged partial rather than
            // returned as an empty but complete library.
            if (string.IsNullOrWhiteSpace(accessToken)) { library.Complete = false; return library; }

            int offset = 0;
            // Shared across all pages, so the token renewal path runs at most once per listing
            // even if a later page is rejected again.
            bool renewalTried = false;
            for (int page = 0; page < MaxPages; page++)
            {
                // Offset advances by the number of rows the page held, not by PageSize. Rows
                // skipped for a missing id or name still count, so the next page starts after
                // them.
                var url = $"{BaseUrl}?limit={PageSize}&offset={offset}";
                HttpResponseMessage res;
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    res = await Http.SendAsync(req, ct).ConfigureAwait(false);
                }
                catch
                {
                    // Transport failure mid-listing → partial (caller will not prune).
                    library.Complete = false;
                    break;
                }

                using (res)
                {
                    // 429 Too Many Requests: back off ONCE inline (20s) and retry
                    // this page before giving up on the whole listing.
                    if (res.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        // Set false before the wait so that every exit from this branch (cancelled
                        // delay, failed retry, empty retry) leaves the listing marked partial.
                        library.Complete = false; // this response itself was throttled
                        // A cancelled delay throws, and the catch leaves the loop with the listing
                        // still partial.
                        try { await Task.Delay(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false); }
                        catch { break; }

                        try
                        {
                            using var retryReq = new HttpRequestMessage(HttpMethod.Get, url);
                            retryReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                            retryReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                            using var retryRes = await Http.SendAsync(retryReq, ct).ConfigureAwait(false);
                            // A second throttle or any other failure on the retry ends the
                            // listing. There is no further backoff and no token renewal on this
                            // path.
                            if (!retryRes.IsSuccessStatusCode) break;

                            var retryBody = await retryRes.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                            int retryCount = ParsePage(retryBody, library);
                            if (retryCount <= 0) break;

                            // The retry returned real data — this listing is good after all.
                            library.Complete = true;
                            offset += retryCount;
                            // Returning here skips the using-scope exit of res only in the sense
                            // of control flow; the using still disposes it.
                            if (retryCount < PageSize) return library; // last page, done
                            // Continuing skips the renewal and status checks below, which apply
                            // only to the original throttled response.
                            continue;
                        }
                        catch
                        {
                            break;
                        }
                    }

                    // One refresh-and-retry on a token rejection, then give up with
                    // whatever we have.
                    if (!renewalTried && PsnTokenRenewal.IsTokenRejection(res.StatusCode))
                    {
                        renewalTried = true;
                        // The renewed token replaces accessToken for all later pages, not only for
                        // this retry.
                        var renewed = await PsnTokenRenewal.TryRenewAsync(accessToken, ct).ConfigureAwait(false);
                        if (!string.IsNullOrWhiteSpace(renewed))
                        {
                            accessToken = renewed;
                            try
                            {
                                using var renewReq = new HttpRequestMessage(HttpMethod.Get, url);
                                renewReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                                renewReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                                using var renewRes = await Http.SendAsync(renewReq, ct).ConfigureAwait(false);
                                if (renewRes.IsSuccessStatusCode)
                                {
                                    var renewBody = await renewRes.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                                    int renewCount = ParsePage(renewBody, library);
                                    if (renewCount > 0)
                                    {
                                        // Only a successful, non-empty retry continues. Any other
                                        // outcome falls through to the status check below, which
                                        // sees the original rejected response and ends the listing
                                        // as partial.
                                        offset += renewCount;
                                        if (renewCount < PageSize) return library;
                                        continue;
                                    }
                                }
                            }
                            catch { /* retry is best-effort */ }
                        }
                    }

                    if (!res.IsSuccessStatusCode)
                    {
                        // 401/403 or anything else non-success: mark the listing
                        // partial — the caller will keep the prior snapshot rather
                        // than treat a truncated response as ground truth.
                        library.Complete = false;
                        break;
                    }

                    string body;
                    try { body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
                    catch { library.Complete = false; break; }

                    int added = ParsePage(body, library);
                    // A page that parses to nothing, including invalid JSON or a missing titles
                    // array, ends paging without clearing Complete.
                    if (added <= 0) break;
                    offset += added;
                    // Example: 450 titles load as pages of 200, 200 and 50, and the 50-row page
                    // ends the loop.
                    if (added < PageSize) break; // short page == last page
                }
            }
            return library;
        }

        /// <summary>
        /// Adds the page's usable rows to library and returns how many rows the page held. Zero covers an
        /// empty body, malformed JSON, a non-object root and a missing titles array.
        /// </summary>
        private static int ParsePage(string body, PsnLibrary library)
        {
            if (string.IsNullOrWhiteSpace(body)) return 0;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return 0;

                // The largest totalItemCount across pages is kept, so a smaller value on a later
                // page cannot lower it.
                if (root.TryGetProperty("totalItemCount", out var total) &&
                    total.ValueKind == JsonValueKind.Number &&
                    total.TryGetInt32(out var totalVal) &&
                    totalVal > library.ReportedTotal)
                {
                    library.ReportedTotal = totalVal;
                }

                if (!root.TryGetProperty("titles", out var titles) ||
                    titles.ValueKind != JsonValueKind.Array) return 0;

                int added = 0;
                foreach (var title in titles.EnumerateArray())
                {
                    if (title.ValueKind != JsonValueKind.Object) continue;

                    var titleId = ReadString(title, "titleId");
                    // Rows without a titleId or any name are dropped. They still count toward
                    // the page's row count, which feeds the offset.
                    if (string.IsNullOrWhiteSpace(titleId)) continue;

                    var name = ReadString(title, "localizedName");
                    // The localized name wins and the plain name is the fallback; the same order
                    // applies to the image URL below.
                    if (string.IsNullOrWhiteSpace(name)) name = ReadString(title, "name");
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    var imageUrl = ReadString(title, "localizedImageUrl");
                    if (string.IsNullOrWhiteSpace(imageUrl)) imageUrl = ReadString(title, "imageUrl");
                    var playDuration = ParseDurationMinutes(ReadString(title, "playDuration"));
                    // Consumed by the DB writer (see PsnPlaytimeBackfill).
                    PsnPlaytimeBackfill.Record(titleId, playDuration);

                    library.Titles.Add(new PsnTitle
                    {
                        TitleId = titleId,
                        Name = name,
                        ImageUrl = imageUrl,
                        Category = ReadString(title, "category"),
                        PlaytimeMinutes = playDuration,
                        LastPlayedUtc = ParseUtc(ReadString(title, "lastPlayedDateTime")),
                    });
                    added++;
                }
                return titles.GetArrayLength();
            }
            catch
            {
                // A JSON error partway through the array returns 0, but rows already added to
                // library stay there.
                return 0;
            }
        }

        // ISO-8601 duration → minutes. Observed shapes: "PT1H45M16S"
        // (sub-day), "P1DT17H25M15S" (days appear past 24h). XmlConvert's
        // TimeSpan parser accepts this ISO-8601 subset.
        // Unparseable → 0 ("unknown", no claim).
        private static double ParseDurationMinutes(string iso)
        {
            if (string.IsNullOrWhiteSpace(iso)) return 0;
            try
            {
                // Example: "PT1H45M16S" is 105 + 16/60, about 105.27 minutes; "P1DT17H25M15S" is
                // about 2485.25.
                return System.Xml.XmlConvert.ToTimeSpan(iso).TotalMinutes;
            }
            catch
            {
                return 0;
            }
        }

        // "2026-05-23T09:54:12.000Z" → UTC instant; null if absent/unparseable.
        private static DateTime? ParseUtc(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // AssumeUniversal treats a value with no zone as UTC, and AdjustToUniversal returns
            // the result with Kind set to Utc.
            return DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// Returns empty for a missing property, a non-string value or a null string, so callers
        /// need only test for whitespace.
        /// </summary>
        private static string ReadString(JsonElement obj, string name)
        {
            try
            {
                return obj.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String
                    ? prop.GetString() ?? string.Empty
                    : string.Empty;
            }
            catch { return string.Empty; }
        }
    }

    // PSN display names carry marketing noise: console tags, edition words,
    // trademark glyphs. This produces a cleaned form for search and compare
    // input only — the original PSN name is still what gets displayed.
    public static class PsnLookupName
    {
        // Edition words, optionally followed by "edition".
        private static readonly System.Text.RegularExpressions.Regex EditionWords =
            new(@"\b(definitive|complete|deluxe|ultimate|standard|gold|legacy|anniversary|remaster(?:ed)?|director'?s\s+cut|game\s+of\s+the\s+year|goty|bundle|pack|cross-?gen)\b(\s+edition)?",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        // Console edition tags PSN appends ("… PS4", "… PS5"). Stripped for
        // search only: they identify the console build, not the game.
        private static readonly System.Text.RegularExpressions.Regex ConsoleTags =
            new(@"\b(ps4|ps5|ps3|ps\s*vita|playstation\s*[345]?)\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        private static readonly System.Text.RegularExpressions.Regex NonAlphanumeric =
            new(@"[^a-z0-9 ]", System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex MultiSpace =
            new(@"\s{2,}", System.Text.RegularExpressions.RegexOptions.Compiled);

        // Published PSN name → the form a human shops under / Steam indexes.
        // Returns the trimmed input if nothing recognisable remains.
        public static string ForSearch(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName)) return string.Empty;
            try
            {
                var s = displayName;
                // Trademark glyphs are replaced with a space so adjacent words
                // do not fuse once the glyph is gone.
                s = s.Replace("™", " ").Replace("®", " ").Replace("©", " ");
                // Console tags are removed before edition words so a name like "Gold PS5" loses
                // both. Both patterns are word-bounded, so "ps4" inside a longer word is kept.
                s = ConsoleTags.Replace(s, " ");
                s = EditionWords.Replace(s, " ");
                // Stripping can leave a separator stranded after a space
                // ("Name :"); pull it back onto the preceding word.
                s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+([:,;!?])", "$1");
                s = MultiSpace.Replace(s, " ").Trim(' ', '-', '–', '—', ':', ',');
                // When stripping removes everything (for example a title that is only "Deluxe
                // Edition"), the original name is returned trimmed instead of an empty string.
                return string.IsNullOrWhiteSpace(s) ? displayName.Trim() : s;
            }
            catch
            {
                return displayName.Trim();
            }
        }

        // Lowercase, strip trademark noise, collapse whitespace.
        public static string ForCompare(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            try
            {
                // ASCII-only after this step: accented and non-Latin letters become spaces, so
                // names written only in such letters compare as empty.
                var s = ForSearch(name).ToLowerInvariant();
                s = NonAlphanumeric.Replace(s, " ");
                return MultiSpace.Replace(s, " ").Trim();
            }
            catch { return string.Empty; }
        }

        // Decides whether a search candidate is the same title as the PSN
        // source name: equal compare forms, or the shorter one (at least 8
        // characters) is a whole-word prefix of the longer.
        public static bool IsPlausibleMatch(string sonyName, string candidateName)
        {
            var a = ForCompare(sonyName);
            var b = ForCompare(candidateName);
            if (a.Length == 0 || b.Length == 0) return false;
            if (string.Equals(a, b, System.StringComparison.Ordinal)) return true;
            var shorter = a.Length <= b.Length ? a : b;
            var longer = a.Length <= b.Length ? b : a;
            // The 8-character minimum and the trailing space keep short names like "doom" from
            // matching "doom eternal", and keep "halo" from matching "halogen".
            return shorter.Length >= 8 && longer.StartsWith(shorter + " ", System.StringComparison.Ordinal);
        }
    }
}
