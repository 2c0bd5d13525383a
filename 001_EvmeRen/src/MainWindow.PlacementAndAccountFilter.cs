/*
 * Persists the main window's position and size across launches, and builds the per-platform
 * account and console filters over the game library, along with the label text for the PC sort
 * modes. On startup, RestoreSavedPlacement applies either the stored rectangle or a default
 * centred one. It then queues FinishPlacementRestore, which clamps the rectangle, applies any
 * deferred maximize and arms saving. After that, SchedulePlacementSave debounces writes into
 * SavePlacementNow, which always stores the _savedNormal* rectangle. The account filter reduces
 * every game and every login to one shared group key ("id:…", "name:…" or "unknown"), so dropdown
 * rows, the active predicate and the name lookups all agree on which games belong to which login.
 */
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Any mode not listed, NameAsc included, gets the A-Z label.
        /// </summary>
        private static string PcGamesSortLabel(Models.PcGamesSortMode mode) => mode switch
        {
            Models.PcGamesSortMode.NameAsc => Helpers.Localization.LocalizationManager.Tr("A-Z"),
            Models.PcGamesSortMode.NameDesc => Helpers.Localization.LocalizationManager.Tr("Z-A"),
            Models.PcGamesSortMode.SizeDesc => Helpers.Localization.LocalizationManager.Tr("GAME SIZE (LARGEST FIRST)"),
            Models.PcGamesSortMode.SizeAsc => Helpers.Localization.LocalizationManager.Tr("GAME SIZE (SMALLEST FIRST)"),
            Models.PcGamesSortMode.ReleaseDesc => Helpers.Localization.LocalizationManager.Tr("RELEASE DATE (NEWEST FIRST)"),
            Models.PcGamesSortMode.ReleaseAsc => Helpers.Localization.LocalizationManager.Tr("RELEASE DATE (OLDEST FIRST)"),
            Models.PcGamesSortMode.AddedDesc => Helpers.Localization.LocalizationManager.Tr("ADDED TO LIBRARY (NEWEST FIRST)"),
            Models.PcGamesSortMode.AddedAsc => Helpers.Localization.LocalizationManager.Tr("ADDED TO LIBRARY (OLDEST FIRST)"),
            Models.PcGamesSortMode.PriceDesc => Helpers.Localization.LocalizationManager.Tr("PRICE (HIGHEST FIRST)"),
            Models.PcGamesSortMode.PriceAsc => Helpers.Localization.LocalizationManager.Tr("PRICE (LOWEST FIRST)"),
            Models.PcGamesSortMode.MetacriticDesc => Helpers.Localization.LocalizationManager.Tr("METACRITIC SCORE (HIGHEST FIRST)"),
            Models.PcGamesSortMode.MetacriticAsc => Helpers.Localization.LocalizationManager.Tr("METACRITIC SCORE (LOWEST FIRST)"),
            Models.PcGamesSortMode.LaunchesDesc => Helpers.Localization.LocalizationManager.Tr("LAUNCHES (MOST FIRST)"),
            Models.PcGamesSortMode.LaunchesAsc => Helpers.Localization.LocalizationManager.Tr("LAUNCHES (FEWEST FIRST)"),
            Models.PcGamesSortMode.AchievementsDesc => Helpers.Localization.LocalizationManager.Tr("ACHIEVEMENTS (MOST FIRST)"),
            Models.PcGamesSortMode.AchievementsAsc => Helpers.Localization.LocalizationManager.Tr("ACHIEVEMENTS (FEWEST FIRST)"),
            _ => Helpers.Localization.LocalizationManager.Tr("A-Z")
        };

        // ---- window placement persistence (remembered across launches) ----
        // Restored onto an attached monitor in the window's last state (normal or maximized)
        // and saved through a short debounce timer. Borderless fullscreen and compact mode
        // are never saved.
        internal bool PlacementWasRestored { get; private set; }

        /// <summary>
        /// Applies the saved rectangle if it lies on an attached display, otherwise the default
        /// centred one. In both cases it queues FinishPlacementRestore, which arms saving once it
        /// has run. If anything throws, saving is armed right away, so later moves are still
        /// stored.
        /// </summary>
        internal void RestoreSavedPlacement()
        {
            try
            {
                var saved = MainWindowPlacementStore.Load();
                if (saved != null && MainWindowPlacementStore.IsOnAnAttachedDisplay(saved))
                {
                    // Manual makes WPF honour the Left and Top set here instead of computing its
                    // own startup position.
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Width = saved.Width; Height = saved.Height; Left = saved.Left; Top = saved.Top;
                    // The _savedNormal* fields hold the normal (non-maximized) rectangle.
                    // SavePlacementNow writes these fields rather than the live bounds, so a
                    // maximized window still keeps its restore size.
                    _savedNormalLeft = saved.Left; _savedNormalTop = saved.Top; _savedNormalWidth = saved.Width; _savedNormalHeight = saved.Height;
                    PlacementWasRestored = true;
                    // Maximizing is deferred; FinishPlacementRestore consumes this flag and clears
                    // it.
                    _pendingRestoreMaximized = saved.IsMaximized;
                    // Seeds the minimized-state tracking, so a save made while minimized, before
                    // any state change, still records the saved maximized state.
                    _lastNonMinimizedWasMaximized = saved.IsMaximized;
                }
                else
                {
                    ApplyDefaultCentredPlacement();
                }
                // Background priority runs after pending higher-priority dispatcher work such as
                // layout and render, so the re-assert sees the bounds the window actually took.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(FinishPlacementRestore));
            }
            catch (Exception ex)
            {
                PlacementLog("RESTORE failed: " + ex.Message);
                try { ApplyDefaultCentredPlacement(); } catch { }
                // FinishPlacementRestore may not have been queued on this path, so saving is armed
                // here instead.
                _placementSaveArmed = true;
            }
        }

        private void ApplyDefaultCentredPlacement()
        {
            try
            {
                // Example: a 1920x1080 primary screen gives 1632x918. With a 1920x1040 work area
                // at 0,0, Left=(1920-1632)/2=144 and Top=(1040-918)/2=61.
                double w = SystemParameters.PrimaryScreenWidth * 0.85;
                double h = SystemParameters.PrimaryScreenHeight * 0.85;
                // A screen that yields under 200 DIPs either way leaves the window as WPF placed
                // it. The _savedNormal* fields are not set here, and SavePlacementNow skips the
                // write while any of them is NaN.
                if (w < 200 || h < 200) return;
                WindowStartupLocation = WindowStartupLocation.Manual;
                var wa = SystemParameters.WorkArea;
                Width = w; Height = h;
                Left = wa.Left + (wa.Width - w) / 2.0;
                Top = wa.Top + (wa.Height - h) / 2.0;
            }
            catch { }
        }

        /// <summary>
        /// The finally block arms saving even if the re-assert throws. SchedulePlacementSave
        /// ignores every placement change made before that point.
        /// </summary>
        private void FinishPlacementRestore()
        {
            try
            {
                // The saved restored rect must be fully visible on screen. If the window has
                // drifted from it since, snap it back to the exact saved normal rect.
                try
                {
                    if (PlacementWasRestored && !_isFullScreen && WindowState == WindowState.Normal)
                    {
                        // Clamping first means the drift check and snap-back use the rectangle
                        // that fits the monitor, not the raw stored one.
                        ClampRestoredBoundsToMonitor();
                        // A 0.5 DIP tolerance keeps rounding differences from counting as drift.
                        bool drifted =
                            Math.Abs(Left - _savedNormalLeft) > 0.5 ||
                            Math.Abs(Top - _savedNormalTop) > 0.5 ||
                            Math.Abs(Width - _savedNormalWidth) > 0.5 ||
                            Math.Abs(Height - _savedNormalHeight) > 0.5;
                        if (drifted)
                        {
                            Width = _savedNormalWidth; Height = _savedNormalHeight; Left = _savedNormalLeft; Top = _savedNormalTop;
                        }
                    }
                    // Only a window still in Normal state is maximized, so a window the user
                    // already changed, or one in fullscreen, is left alone.
                    if (_pendingRestoreMaximized && !_isFullScreen && WindowState == WindowState.Normal)
                    {
                        WindowState = WindowState.Maximized;
                    }
                    // Cleared unconditionally, so the stored maximize is applied at most once per
                    // restore.
                    _pendingRestoreMaximized = false;
                    // Scaling is re-baselined after the final size and state are set, so it
                    // measures the monitor the window ended up on.
                    ResolutionScalingService.RebaselineMonitorTracking(this);
                    ResolutionScalingService.ApplyScaling(this, RootScaleTransform);
                }
                catch (Exception exPost) { PlacementLog("RE-ASSERT failed: " + exPost.Message); }
            }
            finally
            {
                _placementSaveArmed = true;
            }
        }

        /// <summary>
        /// Uses the work area of the monitor under the saved top-left corner. Example: with a work
        /// area of 0,0 1920x1040 and a saved rectangle of 100,-20 2000x900, newW=1920 and newH=900.
        /// Then newL=min(max(100,0),1920-1920)=0 and newT=min(max(-20,0),1040-900)=0. Only the
        /// fields change; the caller moves the window.
        /// </summary>
        private void ClampRestoredBoundsToMonitor()
        {
            try
            {
                var wa = GetWorkAreaForWpfPoint(_savedNormalLeft, _savedNormalTop);
                // A work area under 200 DIPs either way is treated as unusable, and the saved
                // rectangle is kept as is.
                if (wa.Width < 200 || wa.Height < 200) return;
                double newW = Math.Min(_savedNormalWidth, wa.Width);
                double newH = Math.Min(_savedNormalHeight, wa.Height);
                // The left edge is raised to the work area's left and then capped so the right
                // edge stays inside. The top edge is handled the same way.
                double newL = Math.Min(Math.Max(_savedNormalLeft, wa.Left), wa.Right - newW);
                double newT = Math.Min(Math.Max(_savedNormalTop, wa.Top), wa.Bottom - newH);
                if (Math.Abs(newW - _savedNormalWidth) > 0.5 || Math.Abs(newH - _savedNormalHeight) > 0.5 ||
                    Math.Abs(newL - _savedNormalLeft) > 0.5 || Math.Abs(newT - _savedNormalTop) > 0.5)
                {
                    _savedNormalWidth = newW; _savedNormalHeight = newH; _savedNormalLeft = newL; _savedNormalTop = newT;
                }
            }
            catch { }
        }

        /// <summary>
        /// Each call restarts the timer, so the write happens 700 ms after the last change in a
        /// burst. The timer is created once and reused. Calls are ignored until restore has armed
        /// saving.
        /// </summary>
        internal void SchedulePlacementSave()
        {
            try
            {
                if (!_placementSaveArmed) return;
                // Debounced to ~700 ms so a burst of placement changes collapses into one write.
                if (_placementSaveTimer == null)
                {
                    _placementSaveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(700) };
                    // Stopping inside Tick makes the timer fire once per burst instead of every
                    // 700 ms.
                    _placementSaveTimer.Tick += (s, e) => { try { _placementSaveTimer?.Stop(); } catch { } SavePlacementNow(); };
                }
                _placementSaveTimer.Stop();
                _placementSaveTimer.Start();
            }
            catch { }
        }

        internal void SavePlacementNow()
        {
            try
            {
                // A direct call cancels any pending debounced save, so the same placement is not
                // written twice.
                try { _placementSaveTimer?.Stop(); } catch { }
                if (!_placementSaveArmed) return;
                if (_isFullScreen) return; // borderless fullscreen keeps the last normal placement
                try { if (ViewModel != null && ViewModel.IsCompactMode) return; } catch { } // never save the compact rect
                // A NaN field means no normal rectangle has been recorded yet, so nothing is
                // written.
                if (double.IsNaN(_savedNormalLeft) || double.IsNaN(_savedNormalTop) || double.IsNaN(_savedNormalWidth) || double.IsNaN(_savedNormalHeight)) return;
                bool max = WindowState == WindowState.Maximized;
                // While minimized, the stored flag reflects the state before minimizing. A window
                // minimized from maximized is saved as maximized and reopens that way.
                if (!max && WindowState == WindowState.Minimized && _lastNonMinimizedWasMaximized) max = true;
                var p = new MainWindowPlacement
                {
                    Left = _savedNormalLeft,
                    Top = _savedNormalTop,
                    Width = _savedNormalWidth,
                    Height = _savedNormalHeight,
                    IsMaximized = max
                };
                MainWindowPlacementStore.Save(p);
            }
            catch { }
        }

        /// <summary>
        /// Records whether the window was maximized or normal. Minimized leaves the flag as it was,
        /// and fullscreen transitions are ignored, so neither overwrites the state to return to.
        /// </summary>
        internal void TrackNonMinimizedState()
        {
            if (_isFullScreen) return;
            if (WindowState == WindowState.Maximized) _lastNonMinimizedWasMaximized = true;
            else if (WindowState == WindowState.Normal) _lastNonMinimizedWasMaximized = false;
        }

        /// <summary>True when the last non-minimized state was maximized and the window is not in borderless fullscreen.</summary>
        internal bool ShouldRestoreMaximized => _lastNonMinimizedWasMaximized && !_isFullScreen;

        private static void PlacementLog(string message)
        {
            // Appends one timestamped PLACEMENT line to the startup debug file. Logging failures
            // are swallowed.
            try { DebugLog.WriteToDebugFiles("startup-window-show.txt", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} PLACEMENT {message}{Environment.NewLine}"); }
            catch { }
        }

        // ---- multi-account Platform filter -----------------------------------------------------

        internal bool SuppressAccountClearOnToggle { get => _suppressAccountClearOnToggle; }

        /// <summary>
        /// Platform key the active account narrowing is scoped to, or null when library-wide.
        /// </summary>
        internal string? ActiveNarrowedPlatformKey
        {
            get
            {
                // A console narrowing takes precedence over an account narrowing. A console option
                // with a blank PlatformKey counts as PSN, matching BuildActiveAccountPredicate.
                if (_activeConsoleOption != null)
                    return string.IsNullOrWhiteSpace(_activeConsoleOption.PlatformKey) ? "PSN" : _activeConsoleOption.PlatformKey;
                // The All row means no narrowing. An account with a blank platform key also
                // reports null.
                if (_activeAccountOption != null && !_activeAccountOption.IsAllRow)
                    return string.IsNullOrWhiteSpace(_activeAccountOption.PlatformKey) ? null : _activeAccountOption.PlatformKey;
                return null;
            }
        }

        /// <summary>
        /// Human-readable description of what is narrowing the library right now. Empty string when
        /// nothing is narrowing.
        /// </summary>
        internal string ActiveNarrowingDisplayLabel
        {
            get
            {
                // Same precedence as ActiveNarrowedPlatformKey: console first, then any non-All
                // account.
                if (_activeConsoleOption != null) return _activeConsoleOption.DisplayLabel ?? string.Empty;
                if (_activeAccountOption != null && !_activeAccountOption.IsAllRow) return _activeAccountOption.DisplayLabel ?? string.Empty;
                return string.Empty;
            }
        }

        /// <summary>True when the active narrowing is scoped to the given platform.</summary>
        internal bool IsNarrowedPlatform(string platformKey)
        {
            string? narrowed = ActiveNarrowedPlatformKey;
            // Ignores case; the argument is trimmed, the narrowed key is not. Null or blank on
            // either side gives false.
            return !string.IsNullOrEmpty(narrowed) && !string.IsNullOrWhiteSpace(platformKey)
                && string.Equals(narrowed, platformKey.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Filter for the active console or account narrowing, or null when the whole library is shown.
        /// </summary>
        internal Predicate<GameData>? BuildActiveAccountPredicate()
        {
            // Console narrowing wins. It matches on the game's platform plus its normalized
            // EffectivePlatformEdition.
            var console = _activeConsoleOption;
            if (console != null)
            {
                string wantConsole = PsnConsoleFilterOption.Normalize(console.ConsoleKey);
                string ownerPlatform = string.IsNullOrWhiteSpace(console.PlatformKey) ? "PSN" : console.PlatformKey;
                if (string.Equals(ownerPlatform, "Xbox", StringComparison.OrdinalIgnoreCase))
                {
                    // Xbox splits only into Xbox 360 and everything else.
                    string x360 = PsnConsoleFilterOption.Normalize("Xbox 360");
                    // Example: choosing Xbox One gives want360=false, so the predicate keeps every
                    // Xbox game whose edition is not 360. Xbox One and Series titles are then
                    // shown together.
                    bool want360 = string.Equals(wantConsole, x360, StringComparison.Ordinal);
                    return g => g != null && string.Equals(g.Platform, "Xbox", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(PsnConsoleFilterOption.Normalize(g.EffectivePlatformEdition), x360, StringComparison.Ordinal) == want360;
                }
                // On other platforms the normalized edition must equal the chosen console exactly.
                return g => g != null && string.Equals(g.Platform, ownerPlatform, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(PsnConsoleFilterOption.Normalize(g.EffectivePlatformEdition), wantConsole, StringComparison.Ordinal);
            }

            var account = _activeAccountOption;
            // A null result tells the caller to show the whole library.
            if (account == null || account.IsAllRow) return null;
            string plat = account.PlatformKey;
            string wantKey = account.GroupKey;
            // The selector is resolved once, outside the lambda, rather than for every game
            // tested.
            var selector = AccountIdSelector(plat);
            // A game matches when its platform equals the account's and its computed group key
            // equals the row's GroupKey. These are the same keys BuildAccountOptions grouped on.
            return g => g != null && !string.IsNullOrEmpty(g.Platform)
                && string.Equals(g.Platform, plat, StringComparison.OrdinalIgnoreCase)
                && string.Equals(GroupKeyForGame(g, selector), wantKey, StringComparison.Ordinal);
        }

        /// <summary>The per-platform account id of a game, or null for platforms without one.</summary>
        private static Func<GameData, string?>? AccountIdSelector(string? platformKey)
        {
            // The platform key is trimmed and lowercased before matching. A null selector makes
            // games group by username only.
            switch ((platformKey ?? "").Trim().ToLowerInvariant())
            {
                case "steam": return g => g.SteamAccountId;
                case "epic": return g => g.EpicUserId;
                case "gog": return g => g.GogUserId;
                case "xbox": return g => g.XboxAccountId;
                case "ea": return g => g.EaUserId;
                case "itch": return g => g.ItchUserId;
                default: return null;
            }
        }

        /// <summary>Group key of a game: "id:&lt;account id&gt;", else "name:&lt;username&gt;", else "unknown".</summary>
        private static string GroupKeyForGame(GameData g, Func<GameData, string?>? selector)
        {
            // Example: a Steam id " AB12 " gives "id:ab12". With no id but a PlatformUsername of
            // "Player", the key is "name:player". Both blank gives "unknown". Lowercasing lets
            // Ordinal comparisons elsewhere act case-insensitively.
            string id = selector?.Invoke(g)?.Trim() ?? string.Empty;
            if (id.Length > 0) return "id:" + id.ToLowerInvariant();
            string name = g.PlatformUsername?.Trim() ?? string.Empty;
            if (name.Length > 0) return "name:" + name.ToLowerInvariant();
            return "unknown";
        }

        /// <summary>
        /// Game count, dominant username and first avatar of the games that belong to a login.
        /// With a single login on the platform every game of the platform counts.
        /// </summary>
        internal (int Count, string? ProfileName, string? AvatarUrl) DescribeAccountGames(string platformKey, EvmeRen.Services.GameAdding.PlatformCredentials? cred)
        {
            try
            {
                var games = ViewModel?.Games;
                if (games == null) return (0, null, null);
                var accounts = AuthViewModel?.GetAccounts(platformKey);
                List<GameData> matched;
                // With at most one login, or no credential given, every game of the platform is
                // attributed to it.
                if (accounts == null || accounts.Count <= 1 || cred == null)
                {
                    matched = games.Where(g => g != null && string.Equals(g.Platform, platformKey, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                else
                {
                    string wantKey = CredGroupKey(platformKey, cred);
                    // A login that cannot be turned into a group key gets an empty result rather
                    // than another login's games.
                    if (string.IsNullOrEmpty(wantKey)) return (0, null, null);
                    var selector = AccountIdSelector(platformKey);
                    matched = games.Where(g => g != null && string.Equals(g.Platform, platformKey, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(GroupKeyForGame(g, selector), wantKey, StringComparison.Ordinal)).ToList();
                }
                if (matched.Count == 0) return (0, null, null);
                // The avatar is the first non-blank PlatformAvatar in library order, not the most
                // common one.
                return (matched.Count, DominantUsername(matched),
                    matched.Select(g => g.PlatformAvatar).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)));
            }
            catch
            {
                // Any failure reports zero games and no name or avatar.
                return (0, null, null);
            }
        }

        private string PlatformDisplayName(string platformKey)
        {
            // The catalog pairs hold platform key and display name, matched case-insensitively. An
            // unknown key is shown as itself.
            foreach (var entry in _platformFilterCatalog)
                if (string.Equals(entry.Item1, platformKey, StringComparison.OrdinalIgnoreCase)) return entry.Item2;
            return platformKey ?? string.Empty;
        }
        private static bool IsSteam(string platformKey) => string.Equals(platformKey, "Steam", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the dropdown rows for one account platform from the live library: one row per
        /// account group (largest first), then each known login that has no games yet, preceded
        /// by an "All" row when there are at least two rows.
        /// </summary>
        private System.Collections.Generic.List<PlatformAccountFilterOption> BuildAccountOptions(string platformKey)
        {
            // Missing games or any exception yields the list built so far. Exceptions are recorded
            // only as a breadcrumb.
            var options = new List<PlatformAccountFilterOption>();
            try
            {
                if (ViewModel?.Games == null) return options;
                string display = PlatformDisplayName(platformKey);
                System.Func<GameData, string?>? selector = AccountIdSelector(platformKey);
                var rows = ViewModel.Games.Where(g => g != null && string.Equals(g.Platform, platformKey, StringComparison.OrdinalIgnoreCase)).ToList();
                // Seed the Steam name cache from the games so their rows show a name.
                if (IsSteam(platformKey))
                    foreach (var g in rows) Helpers.Platform.SteamAccountNameCache.Seed(g.SteamAccountId, g.PlatformUsername, g.PlatformAvatar);

                // Ordinal comparison is enough because GroupKeyForGame already lowercases keys.
                var byKey = new Dictionary<string, List<GameData>>(StringComparer.Ordinal);
                foreach (var g in rows)
                {
                    string k = GroupKeyForGame(g, selector);
                    if (!byKey.TryGetValue(k, out var list)) { list = new List<GameData>(); byKey[k] = list; }
                    list.Add(g);
                }

                var linkedRows = new List<PlatformAccountFilterOption>();
                // This case-insensitive set stops a login row from duplicating a group that
                // already has games, and stops two logins with the same key from both being
                // listed.
                var linkedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Rows with more games come first; ties are ordered by key, so the dropdown order
                // is stable between builds.
                foreach (var kv in byKey.OrderByDescending(k => k.Value.Count).ThenBy(k => k.Key, StringComparer.Ordinal))
                {
                    string display2 = ResolveGroupName(platformKey, display, kv.Key, kv.Value);
                    linkedRows.Add(new PlatformAccountFilterOption(platformKey, display,
                        display2, kv.Value.Count, kv.Key, isAllRow: false,
                        avatarUrl: ResolveGroupAvatar(platformKey, kv.Key, kv.Value),
                        avatarFallbackPack: LogoPackForPlatform(platformKey),
                        evmeRenAccountImage: ResolveEvmeRenAccountImage(platformKey, kv.Key, display2)));
                    linkedKeys.Add(kv.Key);
                }

                // Known logins with NO games yet are still listed so the user can switch to
                // them; switching to one shows an empty library until its games arrive.
                var accounts = AuthViewModel?.GetAccounts(platformKey);
                if (accounts != null)
                {
                    foreach (var cred in accounts)
                    {
                        string credKey = CredGroupKey(platformKey, cred);
                        // Logins that cannot be identified, or that are already represented by a
                        // game group, are skipped.
                        if (credKey.Length == 0 || linkedKeys.Contains(credKey)) continue;
                        linkedKeys.Add(credKey);
                        string credStamp = CredStampId(platformKey, cred);
                        // Row name falls back from the profile name to the Steam cached name, and
                        // then to a generic "<platform> account" label.
                        string rowName = FirstNonBlankOrNull(cred.ProfileName,
                                (IsSteam(platformKey) ? Helpers.Platform.SteamAccountNameCache.TryGet(credStamp) : null))
                            ?? string.Format(Tr("{0} account"), display);
                        string? rowAvatar = FirstNonBlankOrNull(cred.AvatarUrl,
                                (IsSteam(platformKey) ? Helpers.Platform.SteamAccountNameCache.TryGetAvatar(credStamp) : null));
                        linkedRows.Add(new PlatformAccountFilterOption(platformKey, display, rowName, 0,
                            credKey, isAllRow: false, avatarUrl: rowAvatar, avatarFallbackPack: LogoPackForPlatform(platformKey),
                            evmeRenAccountImage: null));
                    }
                }

                // An All row appears only with two or more rows; with one it would only repeat
                // that row. Its count is every game of the platform, including the "unknown"
                // group.
                if (linkedRows.Count >= 2)
                {
                    options.Add(new PlatformAccountFilterOption(platformKey, display,
                        string.Format(Tr("All {0} Games"), display), rows.Count, string.Empty, isAllRow: true,
                        avatarUrl: null, avatarFallbackPack: LogoPackForPlatform(platformKey), evmeRenAccountImage: null));
                }
                options.AddRange(linkedRows);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"BuildAccountOptions({platformKey}) suppressed: {ex.Message}"); }
            return options;
        }

        /// <summary>
        /// Dropdown title for an account group. Priority: the dominant username of the group's
        /// games, then the profile name of the matching signed-in login, then (Steam only) the
        /// cached persona name. Never the raw group key.
        /// </summary>
        private string ResolveGroupName(string platformKey, string display, string groupKey, List<GameData> groupGames)
        {
            // Name source from the games in this group.
            string? recordName = DominantUsername(groupGames);
            // The dominant username of the group's games wins over the login's profile name.
            string? fallback = recordName ?? SignedInProfileNameForGroup(platformKey, groupKey);
            if (string.IsNullOrWhiteSpace(fallback))
            {
                // The Steam cache is consulted only for "id:" keys; Substring(3) strips the prefix
                // to get the Steam id.
                if (IsSteam(platformKey) && groupKey.StartsWith("id:", StringComparison.Ordinal))
                    fallback = Helpers.Platform.SteamAccountNameCache.TryGet(groupKey.Substring(3));
            }
            if (!string.IsNullOrWhiteSpace(fallback)) return fallback;
            // The "unknown" group is labelled as unlinked games; any other unnamed group gets a
            // generic platform account label.
            return string.Equals(groupKey, "unknown", StringComparison.Ordinal)
                ? Tr("Unlinked games")
                : string.Format(Tr("{0} account"), display);
        }

        /// <summary>The login's id on the platform's account-id axis, or empty if it can't be identified.</summary>
        private static string CredStampId(string platformKey, EvmeRen.Services.GameAdding.PlatformCredentials? cred)
        {
            // Epic prefers AccountId and then UserId, and Xbox prefers UserId and then
            // XblUserHash. Every other platform uses the trimmed UserId.
            if (cred == null) return string.Empty;
            switch ((platformKey ?? "").Trim().ToLowerInvariant())
            {
                case "epic": return FirstNonBlankOrNull(cred.AccountId, cred.UserId) ?? string.Empty;
                case "xbox": return FirstNonBlankOrNull(cred.UserId, cred.XblUserHash) ?? string.Empty;
                default: return (cred.UserId ?? string.Empty).Trim();
            }
        }

        /// <summary>
        /// The login's group key, matching the keys the library rows use: "id:&lt;stamp&gt;" on
        /// account-id platforms, "name:&lt;profile name&gt;" elsewhere, empty if unidentified.
        /// </summary>
        private static string CredGroupKey(string platformKey, EvmeRen.Services.GameAdding.PlatformCredentials? cred)
        {
            if (cred == null) return string.Empty;
            // On platforms with an id selector, a login without an id gets an empty key even if it
            // has a profile name. Its key only meets a game group when the stamp equals the game's
            // id field, ignoring case.
            if (AccountIdSelector(platformKey) != null)
            {
                string stamp = CredStampId(platformKey, cred);
                return stamp.Length > 0 ? "id:" + stamp.ToLowerInvariant() : string.Empty;
            }
            string name = (cred.ProfileName ?? string.Empty).Trim();
            return name.Length > 0 ? "name:" + name.ToLowerInvariant() : string.Empty;
        }

        private static string? FirstNonBlankOrNull(params string?[] vals)
        {
            // Returns the first non-blank value trimmed, or null if there are none.
            foreach (var v in vals) if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            return null;
        }

        /// <summary>
        /// Fire-and-forget warm of the Steam account-name cache from the Steam games in the
        /// library and every linked Steam login.
        /// </summary>
        internal void WarmSteamAccountNames()
        {
            try
            {
                // Steam games seed the cache first, so names already in the library are available
                // before any lookup.
                WireAccountHeal();
                if (ViewModel?.Games != null)
                {
                    foreach (var g in ViewModel.Games)
                        if (g != null && string.Equals(g.Platform, "Steam", StringComparison.OrdinalIgnoreCase))
                            Helpers.Platform.SteamAccountNameCache.Seed(g.SteamAccountId, g.PlatformUsername, g.PlatformAvatar);
                }
                // The returned task is discarded, so this method returns before any names arrive.
                _ = Helpers.Platform.SteamAccountNameCache.EnsureNamesAsync(LinkedSteamIds());
            }
            catch { }
        }

        private System.Collections.Generic.List<string> LinkedSteamIds()
        {
            var ids = new System.Collections.Generic.List<string>();
            try
            {
                var creds = AuthViewModel?.GetAccounts("Steam");
                // Only trimmed, non-blank Steam UserIds are collected; on failure the list
                // gathered so far is returned.
                if (creds != null) foreach (var cred in creds) { string sid = (cred?.UserId ?? string.Empty).Trim(); if (sid.Length > 0) ids.Add(sid); }
            }
            catch { }
            return ids;
        }

        /// <summary>
        /// Resolves Steam persona names for the linked logins and, when new names arrived,
        /// refreshes the Steam dropdown if it is open.
        /// </summary>
        internal async System.Threading.Tasks.Task EnsureSteamNamesAndRefreshAsync()
        {
            try
            {
                bool added = await Helpers.Platform.SteamAccountNameCache.EnsureNamesAsync(LinkedSteamIds());
                // The dropdown is rebuilt only when the cache reports new names.
                if (!added) return;
                await Dispatcher.InvokeAsync(() =>
                {
                    // Runs on the dispatcher and rebuilds only while the popup is open on Steam. A
                    // closed popup, or one showing another platform, is left untouched.
                    if (ViewModel != null && PlatformAccountFilterPopup != null && PlatformAccountFilterPopup.IsOpen
                        && string.Equals(_openDropdownPlatform, "Steam", StringComparison.OrdinalIgnoreCase))
                        PopulateDropdownOptions("Steam");
                });
            }
            catch { }
        }

        private static string? DominantUsername(List<GameData> games)
        {
            if (games == null || games.Count == 0) return null;
            // Picks the most frequent trimmed username, ignoring case. The spelling returned is
            // the first one seen in the group, and ties go to the group seen first. Example: Ann,
            // ann, Bob returns Ann.
            return games.Select(g => g.PlatformUsername?.Trim())
                .Where(u => !string.IsNullOrWhiteSpace(u))
                .GroupBy(u => u!, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(grp => grp.Count())
                .Select(grp => grp.Key)
                .FirstOrDefault();
        }

        /// <summary>Profile name of the signed-in login whose id matches an "id:" group key, or null.</summary>
        private string? SignedInProfileNameForGroup(string platformKey, string groupKey)
        {
            try
            {
                // Only "id:" keys can be matched to a login; "name:" and "unknown" keys return
                // null.
                if (!groupKey.StartsWith("id:", StringComparison.Ordinal)) return null;
                string id = groupKey.Substring(3);
                var creds = AuthViewModel?.GetAccounts(platformKey);
                if (creds == null) return null;
                foreach (var g in creds)
                {
                    if (g == null || string.IsNullOrWhiteSpace(g.ProfileName)) continue;
                    // The id is checked against each of the login's id fields and its account key
                    // in turn. Logins without a profile name are skipped, and the first match
                    // returned is trimmed.
                    if (IdMatches(g.UserId, id) || IdMatches(g.AccountId, id)
                        || IdMatches(g.XblUserHash, id) || IdMatches(g.PersonaId, id)
                        || IdMatches(EvmeRen.ViewModels.MultiPlatformAuthViewModel.AccountKey(g), id))
                        return g.ProfileName.Trim();
                }
            }
            catch {}
            return null;
        }
    }
}
