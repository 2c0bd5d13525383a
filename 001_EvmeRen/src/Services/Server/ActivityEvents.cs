using System;
using System.Text.Json;
using EvmeRen.Services;

namespace EvmeRen.Services.Server
{
    /// <summary>
    /// Static front for activity events. Every helper is fire-and-forget: it never throws, never
    /// awaits, and does nothing when no client is registered.
    /// </summary>
    public static class ActivityEvents
    {
        public const string GameAdded = "game_added";
        public const string GameRemoved = "game_removed";
        public const string GameLaunched = "game_launched";
        public const string GameUninstalled = "game_uninstalled";
        public const string GameInstalled = "game_installed";

        public const string BacklogAdded = "backlog_added";
        public const string BacklogCompleted = "backlog_completed";
        public const string Export = "export";
        public const string Import = "import";
        public const string MetadataEdit = "metadata_edit";
        public const string Search = "search";
        public const string ThemeApplied = "theme_applied";
        public const string BackgroundApplied = "background_applied";
        public const string PageVisit = "page_visit";
        public const string PageUnlock = "page_unlock";
        public const string ChallengeCompleted = "challenge_completed";
        public const string ChallengeHardCompleted = "challenge_hard_completed";
        public const string SettingsChanged = "settings_changed";
        public const string BacklogGoalCompleted = "backlog_goal_completed";
        public const string BacklogDeadlineMet = "backlog_deadline_met";
        public const string NoBuyPledgeKept = "no_buy_pledge_kept";
        public const string XboxLoginRouteMiss = "xbox_login_route_miss";
        public const string SpeedrunRunCompleted = "speedrun_run_completed";
        public const string SpeedrunPbSet = "speedrun_pb_set";
        public const string EasterEgg = "easter_egg";
        public const string StreamCompleted = "stream_completed";
        public const string JournalEntryCreated = "journal_entry_created";
        public const string StickyNoteCreated = "sticky_note_created";
        public const string VideoWatched = "video_watch";
        public const string PulseLinkOpened = "pulse_link_opened";

        private static ServerActivityClient? Client
        {
            get
            {
                // Lookup failures come back as null, so recording an event can never break the
                // caller.
                try { return App.Services?.GetService<ServerActivityClient>(); }
                catch { return null; }
            }
        }

        private static void Fire(string eventType, string? detail = null)
        {
            // The returned task is discarded on purpose, so a send never blocks the UI thread.
            // Only synchronous throws are caught here, and failures inside the task are not seen
            // by this code.
            try { _ = Client?.RecordEventAsync(eventType, detail); } catch { }
        }

        // Fire with an explicit idempotency key so the server can dedup the same action arriving through more than one path.
        private static void FireWithKey(string eventType, string? detail, string? idempotencyKey)
        {
            try { _ = Client?.RecordEventAsync(eventType, detail, idempotencyKey); } catch { }
        }

        /// <summary>
        /// Takes '|' and ':' out of values because the detail format uses them as separators, and
        /// folds line breaks into spaces. For example "Half:Life|2\n" becomes "Half-Life/2". Null
        /// becomes an empty string.
        /// </summary>
        private static string Clean(string? s) =>
            (s ?? string.Empty).Replace("|", "/").Replace(":", "-").Replace("\r", " ").Replace("\n", " ").Trim();

        // --- convenience helpers with proper detail formatting ---

        public static void RecordGameAdded(string title, string platform, string? appId = null, string? internalId = null, string? releaseDate = null)
        {
            (string detail, string key) = BuildGameAddedSignal(title, platform, appId, internalId, releaseDate);
            // An empty key is sent as null, so adds with no internal id go out without an
            // idempotency key.
            FireWithKey(GameAdded, detail, string.IsNullOrEmpty(key) ? null : key);
        }

        // Pure (no service / IO / HTTP) detail+key derivation for the game_added signal. Returns the detail string and the
        // idempotency key (empty string when no internal id is known).
        public static (string Detail, string Key) BuildGameAddedSignal(string title, string platform, string? appId, string? internalId, string? releaseDate = null)
        {
            // Field order is title, platform, then the optional appid, iid and released, so an
            // added game always carries a title and a platform.
            string detail = $"title:{Clean(title)}|platform:{NormPlatform(platform)}";
            if (!string.IsNullOrWhiteSpace(appId))     detail += $"|appid:{Clean(appId!)}";
            if (!string.IsNullOrWhiteSpace(internalId)) detail += $"|iid:{Clean(internalId!)}";
            // Optional release date, appended only when known; not part of the dedup key.
            if (!string.IsNullOrWhiteSpace(releaseDate)) detail += $"|released:{Clean(releaseDate!)}";
            // The key uses only the internal id, so the same game added with a different title or
            // platform still counts as the same add.
            string key = string.IsNullOrWhiteSpace(internalId) ? string.Empty : "game:added:" + Clean(internalId!);
            return (detail, key);
        }

        public static void RecordGameRemoved(string title, string platform)
            => Fire(GameRemoved, $"title:{Clean(title)}|platform:{NormPlatform(platform)}");

        public static void RecordGameLaunched(string gameId, string title)
            => Fire(GameLaunched, $"gameid:{Clean(gameId)}|title:{Clean(title)}");

        public static void RecordGameUninstalled(string gameId, string title)
            => Fire(GameUninstalled, $"gameid:{Clean(gameId)}|title:{Clean(title)}");

        public static void RecordGameInstalled(string gameId, string? title = null)
            => Fire(GameInstalled, string.IsNullOrWhiteSpace(title)
                ? $"gameid:{Clean(gameId)}"
                : $"gameid:{Clean(gameId)}|title:{Clean(title!)}");

        public static void RecordBacklogAdded(string gameId)
            => Fire(BacklogAdded, $"gameid:{Clean(gameId)}");

        public static void RecordBacklogCompleted(string gameId)
            => Fire(BacklogCompleted, $"gameid:{Clean(gameId)}");

        /// <summary>The user reached their yearly backlog goal.</summary>
        public static void RecordBacklogGoalCompleted(int year)
            => Fire(BacklogGoalCompleted, $"year:{year}");

        /// <summary>A backlog completion inside the user's own completion-deadline window.</summary>
        public static void RecordBacklogDeadlineMet(string gameId)
            => Fire(BacklogDeadlineMet, $"gameid:{Clean(gameId)}");

        /// <summary>The user kept their No-Buy pledge.</summary>
        public static void RecordNoBuyPledgeKept()
            => Fire(NoBuyPledgeKept);

        public static void RecordExport(string format)
            => Fire(Export, $"format:{Clean(format)}");

        public static void RecordImport(string format)
            => Fire(Import, $"format:{Clean(format)}");

        public static void RecordMetadataEdit(string gameId)
            => Fire(MetadataEdit, $"gameid:{Clean(gameId)}");

        // Description edits get their own detail field so they can be counted separately from other metadata edits.
        public static void RecordDescriptionEdited(string gameId, string title)
            => Fire(MetadataEdit, $"gameid:{Clean(gameId)}|title:{Clean(title)}|field:description");

        /// <summary>
        /// With no term the event is sent with a null detail, so it is counted but carries no term.
        /// </summary>
        public static void RecordSearch(string? term = null)
            => Fire(Search, string.IsNullOrWhiteSpace(term) ? null : $"term:{Clean(term)}");

        // Flag-only: no journal contents are sent.
        public static void RecordJournalEntryCreated()
            => Fire(JournalEntryCreated);

        // Flag-only: no note contents are sent.
        public static void RecordStickyNoteCreated()
            => Fire(StickyNoteCreated);

        public static void RecordThemeApplied(string theme)
            => Fire(ThemeApplied, $"theme:{Clean(theme)}");

        public static void RecordBackgroundApplied(string bg)
            => Fire(BackgroundApplied, $"bg:{Clean(bg)}");

        public static void RecordPageVisit(string page)
        {
            // The client is read once, so the visited check and the send both use the same
            // instance.
            var client = Client;
            // A page visit is recorded only when a client exists; without one there is no
            // visited-set to check against.
            if (client is null || string.IsNullOrWhiteSpace(page)) return;
            // Pages are trimmed and lower-cased but not cleaned, so "Home " and "home" count as
            // one page.
            string normalized = page.Trim().ToLowerInvariant();
            // The client decides whether this is the first visit, and the event is sent only when
            // it reports that it is.
            if (client.MarkPageVisited(normalized)) Fire(PageVisit, $"page:{normalized}");
        }

        /// <summary>
        /// A null page still fires an event, with the detail "page:".
        /// </summary>
        public static void RecordPageUnlock(string page)
            => Fire(PageUnlock, $"page:{(page ?? string.Empty).Trim().ToLowerInvariant()}");

        public static void RecordSettingsChanged(string settingKey)
            => Fire(SettingsChanged, $"setting:{Clean(settingKey)}");

        public static void RecordChallengeCompleted(string difficulty, string? name = null, string? description = null)
        {
            // Difficulty is lower-cased before the comparison below, so "Hard" and " HARD " both
            // count as hard.
            string d = (difficulty ?? string.Empty).Trim().ToLowerInvariant();
            string rich = string.IsNullOrWhiteSpace(name) ? string.Empty : $"|name:{Clean(name)}";
            if (!string.IsNullOrWhiteSpace(description)) rich += $"|desc:{Clean(description)}";
            Fire(ChallengeCompleted, $"difficulty:{d}{rich}");
            // A hard completion sends two events with the same extra details: the general one and
            // the hard-only one.
            if (d == "hard") Fire(ChallengeHardCompleted, $"difficulty:hard{rich}");
        }

        public static void RecordXboxLoginRouteMiss(string optionTexts)
            => Fire(XboxLoginRouteMiss, $"options:{Clean(optionTexts)}");

        /// <summary>A completed practice run, keyed by its attempt id.</summary>
        public static void RecordSpeedrunRunCompleted(string attemptId, long finalMs, bool gold, string categoryId, bool full)
        {
            // This detail uses ';' and raw ids with no Clean, unlike the '|' format used elsewhere
            // in this class.
            string detail = $"sr:{attemptId};rta:{finalMs};gold:{(gold ? 1 : 0)};cat:{categoryId};full:{(full ? 1 : 0)}";
            // The key holds only the attempt id, so repeated reports of one attempt collapse into
            // one run.
            FireWithKey(SpeedrunRunCompleted, detail, "sr:run:" + attemptId);
        }

        /// <summary>A completed run raised a target's personal best.</summary>
        public static void RecordSpeedrunPbSet(string targetId, string categoryId)
        {
            string detail = $"target:{targetId};cat:{categoryId}";
            // One key per target and category. For example target "t1" and category "any%" give
            // "sr:pb:t1:any%".
            FireWithKey(SpeedrunPbSet, detail, "sr:pb:" + targetId + ":" + categoryId);
        }

        /// <summary>A stream reached its completion threshold. The detail carries only the stream id, provider and the
        /// whole seconds watched; the stream id is the idempotency key.</summary>
        public static void RecordStreamCompleted(string streamId, string provider, long seconds)
        {
            string id = (streamId ?? string.Empty).Trim();
            // With no stream id there would be no dedup key, so nothing is sent.
            if (id.Length == 0) return;
            string prov = (provider ?? string.Empty).Trim().ToLowerInvariant();
            // Negative watch times are clamped to 0.
            string detail = $"stream:{id};provider:{prov};seconds:{(seconds < 0 ? 0 : seconds)}";
            FireWithKey(StreamCompleted, detail, "stream:" + id);
        }

        /// <summary>A video was watched; keyed per (video, UTC day) so each video counts once per day.</summary>
        public static void RecordVideoWatched(string videoId)
        {
            string id = (videoId ?? string.Empty).Trim();
            if (id.Length == 0) return;
            // The day comes from the UTC clock, not local time. For example "abc" watched on
            // 2024-03-05 UTC gets the key "video:watch:abc:2024-03-05".
            string day = DateTime.UtcNow.ToString("yyyy-MM-dd");
            FireWithKey(VideoWatched, "video:" + id, "video:watch:" + id + ":" + day);
        }

        // Builds the web link for a URL and returns its last path segment (empty when there is none).
        private static string WebPayload(string url)
        {
            string link = Helpers.DeepLink.EvmeRenUri.BuildWebLink(url);
            if (string.IsNullOrEmpty(link)) return string.Empty;
            int slash = link.LastIndexOf('/');
            // A link ending in '/' or holding no '/' gives an empty string, and callers treat that
            // as "do not record".
            return slash >= 0 && slash != link.Length - 1 ? link.Substring(slash + 1) : string.Empty;
        }

        /// <summary>An article was opened in the Pulse browser.</summary>
        public static void RecordPulseArticleOpened(string title, string url)
        {
            string u = WebPayload(url);
            if (u.Length == 0) return;
            string detail = "kind:article|u:" + u;
            if (!string.IsNullOrWhiteSpace(title)) detail += "|title:" + Clean(title);
            Fire(PulseLinkOpened, detail);
        }

        /// <summary>Address-bar Enter on a resolved web URL.</summary>
        public static void RecordPulseUrlEntered(string url)
        {
            string u = WebPayload(url);
            if (u.Length == 0) return;
            Fire(PulseLinkOpened, "kind:url|u:" + u);
        }

        /// <summary>Address-bar Enter: a web-shaped typed string is recorded as a URL, anything else as a search.</summary>
        public static void RecordPulseTypedEntry(string rawTyped, string resolvedUrl)
        {
            // Only the raw typed text decides between URL and search. The resolved URL is just the
            // payload.
            if (Helpers.Pulse.PulseAddressDetector.IsWebAddress((rawTyped ?? string.Empty).Trim()))
                RecordPulseUrlEntered(resolvedUrl);
            else
                RecordPulseSearchEntered(rawTyped, resolvedUrl);
        }

        /// <summary>A confirmed search, recorded against the search URL and the search term.</summary>
        public static void RecordPulseSearchEntered(string term, string searchUrl)
        {
            string u = WebPayload(searchUrl);
            if (u.Length == 0) return;
            string detail = "kind:search|u:" + u;
            if (!string.IsNullOrWhiteSpace(term)) detail += "|q:" + Clean(term);
            Fire(PulseLinkOpened, detail);
        }

        /// <summary>A site search with only its term.</summary>
        public static void RecordPulseSiteSearch(string term)
        {
            string t = (term ?? string.Empty).Trim();
            if (t.Length == 0) return;
            // Unlike the other Pulse events, this one carries no "u:" field.
            Fire(PulseLinkOpened, "kind:search|q:" + Clean(t));
        }

        // Sends only the egg token plus a one-per-egg dedup key.
        public static void RecordEasterEgg(string token)
        {
            string t = (token ?? string.Empty).Trim();
            if (t.Length == 0) return;
            // The token is sent uncleaned as the detail. The key allows one event per distinct
            // token.
            FireWithKey(EasterEgg, t, "egg:" + t);
        }

        /// <summary>Starts the activity session.</summary>
        public static void BeginSession()
        {
            Client?.BeginSession();
        }

        /// <summary>Ends the activity session.</summary>
        public static void EndSession()
        {
            Client?.EndSession();
        }

        // Normalize a platform string so the server's per-platform tally lines up.
        internal static string NormPlatform(string? platform)
        {
            string p = (platform ?? string.Empty).Trim().ToLowerInvariant();
            // Checked by substring in this order, so "steam deck" or "my steam library" map to
            // "steam". A string containing more than one store name goes to the first one matched.
            if (p.Contains("steam"))  return "steam";
            if (p.Contains("epic"))   return "epic";
            if (p.Contains("gog"))    return "gog";
            if (p.Contains("xbox"))   return "xbox";
            if (p.Contains("psn"))    return "psn";
            // Unknown platforms pass through cleaned. Blank or null becomes "unknown".
            return string.IsNullOrEmpty(p) ? "unknown" : Clean(p);
        }
    }
}
