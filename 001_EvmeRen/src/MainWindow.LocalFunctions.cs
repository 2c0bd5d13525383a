/*
 * Helpers for the main window that build animation keyframes, assemble coach-mark tour steps, and
 * read or fill platform account details across a collection of games. Most are static and receive
 * their accumulator by reference, appending to its list or keyframe collection or setting its
 * fields, so the caller owns the state that builds up and reads it after a series of calls. The
 * step builders look up localized title and body text by key and drop any step whose target
 * element is null. The instance members pass UI events and refilter and refresh requests to other
 * window members, and construct platform game providers.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Threading;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Controls;
using EvmeRen.Controls.Onboarding;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Achievements;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services;
using EvmeRen.Services.Achievements;
using EvmeRen.Services.GameAdding;
using EvmeRen.ViewModels;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Appends one keyframe to a.beat that eases to value at ms milliseconds, using the shared
        /// a.ease; repeated calls build up the beat one point at a time.
        /// </summary>
        private static void StartBeat(double value, int ms, ref MainWindow.BeatTrack a) => a.beat.KeyFrames.Add(
            new EasingDoubleKeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)))
                { EasingFunction = a.ease });

        /// <summary>
        /// Adds one pulse to both animations: opacity snaps to 0 at startMs, eases up to peak after
        /// a fifth of lengthMs, then back to 0 at the end, while scale restarts at 1.0 and eases to
        /// 1.14 over the same span. For startMs 1000, lengthMs 500 and peak 0.8, the fade keyframes
        /// fall at 1000 (0), 1100 (0.8) and 1500 (0), and the grow keyframes at 1000 (1.0) and 1500
        /// (1.14).
        /// </summary>
        private static void PulseFade(int startMs, int lengthMs, double peak, ref MainWindow.PulseTracks a)
        {
            a.fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(startMs))));
            // lengthMs / 5 is integer division, so the peak time truncates; a 7 ms pulse peaks 1
            // ms after startMs.
            a.fade.KeyFrames.Add(new EasingDoubleKeyFrame(peak, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(startMs + lengthMs / 5)))
                { EasingFunction = a.ease });
            a.fade.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(startMs + lengthMs)))
                { EasingFunction = a.ease });

            // The discrete keyframe snaps scale back to 1.0 without easing, so a pulse that
            // follows another starts at normal size rather than at the previous 1.14.
            a.grow.KeyFrames.Add(new DiscreteDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(startMs))));
            a.grow.KeyFrames.Add(new EasingDoubleKeyFrame(1.14, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(startMs + lengthMs)))
                { EasingFunction = a.ease });
        }

        /// <summary>
        /// Appends p to the end of a.list only when it holds non-whitespace text; null and blank
        /// paths are dropped without any signal to the caller.
        /// </summary>
        private static void PrependIfPresent(string p, ref MainWindow.PrependedPaths a)
        {
            if (!string.IsNullOrWhiteSpace(p))
                a.list.Add(p);
        }

        /// <summary>
        /// Passes this window to App.RescanAndFoldInAsync and returns that call's task unchanged,
        /// so the int result comes entirely from it.
        /// </summary>
        private Task<int> RescanForWatcherAsync() => App.RescanAndFoldInAsync(this, null, false);

        /// <summary>
        /// Returns the localized text for key from LocalizationManager.Instance; Str2 through Str17
        /// below do the same lookup, and each AddStep overload uses one of them for both the title
        /// and the body.
        /// </summary>
        internal static string Str(string key) => LocalizationManager.Instance[key];

        /// <summary>
        /// Adds a coach-mark step only when its target element exists, so a tour built from these
        /// calls leaves out steps for absent elements without error. Every AddStep overload below
        /// keeps this rule and differs only in the type of its by-ref accumulator.
        /// </summary>
        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.nw a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str(titleKey), Body = Str(bodyKey) });
        }

        internal static string Str2(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.ny a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str2(titleKey), Body = Str2(bodyKey) });
        }

        internal static string Str3(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.nz a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str3(titleKey), Body = Str3(bodyKey) });
        }

        internal static string Str4(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.od a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str4(titleKey), Body = Str4(bodyKey) });
        }

        internal static string Str5(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.ot a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str5(key: titleKey), Body = Str5(key: bodyKey) });
        }

        internal static string Str6(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.ox a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str6(key: titleKey), Body = Str6(key: bodyKey) });
        }

        internal static string Str7(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.pc a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str7(key: titleKey), Body = Str7(bodyKey) });
        }

        /// <summary>
        /// Also attaches extra elements to the step. Null entries in extras are filtered out, but
        /// extras itself must not be null, because Where throws ArgumentNullException on a null
        /// source. A null target still skips the whole step, whatever extras holds.
        /// </summary>
        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey,
            FrameworkElement?[] extras, ref MainWindow.pc a)
        {
            if (target == null) return;
            a.list.Add(new CoachMarkStep
            {
                Target = target,
                Title = Str7(key: titleKey),
                Body = Str7(bodyKey),
                AlsoInclude = extras.Where(e => e != null).Select(e => e!).ToList()
            });
        }

        internal static string Str8(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.pd a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str8(key: titleKey), Body = Str8(key: bodyKey) });
        }

        internal static string Str9(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.pi a)
        {
            if (target == null) return;
            a.list.Add(new CoachMarkStep { Target = target, Title = Str9(key: titleKey), Body = Str9(bodyKey) });
        }

        internal static string Str10(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.pj a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str10(key: titleKey), Body = Str10(bodyKey) });
        }

        /// <summary>
        /// Same filtering as the extras overload above: null extras are dropped, and a null target
        /// adds nothing.
        /// </summary>
        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey,
            FrameworkElement?[] extras, ref MainWindow.pj a)
        {
            if (target == null) return;
            a.list.Add(new CoachMarkStep
            {
                Target = target,
                Title = Str10(key: titleKey),
                Body = Str10(bodyKey),
                AlsoInclude = extras.Where(e => e != null).Select(e => e!).ToList()
            });
        }

        internal static string Str11(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.pl a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str11(key: titleKey), Body = Str11(key: bodyKey) });
        }

        internal static string Str12(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.po a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str12(key: titleKey), Body = Str12(key: bodyKey) });
        }

        internal static string Str13(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.pq a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str13(key: titleKey), Body = Str13(bodyKey) });
        }

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey,
            FrameworkElement?[] extras, ref MainWindow.pq a)
        {
            if (target == null) return;
            a.list.Add(new CoachMarkStep
            {
                Target = target,
                Title = Str13(key: titleKey),
                Body = Str13(bodyKey),
                AlsoInclude = extras.Where(e => e != null).Select(e => e!).ToList()
            });
        }

        internal static string Str14(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.pr a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str14(key: titleKey), Body = Str14(bodyKey) });
        }

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey,
            FrameworkElement?[] extras, ref MainWindow.pr a)
        {
            if (target == null) return;
            a.list.Add(new CoachMarkStep
            {
                Target = target,
                Title = Str14(key: titleKey),
                Body = Str14(bodyKey),
                AlsoInclude = extras.Where(e => e != null).Select(e => e!).ToList()
            });
        }

        internal static string Str15(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.py a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str15(key: titleKey), Body = Str15(key: bodyKey) });
        }

        internal static string Str16(string key) => LocalizationManager.Instance[key];

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey, ref MainWindow.qd a)
        {
            if (target != null)
                a.list.Add(new CoachMarkStep { Target = target, Title = Str16(key: titleKey), Body = Str16(bodyKey) });
        }

        private static void AddStep(FrameworkElement? target, string titleKey, string bodyKey,
            FrameworkElement?[] extras, ref MainWindow.qd a)
        {
            if (target == null) return;
            a.list.Add(new CoachMarkStep
            {
                Target = target,
                Title = Str16(key: titleKey),
                Body = Str16(bodyKey),
                AlsoInclude = extras.Where(e => e != null).Select(e => e!).ToList()
            });
        }

        internal static string Str17(string key) => LocalizationManager.Instance[key];

        /// <summary>
        /// Hovering the level-up card reveals the hero video buttons and leaving it hides them,
        /// with both handlers going through SetHeroVideoButtonsRevealed.
        /// </summary>
        private void LevelUpCard_MouseEnter(object s, MouseEventArgs e) => SetHeroVideoButtonsRevealed(true);

        private void LevelUpCard_MouseLeave(object s, MouseEventArgs e) => SetHeroVideoButtonsRevealed(false);

        /// <summary>
        /// Runs the games filter only once initialization is complete and grouping by title is on;
        /// otherwise it returns without filtering.
        /// </summary>
        private void ApplyGamesFilterWhenGroupingSettles()
        {
            // The flag is cleared before the guard checks, so it ends false on every path,
            // including the early return.
            _groupRefilterQueued = false;
            // When ViewModel is null the null-conditional yields null, which is not true, so this
            // also returns.
            if (!_isInitializationComplete || ViewModel?.GroupLibraryByTitle != true) return;
            ApplyGamesFilter();
        }

        /// <summary>
        /// Adds each non-null game from list to a.keep; a null list adds nothing, and null entries
        /// are skipped.
        /// </summary>
        private static void AppendDistinctGames(IEnumerable<GameData>? list, ref MainWindow.KeptGames a)
        {
            if (list == null) return;
            foreach (var v in list)
                if (v != null)
                    a.keep.Add(v);
        }

        /// <summary>
        /// Any exception from RefreshListItems is caught and discarded, so callers continue without
        /// learning whether the refresh succeeded.
        /// </summary>
        private void RefreshLibraryGridsSafe()
        {
            try { RefreshListItems(); }
            catch { }
        }

        /// <summary>
        /// Each factory builds its platform provider from this window and the given credentials and
        /// returns it as IPlatformGameProvider, so callers can handle the three platforms alike.
        /// </summary>
        private IPlatformGameProvider CreateEpicProvider(PlatformCredentials c) => new EpicGameProvider(this, c);

        private IPlatformGameProvider CreateGogProvider(PlatformCredentials c) => new GogGameProvider(this, c);

        private IPlatformGameProvider CreateXboxProvider(PlatformCredentials c) => new XboxGameProvider(this, c);

        /// <summary>
        /// Treats a stat as blank when it is null or whitespace, or when it equals N/A in any
        /// letter case after trimming; " n/a " and "N/A" count as blank, but "0" does not.
        /// </summary>
        internal static bool FavouritesStatBlank(string? s) =>
            string.IsNullOrWhiteSpace(s) || string.Equals(s.Trim(), "N/A", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The two overloads let one veil dismissal be attached to a mouse-button event and to a
        /// plain EventArgs event; both call DropVeil.
        /// </summary>
        private void DismissTopShelfLoadingVeil(object s, MouseButtonEventArgs e) => DropVeil();

        private void DismissTopShelfLoadingVeil(object s, EventArgs e) => DropVeil();

        /// <summary>
        /// Loads the store page and flushes any pending deep link before handing BuildStoreSteps to
        /// ShowPageTourIfNeeded under the STORE key, so the tour check runs against the page in its
        /// loaded state.
        /// </summary>
        private void EnterStoreCoachTour()
        {
            EnsureStorePageLoaded();
            FlushStoreDeepLink();
            ShowPageTourIfNeeded("STORE", BuildStoreSteps);
        }

        /// <summary>
        /// Adds fe only when it is not null, so this helper never puts a null entry into a.list.
        /// </summary>
        private static void TryAdd(FrameworkElement? fe, ref MainWindow.CollectedElements a)
        {
            if (fe != null) a.list.Add(fe);
        }

        /// <summary>
        /// Does nothing while a platform fetch is running. Otherwise it hides the refresh status
        /// and clears the refreshing flag, each only when no active run owns it, so a refresh in
        /// progress keeps its indicators.
        /// </summary>
        private void OpenRenameMenu()
        {
            if (ViewModel.IsPlatformFetching) return;
            if (!IsRefreshPlateOwnedByRun)
                ViewModel.IsRefreshStatusVisible = false;
            if (!IsLibraryRefreshRunActive)
                ViewModel.IsLibraryRefreshing = false;
        }

        /// <summary>
        /// Adds full only when the path is non-blank, names an existing file and is not already
        /// listed. The duplicate check ignores case, so C:\Saves\a.sav and c:\saves\A.SAV count
        /// once, and the spelling added first is the one kept.
        /// </summary>
        private static void AddCandidateIfExists(string full, ref MainWindow.SaveFileCandidates a)
        {
            if (string.IsNullOrWhiteSpace(full)) return;
            // File.Exists returns false rather than throwing for invalid or inaccessible paths, so
            // such paths are skipped.
            if (File.Exists(full) && !a.candidates.Contains(full, StringComparer.OrdinalIgnoreCase))
                a.candidates.Add(full);
        }

        internal static string FmtPlaytimeMinutes(double minutes) =>
            PlaytimeDisplayResolver.FormatSmart(minutes);

        /// <summary>
        /// Returns the first non-blank value that a.selector gives for a game on a.platform, in the
        /// order src enumerates, skipping null games and other platforms. A null source or no match
        /// gives string.Empty. For three matching games whose selector yields blank, "x" and "y",
        /// the result is "x".
        /// </summary>
        private static string FirstProfileValue(IEnumerable<GameData>? src, ref MainWindow.ProfileValueQuery a)
        {
            if (src == null) return string.Empty;
            foreach (var g in src)
            {
                if (g == null || g.Platform != a.platform) continue;
                string v = a.selector(g);
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            return string.Empty;
        }

        /// <summary>
        /// Like FirstProfileValue, but the game must also carry a.myId. Its id from a.idSel is
        /// trimmed, with null treated as empty, and compared ignoring case, so " AB12 " matches
        /// "ab12"; a.myId itself is not trimmed.
        /// </summary>
        private static string FirstProfileValueForId(IEnumerable<GameData>? src, ref MainWindow.ProfileValueForIdQuery a)
        {
            if (src == null) return string.Empty;
            foreach (var g in src)
            {
                if (g == null || g.Platform != a.platform) continue;
                string id = a.idSel(g)?.Trim() ?? string.Empty;
                if (!string.Equals(id, a.myId, StringComparison.OrdinalIgnoreCase)) continue;
                var v = a.selector(g);
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            return string.Empty;
        }

        /// <summary>
        /// Copies account details onto games of a.platform, filling only fields that are blank on
        /// the game, so existing values are never overwritten. a.changed is set whenever a field is
        /// written and is never cleared here, so the caller reads it afterwards to learn whether
        /// anything changed.
        /// </summary>
        private static void StampContextualAccount(IEnumerable<GameData>? src, ref MainWindow.ContextualAccountStamp a)
        {
            if (src == null) return;
            foreach (var g in src)
            {
                if (g == null || g.Platform != a.platform) continue;
                // The account filter applies only when a selector and a non-empty account id are
                // both given. A game whose own id is blank still passes and gets stamped, while a
                // game tagged with a different id is skipped.
                if (a.backfillIdSelector != null && a.backfillAccountId.Length > 0)
                {
                    string id = a.backfillIdSelector(g)?.Trim() ?? string.Empty;
                    if (id.Length > 0 && !string.Equals(id, a.backfillAccountId, StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                // The username is written whenever the game's own is blank, without checking
                // a.name, while each later field is copied only from a non-blank source value.
                if (string.IsNullOrWhiteSpace(g.PlatformUsername))
                {
                    g.PlatformUsername = a.name;
                    a.changed = true;
                }
                if (!string.IsNullOrWhiteSpace(a.country) && string.IsNullOrWhiteSpace(g.PlatformCountry))
                {
                    g.PlatformCountry = a.country;
                    a.changed = true;
                }
                if (!string.IsNullOrWhiteSpace(a.flag) && string.IsNullOrWhiteSpace(g.PlatformFlag))
                {
                    g.PlatformFlag = a.flag;
                    a.changed = true;
                }
                if (!string.IsNullOrWhiteSpace(a.memberSince) && string.IsNullOrWhiteSpace(g.PlatformMemberSince))
                {
                    g.PlatformMemberSince = a.memberSince;
                    a.changed = true;
                }
                if (!string.IsNullOrWhiteSpace(a.avatar) && string.IsNullOrWhiteSpace(g.PlatformAvatar))
                {
                    g.PlatformAvatar = a.avatar;
                    a.changed = true;
                }
            }
        }

        /// <summary>
        /// Null-conditional access makes both checks false when the overlay element is null, since
        /// null compared with Visibility.Visible is false.
        /// </summary>
        private bool GetLevelUpOverlayVisible() => LevelUpOverlayPeek?.Visibility == Visibility.Visible;

        private bool GetGameCompleteOverlayVisible() => GameCompletedOverlayPeek?.Visibility == Visibility.Visible;
    }
}
