/*
 * Translates store item ids between the client's local naming and the server's dotted catalogue
 * keys. The constructor fills a case-insensitive forward table and then derives the reverse table
 * from it in three passes of falling priority: canonical ids, then _unlocked aliases, then the
 * listed secondary aliases. Each later pass only fills server keys that are still unclaimed.
 * Lookups come in a throwing form and a Try form, and both reject null or empty input before
 * reading the tables. Neither table is changed after construction.
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Services.Economy.Store
{
    /// <summary>
    /// Bidirectional id map between local store item ids and the server's
    /// storefront catalogue keys.
    ///
    /// Several local ids (including legacy *_unlocked aliases) may map to
    /// the same server key. The reverse map prefers the canonical local id;
    /// *_unlocked aliases and the ids in <see cref="ReverseLookupAliases"/>
    /// only claim a server key that no canonical id owns.
    /// </summary>
    public class StoreItemKeyMap
    {
        /// <summary>
        /// Forward table, many-to-one: a canonical id and its _unlocked alias both point at one
        /// server key, e.g. "retro_page" and "retro_page_unlocked" both give "page.retro".
        /// </summary>
        private readonly Dictionary<string, string> _localToServer;
        /// <summary>
        /// Reverse table with one local id per server key, filled only by the constructor passes.
        /// It has fewer entries than _localToServer because local ids that share a key collapse to
        /// one.
        /// </summary>
        private readonly Dictionary<string, string> _serverToLocal;

        /// <summary>
        /// ReverseLookupAliases is static, so it is populated before this constructor runs even
        /// though it is declared at the bottom of the class.
        /// </summary>
        public StoreItemKeyMap()
        {
            // The initializer uses indexer syntax, so a repeated key would not throw; the later
            // value would silently replace the earlier one.
            _localToServer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Legacy _unlocked aliases map to the same server key as
                // their canonical local id.
                // ---- Pages ----
                ["retro_page"]                    = "page.retro",
                ["retro_page_unlocked"]           = "page.retro",
                ["backlog_page"]                  = "page.backlog",
                ["backlog_page_unlocked"]         = "page.backlog",
                ["history_page"]                  = "page.history",
                ["history_page_unlocked"]         = "page.history",
                ["speedrun_page"]                 = "page.speedrun",
                ["speedrun_page_unlocked"]        = "page.speedrun",
                ["completed_page"]                = "page.completed",
                ["completed_page_unlocked"]       = "page.completed",
                ["journal_page"]                  = "page.journal",
                ["journal_page_unlocked"]         = "page.journal",
                ["spotlight_page"]                = "page.spotlight",
                ["spotlight_page_unlocked"]       = "page.spotlight",
                ["career_page"]                   = "page.career",
                ["career_page_unlocked"]          = "page.career",
                ["pulse_page"]                    = "page.pulse",
                ["pulse_page_unlocked"]           = "page.pulse",
                ["stream_page"]                   = "page.stream",
                ["stream_page_unlocked"]          = "page.stream",
                // ---- Career / Analytics ----
                ["career_analytics"]              = "career.analytics",
                ["career_analytics_unlocked"]     = "career.analytics",
                ["career_leaderboards"]           = "career.leaderboards",
                ["career_leaderboards_unlocked"]  = "career.leaderboards",
                ["career_statistics"]             = "career.statistics",
                ["career_statistics_unlocked"]    = "career.statistics",
                ["career_activity_log"]           = "career.activity_log",
                ["career_activity_log_unlocked"]  = "career.activity_log",
                // ---- Utilities ----
                ["color_picker_window"]           = "utility.color_picker",
                ["color_picker_window_unlocked"]  = "utility.color_picker",
                ["advanced_filters"]              = "utility.advanced_filters",
                ["advanced_filters_unlocked"]     = "utility.advanced_filters",
                ["custom_startup_page"]           = "utility.custom_startup",
                ["custom_startup_page_unlocked"]  = "utility.custom_startup",
                // ---- Features ----
                ["gs_launcher"]                   = "feature.gs_launcher",
                ["gs_focus"]                      = "feature.gs_focus",
                ["crosshair"]                     = "feature.crosshair",
                ["poweruser_kb_control"]          = "feature.poweruser_kb",
                ["poweruser_kb_control_unlocked"] = "feature.poweruser_kb",
                // ---- Cosmetics ----
                ["theme_upgrade"]                 = "cosmetic.theme_upgrade",
                ["theme_upgrade_unlocked"]        = "cosmetic.theme_upgrade",
                ["navbar_button_styles"]          = "cosmetic.navbar_button_styles",
                ["navbar_button_styles_unlocked"] = "cosmetic.navbar_button_styles",
                ["loading_window_background"]     = "cosmetic.loading_bg",
                ["loading_window_background_unlocked"] = "cosmetic.loading_bg",
                // ---- Backgrounds / Bundle ----
                ["premium_backgrounds_bundle"]            = "bg.bundle_premium",
                ["premium_backgrounds_bundle_unlocked"]   = "bg.bundle_premium",
                ["premium_backgrounds"]                   = "bg.bundle_premium",
                ["bg_amethyst_cosmos"]                    = "bg.amethyst_cosmos",
                ["bg_amethyst_cosmos_unlocked"]           = "bg.amethyst_cosmos",
                ["bg_angular_shadows"]                    = "bg.angular_shadows",
                ["bg_angular_shadows_unlocked"]           = "bg.angular_shadows",
                ["bg_brushed_ebony"]                      = "bg.brushed_ebony",
                ["bg_brushed_ebony_unlocked"]             = "bg.brushed_ebony",
                ["bg_ashen_splatter"]                     = "bg.ashen_splatter",
                ["bg_ashen_splatter_unlocked"]            = "bg.ashen_splatter",
                ["bg_black_screen"]                       = "bg.black_screen",
                ["bg_black_screen_unlocked"]              = "bg.black_screen",
                ["bg_celestial_threads"]                  = "bg.celestial_threads",
                ["bg_celestial_threads_unlocked"]         = "bg.celestial_threads",
                ["bg_control_room"]                       = "bg.control_room",
                ["bg_control_room_unlocked"]              = "bg.control_room",
                ["bg_dark_canvas"]                        = "bg.dark_canvas",
                ["bg_dark_canvas_unlocked"]               = "bg.dark_canvas",
                ["bg_faceted_obsidian"]                   = "bg.faceted_obsidian",
                ["bg_faceted_obsidian_unlocked"]          = "bg.faceted_obsidian",
                ["bg_galactic_divide"]                    = "bg.galactic_divide",
                ["bg_galactic_divide_unlocked"]           = "bg.galactic_divide",
                ["bg_gaming"]                             = "bg.gaming",
                ["bg_gaming_unlocked"]                    = "bg.gaming",
                ["bg_graphite_mosaic"]                    = "bg.graphite_mosaic",
                ["bg_graphite_mosaic_unlocked"]           = "bg.graphite_mosaic",
                ["bg_lara_icy_defiance"]                  = "bg.lara_icy_defiance",
                ["bg_lara_icy_defiance_unlocked"]         = "bg.lara_icy_defiance",
                ["bg_midnight_pinstripes"]                = "bg.midnight_pinstripes",
                ["bg_midnight_pinstripes_unlocked"]       = "bg.midnight_pinstripes",
                ["bg_molten_path"]                        = "bg.molten_path",
                ["bg_molten_path_unlocked"]               = "bg.molten_path",
                ["bg_moonlit_gorge"]                      = "bg.moonlit_gorge",
                ["bg_moonlit_gorge_unlocked"]             = "bg.moonlit_gorge",
                ["bg_nested_chevrons"]                    = "bg.nested_chevrons",
                ["bg_nested_chevrons_unlocked"]           = "bg.nested_chevrons",
                ["bg_nocturnal_hollow"]                   = "bg.nocturnal_hollow",
                ["bg_nocturnal_hollow_unlocked"]          = "bg.nocturnal_hollow",
                ["bg_onyx_leather"]                       = "bg.onyx_leather",
                ["bg_onyx_leather_unlocked"]              = "bg.onyx_leather",
                ["bg_retro_invaders"]                     = "bg.retro_invaders",
                ["bg_retro_invaders_unlocked"]            = "bg.retro_invaders",
                ["bg_spectral_silk"]                      = "bg.spectral_silk",
                ["bg_spectral_silk_unlocked"]             = "bg.spectral_silk",
                ["bg_stellar_cradle"]                     = "bg.stellar_cradle",
                ["bg_stellar_cradle_unlocked"]            = "bg.stellar_cradle",
                ["bg_synthwave_sunrise"]                  = "bg.synthwave_sunrise",
                ["bg_synthwave_sunrise_unlocked"]         = "bg.synthwave_sunrise",
                ["bg_ultraviolet_horizon"]                = "bg.ultraviolet_horizon",
                ["bg_ultraviolet_horizon_unlocked"]       = "bg.ultraviolet_horizon",
                // ---- Boosts ----
                ["boost_xp_24h"]                  = "boost.xp_24h",
                ["boost_xp_24h_unlocked"]         = "boost.xp_24h",
                ["boost_xp_7d"]                   = "boost.xp_7d",
                ["boost_xp_7d_unlocked"]          = "boost.xp_7d",
                ["reroll_daily_challenge"]        = "boost.reroll_daily",
                ["reroll_daily_challenge_unlocked"] = "boost.reroll_daily",
                ["undo_completion"]               = "boost.undo_completion",
                ["undo_completion_unlocked"]      = "boost.undo_completion",
                // ---- Social ----
                ["rename_profile"]                = "social.rename_profile",
                ["rename_profile_unlocked"]       = "social.rename_profile",
                ["promote_spotlight_clip"]        = "social.pin_spotlight",
                ["promote_spotlight_clip_unlocked"] = "social.pin_spotlight",
                ["custom_badge_starter"]          = "social.custom_badge",
                ["custom_badge_starter_unlocked"] = "social.custom_badge",
                ["profile_frame_classic"]         = "social.profile_frame",
                ["profile_frame_classic_unlocked"] = "social.profile_frame",
                ["emote_pack_starter"]            = "social.emote_pack",
                ["emote_pack_starter_unlocked"]   = "social.emote_pack",
                // ---- Fees: Mark-Complete + journal + sticky + system ----
                ["mark_complete_fee"]             = "boost.mark_complete",
                ["mark_complete_fee_unlocked"]    = "boost.mark_complete",
                ["edit_completion"]               = "boost.edit_completion",
                ["edit_completion_unlocked"]      = "boost.edit_completion",
                ["remove_completion"]             = "boost.remove_completion",
                ["remove_completion_unlocked"]    = "boost.remove_completion",
                ["search_add_to_completed_fee"]   = "boost.mark_complete",
                ["create_journal_entry"]          = "fee.create_journal_entry",
                ["duplicate_journal_entry"]       = "fee.duplicate_journal_entry",
                ["add_image_journal"]             = "fee.add_image_journal",
                ["sticky_create"]                 = "fee.sticky_create",
                ["sticky_color_change"]           = "fee.sticky_color_change",
                ["sticky_popout"]                 = "fee.sticky_popout",
                ["spine_color_change"]            = "fee.spine_color_change",
                ["backlog_add"]                   = "fee.backlog_add",
                ["backlog_pick_random"]           = "fee.backlog_pick_random",
                ["backlog_export"]                = "fee.backlog_export",
                ["edit_cover_art"]                = "fee.edit_cover_art",
                ["edit_logo"]                     = "fee.edit_logo",
                ["edit_game_title"]               = "fee.edit_game_title",
                ["fetch_new_description"]         = "fee.fetch_new_description",
                ["delete_game"]                   = "fee.delete_game",
                ["retro_import"]                  = "fee.retro_import",
            };

            // Reverse map: canonical local ids first. _unlocked aliases and
            // the secondary aliases are skipped here, so a canonical id
            // (e.g. boost_xp_24h) owns its server key.
            _serverToLocal = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Pass one: every id that is neither an _unlocked alias nor in ReverseLookupAliases
            // claims its server key outright.
            foreach (var kvp in _localToServer)
            {
                if (kvp.Key.EndsWith("_unlocked", StringComparison.OrdinalIgnoreCase)) continue;
                if (ReverseLookupAliases.Contains(kvp.Key)) continue;
                // This is a plain indexer assignment, so if two canonical ids shared a server key,
                // the one enumerated later would win. In this table, server keys are shared only
                // between a canonical id and its aliases.
                _serverToLocal[kvp.Value] = kvp.Key;
            }
            // Second pass: surface _unlocked aliases ONLY when no canonical
            // already owns that server key (e.g. boost_xp_24h_unlocked → boost.xp_24h
            // when boost_xp_24h isn't separately listed).
            foreach (var kvp in _localToServer)
            {
                // Pass two considers only _unlocked aliases. The suffix test ignores case, like
                // the table itself.
                if (!kvp.Key.EndsWith("_unlocked", StringComparison.OrdinalIgnoreCase)) continue;
                // A key already set by pass one is left alone, so "page.retro" keeps "retro_page"
                // rather than "retro_page_unlocked".
                if (_serverToLocal.ContainsKey(kvp.Value)) continue;
                // Every _unlocked alias in the table above also has its canonical id listed, so
                // this assignment only takes effect for an alias whose canonical entry is absent.
                _serverToLocal[kvp.Value] = kvp.Key;
            }
            // Third pass: surface secondary aliases (e.g. bg.bundle_premium
            // -> premium_backgrounds) only when no other local id already
            // owns that server key.
            foreach (var kvp in _localToServer)
            {
                // Pass three handles only the secondary aliases. Ids ending in _unlocked were
                // already settled by pass two.
                if (!ReverseLookupAliases.Contains(kvp.Key)) continue;
                // Both secondary aliases share their key with a canonical id
                // ("premium_backgrounds_bundle" and "mark_complete_fee"), so they are skipped
                // here. ToLocalId("bg.bundle_premium") therefore returns
                // "premium_backgrounds_bundle".
                if (_serverToLocal.ContainsKey(kvp.Value)) continue;
                _serverToLocal[kvp.Value] = kvp.Key;
            }
        }

        /// <summary>
        /// Lookup ignores case, so ToServerKey("BG_Gaming") returns "bg.gaming". Aliases resolve
        /// too: "premium_backgrounds" gives "bg.bundle_premium".
        /// </summary>
        public string ToServerKey(string localItemId)
        {
            // Null and empty input both throw ArgumentException. Whitespace is not trimmed, so it
            // just fails the lookup below.
            if (string.IsNullOrEmpty(localItemId))
                throw new ArgumentException("localItemId must not be empty.", nameof(localItemId));
            if (_localToServer.TryGetValue(localItemId, out var serverKey))
                return serverKey;
            // An unknown id throws rather than falling back to anything, so callers that may see
            // unmapped ids have TryToServerKey instead.
            throw new KeyNotFoundException($"StoreItemKeyMap: no server key for local id '{localItemId}'.");
        }

        /// <summary>
        /// Returns the canonical local id chosen by the constructor passes, so a round trip through
        /// an alias is not the identity: ToLocalId(ToServerKey("retro_page_unlocked")) is
        /// "retro_page".
        /// </summary>
        public string ToLocalId(string serverKey)
        {
            // Same empty-input rule as ToServerKey.
            if (string.IsNullOrEmpty(serverKey))
                throw new ArgumentException("serverKey must not be empty.", nameof(serverKey));
            if (_serverToLocal.TryGetValue(serverKey, out var localId))
                return localId;
            // A server key that none of the three passes registered throws KeyNotFoundException.
            throw new KeyNotFoundException($"StoreItemKeyMap: no local id for server key '{serverKey}'.");
        }

        /// <summary>
        /// Non-throwing form of ToServerKey: it returns false for null, empty or unknown ids.
        /// </summary>
        public bool TryToServerKey(string localItemId, out string serverKey)
        {
            // The out value is assigned before the empty check so the early return leaves it set.
            // After a missed lookup, Dictionary.TryGetValue sets it to its default instead.
            serverKey = string.Empty;
            if (string.IsNullOrEmpty(localItemId)) return false;
            return _localToServer.TryGetValue(localItemId, out serverKey);
        }

        /// <summary>
        /// Reverse counterpart of TryToServerKey with the same out-value behaviour. It reads the
        /// collapsed reverse table, so a hit always gives the canonical id.
        /// </summary>
        public bool TryToLocalId(string serverKey, out string localItemId)
        {
            localItemId = string.Empty;
            if (string.IsNullOrEmpty(serverKey)) return false;
            return _serverToLocal.TryGetValue(serverKey, out localItemId);
        }

        /// <summary>
        /// Includes every _unlocked and secondary alias, not just canonical ids.
        /// </summary>
        public IReadOnlyCollection<string> AllLocalIds => _localToServer.Keys;
        /// <summary>
        /// Taken from the forward table, so a server key repeats once for each local id that maps
        /// to it; "page.retro" appears twice.
        /// </summary>
        public IReadOnlyCollection<string> AllServerKeys => _localToServer.Values;
        /// <summary>
        /// Counts local ids, aliases included, so it is larger than the number of distinct server
        /// keys.
        /// </summary>
        public int Count => _localToServer.Count;

        // Secondary local ids: excluded from the first reverse-map pass so
        // they only claim a server key that no other local id owns.
        private static readonly HashSet<string> ReverseLookupAliases = new(StringComparer.OrdinalIgnoreCase)
        {
            "premium_backgrounds",                // bg.bundle_premium secondary alias
            "search_add_to_completed_fee",        // boost.mark_complete secondary alias
        };
    }
}
