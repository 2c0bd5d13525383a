/*
 * Shows a modal card announcing games added to the library and copies found on a new platform, and
 * can offer found games for adding; the user's choice comes back through a task. The static entry
 * points all lead to ShowAsync. It drops entries ruled not-a-game, stores a replayable record with
 * saved cover images, and moves to the UI thread to request a popup turn. When the turn is
 * granted, the shared instance's Open builds rows, sizes the card, stages the list containers and
 * starts a timed entry animation. Each open raises a generation counter, and animation callbacks
 * compare against it so that callbacks from an earlier open do nothing. Dismiss animates the card
 * out, and Finish unmounts it, releases the turn and completes the pending task with the stored
 * choice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using EvmeRen.Controls.Social;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Models.Social;
using EvmeRen.Services.Core;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Social;

namespace EvmeRen.Controls
{
    /// <summary>
    /// "Games found / added" announcement card.  The count slams in with a
    /// bounce, a white impact flash and a card shake on landing; the label lands
    /// a beat after; rows stagger in and the count ticks up.
    /// </summary>
    public partial class NewGamesOverlay : UserControl
    {
        // ------------------------------------------------------------------
        /// <summary>Modal payload kind.</summary>
        internal const string ModalKind = "NewGames";

        /// <summary>
        /// Record id of the open in progress. ShowAsync sets it just before Open and clears it when
        /// that open's task completes or throws, so GameRow cover loading can find images saved
        /// under it; while it is null, covers are resolved live.
        /// </summary>
        internal static string ActivePersistId;
        /// <summary>
        /// Upper bound on cover images SaveCovers stores per record; only successful saves count
        /// toward it, so names that are skipped or fail to save don't use up the budget.
        /// </summary>
        private const int MaxSavedCovers = 60;
        /// <summary>
        /// Rows bound to GamesList for the current open; null while closed, which the language
        /// handler and the headline lookups treat as nothing to show.
        /// </summary>
        private List<GameRow> _rows;

        // ------------------------------------------------------------------
        /// <summary>Latest instance (set once at construction).</summary>
        public static NewGamesOverlay Current { get; private set; }

        // Choice of the open that just ended (read at Finish).
        private NewGamesCardChoice _choice = NewGamesCardChoice.Later;

        // ------------------------------------------------------------------
        private const string TurnId = "NewGames";
        /// <summary>
        /// Inputs to SizeCard: the card asks for chrome plus padding plus room for at most two
        /// rows, and is then clamped to the window.
        /// </summary>
        private const double DesiredCardWidth = 760.0;
        private const double ChromeHeight = 251.0;
        private const double RowHeight = 380.0;
        private const double ListPadding = 20.0;
        /// <summary>
        /// Only the first 14 realized containers get the staggered entrance; any later rows keep
        /// their normal opacity and no transform.
        /// </summary>
        private const int MaxStaggeredRows = 14;
        /// <summary>
        /// Raised on each Open. Animation completion handlers capture it and return early when it
        /// no longer matches, so a dismissed or replaced open can't run its landing effects or call
        /// Finish on a newer open.
        /// </summary>
        private int _generation;
        private bool _dismissing;   // exit animation running; finish when it ends

        /// <summary>
        /// Counts all rows, announced plus copies plus offered, not only new games; it drives the
        /// hero number, the singular or plural wording and the card height. _addedCount covers
        /// announced rows and copies, and _offerCount covers offered rows.
        /// </summary>
        private int _newGameCount;
        private int _addedCount;
        private int _offerCount;
        /// <summary>
        /// On whenever any offered row exists, even with announced rows present; it swaps the
        /// footer buttons and the hero wording.
        /// </summary>
        private bool _offerMode;

        // ------------------------------------------------------------------
        private const double HeroStrikeFromScale = 2.8, HeroStrikeDrop = -18;
        private const double HeroWordFromScale = 1.75, HeroWordDrop = -30;
        /// <summary>
        /// Task handed out by the current Open. Finish and AbandonOpen take it and set the field to
        /// null before completing it, so it completes once; Open completes any leftover task with
        /// Later before replacing it.
        /// </summary>
        private TaskCompletionSource<NewGamesCardChoice> _closed;
        /// <summary>
        /// Hold from BrowserAirspace.Suppress, kept while the overlay is loaded and visible; null
        /// means none is held, and the handlers only take a new one when the field is empty.
        /// </summary>
        private IDisposable _airspaceHold;

        /// <summary>
        /// Makes this the Current instance, keeps the airspace hold in step with load and
        /// visibility, registers a popup blocker, and rebinds rows on language change so each
        /// GameRow's translated text is read again.
        /// </summary>
        public NewGamesOverlay()
        {
            InitializeComponent();
            Current = this;
            // Loaded sets Current again, so the instance most recently loaded is the one ShowAsync
            // uses.
            Loaded += (_, __) => Current = this;
            Loaded += (_, __) => { try { if (_airspaceHold == null) _airspaceHold = BrowserAirspace.Suppress(); } catch { } };
            Unloaded += (_, __) => ReleaseAirspace();
            // Becoming hidden releases the hold; any other visibility change takes one if none is
            // held. Exceptions from either call are swallowed.
            IsVisibleChanged += (_, e) => { try { if (e.NewValue is bool b && !b) ReleaseAirspace(); else if (_airspaceHold == null) _airspaceHold = BrowserAirspace.Suppress(); } catch { } };
            // The blocker reads Current rather than this, so it reports on the latest instance.
            try { PopupTrafficController.RegisterBlocker("NewGamesOverlay", () => Current?.Visibility == Visibility.Visible); } catch { }
            LocalizationRefresh.OnLanguageChanged(this, () =>
            {
                // Setting ItemsSource to null and then back to the same list makes the list
                // regenerate its items, which re-reads the localized strings each GameRow builds
                // on get. Nothing happens while hidden or with no rows.
                if (Visibility != Visibility.Visible || _rows == null) return;
                var rows = _rows;
                GamesList.ItemsSource = null;
                GamesList.ItemsSource = rows;
            });
        }

        /// <summary>
        /// Clears the field after disposing so the next visible or loaded event can take a fresh
        /// hold.
        /// </summary>
        private void ReleaseAirspace()
        {
            try { _airspaceHold?.Dispose(); _airspaceHold = null; } catch { }
        }

        /// <summary>
        /// Containers prepared by StageRows and animated by RevealRows; UnstageRows resets them and
        /// empties the list in Finish.
        /// </summary>
        private readonly List<ListBoxItem> _stagedRows = new List<ListBoxItem>();

        /// <summary>
        /// Needs containers to exist, which is why Open calls UpdateLayout first. Each container
        /// within the first MaxStaggeredRows is made transparent and given a fresh
        /// scale-then-translate group starting at 0.95 scale and 24 px down; RevealRows then
        /// animates them in index order.
        /// </summary>
        private void StageRows()
        {
            _stagedRows.Clear();
            try
            {
                var gen = GamesList.ItemContainerGenerator;
                var n = Math.Min(GamesList.Items.Count, MaxStaggeredRows);
                for (var i = 0; i < n; i++)
                {
                    // Stops at the first index without a container; later rows then keep their
                    // normal look instead of the entrance pose.
                    if (!(gen.ContainerFromIndex(i) is ListBoxItem lbi)) break;
                    // Removing any running opacity animation lets the local Opacity = 0 set below
                    // take effect.
                    lbi.BeginAnimation(UIElement.OpacityProperty, null);
                    var scale = new ScaleTransform(0.95, 0.95);
                    var move = new TranslateTransform(0, 24);
                    // Child order matters: RevealRows expects the scale at index 0 and the
                    // translate at index 1.
                    var group = new TransformGroup(); group.Children.Add(scale); group.Children.Add(move);
                    lbi.RenderTransform = group;
                    lbi.Opacity = 0;
                    _stagedRows.Add(lbi);
                }
            }
            catch { }
        }

        /// <summary>
        /// The gap between row starts is min(75, 420 / n), so the stagger spans at most about 420
        /// ms after the 700 ms base delay: 4 rows are 75 ms apart, and 14 rows are 30 ms apart.
        /// With no staged rows n becomes 1, and only the footer is scheduled.
        /// </summary>
        private void RevealRows()
        {
            var n = Math.Max(1, _stagedRows.Count);
            var stepMs = Math.Min(75.0, 420.0 / n);
            for (var i = 0; i < _stagedRows.Count; i++)
            {
                var lbi = _stagedRows[i];
                // Example with 6 rows: the step is min(75, 70) = 70, so the row at index 2 begins
                // at 700 + 140 = 840 ms.
                var beginMs = 700 + (int)Math.Round(i * stepMs);
                var bt = TimeSpan.FromMilliseconds(beginMs);
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                lbi.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240)) { BeginTime = bt, EasingFunction = ease });
                // A row whose transform is not the expected two-child group still fades in, but
                // skips the slide and scale.
                if (!(lbi.RenderTransform is TransformGroup group) || group.Children.Count < 2) continue;
                if (!(group.Children[0] is ScaleTransform scale)) continue;
                if (!(group.Children[1] is TranslateTransform move)) continue;
                move.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(320)) { BeginTime = bt, EasingFunction = ease });
                var scaleAnim = new DoubleAnimation(0.95, 1.0, TimeSpan.FromMilliseconds(400))
                {
                    BeginTime = bt,
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
                };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim.Clone());
            }

            // The footer starts 80 ms after the next row would have begun: with 6 rows that is 700
            // + 420 + 80 = 1200 ms, and with none it is 780 ms.
            var footerMs = 700 + (int)Math.Round(_stagedRows.Count * stepMs) + 80;
            RiseIn(FooterHost, FooterMove, footerMs, fadeMs: 300, moveMs: 340);
        }

        /// <summary>
        /// Removes the entrance animations so local values apply again, then sets identity
        /// transform and full opacity, leaving the containers in their resting pose after the
        /// overlay closes.
        /// </summary>
        private void UnstageRows()
        {
            foreach (var lbi in _stagedRows)
            {
                try
                {
                    lbi.BeginAnimation(UIElement.OpacityProperty, null);
                    if (lbi.RenderTransform is TransformGroup group)
                        foreach (var tt in group.Children)
                        {
                            if (tt is ScaleTransform s)
                            {
                                s.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                                s.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                            }
                            else if (tt is TranslateTransform m) m.BeginAnimation(TranslateTransform.YProperty, null);
                        }
                    lbi.RenderTransform = Transform.Identity;
                    lbi.Opacity = 1;
                }
                catch { }
            }
            _stagedRows.Clear();
        }

        /// <summary>
        /// Opacity goes from 0 to 1 in 90 ms while scale eases from `from` to 1 and Y from `drop`
        /// to 0 with a cubic ease-in, so the element speeds up into place. onLanded is hooked to
        /// the Y animation's completion, and both callers check their generation inside it.
        /// </summary>
        private static void SoftStrike(UIElement element, ScaleTransform scale, TranslateTransform move,
            double from, double drop, TimeSpan begin, int durationMs, Action onLanded)
        {
            var ease = new PowerEase { EasingMode = EasingMode.EaseIn, Power = 3.0 };
            var strike = TimeSpan.FromMilliseconds(durationMs);
            element.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(90)) { BeginTime = begin });
            var sx = new DoubleAnimation(from, 1, strike) { BeginTime = begin, EasingFunction = ease };
            var sy = new DoubleAnimation(from, 1, strike) { BeginTime = begin, EasingFunction = ease };
            var slam = new DoubleAnimation(drop, 0, strike) { BeginTime = begin, EasingFunction = ease };
            slam.Completed += (_, __) => onLanded();
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, sx);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, sy);
            move.BeginAnimation(TranslateTransform.YProperty, slam);
        }

        /// <summary>
        /// Keyframes over 265 ms, starting from the scale the strike left: squash at 50 ms,
        /// overshoot at 130 ms, 0.985 at 200 ms, rest at 1.0 at 265 ms. The count uses 0.78 and
        /// 1.22 for a harder landing than the word's 0.90 and 1.10. The bounce replaces the
        /// strike's scale animation and holds at 1.0.
        /// </summary>
        private static void SettleBounce(ScaleTransform scale, double overshoot, double squash = 0.96)
        {
            var b = new DoubleAnimationUsingKeyFrames();
            b.KeyFrames.Add(new EasingDoubleKeyFrame(squash, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(50))));
            b.KeyFrames.Add(new EasingDoubleKeyFrame(overshoot, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(130))));
            b.KeyFrames.Add(new EasingDoubleKeyFrame(0.985, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
            b.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(265))));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, b);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, b.Clone());
        }

        /// <summary>
        /// Opacity rises linearly to the peak at 12% of the duration and eases back to 0 by the
        /// end; for the count landing that is 0.50 at about 23 ms and 0 at 190 ms.
        /// </summary>
        private void FlashHero(double peak, int ms)
        {
            var a = new DoubleAnimationUsingKeyFrames();
            a.KeyFrames.Add(new LinearDoubleKeyFrame(peak, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.12))));
            a.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)),
                new CubicEase { EasingMode = EasingMode.EaseOut }));
            HeroFlash.BeginAnimation(UIElement.OpacityProperty, a);
        }

        /// <summary>
        /// X swings to -amount at 25%, to +0.7 times amount at 55%, and back to 0; Y dips to 0.6
        /// times amount at 30% and returns by 85%. For amount 14 over 200 ms: X is -14 at 50 ms,
        /// 9.8 at 110 ms and 0 at 200 ms, and Y is 8.4 at 60 ms and 0 at 170 ms.
        /// </summary>
        private void ShakeCard(double amount, int ms)
        {
            var x = new DoubleAnimationUsingKeyFrames();
            x.KeyFrames.Add(new LinearDoubleKeyFrame(-amount, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.25))));
            x.KeyFrames.Add(new LinearDoubleKeyFrame(amount * 0.7, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.55))));
            x.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms))));
            var y = new DoubleAnimationUsingKeyFrames();
            y.KeyFrames.Add(new LinearDoubleKeyFrame(amount * 0.6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.3))));
            y.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.85))));
            CardShake.BeginAnimation(TranslateTransform.XProperty, x);
            CardShake.BeginAnimation(TranslateTransform.YProperty, y);
        }

        /// <summary>
        /// Slides Y from its current value to 0, so the start offset comes from ResetPose: -10 for
        /// the header and 10 for the footer.
        /// </summary>
        private static void RiseIn(UIElement element, TranslateTransform move, int beginMs, int fadeMs, int moveMs)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var bt = TimeSpan.FromMilliseconds(beginMs);
            element.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(fadeMs)) { BeginTime = bt, EasingFunction = ease });
            move.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(move.Y, 0, TimeSpan.FromMilliseconds(moveMs)) { BeginTime = bt, EasingFunction = ease });
        }

        // ------------------------------------------------------------------
        private void Close_Click(object sender, RoutedEventArgs e) => Dismiss(NewGamesCardChoice.Later);
        /// <summary>
        /// Clicking the backdrop counts as Later, the same as the close button.
        /// </summary>
        private void Scrim_MouseDown(object sender, MouseButtonEventArgs e) => Dismiss(NewGamesCardChoice.Later);
        private void OfferAdd_Click(object sender, RoutedEventArgs e) => Dismiss(NewGamesCardChoice.Add);
        private void OfferLater_Click(object sender, RoutedEventArgs e) => Dismiss(NewGamesCardChoice.Later);
        private void OfferNever_Click(object sender, RoutedEventArgs e) => Dismiss(NewGamesCardChoice.Never);

        /// <summary>
        /// Overload for external callers; it resolves the open as Later.
        /// </summary>
        public void Dismiss() => Dismiss(NewGamesCardChoice.Later);

        /// <summary>
        /// Animates out over 180 ms and finishes when the card fade completes. A call made during
        /// the exit, or while the overlay is not visible, records the new choice and finishes at
        /// once; a repeated Finish finds _closed already null and completes nothing twice.
        /// </summary>
        public void Dismiss(NewGamesCardChoice choice)
        {
            if (_dismissing || Visibility != Visibility.Visible) { _choice = choice; Finish(); return; }
            _choice = choice; _dismissing = true;
            // Captured so that a fade completing after a new Open has begun does not finish the
            // new open.
            var gen = _generation;
            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            var t = TimeSpan.FromMilliseconds(180);
            // The fades start from the current opacity, so a dismiss during the entry animation
            // doesn't jump.
            Scrim.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(Scrim.Opacity, 0, t));
            var shrink = new DoubleAnimation(1.0, 0.985, t) { EasingFunction = ease };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, shrink.Clone());
            CardSlide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, 14, t) { EasingFunction = ease });
            var fade = new DoubleAnimation(Card.Opacity, 0, t) { EasingFunction = ease };
            fade.Completed += (_, __) => { if (gen != _generation) return; Finish(); };
            Card.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>
        /// Order: hide, reset staged containers, unbind rows, unmount, release the turn, and only
        /// then complete the task. Continuations, which run asynchronously, therefore see the
        /// overlay gone and the turn free.
        /// </summary>
        private void Finish()
        {
            _dismissing = false;
            Visibility = Visibility.Collapsed;
            UnstageRows();
            try { GamesList.ItemsSource = null; } catch { }
            _rows = null;
            OverlayHost.Unmount(this);
            PopupTrafficController.ReleaseTurn(TurnId);
            var tcs = _closed; _closed = null;
            tcs?.TrySetResult(_choice);
        }

        /// <summary>
        /// Stores up to MaxSavedCovers images under the record id so a replay can show them. The
        /// index n passed to SaveFile only advances on a non-null result; a blank id skips
        /// everything, and any exception is logged and ends the loop.
        /// </summary>
        private static void SaveCovers(string recordId, IReadOnlyList<GameData> announce, IReadOnlyList<NewPlatformCopy> copies)
        {
            if (string.IsNullOrEmpty(recordId)) return;
            try
            {
                var n = 0;
                // Yields each distinct trimmed name once across both lists, with announced games
                // first.
                foreach (var g in Enumerate(announce, copies))
                {
                    if (n >= MaxSavedCovers) break;
                    var name = g?.Name?.Trim(); if (string.IsNullOrEmpty(name)) continue;
                    var src = GameCoverResolver.Resolve(g, GameRow.CoverBoxWidth, GameRow.CoverBoxHeight, 1.15);
                    if (string.IsNullOrWhiteSpace(src)) continue;
                    if (PendingModalImageStore.SaveFile(recordId, src, name, n) != null) n++;
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("NewGamesOverlay.SaveCovers (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Deduplicates by trimmed name, ignoring case, and drops null games and blank names. For
        /// example, "Foo" announced plus " foo " as a copy yields only the announced entry.
        /// </summary>
        private static IEnumerable<GameData> Enumerate(IReadOnlyList<GameData> announce, IReadOnlyList<NewPlatformCopy> copies)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in announce ?? Array.Empty<GameData>())
            {
                var n = g?.Name?.Trim(); if (string.IsNullOrEmpty(n) || !seen.Add(n)) continue;
                yield return g;
            }
            foreach (var c in copies ?? Array.Empty<NewPlatformCopy>())
            {
                var g = c?.Game; var n = g?.Name?.Trim(); if (string.IsNullOrEmpty(n) || !seen.Add(n)) continue;
                yield return g;
            }
        }

        /// <summary>
        /// Returns a saved image path only while an open with a record id is active. Otherwise it
        /// returns null, and GameRow resolves the cover live.
        /// </summary>
        internal static string SavedCoverFor(string gameName)
        {
            if (string.IsNullOrWhiteSpace(gameName) || string.IsNullOrEmpty(ActivePersistId)) return null;
            return PendingModalImageStore.Find(ActivePersistId, gameName);
        }

        /// <summary>
        /// Serializes the distinct trimmed names of announced games and copies, each copy with its
        /// non-blank owned-on entries, as the JSON stored with the pending record. Offered games
        /// are left out, so a replay only announces. Any failure yields an empty string.
        /// </summary>
        private static string BuildPayload(IReadOnlyList<GameData> announce, IReadOnlyList<NewPlatformCopy> copies)
        {
            string str;
            try
            {
                var p = new PersistPayload();
                foreach (var gm in announce ?? Array.Empty<GameData>())
                {
                    var nm = gm?.Name?.Trim(); if (string.IsNullOrEmpty(nm)) continue;
                    // Keeps the first spelling of each name; later duplicates that differ only in
                    // case are skipped.
                    if (!p.Games.Contains(nm, StringComparer.OrdinalIgnoreCase)) p.Games.Add(nm);
                }
                foreach (var c in copies ?? Array.Empty<NewPlatformCopy>())
                {
                    var nm = c?.Game?.Name?.Trim(); if (string.IsNullOrEmpty(nm)) continue;
                    if (p.Copies.Any(x => string.Equals(x.Name, nm, StringComparison.OrdinalIgnoreCase))) continue;
                    p.Copies.Add(new PersistCopy { Name = nm, On = (c.AlreadyOwnedOn ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList() });
                }
                str = System.Text.Json.JsonSerializer.Serialize(p);
            }
            catch { str = string.Empty; }
            return str;
        }

        /// <summary>
        /// Shape of the stored JSON. The serializer maps property names directly, so renaming a
        /// property would leave records saved earlier unreadable on replay.
        /// </summary>
        private sealed class PersistPayload
        {
            public List<string> Games { get; set; } = new List<string>();
            public List<PersistCopy> Copies { get; set; } = new List<PersistCopy>();
        }
        private sealed class PersistCopy
        {
            public string Name { get; set; } = string.Empty;
            public List<string> On { get; set; } = new List<string>();
        }

        /// <summary>
        /// Tells the popup controller how to reopen stored records. The payload is parsed, each
        /// name is resolved through the supplied lookup, and ShowAsync is called with the original
        /// record id so no new record is created. Names that no longer resolve are dropped; if none
        /// resolve, the record is marked seen and nothing shows. A null lookup registers nothing.
        /// </summary>
        public static void RegisterModalReplay(Func<string, GameData> resolveByName)
        {
            if (resolveByName == null) return;
            PopupTrafficController.RegisterReplayer(ModalKind, (payloadJson, entryId) =>
            {
                PersistPayload p;
                // Malformed or empty JSON makes Deserialize throw, which gives null; the replay is
                // then ignored without marking the record seen.
                try { p = System.Text.Json.JsonSerializer.Deserialize<PersistPayload>(payloadJson ?? string.Empty); }
                catch { p = null; }
                if (p == null) return;
                var games = new List<GameData>();
                foreach (var name in p.Games)
                {
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    var g = SafeResolve(resolveByName, name);
                    if (g != null) games.Add(g);
                }
                var copies = new List<NewPlatformCopy>();
                foreach (var pc in p.Copies)
                {
                    if (pc == null || string.IsNullOrWhiteSpace(pc.Name)) continue;
                    var g = SafeResolve(resolveByName, pc.Name);
                    if (g != null) copies.Add(new NewPlatformCopy(g, pc.On ?? new List<string>()));
                }
                if (games.Count == 0 && copies.Count == 0) { PendingModalStore.MarkSeen(entryId); return; }
                // The returned task is not awaited; ShowAsync itself marks the record seen when
                // the open completes.
                ShowAsync(games, copies, null, entryId);
            });
        }

        /// <summary>
        /// A lookup that throws is treated as not found.
        /// </summary>
        private static GameData SafeResolve(Func<string, GameData> resolve, string name)
        {
            try { return resolve(name); } catch { return null; }
        }

        // ------------------------------------------------------------------
        public static readonly DependencyProperty CountShownProperty = DependencyProperty.Register(
            nameof(CountShown), typeof(double), typeof(NewGamesOverlay),
            new PropertyMetadata(0.0, (d, e) => (d as NewGamesOverlay)?.ApplyCountText()));

        /// <summary>
        /// Animated by CountUp from 0 to the total; each change reaches ApplyCountText through the
        /// property's change callback.
        /// </summary>
        public double CountShown
        {
            get => (double)GetValue(CountShownProperty);
            set => SetValue(CountShownProperty, value);
        }

        /// <summary>
        /// Last whole number written to the text, so the text is only rewritten when the rounded
        /// value changes; long.MinValue forces the next write.
        /// </summary>
        private long _lastShownCount = long.MinValue;

        /// <summary>
        /// Rounds the animated double and formats it with group separators in the current culture;
        /// in an English culture, for example, 1234.6 shows as 1,235.
        /// </summary>
        private void ApplyCountText()
        {
            try
            {
                var whole = (long)Math.Round(CountShown);
                if (whole == _lastShownCount) return;
                _lastShownCount = whole;
                HeroCountText.Text = whole.ToString("N0", CultureInfo.CurrentCulture);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        private void ResetPose()
        {
            // Removing every animation first matters: held end values from the previous open would
            // otherwise override the base values set below.
            Scrim.BeginAnimation(UIElement.OpacityProperty, null);
            Card.BeginAnimation(UIElement.OpacityProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            CardSlide.BeginAnimation(TranslateTransform.YProperty, null);
            CardShake.BeginAnimation(TranslateTransform.XProperty, null);
            CardShake.BeginAnimation(TranslateTransform.YProperty, null);
            HeaderHost.BeginAnimation(UIElement.OpacityProperty, null);
            HeaderMove.BeginAnimation(TranslateTransform.YProperty, null);
            HeroCountText.BeginAnimation(UIElement.OpacityProperty, null);
            HeroCountScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            HeroCountScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            HeroCountMove.BeginAnimation(TranslateTransform.YProperty, null);
            BeginAnimation(CountShownProperty, null);
            HeroWord.BeginAnimation(UIElement.OpacityProperty, null);
            HeroWordScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            HeroWordScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            HeroWordMove.BeginAnimation(TranslateTransform.YProperty, null);
            ImpactLine.BeginAnimation(UIElement.OpacityProperty, null);
            ImpactLineScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            HeroShine.BeginAnimation(UIElement.OpacityProperty, null);
            HeroShineMove.BeginAnimation(TranslateTransform.XProperty, null);
            FooterHost.BeginAnimation(UIElement.OpacityProperty, null);
            FooterMove.BeginAnimation(TranslateTransform.YProperty, null);

            // These base values are the first frame of RunSequence's animations, so nothing
            // flashes at its final pose before the animations start.
            Scrim.Opacity = 0;
            Card.Opacity = 0;
            CardScale.ScaleX = 0.965; CardScale.ScaleY = 0.965;
            CardSlide.Y = 26;
            CardShake.X = 0; CardShake.Y = 0;
            HeaderHost.Opacity = 0; HeaderMove.Y = -10;
            HeroCountText.Opacity = 0;
            HeroCountScale.ScaleX = HeroStrikeFromScale; HeroCountScale.ScaleY = HeroStrikeFromScale;
            HeroCountMove.Y = HeroStrikeDrop;
            // The wording depends on offer mode and on whether exactly one row exists, and that
            // count includes offered rows.
            HeroWord.Text = _offerMode
                ? (_newGameCount == 1 ? Tr("NEW GAME FOUND") : Tr("NEW GAMES FOUND"))
                : (_newGameCount == 1 ? Tr("NEW GAME ADDED") : Tr("NEW GAMES ADDED"));
            HeroWord.Opacity = 0;
            HeroWordScale.ScaleX = HeroWordFromScale; HeroWordScale.ScaleY = HeroWordFromScale;
            HeroWordMove.Y = HeroWordDrop;
            ImpactLine.Opacity = 0; ImpactLineScale.ScaleX = 0.1;
            HeroShine.Opacity = 0; HeroShineMove.X = -220;
            HeroFlash.BeginAnimation(UIElement.OpacityProperty, null);
            HeroFlash.Opacity = 0;
            FooterHost.Opacity = 0; FooterMove.Y = 10;

            // Resetting the cache forces ApplyCountText to write. A single game shows 1 at once,
            // because CountUp does nothing for totals of 1 or less; larger totals start at 0 and
            // count up after the hero lands.
            _lastShownCount = long.MinValue;
            CountShown = _newGameCount == 1 ? 1 : 0;
            ApplyCountText();
        }

        // ------------------------------------------------------------------
        private void RunSequence(int gen)
        {
            // Timeline: the scrim and card fade in and settle within 260 ms, and the header rises
            // from 60 ms. The count strike starts at 300 ms and lands at 465 ms, the word strike
            // starts at 530 ms and lands at 675 ms, and the rows start at 700 ms.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            Scrim.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(170)));
            Card.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
            var settle = new DoubleAnimation(0.965, 1.0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, settle);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, settle.Clone());
            CardSlide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(26, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
            RiseIn(HeaderHost, HeaderMove, 60, 200, 240);

            SoftStrike(HeroCountText, HeroCountScale, HeroCountMove,
                HeroStrikeFromScale, HeroStrikeDrop, TimeSpan.FromMilliseconds(300), 165, () =>
                {
                    // The count's landing gets a harder bounce and shake than the word's, plus the
                    // flash, the impact line and shine, and then the count-up.
                    if (gen != _generation) return;
                    SettleBounce(HeroCountScale, 1.22, 0.78);
                    ShakeCard(14, 200);
                    FlashHero(0.50, 190);
                    OnHeroLanded(gen);
                    CountUp(gen);
                });
            SoftStrike(HeroWord, HeroWordScale, HeroWordMove,
                HeroWordFromScale, HeroWordDrop, TimeSpan.FromMilliseconds(530), 145, () =>
                {
                    if (gen != _generation) return;
                    SettleBounce(HeroWordScale, 1.10, 0.90);
                    ShakeCard(6, 130);
                });

            // RevealRows only schedules its animations through BeginTime, so calling it now keeps
            // rows and footer on the same clock as the strikes.
            RevealRows();
        }

        /// <summary>
        /// From landing, the impact line widens from 10% to full width in 190 ms; its opacity peaks
        /// at 40 ms, decays to 0.4 by 760 ms and holds there. The shine sweeps from -220 to the
        /// card width (at least 460) between 120 and 760 ms after landing, fully opaque from 210 to
        /// 640 ms.
        /// </summary>
        private void OnHeroLanded(int gen)
        {
            if (gen != _generation) return;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            ImpactLineScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0.1, 1, TimeSpan.FromMilliseconds(190))
                { EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut, Power = 5 } });
            var lineFade = new DoubleAnimationUsingKeyFrames();
            lineFade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(40))));
            lineFade.KeyFrames.Add(new LinearDoubleKeyFrame(0.4, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(760))));
            ImpactLine.BeginAnimation(UIElement.OpacityProperty, lineFade);

            var hsBegin = TimeSpan.FromMilliseconds(120);
            var hsEnd = TimeSpan.FromMilliseconds(640);
            var shineOpacity = new DoubleAnimationUsingKeyFrames { BeginTime = hsBegin };
            shineOpacity.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
            shineOpacity.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520))));
            shineOpacity.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(hsEnd)));
            HeroShine.BeginAnimation(UIElement.OpacityProperty, shineOpacity);
            HeroShineMove.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-220, Math.Max(460, Card.Width), hsEnd)
                {
                    BeginTime = hsBegin,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                });
        }

        /// <summary>
        /// Animates CountShown from 0 to the total over 820 ms with ease-out. On completion it
        /// writes the exact total, so the final text doesn't depend on the last animated frame, and
        /// it updates the cache so later writes at the same value are skipped.
        /// </summary>
        private void CountUp(int gen)
        {
            if (_newGameCount <= 1) return;
            var anim = new DoubleAnimation(0, _newGameCount, TimeSpan.FromMilliseconds(820))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            anim.Completed += (_, __) =>
            {
                if (gen != _generation) return;
                _lastShownCount = _newGameCount;
                HeroCountText.Text = _newGameCount.ToString("N0", CultureInfo.CurrentCulture);
            };
            BeginAnimation(CountShownProperty, anim);
        }

        // ==================================================================
        public sealed class GameRow
        {
            /// <summary>
            /// Display model for one list entry. Its text properties are computed on each get and
            /// translated through Tr, which is why rebinding on a language change refreshes them.
            /// </summary>
            private readonly GameData _game;
            private BitmapImage _cover;
            /// <summary>
            /// The cover load is tried once per row; a failed attempt leaves _cover null and is not
            /// retried.
            /// </summary>
            private bool _coverTried;

            public GameRow(GameData game, bool alreadyAdded, bool isNewCopy = false, IReadOnlyList<string> alreadyOwnedOn = null)
            {
                _game = game;
                AlreadyAdded = alreadyAdded;
                IsNewCopy = isNewCopy;
                // A null list becomes empty so AlreadyOwnedText can check Count.
                _alreadyOwnedOn = alreadyOwnedOn ?? Array.Empty<string>();
            }
            private readonly IReadOnlyList<string> _alreadyOwnedOn;

            public GameData Game => _game;
            public bool AlreadyAdded { get; }
            public Visibility AddedTagVisibility => AlreadyAdded ? Visibility.Visible : Visibility.Collapsed;
            public bool IsNewCopy { get; }
            /// <summary>
            /// Copies show the "NEW ON" tag with the platform label, and other announced rows show
            /// "ADDED"; the tag is only visible for AlreadyAdded rows, which include copies.
            /// </summary>
            public string AddedTagText => IsNewCopy ? string.Format(Tr("NEW ON {0}"), PlatformText) : Tr("ADDED");
            public string AlreadyOwnedText => IsNewCopy && _alreadyOwnedOn.Count > 0
                ? string.Format(Tr("You already own this on {0}"), string.Join(", ", _alreadyOwnedOn))
                : "";
            public Visibility AlreadyOwnedVisibility => string.IsNullOrEmpty(AlreadyOwnedText) ? Visibility.Collapsed : Visibility.Visible;
            /// <summary>
            /// Append and AppendCopies only create rows with a non-null game and a non-blank name,
            /// which these getters rely on.
            /// </summary>
            public string Name => string.IsNullOrWhiteSpace(_game.Name) ? Tr("Unknown game") : _game.Name;
            /// <summary>
            /// PlatformPillLabel is used only when Platform is non-blank; otherwise the generic
            /// label shows.
            /// </summary>
            public string PlatformText => string.IsNullOrWhiteSpace(_game.Platform)
                ? Tr("GAME")
                : _game.PlatformPillLabel.ToUpperInvariant();

            /// <summary>
            /// Status is compared with INSTALLED ignoring case; any other value, including null,
            /// counts as not installed.
            /// </summary>
            private bool Installed =>
                string.Equals(_game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase);
            public string StatusText => Installed ? Tr("INSTALLED") : Tr("NOT INSTALLED");
            public Brush StatusBackground => Installed ? InstalledChipBg : NotInstalledChipBg;
            public Brush StatusForeground => Installed ? InstalledChipFg : NotInstalledChipFg;

            /// <summary>
            /// Prefers ReleaseYear and falls back to ReleaseDate unless that is blank or N/A; an
            /// empty result hides the year.
            /// </summary>
            public string Year
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(_game.ReleaseYear)) return _game.ReleaseYear;
                    return !IsNa(_game.ReleaseDate) ? _game.ReleaseDate : "";
                }
            }
            public Visibility YearVisibility => string.IsNullOrWhiteSpace(Year) ? Visibility.Collapsed : Visibility.Visible;
            /// <summary>
            /// Each detail pair shows the trimmed value and is hidden when the value is blank or
            /// N/A; the text getter itself does not turn N/A into empty, so only the visibility
            /// hides it.
            /// </summary>
            public string Developer => Clean(_game.Developer);
            public Visibility DeveloperVisibility => Vis(_game.Developer);
            public string Publisher => Clean(_game.Publisher);
            public Visibility PublisherVisibility => Vis(_game.Publisher);
            public string Genre => Clean(_game.Genre);
            public Visibility GenreVisibility => Vis(_game.Genre);
            public string Metacritic => Clean(_game.MetacriticScore);
            public Visibility MetacriticVisibility => Vis(_game.MetacriticScore);
            public string GameMode => Clean(_game.GameMode);
            public Visibility GameModeVisibility => Vis(_game.GameMode);
            public string Size => Clean(_game.SizeInGB);
            public Visibility SizeVisibility => Vis(_game.SizeInGB);
            /// <summary>
            /// Takes LongDescription, then Description, skipping either when the enricher judges it
            /// blank or placeholder text; what remains, if blank or N/A, becomes the localized
            /// fallback.
            /// </summary>
            public string Description
            {
                get
                {
                    var d = !InstalledGamesMetadataEnricher.IsBlankOrPlaceholderDescription(_game.LongDescription) ? _game.LongDescription
                        : (!InstalledGamesMetadataEnricher.IsBlankOrPlaceholderDescription(_game.Description) ? _game.Description : string.Empty);
                    return string.IsNullOrWhiteSpace(d) || IsNa(d) ? Tr("No description available.") : d.Trim();
                }
            }
            /// <summary>
            /// First letter of the trimmed name in upper case, used by the no-cover fallback; a
            /// blank name gives "?".
            /// </summary>
            public string Initial
            {
                get
                {
                    var ch = (_game.Name ?? "");
                    return string.IsNullOrWhiteSpace(ch) ? "?" : char.ToUpperInvariant(ch.Trim()[0]).ToString();
                }
            }

            /// <summary>
            /// Target box for cover resolution; SaveCovers and SafeCover request the same size, so
            /// saved, live and shared covers match.
            /// </summary>
            internal const double CoverBoxWidth = 200.0;
            internal const double CoverBoxHeight = 300.0;

            /// <summary>
            /// The load happens on the first read of Cover or FallbackVisibility, not when the row
            /// is built.
            /// </summary>
            public BitmapImage Cover
            {
                get
                {
                    if (_coverTried) return _cover;
                    _coverTried = true;
                    _cover = LoadCover();
                    return _cover;
                }
            }
            public Visibility FallbackVisibility => Cover == null ? Visibility.Visible : Visibility.Collapsed;

            /// <summary>
            /// Prefers an image saved for the active record, then the resolver's result; a blank
            /// source or a load error returns null, so the initial fallback shows.
            /// </summary>
            private BitmapImage LoadCover()
            {
                var local = NewGamesOverlay.SavedCoverFor(_game?.Name);
                var src = local ?? GameCoverResolver.Resolve(_game, CoverBoxWidth, CoverBoxHeight, 1.15);
                if (string.IsNullOrWhiteSpace(src)) return null;
                try { return GatedBitmap.FromUri(src, 600, 0); }
                catch { return null; }
            }

            private static string Clean(string v) => (v ?? "").Trim();
            private static Visibility Vis(string v) => string.IsNullOrWhiteSpace(v) || IsNa(v) ? Visibility.Collapsed : Visibility.Visible;
            /// <summary>
            /// Treats blank text and "N/A" in any case, after trimming, as missing.
            /// </summary>
            private static bool IsNa(string v) => string.IsNullOrWhiteSpace(v) || string.Equals(v.Trim(), "N/A", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Frozen so the shared static brushes are read-only and can be used from any thread.
        /// </summary>
        private static readonly Brush InstalledChipBg = Frozen(21, 50, 28);
        private static readonly Brush InstalledChipFg = Frozen(63, 191, 111);
        private static readonly Brush NotInstalledChipBg = Frozen(51, 42, 22);
        private static readonly Brush NotInstalledChipFg = Frozen(217, 165, 74);
        private static SolidColorBrush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
        private static string Tr(string key) => LocalizationManager.Tr(key);
        /// <summary>
        /// Returns the first announced or copied row with a name; offered rows are never chosen.
        /// Null when there is none, which makes the post and share handlers do nothing.
        /// </summary>
        private GameRow HeadlineRow()
        {
            var rows = _rows;
            if (rows == null) return null;
            foreach (var r in rows)
                if (r != null && r.AlreadyAdded && !string.IsNullOrWhiteSpace(r.Game?.Name)) return r;
            return null;
        }
        /// <summary>
        /// Counts announced rows and copies; this matches _addedCount after BuildRows, since both
        /// skip the same entries.
        /// </summary>
        private int AnnouncedCount()
        {
            var rows = _rows;
            if (rows == null) return 0;
            var n = 0;
            foreach (var r in rows) if (r != null && r.AlreadyAdded) n++;
            return n;
        }
        /// <summary>
        /// Does nothing in offer mode, even when announced rows are also present.
        /// </summary>
        private void PostToDiscord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_offerMode) return;
                var row = HeadlineRow(); if (row == null) return;
                // Only the first element of the returned tuple is passed on as the link.
                var url = EvmeRen.Helpers.StorePageUrl.For(row.Game).Item1;
                EvmeRen.Controls.Social.DiscordPostOverlay.Show(row.Game.Name, SafeCover(row), AnnouncedCount(), sender as FrameworkElement, url);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("NewGamesOverlay.PostToDiscord_Click (suppressed): " + ex.Message); }
        }
        private void ShareNewGame_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_offerMode) return;
                var row = HeadlineRow(); if (row == null) return;
                // Returns quietly when the share service is not registered.
                var share = App.Services?.GetService<EvmeRen.Services.Social.ShareService>(); if (share == null) return;
                var announced = AnnouncedCount();
                var content = new ShareContent
                {
                    Kind = ShareCardKind.GameAdded, Title = row.Game.Name, Subtitle = Tr("NEW IN MY LIBRARY"),
                    ImagePath = SafeCover(row), AccentColorHex = "#00C853",
                    CaptionKey = announced > 1 ? "Just added {0} to my EvmeRen library, along with {1} more!" : "Just added {0} to my EvmeRen library!"
                };
                content.CaptionArgs.Add(row.Game.Name);
                if (announced > 1) content.CaptionArgs.Add((announced - 1).ToString(System.Globalization.CultureInfo.CurrentCulture));
                AddStat(content, Tr("PLATFORM"), row.PlatformText);
                if (row.YearVisibility == Visibility.Visible) AddStat(content, Tr("RELEASED"), row.Year);
                if (row.GenreVisibility == Visibility.Visible) AddStat(content, Tr("GENRE"), row.Genre);
                if (row.DeveloperVisibility == Visibility.Visible) AddStat(content, Tr("DEVELOPER"), row.Developer);
                // The total only appears as a stat when more than one row was announced.
                if (announced > 1) AddStat(content, Tr("ADDED TODAY"), string.Format(Tr("{0} games"), announced));
                share.RequestShare(content);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("NewGamesOverlay.ShareNewGame_Click (suppressed): " + ex.Message); }
        }
        /// <summary>
        /// Resolves the live cover rather than the saved image GameRow.Cover may use; errors give
        /// null.
        /// </summary>
        private static string SafeCover(GameRow row)
        {
            try { return EvmeRen.Helpers.Imaging.GameCoverResolver.Resolve(row.Game, GameRow.CoverBoxWidth, GameRow.CoverBoxHeight, 1.15); }
            catch { return null; }
        }
        /// <summary>
        /// Blank values are skipped, so no empty stat lines are added.
        /// </summary>
        private static void AddStat(ShareContent content, string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            content.Stats.Add(new ShareStatLine(label, value));
        }
        // ------------------------------------------------------------------
        public static Task PresentAsync(IReadOnlyList<GameData> games) => ShowAsync(games, null, null);

        /// <summary>
        /// Announce-only entry points expose the choice as a plain Task.
        /// </summary>
        public static Task PresentAsync(IReadOnlyList<GameData> games, IReadOnlyList<NewPlatformCopy> newCopies)
            => ShowAsync(games, newCopies, null);

        /// <summary>
        /// Offer-only: no record is stored, because ShowAsync only stores one when announced rows
        /// or copies exist.
        /// </summary>
        public static Task<NewGamesCardChoice> PresentOfferAsync(IReadOnlyList<GameData> games)
            => ShowAsync(null, null, games);

        public static Task<NewGamesCardChoice> PresentCombinedAsync(
            IReadOnlyList<GameData> alreadyAdded, IReadOnlyList<NewPlatformCopy> newCopies, IReadOnlyList<GameData> toOffer)
            => ShowAsync(alreadyAdded, newCopies, toOffer);

        /// <summary>
        /// Callable from any thread. The task completes with Later whenever nothing is shown: empty
        /// or fully filtered input, no Application, nothing left when the turn comes, or an
        /// exception.
        /// </summary>
        private static Task<NewGamesCardChoice> ShowAsync(
            IReadOnlyList<GameData> alreadyAdded, IReadOnlyList<NewPlatformCopy> newCopies,
            IReadOnlyList<GameData> toOffer, string persistId = null)
        {
            var total = (alreadyAdded?.Count ?? 0) + (newCopies?.Count ?? 0) + (toOffer?.Count ?? 0);
            if (total == 0) return Task.FromResult(NewGamesCardChoice.Later);

            // Filtered here to decide whether to store a record, and again when the turn is
            // granted, since rulings can change while waiting.
            var announce = WithoutRuledNotAGame(alreadyAdded);
            var copies = WithoutRuledNotAGame(newCopies);
            var offer = WithoutRuledNotAGame(toOffer);
            if (announce.Count + copies.Count + offer.Count == 0) return Task.FromResult(NewGamesCardChoice.Later);

            var app = Application.Current;
            if (app == null) return Task.FromResult(NewGamesCardChoice.Later);

            var recordId = persistId;
            // Only a first showing with announced rows or copies creates a record; replays pass
            // their id and reuse it.
            if (string.IsNullOrEmpty(recordId) && (announce.Count > 0 || copies.Count > 0))
            {
                recordId = PendingModalStore.Add(ModalKind, BuildPayload(announce, copies));
                SaveCovers(recordId, announce, copies);
            }

            // Continuations run asynchronously, so completing the task on the UI thread doesn't
            // run callers' code inline.
            var bridge = new TaskCompletionSource<NewGamesCardChoice>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                // Runs inline on the UI thread; otherwise RequestOpen is queued there and may run
                // after this method returns.
                if (app.Dispatcher.CheckAccess()) RequestOpen();
                else app.Dispatcher.BeginInvoke((Action)RequestOpen);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("NewGamesOverlay.PresentAsync (suppressed): " + ex.Message);
                bridge.TrySetResult(NewGamesCardChoice.Later);
            }
            return bridge.Task;

            void RequestOpen()
            {
                try
                {
                    // Uses the last constructed or loaded instance and creates one only when none
                    // exists.
                    var overlay = Current ?? new NewGamesOverlay();
                    // The callback runs when the controller grants the turn, which may be much
                    // later; offers are then also checked against the current library by name and
                    // folder.
                    PopupTrafficController.RequestTurn(TurnId, () =>
                    {
                        try
                        {
                            var a = WithoutRuledNotAGame(announce);
                            var c = WithoutRuledNotAGame(copies);
                            var o = WithoutAlreadyInLibrary(WithoutRuledNotAGame(offer));
                            if (a.Count + c.Count + o.Count == 0)
                            {
                                // Nothing is left to show, so the record is marked seen, the turn
                                // released and the caller given Later.
                                PopupTrafficController.MarkSeen(recordId);
                                PopupTrafficController.ReleaseTurn(TurnId);
                                bridge.TrySetResult(NewGamesCardChoice.Later);
                                return;
                            }
                            // Set before Open, because binding and layout inside Open can read
                            // covers, which look up saved images under this id.
                            ActivePersistId = recordId;
                            var inner = overlay.Open(a, c, o);
                            // Runs on the thread pool. Only a normal completion marks the record
                            // seen; a faulted or canceled open leaves it pending and reports
                            // Later.
                            inner.ContinueWith(t =>
                            {
                                ActivePersistId = null;
                                if (t.Status == TaskStatus.RanToCompletion)
                                { try { PopupTrafficController.MarkSeen(recordId); } catch { } }
                                bridge.TrySetResult(t.Status == TaskStatus.RanToCompletion ? t.Result : NewGamesCardChoice.Later);
                            }, TaskScheduler.Default);
                        }
                        catch (Exception ex)
                        {
                            ActivePersistId = null;
                            CrashLogger.Breadcrumb("NewGamesOverlay.Open (suppressed): " + ex.Message);
                            PopupTrafficController.ReleaseTurn(TurnId);
                            bridge.TrySetResult(NewGamesCardChoice.Later);
                        }
                    }, () => Current?.Visibility == Visibility.Visible, false, null, null, recordId);
                }
                catch (Exception ex)
                {
                    CrashLogger.Breadcrumb("NewGamesOverlay.PresentAsync request (suppressed): " + ex.Message);
                    bridge.TrySetResult(NewGamesCardChoice.Later);
                }
            }
        }

        /// <summary>
        /// Null entries are dropped, and a game is kept when the gate check throws.
        /// </summary>
        private static List<GameData> WithoutRuledNotAGame(IReadOnlyList<GameData> games)
        {
            if (games == null) return new List<GameData>();
            var kept = new List<GameData>(games.Count);
            foreach (var g in games)
            {
                if (g == null) continue;
                var ruled = false;
                try { ruled = NotAGameGate.IsRuledNotAGame(g); } catch { ruled = false; }
                if (!ruled) kept.Add(g);
            }
            return kept;
        }

        private static List<NewPlatformCopy> WithoutRuledNotAGame(IReadOnlyList<NewPlatformCopy> copies)
        {
            if (copies == null) return new List<NewPlatformCopy>();
            var kept = new List<NewPlatformCopy>(copies.Count);
            foreach (var c in copies)
            {
                // Copies without a game are dropped, and a copy is kept when the gate check
                // throws.
                if (c?.Game == null) continue;
                var ruled = false;
                try { ruled = NotAGameGate.IsRuledNotAGame(c.Game); } catch { ruled = false; }
                if (!ruled) kept.Add(c);
            }
            return kept;
        }

        /// <summary>
        /// Drops offered games whose normalized name matches a library game, or whose folder equals
        /// a library game's folder or its executable's folder. Without a main window or with an
        /// empty library, offers pass through unchanged, and any exception also returns the input.
        /// </summary>
        private static List<GameData> WithoutAlreadyInLibrary(List<GameData> offered)
        {
            if (offered == null || offered.Count == 0) return offered ?? new List<GameData>();
            try
            {
                var mw = Application.Current?.MainWindow as MainWindow;
                var coll = mw?.ViewModel?.Games;
                if (coll == null || coll.Count == 0) return offered;
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var existing in coll)
                {
                    if (existing == null) continue;
                    var n = GOGGameAdder.NormalizeGameName(existing.Name ?? "");
                    if (!string.IsNullOrWhiteSpace(n)) names.Add(n);
                    if (!string.IsNullOrWhiteSpace(existing.Path))
                        folders.Add(NormFolderPath(existing.Path));
                    if (!string.IsNullOrWhiteSpace(existing.PrimaryExecutablePath))
                        folders.Add(NormFolderPath(System.IO.Path.GetDirectoryName(existing.PrimaryExecutablePath) ?? ""));
                }
                var kept = new List<GameData>(offered.Count);
                foreach (var g in offered)
                {
                    if (g == null) continue;
                    var n = GOGGameAdder.NormalizeGameName(g.Name ?? "");
                    if (!string.IsNullOrWhiteSpace(n) && names.Contains(n)) continue;
                    // Only the offered game's Path is compared. For example, an offer at
                    // C:\Games\Foo\ normalizes to c:\games\foo and matches a library game whose
                    // executable is C:\Games\Foo\foo.exe.
                    var folder = NormFolderPath(g.Path);
                    if (!string.IsNullOrWhiteSpace(folder) && folders.Contains(folder)) continue;
                    kept.Add(g);
                }
                return kept;
            }
            catch { return offered; }
        }

        /// <summary>
        /// Returns the full path without trailing separators, in lower case; if GetFullPath throws,
        /// the trimmed raw text is used instead. Blank input gives an empty string, which callers
        /// never match against.
        /// </summary>
        private static string NormFolderPath(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return "";
            try { return System.IO.Path.GetFullPath(p).TrimEnd('\\', '/').ToLowerInvariant(); }
            catch { return p.Trim().TrimEnd('\\', '/').ToLowerInvariant(); }
        }

        /// <summary>
        /// Runs on the UI thread inside the granted turn. Layout runs twice: once so ActualWidth
        /// and ActualHeight are known to SizeCard, and again so the resized list has created the
        /// containers StageRows needs.
        /// </summary>
        private Task<NewGamesCardChoice> Open(IReadOnlyList<GameData> alreadyAdded, IReadOnlyList<NewPlatformCopy> newCopies, IReadOnlyList<GameData> toOffer)
        {
            _dismissing = false;
            _choice = NewGamesCardChoice.Later;
            int gen = ++_generation;
            // A task left from an earlier open is completed with Later so its caller is not left
            // waiting.
            _closed?.TrySetResult(NewGamesCardChoice.Later);
            _closed = new TaskCompletionSource<NewGamesCardChoice>(TaskCreationOptions.RunContinuationsAsynchronously);

            // If mounting fails, the open is abandoned before any rows are built.
            if (!OverlayHost.Mount(this, 99024))
            {
                CrashLogger.Breadcrumb("NewGamesOverlay: no MainWindow to mount into -- not shown.");
                return AbandonOpen();
            }

            BuildRows(alreadyAdded, newCopies, toOffer);
            // Entries with blank names are skipped while building, so rows can still come out
            // empty after the earlier filters.
            if (_newGameCount == 0) return AbandonOpen();

            _offerMode = _offerCount > 0;
            ApplyMode();
            ResetPose();
            Visibility = Visibility.Visible;
            UpdateLayout();
            SizeCard();
            UpdateLayout();
            StageRows();
            RunSequence(gen);
            return _closed.Task;
        }

        /// <summary>
        /// Undoes the mount and turn and completes the pending task with Later; when _closed was
        /// already taken, it returns a completed task instead.
        /// </summary>
        private Task<NewGamesCardChoice> AbandonOpen()
        {
            OverlayHost.Unmount(this);
            PopupTrafficController.ReleaseTurn(TurnId);
            var tcs = _closed; _closed = null;
            if (tcs == null) return Task.FromResult(NewGamesCardChoice.Later);
            tcs.TrySetResult(NewGamesCardChoice.Later);
            return tcs.Task;
        }

        /// <summary>
        /// In offer mode, the header depends on whether announced rows are mixed in, and the add
        /// button's wording follows the offer count.
        /// </summary>
        private void ApplyMode()
        {
            try
            {
                if (_offerMode)
                {
                    HeaderTagText.Text = _addedCount > 0 ? Tr("NEW GAMES") : Tr("GAMES FOUND ON YOUR PC");
                    OfferAddButton.Content = _offerCount == 1 ? Tr("ADD GAME") : Tr("ADD GAMES");
                    OfferLaterButton.Content = Tr("NOT NOW");
                    OfferNeverButton.Content = Tr("DON'T ASK AGAIN");
                    AnnounceButtons.Visibility = Visibility.Collapsed;
                    OfferButtons.Visibility = Visibility.Visible;
                }
                else
                {
                    HeaderTagText.Text = Tr("GAMES ADDED");
                    OfferButtons.Visibility = Visibility.Collapsed;
                    AnnounceButtons.Visibility = Visibility.Visible;
                }
            }
            catch { }
        }

        /// <summary>
        /// Row order is announced, then copies, then offers, and each count excludes null or
        /// blank-name entries. For example, 2 announced, 1 copy and 3 offers give _addedCount 3,
        /// _offerCount 3 and _newGameCount 6.
        /// </summary>
        private void BuildRows(IReadOnlyList<GameData> alreadyAdded, IReadOnlyList<NewPlatformCopy> newCopies, IReadOnlyList<GameData> toOffer)
        {
            var rows = new List<GameRow>((alreadyAdded?.Count ?? 0) + (newCopies?.Count ?? 0) + (toOffer?.Count ?? 0));

            _addedCount = Append(rows, alreadyAdded, alreadyAdded: true);
            _addedCount += AppendCopies(rows, newCopies);
            _offerCount = Append(rows, toOffer, alreadyAdded: false);

            _newGameCount = rows.Count;
            _rows = rows;
            GamesList.ItemsSource = rows;
        }

        private static int AppendCopies(List<GameRow> rows, IReadOnlyList<NewPlatformCopy> copies)
        {
            if (copies == null) return 0;
            var n = 0;
            foreach (var c in copies)
            {
                if (c?.Game == null || string.IsNullOrWhiteSpace(c.Game.Name)) continue;
                // Copies are marked as already added, so they count as announced rows and show the
                // tag.
                rows.Add(new GameRow(c.Game, alreadyAdded: true, isNewCopy: true, alreadyOwnedOn: c.AlreadyOwnedOn));
                n++;
            }
            return n;
        }

        private static int Append(List<GameRow> rows, IReadOnlyList<GameData> games, bool alreadyAdded)
        {
            if (games == null) return 0;
            var n = 0;
            foreach (var g in games)
            {
                if (g == null || string.IsNullOrWhiteSpace(g.Name)) continue;
                rows.Add(new GameRow(g, alreadyAdded));
                n++;
            }
            return n;
        }

        /// <summary>
        /// The list asks for one row's height with one game and two rows' height otherwise. With an
        /// unmeasured control it assumes 1280 by 800. Example, 5 games in a 1280 by 800 window:
        /// width is min(760, max(560, 1216)) = 760, and height is min(251 + 20 + 760 = 1031,
        /// max(420, 744)) = 744.
        /// </summary>
        private void SizeCard()
        {
            var maxW = ActualWidth > 0 ? ActualWidth : 1280;
            var maxH = ActualHeight > 0 ? ActualHeight : 800;
            var wantList = Math.Min(Math.Max(_newGameCount, 1), 2) * RowHeight;
            var desired = ChromeHeight + ListPadding + wantList;
            Card.Width = Math.Min(DesiredCardWidth, Math.Max(560, maxW - 64));
            Card.Height = Math.Min(desired, Math.Max(420, maxH - 56));
        }
    }
}
