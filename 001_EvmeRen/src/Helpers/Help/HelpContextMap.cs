using System;
using System.Collections.Generic;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers.Help
{
    /// <summary>
    /// Context-key → article-slug routing. This is the most important table
    /// in the feature: it decides which article a surface lands on, and it
    /// degrades gracefully — an unknown or unmapped key resolves to NO slugs,
    /// never a crash.
    ///
    /// A dotted key that is not in the table falls back to its parent page's
    /// entry.
    /// </summary>
    public static class HelpContextMap
    {
        /// <summary>
        /// The order inside each array matters. Resolve returns it as is, and the first slug is the
        /// article the window lands on.
        /// </summary>
        private static readonly Dictionary<string, string[]> _map =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                // ---- Main pages ------------------------------------------
                // The titlebar Help button publishes only the page key, so
                // every page must resolve from that key alone.
                ["home"]        = new[] { "page.home", "page.home-dashboard", "page.home-start", "feature.add-a-game", "tour.home" },
                ["pcgames"]     = new[] { "tour.pcgames", "page.pcgames", "howto.add-game" },
                ["retro"]       = new[] { "tour.retro", "page.retro", "howto.import-rom" },
                ["career"]      = new[]
                {
                    "tour.career", "page.career", "career.overview", "career.myrig", "career.prestige", "career.platforms",
                    "career.achievements", "career.artifacts", "feature.artifacts-tutorial", "career.challenges", "career.stats",
                    "career.backlogstats", "career.milestones", "career.rankings", "career.activity", "career.settings",
                },
                ["rankings"]    = new[] { "tour.rankings", "page.rankings", "glossary.leaderboard-icons" },
                ["store"]       = new[] { "tour.store", "page.store", "howto.buy-store" },
                ["backlog"]     = new[] { "tour.backlog", "page.backlog" },
                ["completed"]   = new[] { "tour.completed", "page.completed", "completed.records", "completed.stats", "completed.charts", "completed.recap", "completed.milestones" },
                ["journal"]     = new[] { "tour.journal", "page.journal" },
                ["history"]     = new[] { "tour.history", "page.history" },
                ["spotlight"]   = new[] { "tour.spotlight", "page.spotlight" },
                ["pulse"]       = new[] { "tour.pulse", "page.pulse", "pulse.deals", "pulse.games", "earning.pulse-reading" },
                // Standalone windows / offline page—same titlebar Help contract as the rail.
                ["crosshair"]     = new[] { "feature.crosshair" },
                ["publicprofile"] = new[] { "feature.public-profile" },
                ["speedrun"]    = new[] { "feature.speedrun-tutorial", "tour.speedrun", "feature.speedrun", "speedrun.dashboard", "speedrun.splits", "speedrun.history", "speedrun.leaderboards", "speedrun.recordings", "speedrun.stage" },
                ["stream"]      = new[] { "feature.stream-tutorial", "feature.stream", "feature.stream-alerts", "feature.stream-chat" },
                ["friends"]     = new[] { "tour.friends", "feature.friends", "friends.list", "friends.add", "howto.add-friend", "friends.requests", "friends.blocked" },

                // ---- Career tabs (tab keys, used alone) ------------------
                ["career.overview"]     = new[] { "career.overview", "tour.career" },
                ["career.myrig"]        = new[] { "career.myrig" },
                ["career.prestige"]     = new[] { "career.prestige", "features.prestige", "features.prestige-rewards", "features.leveling" },
                ["career.platforms"]    = new[] { "career.platforms", "howto.connect-platform" },
                ["career.achievements"] = new[] { "career.achievements" },
                ["career.trophycase"]   = new[] { "career.artifacts", "feature.artifacts-tutorial" },
                ["career.challenges"]   = new[] { "career.challenges" },
                ["career.stats"]        = new[] { "career.stats" },
                ["career.backlogstats"] = new[] { "career.backlogstats" },
                ["career.milestones"]   = new[] { "career.milestones" },
                ["career.rankings"]     = new[] { "career.rankings", "glossary.leaderboard-icons" },
                ["career.activity"]     = new[] { "career.activity" },
                ["career.settings"]     = new[] { "career.settings", "howto.edit-banner" },

                // Settings hub umbrella routes to the overview article first.
                ["settings"] = new[]
                {
                    "settings.overview", "settings.general", "settings.updates", "settings.language", "settings.keyboard", "settings.theme", "settings.performance", "settings.sounds", "settings.toasts", "settings.task-icon",
                    "settings.library", "settings.directories", "settings.retro", "settings.not-a-game", "settings.overlay",
                    "settings.speedrun",
                    "settings.gs-focus", "settings.gs-launcher",
                    "settings.connections",
                    "settings.friends", "settings.membership",
                    "settings.protips", "settings.savebackups", "settings.backup", "settings.reset",
                    "settings.privacy-security",
                    "settings.about",
                },

                // ---- Settings sections ----------------------------------
                ["settings.general"]          = new[] { "settings.general" },
                ["settings.privacy-security"] = new[] { "settings.privacy-security", "howto.change-password" },
                ["settings.library"]          = new[] { "settings.library" },
                ["settings.directories"]      = new[] { "settings.directories", "howto.save-backup" },
                ["settings.updates"]          = new[] { "settings.updates" },
                ["settings.connections"]      = new[] { "settings.connections", "howto.connect-platform" },
                ["settings.friends"]          = new[] { "settings.friends" },
                ["settings.overlay"]          = new[] { "settings.overlay", "howto.overlay-setup" },
                ["settings.speedrun"]         = new[] { "settings.speedrun", "feature.speedrun" },
                ["settings.protips"]          = new[] { "settings.protips" },
                ["settings.gs-focus"]         = new[] { "settings.gs-focus", "feature.focus" },
                ["settings.gs-launcher"]      = new[] { "settings.gs-launcher", "feature.gs-launcher" },
                ["settings.theme"]            = new[] { "settings.theme" },
                ["settings.performance"]      = new[] { "settings.performance" },
                ["settings.sounds"]           = new[] { "settings.sounds" },
                ["settings.toasts"]           = new[] { "settings.toasts" },
                ["settings.task-icon"]        = new[] { "settings.task-icon" },
                ["settings.language"]         = new[] { "settings.language" },
                ["settings.keyboard"]         = new[] { "settings.keyboard" },
                ["settings.membership"]       = new[] { "settings.membership", "feature.pro" },
                ["settings.retro"]            = new[] { "settings.retro" },
                ["settings.not-a-game"]       = new[] { "settings.not-a-game" },
                ["settings.savebackups"]      = new[] { "settings.savebackups", "howto.save-backup" },
                ["settings.backup"]           = new[] { "settings.backup" },
                ["settings.reset"]            = new[] { "settings.reset" },
                ["settings.about"]            = new[] { "settings.about" },

                // ---- Friends tabs ----------------------------------------
                ["friends.list"]     = new[] { "friends.list", "friends.add", "howto.add-friend" },
                ["friends.requests"] = new[] { "friends.requests" },
                ["friends.blocked"]  = new[] { "friends.blocked" },

                // ---- Speedrun tabs ---------------------------------------
                ["speedrun.dashboard"]    = new[] { "speedrun.dashboard", "feature.speedrun-tutorial" },
                ["speedrun.splits"]       = new[] { "speedrun.splits" },
                ["speedrun.history"]      = new[] { "speedrun.history" },
                ["speedrun.leaderboards"] = new[] { "speedrun.leaderboards" },
                ["speedrun.recordings"]   = new[] { "speedrun.recordings" },
                ["speedrun.stage"]        = new[] { "speedrun.stage" },

                // ---- Completed tabs -------------------------------------
                ["completed.records"]    = new[] { "completed.records" },
                ["completed.stats"]      = new[] { "completed.stats" },
                ["completed.charts"]     = new[] { "completed.charts" },
                ["completed.recap"]      = new[] { "completed.recap" },
                ["completed.milestones"] = new[] { "completed.milestones" },
            };

        /// <summary>
        /// English display names for the pages a title-bar Help button can
        /// publish. Breadcrumb carries internal type names ("PCGames"), which
        /// are fine as map keys but not something a reader should ever see
        /// in a window title or a search box.
        /// </summary>
        private static readonly Dictionary<string, string> _pageNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["home"]       = "Home",
                ["pcgames"]    = "Games",
                ["retro"]      = "Retro",
                ["career"]     = "Career",
                ["rankings"]   = "Rankings",
                ["store"]      = "Store",
                ["backlog"]    = "Backlog",
                ["completed"]  = "Completed",
                ["journal"]    = "Journal",
                ["history"]    = "History",
                ["spotlight"]  = "Spotlight",
                ["pulse"]      = "Pulse",
                ["speedrun"]   = "Speedrun",
                ["stream"]     = "Stream",
                ["friends"]    = "Friends",
                ["settings"]   = "Settings",
                ["crosshair"]       = "Crosshair",
                ["publicprofile"]   = "Public Profile",
            };

        /// <summary>
        /// English display names for context tabs, where last-segment title
        /// casing produces the wrong word. Every key should reproduce the
        /// sidebar's English label.
        /// </summary>
        private static readonly Dictionary<string, string> _tabNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["privacy-security"] = "Privacy & Security",
                ["gs-launcher"]      = "GS Launcher",
                ["gs-focus"]         = "GS Focus",
                ["task-icon"]        = "Task Icon",
                ["savebackups"]      = "Save Backups",
                ["backlogstats"]     = "Backlog Stats",
                ["protips"]          = "Pro Tips",
                ["not-a-game"]       = "Not a Game",
                ["toasts"]           = "Toasts",
                ["general"]          = "Basics",
                ["trophycase"]       = "Artifacts",
                ["myrig"]            = "My PC",
                ["prestige"]         = "Prestige",
                ["list"]             = "Friends",
            };

        /// <summary>
        /// Resolve a context key to article slugs, most specific first.
        /// A dotted key that no longer exists (a renamed tab, say) falls
        /// back to its parent surface, so a lost context still lands
        /// somewhere useful. Unknown or empty keys resolve to nothing.
        /// </summary>
        public static IReadOnlyList<string> Resolve(string contextKey)
        {
            if (string.IsNullOrWhiteSpace(contextKey)) return Array.Empty<string>();
            // The key is trimmed here, and _map ignores case, so " Settings.Theme " still matches.
            string key = contextKey.Trim();

            // An exact entry always wins over the parent fallback, even when it lists fewer
            // articles than the parent.
            if (_map.TryGetValue(key, out string[] slugs)) return slugs;

            // Only the first dot splits the key. "career.newtab" falls back to the full "career"
            // list, and "a.b.c" falls back to "a".
            int dot = key.IndexOf('.');
            // dot > 0 excludes a leading dot, so ".theme" resolves to nothing rather than to an
            // empty page key.
            if (dot > 0 && _map.TryGetValue(key.Substring(0, dot), out string[] parent))
                return parent;

            return Array.Empty<string>();
        }

        /// <summary>True if the key resolves to at least one article.</summary>
        public static bool IsKnown(string contextKey) => Resolve(contextKey).Count > 0;

        /// <summary>
        /// Human name for a context key, in the app's own words rather than
        /// the internal Type name the key is derived from. This is what puts
        /// a page's name in the window title and the "Getting help for" line;
        /// the raw key is never shown to anyone.
        ///
        ///   "settings.privacy-security" → "Settings › Privacy & Security"
        ///   "speedrun"                  → "Speedrun"
        ///
        /// Keys missing from both name tables are title-cased.
        /// </summary>
        public static string DisplayName(string contextKey)
        {
            if (string.IsNullOrWhiteSpace(contextKey)) return string.Empty;
            string key = contextKey.Trim();
            int dot = key.IndexOf('.');

            // A key without a dot, or one starting with a dot, is named as a whole page.
            if (dot <= 0)
            {
                string page;
                return Tr(_pageNames.TryGetValue(key, out page) ? page : TitleCase(key));
            }

            string pageKey = key.Substring(0, dot);
            // Everything after the first dot is the tab. Extra dots stay in it and become spaces
            // in TitleCase.
            string tabKey  = key.Substring(dot + 1);

            string pageName;
            // "completed.recap" has no entry in _tabNames, so it is title-cased and shows as
            // "Completed › Recap".
            string parent = Tr(_pageNames.TryGetValue(pageKey, out pageName) ? pageName : TitleCase(pageKey));
            string tabName;
            // _tabNames is keyed by the tab alone, so "list" reads "Friends" under any page that
            // uses it.
            string tab    = Tr(_tabNames.TryGetValue(tabKey, out tabName) ? tabName : TitleCase(tabKey));

            return $"{parent} › {tab}";
        }

        /// <summary>
        /// Routes this English map label through the localization table,
        /// using the English string itself as the key. A miss returns the
        /// English unchanged, and an empty / whitespace input is returned
        /// as-is.
        /// </summary>
        private static string Tr(string english)
        {
            // A blank label is returned unchanged, so null stays null.
            if (string.IsNullOrWhiteSpace(english)) return english;
            try
            {
                string v = LocalizationManager.Instance[english];
                // Unlike the kicker labels, an echoed key here is the English text itself, so only
                // an empty result counts as a miss.
                return string.IsNullOrEmpty(v) ? english : v;
            }
            catch
            {
                // LocalizationManager.Instance can be null this early in boot
                return english;
            }
        }

        private static string TitleCase(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Hyphens and dots become word breaks and only first letters are raised:
            // "backlog-stats" becomes "Backlog Stats", and "myRig" stays "MyRig".
            var parts = s.Replace('-', ' ').Replace('.', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
                parts[i] = char.ToUpperInvariant(parts[i][0]) + (parts[i].Length > 1 ? parts[i].Substring(1) : string.Empty);
            return string.Join(' ', parts);
        }
    }
}
