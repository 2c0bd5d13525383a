/*
 * Builds the plain-text staff diagnostics report from live app state. Each private Build method
 * reads one area and returns a finished text block: the cached account snapshot, the feature gate,
 * the main window's view models, services from App.Services, or the runtime environment.
 * BuildSections runs them in a fixed order through Add, which pairs a localized header with the
 * text. BuildFullReport and BuildAccountReport stitch those blocks into clipboard text. Every
 * block goes through Safe, so a section whose source throws becomes a one-line error instead of
 * stopping the report, and nothing is kept between calls.
 */
using EvmeRen.Helpers;
using EvmeRen.Helpers.Diagnostics;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels;
using EvmeRen.ViewModels.NowPlaying;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// What the Staff Mode diagnostics window reads, kept out of the window's code-behind so it's
    /// easy to change and easy to test. Everything here is a plain string — the window lays out the
    /// copy-able blocks.
    ///
    /// One rule above the others: this is a diagnostics screen — never show a session token, an API
    /// key or a password hash, and never show another player's data. The email address is masked.
    /// </summary>
    public static class StaffDiagnosticsService
    {
        /// <summary>Every report section, built fresh each time the window opens.</summary>
        public static IReadOnlyList<StaffDiagnosticSection> BuildSections()
        {
            // The order of these calls is the order the sections appear in the window and in the
            // full report. Each builder runs right here, and Safe keeps a failing one from
            // affecting the sections after it.
            var list = new List<StaffDiagnosticSection>();
            Add(list, LocalizationManager.Tr("Account"), BuildAccount);
            Add(list, LocalizationManager.Tr("Server sync"), BuildServerSync);
            Add(list, LocalizationManager.Tr("Membership"), BuildMembership);
            Add(list, LocalizationManager.Tr("Entitlements"), BuildEntitlements);
            Add(list, LocalizationManager.Tr("Feature flags"), BuildFeatureFlags);
            Add(list, LocalizationManager.Tr("Platform links"), BuildPlatformLinks);
            Add(list, LocalizationManager.Tr("Library"), BuildLibrary);
            Add(list, LocalizationManager.Tr("Current session"), BuildSession);
            Add(list, LocalizationManager.Tr("System and build"), BuildSystem);
            Add(list, LocalizationManager.Tr("Recent activity trail"), BuildBreadcrumbs);
            return list;
        }

        /// <summary>The whole report as plain text — what the Copy button puts on the clipboard.</summary>
        public static string BuildFullReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("EvmeRen staff diagnostics");
            // The stamp is taken once, before any section is built, so the section values are read
            // a moment after the time shown here.
            sb.AppendLine("Generated: " + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"));
            sb.AppendLine();
            // Each section is framed as == header == with a blank line after it, so a pasted
            // report still splits into sections when read as plain text.
            foreach (var s in BuildSections())
            {
                sb.AppendLine("== " + s.Header + " ==");
                sb.AppendLine(s.Body);
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Just the account picture — account / server sync / membership — as one short, copy-able
        /// block. This is what support usually wants first, and it leaves out the noisier sections
        /// (feature flags, the activity trail) so it's easy to read.
        /// </summary>
        public static string BuildAccountReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("EvmeRen account snapshot");
            sb.AppendLine("Generated: " + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"));
            sb.AppendLine();
            // Unlike the full report, these blocks carry no headers; the three bodies are
            // separated only by blank lines. Each is still wrapped in Safe, so one failing read
            // leaves the other two.
            sb.AppendLine(Safe(BuildAccount));
            sb.AppendLine();
            sb.AppendLine(Safe(BuildServerSync));
            sb.AppendLine();
            sb.AppendLine(Safe(BuildMembership));
            return sb.ToString();
        }

        // ---------------------------------------------------------------

        private static void Add(List<StaffDiagnosticSection> list, string header, Func<string> build) =>
            list.Add(new StaffDiagnosticSection(header, Safe(build)));

        /// <summary>
        /// Turns any exception from a section builder into a one-line body carrying the exception
        /// message. The caller always gets a string, and the remaining sections still get built.
        /// </summary>
        private static string Safe(Func<string> build)
        {
            try { return build(); }
            catch (Exception ex) { return "Couldn't read this: " + ex.Message; }
        }

        /// <summary>
        /// Resolved on every access, not stored. It is null when App.Services is null or has no
        /// L6DB2Cache registered, and each builder checks for that before reading Current.
        /// </summary>
        private static L6DB2Cache? Cache => App.Services?.GetService<L6DB2Cache>();

        private static string BuildAccount()
        {
            // A null snapshot covers both a missing cache and a cache with nothing loaded, so one
            // message serves both cases.
            var snap = Cache?.Current;
            if (snap is null) return "Not signed in, or the account hasn't loaded yet.";

            var sb = new StringBuilder();
            sb.AppendLine("Account ID      : " + snap.UserId);
            sb.AppendLine("Public ID       : " + Or(snap.PublicId));
            sb.AppendLine("Username        : " + Or(snap.Username));
            sb.AppendLine("Display name    : " + Or(snap.DisplayName));
            // The address goes through MaskEmail rather than Or, so even a well-formed address is
            // only partly shown.
            sb.AppendLine("Email           : " + MaskEmail(snap.Email));
            // RoleNote adds a short label after the raw role for admin and moderator roles, and
            // nothing otherwise.
            sb.AppendLine("Role            : " + Or(snap.Role) + RoleNote(snap.Role));
            sb.AppendLine("Status          : " + Or(snap.Status));
            sb.AppendLine("Level           : " + snap.Level + "   Prestige: " + snap.Prestige);
            // N0 prints whole numbers with the current culture's group separators, so 1234567
            // shows as 1,234,567 in an English culture.
            sb.AppendLine("CR              : " + snap.Cr.ToString("N0"));
            sb.AppendLine("GameScore       : " + snap.Gs.ToString("N0"));
            // Append, not AppendLine, so the block has no trailing newline; the callers add their
            // own spacing around it.
            sb.Append    ("XP              : " + snap.Xp.ToString("N0"));
            return sb.ToString();
        }

        private static string BuildServerSync()
        {
            // Read once into a local so the live check and the snapshot below come from the same
            // cache instance.
            var cache = Cache;
            if (cache is null) return "The account cache isn't available.";

            var sb = new StringBuilder();
            bool live = cache.HasServerSnapshot;
            sb.AppendLine("Live server data: " + (live ? "yes" : "NO"));
            // When HasServerSnapshot is false, the values below come from the on-disk copy, and
            // this line is what marks them as possibly stale in the report.
            if (!live) sb.AppendLine("  These values came from disk (last session) and may be stale.");
            sb.AppendLine("  Use \"Refresh from server\" above to pull the latest.");

            var snap = cache.Current;
            if (snap is not null)
            {
                sb.AppendLine("Cached at        : " + snap.CachedUtc.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss"));
                sb.AppendLine("Config version   : " + snap.RemoteConfigVersion);
                // A null RemoteConfig counts as zero values rather than failing the section.
                sb.Append    ("Config values    : " + (snap.RemoteConfig?.Count ?? 0));
            }
            return sb.ToString();
        }

        private static string BuildMembership()
        {
            var snap = Cache?.Current;
            if (snap is null) return "Not signed in, or the account hasn't loaded yet.";

            var sb = new StringBuilder();
            sb.AppendLine("Pro active   : " + (snap.IsProActive ? "yes" : "no"));
            sb.AppendLine("Plan         : " + Or(snap.ProPlan));
            // A present end date is converted from UTC to local time before formatting; a missing
            // one gets its own text instead of a blank.
            sb.AppendLine("Renews/ends  : " + (snap.ProUntilUtc.HasValue
                ? snap.ProUntilUtc.Value.ToLocalTime().ToString("MM/dd/yyyy")
                : "(no end date)"));

            // The preview makes the rest of the app show something different — say what's real.
            var view = App.Services?.GetService<ViewAsService>();
            // Comparing with true makes a missing ViewAsService behave the same as not simulating.
            if (view?.IsSimulating == true)
            {
                sb.AppendLine();
                sb.Append("Note: you're previewing the app as another tier. The values above are your " +
                          "REAL membership - the preview only changes what the rest of the app shows you.");
            }
            // TrimEnd drops the trailing newline left by the last AppendLine when no preview note
            // was added.
            return sb.ToString().TrimEnd();
        }

        private static string BuildEntitlements()
        {
            var snap = Cache?.Current;
            if (snap is null) return "Not signed in, or the account hasn't loaded yet.";

            var sb = new StringBuilder();
            // A null entitlement list is treated as empty. A null owned list is reported
            // separately below: there, null means the server hasn't sent the list, while an empty
            // array means none are owned.
            var all = snap.EntitlementKeys ?? Array.Empty<string>();
            var owned = snap.OwnedKeys;

            sb.AppendLine("Unlocked right now (" + all.Length + ") - includes anything Pro grants:");
            // Bullets sorts the keys and prints a readable name beside each raw key.
            sb.AppendLine(all.Length == 0 ? "  (none)" : Bullets(all));

            sb.AppendLine();
            if (owned is null)
                sb.Append("Owned forever: the server hasn't sent this list yet.");
            else
            {
                sb.AppendLine("Owned forever (" + owned.Length + ") - bought with CR, survives a Pro lapse:");
                sb.Append(owned.Length == 0 ? "  (none)" : Bullets(owned));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every tracked kill switch with its state, a readable name and the raw key. The list comes
        /// from RemoteConfigKeys.AllFeatureFlags.
        /// </summary>
        private static string BuildFeatureFlags()
        {
            // Returning early here means no flag is queried when the gate is missing.
            var gate = App.FeatureGate;
            if (gate is null) return "The feature-flag service isn't available.";

            var flags = RemoteConfigKeys.AllFeatureFlags;
            if (flags is null || flags.Length == 0) return "No feature flags are defined.";

            var sb = new StringBuilder();
            int on = 0;
            var rows = new List<string>();
            // Sorted case-insensitively by raw key, so the row order doesn't depend on how the
            // flag array is ordered.
            foreach (var key in flags.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                bool enabled = gate.IsEnabled(key);
                if (enabled) on++;
                // ON is padded to three characters to match OFF. The readable name is padded to
                // 26, so the raw keys start in one column; a longer name pushes its key further
                // right.
                rows.Add("  " + (enabled ? "ON " : "OFF") + "  " + Humanize(key).PadRight(26) + "  " + key);
            }
            // The off count is the total minus the on count; for example, 12 tracked flags with 9
            // enabled reads "9 on, 3 off, of 12".
            sb.AppendLine(on + " on, " + (flags.Length - on) + " off, of " + flags.Length + " tracked flags:");
            sb.AppendLine(string.Join(Environment.NewLine, rows));
            sb.AppendLine();
            sb.Append("Note: this is the list kept in step with the server. A few live flags are " +
                      "deliberately outside it, so this isn't every switch in the app.");
            return sb.ToString();
        }

        /// <summary>
        /// Which platform accounts are tied to this player, one yes/no per platform.
        /// </summary>
        private static string BuildPlatformLinks()
        {
            // Returns the not-available message before a main window exists, or when the current
            // main window isn't a MainWindow.
            var auth = ((Application.Current?.MainWindow) as MainWindow)?.AuthViewModel;
            if (auth is null) return "The sign-in state isn't available yet.";

            var links = new (string Name, bool Connected)[]
            {
                ("Steam",      auth.IsSteamAuthenticated),
                ("Epic",       auth.IsEpicAuthenticated),
                ("GOG",        auth.IsGogAuthenticated),
                ("Xbox",       auth.IsXboxAuthenticated),
                ("Valdemex",    auth.IsValdemexAuthenticated),
                ("Battle.net", auth.IsBattlenetAuthenticated),
                ("Riot Games", auth.IsRiotAuthenticated),
                ("EA",         auth.IsEaAuthenticated),
                ("itch.io",    auth.IsItchAuthenticated),
                ("PlayStation",auth.IsPsnAuthenticated),
                ("Discord",    auth.IsDiscordAuthenticated),
            };

            var sb = new StringBuilder();
            // The count is taken over the table above, so adding a platform row updates both the
            // total and the connected figure.
            sb.AppendLine(links.Count(l => l.Connected) + " of " + links.Length + " connected:");
            foreach (var l in links)
                sb.AppendLine("  " + (l.Connected ? "connected   " : "not connected") + "  " + l.Name);
            return sb.ToString().TrimEnd();
        }

        private static string BuildLibrary()
        {
            var sb = new StringBuilder();
            // A missing view model only replaces the PC counts; the retro counts below are still
            // tried.
            var vm = ((Application.Current?.MainWindow) as MainWindow)?.ViewModel;
            if (vm is null)
                sb.AppendLine("The library isn't loaded yet.");
            else
            {
                sb.AppendLine("PC games        : " + (vm.Games?.Count ?? 0));
                sb.AppendLine("In history      : " + (vm.HistoricalGames?.Count ?? 0));
                sb.AppendLine("Pending         : " + (vm.PendingGames?.Count ?? 0));
            }

            // The retro lookup has its own try. A failure there keeps the PC counts already
            // written, instead of replacing the whole section with Safe's error line.
            try
            {
                var romLibrary = App.Services?.GetService<IRomLibraryService>();
                if (romLibrary is not null)
                {
                    sb.AppendLine("Retro games     : " + (romLibrary.Games?.Count ?? 0));
                    sb.Append    ("Retro systems   : " + (romLibrary.Platforms?.Count ?? 0));
                }
            }
            catch { }

            return sb.ToString().TrimEnd();
        }

        private static string BuildSession()
        {
            var nowPlaying = App.Services?.GetService<NowPlayingViewModel>();
            if (nowPlaying is null) return "The now-playing service isn't available.";
            // Only a running game produces the detailed block; otherwise one of these two lines is
            // the whole section.
            if (!nowPlaying.IsAnyGameRunning) return "Nothing is running right now.";

            var sb = new StringBuilder();
            sb.AppendLine("Playing        : " + Or(nowPlaying.CurrentGame?.Name));
            sb.AppendLine("Platform       : " + Or(nowPlaying.PlatformText));
            sb.AppendLine("Games running  : " + nowPlaying.RunningCount);
            sb.AppendLine("Idle           : " + (nowPlaying.IsIdle ? "yes" : "no"));
            // Both durations go through FormatSeconds, so a long session shows hours and minutes
            // while a very short one may show only seconds.
            sb.AppendLine("Time this session : " + FormatSeconds(nowPlaying.ElapsedTotalSeconds) +
                          " (" + FormatSeconds(nowPlaying.ElapsedActiveSeconds) + " actively playing)");
            sb.Append    ("Earned so far  : " + nowPlaying.SessionEarningsCr.ToString("N0") + " CR, " +
                          nowPlaying.SessionEarningsGs.ToString("N0") + " GS, " +
                          nowPlaying.SessionEarningsXp.ToString("N0") + " XP");
            return sb.ToString();
        }

        private static string BuildSystem()
        {
            var sb = new StringBuilder();
            string version;
            // The version read is guarded, so a failure there only shows (unknown) instead of
            // losing the whole system section.
            try { version = new UpdateService().GetCurrentVersion(); }
            catch { version = "(unknown)"; }

            sb.AppendLine("App version    : " + version);
            sb.AppendLine("What's New for : 0.7.3.0");
            sb.AppendLine("Windows        : " + Environment.OSVersion.VersionString);
            sb.AppendLine("Runtime        : " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
            sb.AppendLine("64-bit process : " + (Environment.Is64BitProcess ? "yes" : "no"));
            // WorkingSet is in bytes, and the two integer divisions truncate to whole megabytes;
            // for example, 157,286,400 bytes becomes 150 MB.
            sb.AppendLine("Memory in use  : " + (Environment.WorkingSet / 1024 / 1024).ToString("N0") + " MB");
            sb.AppendLine("Language       : " + LocalizationManager.Instance.CurrentLanguage +
                          " (" + LocalizationManager.Supported.Length + " available)");
            // When the data folder can't be read, the line is left out, and TrimEnd below then
            // removes the newline after the language line.
            try { sb.Append("Data folder    : " + SettingsService.GetDataFolderPath()); }
            catch { }
            return sb.ToString().TrimEnd();
        }

        private static string BuildBreadcrumbs()
        {
            // Caught here rather than left to Safe, so the section shows its own plain message
            // instead of the exception text.
            try { return SessionLifecycleLogger.GetRecentBreadcrumbs(); }
            catch { return "(the activity trail isn't available)"; }
        }

        // ---- formatting helpers ---------------------------------------

        private static string Or(string? s) => string.IsNullOrWhiteSpace(s) ? "(not set)" : s!;

        /// <summary>
        /// Admin is checked before moderator, so at most one note is added.
        /// </summary>
        private static string RoleNote(string? role)
        {
            if (StaffRole.IsAdmin(role)) return "   (admin - full staff access)";
            if (StaffRole.IsModerator(role)) return "   (moderator)";
            return "";
        }

        /// <summary>Shows only part of the address.</summary>
        private static string MaskEmail(string? email)
        {
            // Null or whitespace gives (not set). An address with no @, or one starting with @,
            // gives (hidden), so no unmasked text reaches the report.
            if (string.IsNullOrWhiteSpace(email)) return "(not set)";
            var at = email.IndexOf('@');
            if (at <= 0) return "(hidden)";
            var local = email[..at];
            var domain = email[at..];
            // Keeps one character of a local part of one or two characters, and two otherwise,
            // then adds at least three stars. A 7-character local part keeps 2 and gets 5 stars; a
            // 2-character one keeps 1 and gets 3. The domain, from @ onward, is kept whole.
            var keep = local.Length <= 2 ? local[..1] : local[..2];
            return keep + new string('*', Math.Max(3, local.Length - keep.Length)) + domain;
        }

        /// <summary>
        /// Uses the same 26-wide padding as the feature flag rows, so entitlement lists and flags
        /// line up the same way.
        /// </summary>
        private static string Bullets(IEnumerable<string> items) =>
            string.Join(Environment.NewLine,
                items.OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                     .Select(k => "  " + Humanize(k).PadRight(26) + "  " + k));

        /// <summary>
        /// "ADMIN_BACKUP" -> "ADMIN BACKUP" with each word's first letter upper-cased. Keys are
        /// matched by their LEAF — the part after the last dot — so "platform.xbox" reads as "Xbox".
        /// </summary>
        private static string Humanize(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "";
            // The leaf is taken only when a dot exists and isn't the last character; a key ending
            // in a dot is humanized whole.
            var raw = key; int dot = raw.LastIndexOf('.');
            var leaf = (dot >= 0 && dot < raw.Length - 1) ? raw.Substring(dot + 1) : raw;
            leaf = leaf.Replace('_', ' ').Replace('-', ' ').Trim();
            // A key made only of separators, such as "__", returns the raw key rather than an
            // empty name.
            if (leaf.Length == 0) return key;

            // RemoveEmptyEntries folds runs of separators into one space, so "gs__boost" becomes
            // "GS Boost".
            var words = leaf.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                var w = words[i];
                // App vocabulary — short words that read wrongly as plain "Gs"/"Cr"/"Kb".
                if (w.Equals("gs", StringComparison.OrdinalIgnoreCase)) { words[i] = "GS"; continue; }
                if (w.Equals("cr", StringComparison.OrdinalIgnoreCase)) { words[i] = "CR"; continue; }
                if (w.Equals("kb", StringComparison.OrdinalIgnoreCase)) { words[i] = "Keyboard"; continue; }
                // Only the first letter is raised and the rest keeps its case, so "ADMIN" stays
                // "ADMIN" and "xbox" becomes "Xbox".
                words[i] = char.ToUpperInvariant(w[0]) + (w.Length > 1 ? w[1..] : "");
            }
            return string.Join(" ", words);
        }

        private static string FormatSeconds(long seconds)
        {
            // Zero or negative input reads as 0m.
            if (seconds <= 0) return "0m";
            var t = TimeSpan.FromSeconds(seconds);
            // Whole hours come from TotalHours, so durations past a day still read in hours: 3725
            // seconds gives 1h 2m, and 90000 gives 25h 0m.
            if (t.TotalHours >= 1) return (int)t.TotalHours + "h " + t.Minutes + "m";
            // Under an hour only minutes show and seconds are dropped, so 90 seconds reads 1m.
            // Under a minute the seconds show, for example 45s.
            if (t.TotalMinutes >= 1) return t.Minutes + "m";
            return t.Seconds + "s";
        }
    }
}
