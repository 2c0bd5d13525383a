using System;

namespace EvmeRen.Helpers.Help
{
    /// <summary>
    /// Published navigation context for the Help Center. The app publishes
    /// the descriptor of what the user is looking at; the Help window maps
    /// that context key to one article. The window never inspects the app's
    /// UI — this provider is the whole contract between the two.
    ///
    /// Keys are the canonical lowercase surface keys recorded in the help
    /// catalog, e.g. "settings.play-tracking", "stream.overlay", "speedrun".
    /// </summary>
    public static class HelpContextProvider
    {
        /// <summary>
        /// These are plain statics with no locking, so publishing is expected to happen from the UI
        /// thread. _lastPage is what RestorePage republishes.
        /// </summary>
        private static string _current;
        private static string _lastPage;

        /// <summary>Canonical context key of the surface currently on show.
        /// Null until something has published one.</summary>
        public static string Current => _current;

        /// <summary>
        /// Publish the active main page — the title-bar Help button resolves
        /// against this. Accepts the raw Breadcrumb value ("CareerProfile",
        /// "PCGames") or an already-canonical key.
        /// </summary>
        public static void SetPage(string rawPageKey)
        {
            // A null or blank page publishes null and also overwrites the remembered page with
            // null.
            string key = NormalizePage(rawPageKey);
            // A page publish replaces any tab or Settings section published before it.
            _current = key;
            _lastPage = key;
        }

        /// <summary>
        /// Publish an explicit context, e.g. "home" + "install-gs-launcher",
        /// which resolves to the structured key "home.install-gs-launcher".
        /// </summary>
        public static void SetTab(string pageKey, string tabKey) => SetTab(pageKey, tabKey, remember: true);

        private static void SetTab(string pageKey, string tabKey, bool remember)
        {
            // Without a page key nothing is published, and the previous context stays current.
            if (string.IsNullOrWhiteSpace(pageKey)) return;
            string page = pageKey.Trim().ToLowerInvariant();
            // "Home" + " Install-GS-Launcher " becomes "home.install-gs-launcher". A blank tab
            // publishes the page key alone.
            _current = string.IsNullOrWhiteSpace(tabKey)
                ? page
                : page + "." + tabKey.Trim().ToLowerInvariant();
            // Only SetSettingsSection passes false. Every public SetTab call also becomes the page
            // that RestorePage returns to.
            if (remember) _lastPage = _current;
        }

        /// <summary>
        /// Publish the Settings section implied by a sidebar button name.
        ///
        /// Deliberately does NOT update the remembered page. Opening Settings
        /// leaves the page that had focus where it was, so remembering here
        /// would let a Settings click persist "settings" ahead of any real
        /// navigation. Real navigation goes through an explicit SetPage.
        /// </summary>
        public static void SetSettingsSection(string buttonName)
            => SetTab("settings", SettingsSectionKey(buttonName), remember: false);

        /// <summary>
        /// Forget any Settings section and publish the last real page again —
        /// used when Settings is closed without navigating anywhere, so Help
        /// drops back to where the user actually was.
        /// </summary>
        public static void RestorePage()
            => _current = _lastPage;

        /// <summary>
        /// Page keys as published in Breadcrumb. "CareerProfile" and "Career"
        /// both map to "career"; anything else is lower-cased.
        /// </summary>
        private static string NormalizePage(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string key = raw.Trim();
            // Both spellings become "career" so they resolve to the same HelpContextMap entry.
            if (key.Equals("CareerProfile", StringComparison.OrdinalIgnoreCase)) return "career";
            if (key.Equals("Career", StringComparison.OrdinalIgnoreCase)) return "career";
            return key.ToLowerInvariant();
        }

        /// <summary>
        /// The match is exact and case-sensitive. An unknown button yields an empty tab, so SetTab
        /// publishes plain "settings", which routes to the Settings overview.
        /// </summary>
        private static string SettingsSectionKey(string buttonName) => buttonName switch
        {
            "GeneralButton" => "general",
            "SecurityButton" => "privacy-security",
            "LibraryButton" => "library",
            "DirectoriesButton" => "directories",
            "UpdatesButton" => "updates",
            "ConnectionsButton" => "connections",
            "FriendsButton" => "friends",
            "OverlayButton" => "overlay",
            "SpeedrunSettingsButton" => "speedrun",
            "ProTipsButton" => "protips",
            "GsFocusSettingsButton" => "gs-focus",
            "GSLauncherButton" => "gs-launcher",
            "ThemeButton" => "theme",
            "PerformanceButton" => "performance",
            "SoundsButton" => "sounds",
            "ToastsButton" => "toasts",
            "TaskiconButton" => "task-icon",
            "LanguageButton" => "language",
            "KeyboardButton" => "keyboard",
            "MembershipButton" => "membership",
            "RetroButton" => "retro",
            "NotAGameButton" => "not-a-game",
            "SaveBackupsButton" => "savebackups",
            "BackupButton" => "backup",
            "ResetButton" => "reset",
            "AboutButton" => "about",
            _ => string.Empty
        };
    }
}
