/*
 * Runs the hero area of the game detail panel. It keeps a reel of image paths for the shown game
 * and steps through them on the mouse wheel, crossfading each picture in. It keeps up to four
 * decoded bitmaps around the current index and saves the picture that lands as the game's
 * background after a short debounce. It also tracks which trailer video kinds are known for the
 * game and plays one inline over the hero, sized to stop above the panels below it. Background
 * work is tied to the UI through `_heroReelGeneration`, the video ticket and reference checks
 * against `_lastDetailPanelGame`, so results for a replaced reel or another game are dropped.
 * `BeginLoadHeroReel` fills the list, and `SetHeroReelCurrentPath` anchors the index, which stays
 * -1 until a current path is known.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EvmeRen.Controls.PublicProfile;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Diagnostics;
using EvmeRen.Models;
using EvmeRen.Services.Platform;
using EvmeRen.Models.Profile;
using EvmeRen.Models.Pulse;
using EvmeRen.Controls.Games;

namespace EvmeRen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Switches back to automatic artwork by clearing the user's chosen background, then saves
        /// and repopulates the images. It returns early when the game has neither the custom flag
        /// nor a custom path, because there is nothing to clear.
        /// </summary>
        private void DetailHeroMenuAutoArtwork_Click(object sender, RoutedEventArgs e)
        {
            var game = _lastDetailPanelGame;
            if (game == null) return;
            if (!game.HasCustomBackgroundImage && string.IsNullOrWhiteSpace(game.CustomBackgroundImagePath))
                return;
            game.ClearUserChosenBackground();
            SaveGamesAsync();
            PopulateDetailImages(game);
        }

        /// <summary>
        /// Opens, in the shell, the folder of the picture the reel is showing. If that path is
        /// unknown or its folder is gone, it falls back to data/img/&lt;sanitized game name&gt;
        /// under the app base directory. If neither exists it does nothing, and any error is only
        /// logged as a breadcrumb.
        /// </summary>
        private void DetailHeroMenuOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var game = _lastDetailPanelGame;
            if (game == null) return;
            try
            {
                string folder = null;
                var activePath = _heroReelCurrentPath;
                if (!string.IsNullOrWhiteSpace(activePath))
                    folder = Path.GetDirectoryName(activePath);

                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    // Splitting on invalid file-name characters and joining with "_" turns each
                    // such character into an underscore, e.g. "Foo: Bar" becomes "Foo_ Bar".
                    string safe = string.Join("_", (game.Name ?? string.Empty)
                        .Split(Path.GetInvalidFileNameChars()));
                    folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safe);
                }

                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                    return;

                // UseShellExecute is what lets a directory path be opened by the shell instead of
                // being started as a program.
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("DetailHeroMenuOpenFolder (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// While this is true, GameDetailPanel_PreviewMouseWheel ignores the wheel, so the reel
        /// cannot step under a playing video.
        /// </summary>
        private void SetDetailHeroReelSuspendedForVideo(bool suspended)
        {
            _heroReelSuspendedForVideo = suspended;
        }

        /// <summary>
        /// Empties the reel, then fetches the game's image paths on a pool thread and applies them
        /// on the dispatcher. The result is applied only if this load was not cancelled and the
        /// same game object is still in the detail panel. Replacing `_heroReelCts` cancels the
        /// previous load, so fast switching between games cannot apply an older list.
        /// </summary>
        internal void BeginLoadHeroReel(GameData game)
        {
            ResetHeroReel();
            _heroReelGame = game;
            if (game == null) return;

            try { _heroReelCts?.Cancel(); } catch { }
            var cts = new CancellationTokenSource();
            _heroReelCts = cts;
            var token = cts.Token;

            // ConfigureAwait(false) keeps the lookup off the UI thread. A failed lookup just
            // abandons the load, which leaves the reel empty.
            _ = Task.Run(async () =>
            {
                List<string> paths;
                try { paths = await GameImageManager.GetImagePathsForGameAsync(game.Name, game).ConfigureAwait(false); }
                catch { return; }
                if (token.IsCancellationRequested) return;

                try
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (token.IsCancellationRequested) return;
                        if (!ReferenceEquals(_lastDetailPanelGame, game)) return;
                        // The bitmap cache is keyed by list index, so it must be invalidated
                        // before the new list is indexed and laid out.
                        _heroReelPaths.Clear();
                        _heroReelPaths.AddRange(paths);
                        InvalidateHeroReelRing();
                        ResolveHeroReelIndex();
                        LayoutHeroReel();
                        BeginPreloadHeroReelWindow();
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Records which picture is on screen and re-anchors the reel to it. The call is ignored
        /// for any game other than the one in the detail panel. The ring is invalidated because
        /// resolving the index may insert a path and shift every slot.
        /// </summary>
        internal void SetHeroReelCurrentPath(GameData game, string absolutePath)
        {
            if (!ReferenceEquals(_lastDetailPanelGame, game)) return;
            _heroReelCurrentPath = absolutePath;
            InvalidateHeroReelRing();
            ResolveHeroReelIndex();
            LayoutHeroReel();
            BeginPreloadHeroReelWindow();
        }

        /// <summary>
        /// Returns the reel to an empty state. An index of -1 disables wheel stepping and
        /// preloading. Stopping the persist timer drops any pending save of the previous picture.
        /// </summary>
        private void ResetHeroReel()
        {
            _heroReelPaths.Clear();
            _heroReelIndex = -1;
            _heroReelCurrentPath = null;
            _heroReelAnimating = false;
            _heroReelQueuedDirection = 0;
            InvalidateHeroReelRing();
            try { _heroReelPersistTimer?.Stop(); } catch { }
            HideHeroReelCounter();
            LayoutHeroReel();
        }

        /// <summary>
        /// Each in-flight preload and step animation captured the generation when it started and
        /// discards its result once this counter moves on. The cache is cleared because its keys
        /// are indices into a list that may have changed.
        /// </summary>
        private void InvalidateHeroReelRing()
        {
            _heroReelGeneration++;
            _heroReelBitmaps.Clear();
        }

        /// <summary>
        /// Finds the current path in the list by comparing normalized full paths
        /// case-insensitively. The index stays -1 when the list is empty or no current path is set.
        /// A current path missing from the list is put at the front, e.g. list [a, b] with current
        /// c becomes [c, a, b] at index 0, so the reel always contains what is on screen.
        /// </summary>
        private void ResolveHeroReelIndex()
        {
            _heroReelIndex = -1;
            if (_heroReelPaths.Count == 0) return;
            var activePath = _heroReelCurrentPath;
            if (string.IsNullOrWhiteSpace(activePath)) return;

            var normalized = NormalizeReelPath(activePath);
            if (string.IsNullOrEmpty(normalized)) return;

            for (int i = 0; i < _heroReelPaths.Count; i++)
            {
                if (string.Equals(NormalizeReelPath(_heroReelPaths[i]), normalized,
                                  StringComparison.OrdinalIgnoreCase))
                { _heroReelIndex = i; return; }
            }

            _heroReelPaths.Insert(0, normalized);
            InvalidateHeroReelRing();
            _heroReelIndex = 0;
        }

        /// <summary>
        /// Relative paths are resolved against the app base directory so a relative and an absolute
        /// form of the same file compare equal. If GetFullPath throws, the input is returned
        /// unchanged.
        /// </summary>
        private static string NormalizeReelPath(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return string.Empty;
                string abs = Path.IsPathRooted(path)
                    ? path
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                return Path.GetFullPath(abs);
            }
            catch { return path ?? string.Empty; }
        }

        /// <summary>
        /// Decodes the window's missing bitmaps one at a time on a pool task and hands each to the
        /// dispatcher. `_heroReelPreloading` allows one run at a time, and a call made while a run
        /// is active does nothing. The generation is checked before and after each slow decode so
        /// work stops soon after the ring is invalidated.
        /// </summary>
        private void BeginPreloadHeroReelWindow()
        {
            if (_heroReelPreloading) return;
            int count = _heroReelPaths.Count;
            if (count == 0 || _heroReelIndex < 0) return;

            int generation = _heroReelGeneration;
            var todo = new List<KeyValuePair<int, string>>();
            foreach (int slot in HeroReelWindowIndices())
            {
                if (_heroReelBitmaps.ContainsKey(slot)) continue;
                if (slot < 0 || slot >= count) continue;
                todo.Add(new KeyValuePair<int, string>(slot, _heroReelPaths[slot]));
            }
            // Even with nothing to load, cached bitmaps that fell outside the moved window are
            // dropped.
            if (todo.Count == 0) { TrimHeroReelBitmaps(); return; }

            _heroReelPreloading = true;
            _ = Task.Run(async () =>
            {
                foreach (var kv in todo)
                {
                    if (generation != _heroReelGeneration) break;
                    BitmapImage bmp;
                    try { bmp = TryLoadBitmap(kv.Value, HeroReelDecodeWidth); }
                    catch { bmp = null; }
                    if (generation != _heroReelGeneration) break;
                    if (bmp == null) continue;

                    int slot = kv.Key;
                    try
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (generation != _heroReelGeneration) return;
                            // Discards the bitmap if the detail panel has since switched to
                            // another game than the one the reel was loaded for.
                            if (!ReferenceEquals(_lastDetailPanelGame, _heroReelGame)) return;
                            int currentCount = _heroReelPaths.Count;
                            if (slot < 0 || slot >= currentCount) return;
                            _heroReelBitmaps[slot] = bmp;
                            // A new bitmap may belong to the +1 slot, so the next-preview source
                            // is refreshed.
                            ApplyHeroReelBaseSources();
                            TrimHeroReelBitmaps();
                        }));
                    }
                    catch { break; }
                }

                // The flag is cleared on the dispatcher, the thread that reads it, and it is
                // cleared even for a stale generation so a later call can start a new run.
                try
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _heroReelPreloading = false;
                        if (generation != _heroReelGeneration) return;
                        TrimHeroReelBitmaps();
                    }));
                }
                catch { _heroReelPreloading = false; }
            });
        }

        /// <summary>
        /// Returns the distinct wrapped slots next, current, previous and next+1, in that order.
        /// The order sets preload priority, so the next picture is decoded first. For example, with
        /// count 3 and index 2 the offsets give 0, 2, 1, 1, which yields [0, 2, 1]. With count 1
        /// the result is just [0].
        /// </summary>
        private List<int> HeroReelWindowIndices()
        {
            var result = new List<int>(4);
            int count = _heroReelPaths.Count;
            if (count == 0 || _heroReelIndex < 0) return result;
            var offsets = new[] { +1, 0, -1, +2 };
            foreach (int off in offsets)
            {
                int slot = Wrap(_heroReelIndex + off, count);
                if (!result.Contains(slot)) result.Add(slot);
            }
            return result;
        }

        /// <summary>
        /// Drops cached bitmaps outside the current window. The keys are collected first because a
        /// Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private void TrimHeroReelBitmaps()
        {
            if (_heroReelBitmaps.Count == 0) return;
            var keep = HeroReelWindowIndices();
            List<int> doomed = null;
            foreach (var kv in _heroReelBitmaps)
            {
                if (keep.Contains(kv.Key)) continue;
                (doomed ??= new List<int>()).Add(kv.Key);
            }
            if (doomed == null) return;
            foreach (int k in doomed) _heroReelBitmaps.Remove(k);
        }

        private BitmapImage HeroReelBitmapAt(int index)
        {
            return _heroReelBitmaps.TryGetValue(index, out var bmp) ? bmp : null;
        }

        /// <summary>
        /// Gives the hero cell height: the frame's laid-out height, or else a 16:9 height from the
        /// panel or container width (e.g. 1280 / 1.7778 ≈ 720). It returns 0 when nothing is
        /// measured yet, which callers treat as unavailable.
        /// </summary>
        private double HeroReelCellHeight()
        {
            try
            {
                if (DetailHeroFrame != null && DetailHeroFrame.ActualHeight > 1)
                    return DetailHeroFrame.ActualHeight;
                if (GameDetailPanel != null && GameDetailPanel.ActualWidth > 1)
                    return GameDetailPanel.ActualWidth / 1.7778;
                if (GameDetailContainer != null && GameDetailContainer.ActualWidth > 1)
                    return GameDetailContainer.ActualWidth / 1.7778;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Puts the reel at rest: both incoming layers are emptied and hidden, the next cell is
        /// dimmed and the next preview is refreshed.
        /// </summary>
        private void LayoutHeroReel()
        {
            ClearHeroReelIncomingLayer(DetailHeroArtIncoming);
            ClearHeroReelIncomingLayer(DetailHeroArtNextIncoming);
            if (DetailHeroCellNext != null) DetailHeroCellNext.Opacity = HeroReelDimOpacity;
            ApplyHeroReelBaseSources();
        }

        private static void ClearHeroReelIncomingLayer(Image layer)
        {
            if (layer == null) return;
            // Removing the running animation first is required, or the animated value would keep
            // overriding the local Opacity of 0.
            layer.BeginAnimation(UIElement.OpacityProperty, null);
            layer.Opacity = 0;
            layer.Source = null;
        }

        /// <summary>
        /// The next preview shows the bitmap for index + 1 only when there are at least two
        /// pictures. With one picture, index + 1 would wrap to the current image. It stays null
        /// until that slot is preloaded.
        /// </summary>
        private void ApplyHeroReelBaseSources()
        {
            int count = _heroReelPaths.Count;
            bool hasAny = count > 1 && _heroReelIndex >= 0;
            if (DetailHeroArtNext != null)
                DetailHeroArtNext.Source = hasAny
                    ? HeroReelBitmapAt(Wrap(_heroReelIndex + 1, count))
                    : null;
        }

        /// <summary>
        /// Shows an "n / count" label that fades in over 180 ms and hides after 5 s without a new
        /// flash. Each flash gets a new id, stored in the timer's Tag, so a tick or fade completion
        /// from an older flash does nothing. Restarting the timer keeps the label up during rapid
        /// steps.
        /// </summary>
        private void FlashHeroReelCounter(int oneBasedPosition, int count)
        {
            var surface = DetailHeroReelCounter;
            if (surface == null) return;
            if (DetailHeroReelCounterText != null)
                DetailHeroReelCounterText.Text = oneBasedPosition + " / " + count;

            int flashId = ++_heroReelCounterFlashId;
            surface.Visibility = Visibility.Visible;
            surface.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(surface.Opacity, 1, TimeSpan.FromMilliseconds(180)));

            if (_heroReelCounterTimer == null)
            {
                _heroReelCounterTimer = new DispatcherTimer();
                _heroReelCounterTimer.Tick += HeroReelCounterTimer_Tick;
            }
            _heroReelCounterTimer.Stop();
            _heroReelCounterTimer.Interval = TimeSpan.FromMilliseconds(5000);
            _heroReelCounterTimer.Tag = flashId;
            _heroReelCounterTimer.Start();
        }

        /// <summary>
        /// Fades the counter out over 400 ms, but only if no newer flash or hide happened since the
        /// timer started. The completion rechecks the id because a flash that arrives during the
        /// fade must keep the label visible.
        /// </summary>
        private void HeroReelCounterTimer_Tick(object sender, EventArgs e)
        {
            try { _heroReelCounterTimer?.Stop(); } catch { }
            var surface = DetailHeroReelCounter;
            if (surface == null) return;
            // If the Tag holds no int, the current id is used so the fade still runs.
            int flashId = _heroReelCounterTimer?.Tag is int stored ? stored : _heroReelCounterFlashId;
            if (flashId != _heroReelCounterFlashId) return;

            var fade = new DoubleAnimation(surface.Opacity, 0, TimeSpan.FromMilliseconds(400));
            fade.Completed += (s, args) =>
            {
                if (flashId != _heroReelCounterFlashId) return;
                var sfc = DetailHeroReelCounter;
                if (sfc == null) return;
                sfc.BeginAnimation(UIElement.OpacityProperty, null);
                sfc.Opacity = 0;
                sfc.Visibility = Visibility.Collapsed;
            };
            surface.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>
        /// Bumping the id invalidates any pending tick or fade completion before hiding the counter
        /// at once.
        /// </summary>
        private void HideHeroReelCounter()
        {
            _heroReelCounterFlashId++;
            try { _heroReelCounterTimer?.Stop(); } catch { }
            var surface = DetailHeroReelCounter;
            if (surface == null) return;
            surface.BeginAnimation(UIElement.OpacityProperty, null);
            surface.Opacity = 0;
            surface.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A modulo that wraps negatives: Wrap(-1, 5) gives -1 % 5 = -1, then 4, and Wrap(7, 5)
        /// gives 2. A count of 0 or less yields 0.
        /// </summary>
        private static int Wrap(int index, int count)
        {
            if (count <= 0) return 0;
            int m = index % count;
            return m < 0 ? m + count : m;
        }

        /// <summary>
        /// A wheel-down (negative delta) steps forward and a wheel-up steps back. The wheel is
        /// ignored while a video plays, while the video picker is open, with fewer than two
        /// pictures, over the description, or outside the hero band. The event is marked handled
        /// only when the reel steps, so other wheel input still scrolls the panel.
        /// </summary>
        private void GameDetailPanel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_heroReelSuspendedForVideo) return;
            if (_heroVideoPicker != null && _heroVideoPicker.IsOpen) return;
            if (_heroReelPaths.Count < 2 || _heroReelIndex < 0) return;
            if (e.Delta == 0) return;
            if (DetailDescriptionPanel != null && DetailDescriptionPanel.IsMouseOver) return;

            double cellH = HeroReelCellHeight();
            if (cellH <= 1) return;

            Point pos;
            try { pos = e.GetPosition(GameDetailPanel); }
            catch { return; }
            // Only the top band of the panel, of height cellH, counts as the hero. With cellH 720,
            // a pointer at Y 800 lets the wheel scroll normally.
            if (pos.Y < 0 || pos.Y > cellH) return;
            if (pos.X < 0 || pos.X > GameDetailPanel.ActualWidth) return;

            e.Handled = true;
            StepHeroReel(e.Delta < 0 ? +1 : -1);
        }

        /// <summary>
        /// Crossfades the target bitmap in over 340 ms while the next preview fades in alongside
        /// it, and the fade's completion commits the step. During an animation only the latest
        /// direction is kept and replayed afterward. If the target is not decoded yet, the step is
        /// dropped and a preload is started, so the user has to scroll again.
        /// </summary>
        private void StepHeroReel(int direction)
        {
            if (direction == 0) return;
            int count = _heroReelPaths.Count;
            if (count < 2 || _heroReelIndex < 0) return;

            if (_heroReelAnimating)
            {
                _heroReelQueuedDirection = direction;
                return;
            }

            if (DetailHeroArtIncoming == null) return;

            // For example, index 0 with count 4 and direction -1 gives 3.
            int targetIndex = Wrap(_heroReelIndex + direction, count);

            var targetBitmap = HeroReelBitmapAt(targetIndex);
            if (targetBitmap == null) { BeginPreloadHeroReelWindow(); return; }

            var nextPreviewBitmap = HeroReelBitmapAt(Wrap(targetIndex + 1, count));

            FlashHeroReelCounter(targetIndex + 1, count);

            _heroReelAnimating = true;
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
            var dur = TimeSpan.FromMilliseconds(340);
            // Captured so a completion arriving after the ring was invalidated does not commit.
            int fadeGeneration = _heroReelGeneration;

            DetailHeroArtIncoming.Source = targetBitmap;

            var fade = new DoubleAnimation(0, 1, dur) { EasingFunction = ease };
            fade.Completed += (s, args) => CompleteHeroReelStep(targetIndex, targetBitmap,
                                                               nextPreviewBitmap, fadeGeneration);
            if (DetailHeroArtNextIncoming != null)
            {
                DetailHeroArtNextIncoming.Source = nextPreviewBitmap;
                DetailHeroArtNextIncoming.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, dur) { EasingFunction = ease });
            }
            DetailHeroArtIncoming.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>
        /// Commits a finished step. For a stale generation the incoming layers are cleared only
        /// when no animation is running, so a newer animation's layers are not wiped.
        /// </summary>
        private void CompleteHeroReelStep(int newIndex, BitmapImage landed,
                                          BitmapImage landedPreview, int generation)
        {
            if (generation != _heroReelGeneration)
            {
                if (!_heroReelAnimating)
                {
                    ClearHeroReelIncomingLayer(DetailHeroArtIncoming);
                    ClearHeroReelIncomingLayer(DetailHeroArtNextIncoming);
                }
                return;
            }

            _heroReelAnimating = false;
            // The list may have shrunk during the fade, so an out-of-range index just resets the
            // layout.
            if (newIndex < 0 || newIndex >= _heroReelPaths.Count)
            {
                LayoutHeroReel();
                return;
            }

            _heroReelIndex = newIndex;
            _heroReelCurrentPath = _heroReelPaths[newIndex];
            // The landed bitmap becomes the main art before the incoming layer is cleared, so the
            // same picture stays on screen throughout.
            ViewModel.DetailGameArtSource = landed;
            ViewModel.IsDetailGameArtVisible = true;
            ViewModel.IsDetailGameArtFallbackVisible = false;
            if (DetailHeroArtNext != null) DetailHeroArtNext.Source = landedPreview;
            ClearHeroReelIncomingLayer(DetailHeroArtIncoming);
            ClearHeroReelIncomingLayer(DetailHeroArtNextIncoming);
            TrimHeroReelBitmaps();
            BeginPreloadHeroReelWindow();

            // The queued direction is replayed only after all state has settled. A persist is
            // scheduled on every landing, but the timer debounces it.
            int queued = _heroReelQueuedDirection;
            _heroReelQueuedDirection = 0;
            SchedulePersistHeroReel();
            if (queued != 0) StepHeroReel(queued);
        }

        /// <summary>
        /// Shows a picture the user chose. It decodes off the UI thread, then crossfades when the
        /// incoming layer exists, art is already showing and no animation runs, and otherwise shows
        /// the picture at once. The chosen path replaces the reel entry at the current index rather
        /// than being inserted.
        /// </summary>
        internal async Task FadeHeroToChosenPictureAsync(GameData game, string absolutePath)
        {
            if (game == null || string.IsNullOrWhiteSpace(absolutePath)) return;

            BitmapImage picture = null;
            try
            {
                picture = await Task.Run(() => TryLoadBitmap(absolutePath, HeroReelDecodeWidth));
            }
            catch { picture = null; }
            if (picture == null) return;
            // The await may finish after the panel moved to another game, which is why this is
            // checked after decoding.
            if (!ReferenceEquals(_lastDetailPanelGame, game)) return;

            // With no current art there is nothing to fade from. If the reel is animating, the
            // picture is shown directly instead of starting a second fade.
            if (!(DetailHeroArtIncoming != null && ViewModel.DetailGameArtSource != null) || _heroReelAnimating)
            {
                PresentChosenPicture();
                return;
            }

            _heroReelAnimating = true;
            DetailHeroArtIncoming.Source = picture;
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(340))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            fade.Completed += (s, e) => CompletePickedPictureHandoff();
            DetailHeroArtIncoming.BeginAnimation(UIElement.OpacityProperty, fade);

            // Mirrors CompleteHeroReelStep: it clears the animating flag and replays any direction
            // queued during the fade.
            void CompletePickedPictureHandoff()
            {
                _heroReelAnimating = false;
                PresentChosenPicture();
                int queued = _heroReelQueuedDirection;
                _heroReelQueuedDirection = 0;
                if (queued != 0) StepHeroReel(queued);
            }

            void PresentChosenPicture()
            {
                if (picture == null || game == null) return;

                ViewModel.DetailGameArtSource = picture;
                ViewModel.IsDetailGameArtVisible = true;
                ViewModel.IsDetailGameArtFallbackVisible = false;
                // The old next preview no longer matches the new current picture, so it is cleared
                // until a preload refills it.
                if (DetailHeroArtNext != null) DetailHeroArtNext.Source = null;
                ClearHeroReelIncomingLayer(DetailHeroArtIncoming);
                ClearHeroReelIncomingLayer(DetailHeroArtNextIncoming);
                TrimHeroReelBitmaps();

                if (_heroReelIndex >= 0 && _heroReelIndex < _heroReelPaths.Count)
                    _heroReelPaths[_heroReelIndex] = absolutePath;
                _heroReelCurrentPath = absolutePath;
                BeginPreloadHeroReelWindow();

                SchedulePersistHeroReel();
            }
        }

        /// <summary>
        /// Each call restarts a 700 ms timer, so rapid scrolling saves only the picture that stays
        /// on screen.
        /// </summary>
        private void SchedulePersistHeroReel()
        {
            if (_heroReelGame == null) return;
            if (_heroReelPersistTimer == null)
            {
                _heroReelPersistTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(700)
                };
                _heroReelPersistTimer.Tick += HeroReelPersistTimer_Tick;
            }
            _heroReelPersistTimer.Stop();
            _heroReelPersistTimer.Start();
        }

        /// <summary>
        /// Saves the current picture as the game's background only if that game is still in the
        /// detail panel. The save call is not awaited.
        /// </summary>
        private void HeroReelPersistTimer_Tick(object sender, EventArgs e)
        {
            try { _heroReelPersistTimer?.Stop(); } catch { }
            var game = _heroReelGame;
            var path = _heroReelCurrentPath;
            if (game == null || string.IsNullOrWhiteSpace(path)) return;
            if (!ReferenceEquals(_lastDetailPanelGame, game)) return;
            TrySetBackgroundImageAsync(game, path);
        }
        /// <summary>
        /// Prepares video state for the shown game. If the trimmed name matches the last one,
        /// case-insensitively, it returns at once and keeps any playback. Otherwise it stops
        /// playback, closes the picker, bumps the ticket, cancels and disposes the old token source
        /// and clears the known kinds. It then registers the saved kinds and starts a lookup only
        /// when the service reports that some kinds are missing. A blank name resets state but
        /// starts no lookup.
        /// </summary>
        private void ResetDetailHeroVideo(GameData game)
        {
            EnsureDetailHeroVideoButtonsBuilt();

            string name = (game?.Name ?? string.Empty).Trim();
            bool sameGame = name.Length > 0
                && string.Equals(name, _heroVideoGameTitle, StringComparison.OrdinalIgnoreCase);

            if (sameGame) return;

            StopDetailHeroVideoPlayback();
            CloseHeroVideoPicker();
            // The ticket lets callbacks from an older lookup be ignored even if its cancellation
            // arrives late.
            _heroVideoTicket++;
            int ticket = _heroVideoTicket;

            var oldCts = _heroVideoCts;
            _heroVideoCts = new CancellationTokenSource();
            var ct = _heroVideoCts;
            if (oldCts != null)
            {
                try { oldCts.Cancel(); } catch { }
                try { oldCts.Dispose(); } catch { }
            }

            _detailHeroKnownVideoKinds.Clear();
            _detailHeroActiveVideoKind = null;
            _heroVideoGameTitle = game?.Name;
            _heroVideoGame = game;
            ResetDetailHeroVideoButtonStyles();

            string gameName = (game?.Name ?? string.Empty).Trim();
            if (gameName.Length == 0) return;

            var saved = GameVideoMetadataService.Current.GetSaved(game);
            foreach (var kv in saved) RegisterKnownVideoKind(kv.Value);

            if (GameVideoMetadataService.Current.HasAllKinds(game)) return;

            _ = LoadDetailHeroVideoAsync(game, ticket, ct.Token);
        }

        /// <summary>
        /// Waits HeroVideoPhaseBDelay, which is cancellable, so quickly skipped games never start a
        /// lookup. ConfigureAwait(true) resumes on the UI thread, so the Progress&lt;T&gt; built
        /// here posts each found video back to that thread. Cancellation is silent, and other
        /// failures are only marked.
        /// </summary>
        private async Task LoadDetailHeroVideoAsync(GameData game, int ticket, CancellationToken ct)
        {
            string title = (game?.Name ?? string.Empty).Trim();
            try
            {
                await Task.Delay(HeroVideoPhaseBDelay, ct).ConfigureAwait(true);
                if (ticket != _heroVideoTicket) return;

                var progress = new Progress<PulseGameVideo>(v => OnDetailHeroVideoKindFound(ticket, v));
                await GameVideoMetadataService.Current.EnsureMissingKindsAsync(game, progress, ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                UiStallProbe.Mark("HeroVideo.Lookup FAILED '" + title + "' " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Drops videos reported by a lookup that a later game change has superseded.
        /// </summary>
        private void OnDetailHeroVideoKindFound(int ticket, PulseGameVideo video)
        {
            if (ticket != _heroVideoTicket) return;

            RegisterKnownVideoKind(video);
        }

        /// <summary>
        /// Plays a video inline over the hero stage. The stage's Tag holds the active player and
        /// acts as the "playing" flag, so a second call is ignored until it clears. It hides the
        /// logo and description hover zone, suspends wheel stepping and hooks keys and panel
        /// layout.
        /// </summary>
        private void PlayDetailHeroVideo(PulseGameVideo video)
        {
            if (video == null || DetailHeroVideoStage == null) return;

            if (DetailHeroVideoStage.Tag is ProfileInlineVideo) return;

            var embed = new ProfileEmbed(
                "https://www.youtube.com/watch?v=" + video.YouTubeId,
                ProfileEmbedKind.YouTube,
                video.YouTubeId,
                video.Title ?? string.Empty,
                ProfileEmbedTarget.Video);

            var player = new ProfileInlineVideo();
            DetailHeroVideoStage.Tag = player;
            DetailHeroVideoStage.Visibility = Visibility.Visible;

            player.VideoRightClicked += OnHeroVideoRightClicked;

            HideHeroOverlaysForVideo();
            SetDetailHeroReelSuspendedForVideo(true);
            ShowHeroVideoButtonsOverVideo();

            // Attaching to the window's tunneling PreviewKeyDown lets OnHeroVideoKeyDown see keys
            // before child controls do.
            PreviewKeyDown += OnHeroVideoKeyDown;

            SizeDetailHeroVideoStage();
            if (GameDetailPanel != null) GameDetailPanel.LayoutUpdated += OnDetailHeroVideoLayoutUpdated;

            // A stopped player is torn down by HeroVideoScope.OnPlayerStopped, which unhooks it,
            // clears the stage's Tag and restores the hero around it.
            player.Stopped += new HeroVideoScope { player = player, owner = this }.OnPlayerStopped;

            UiStallProbe.Mark("HeroVideo.Play id=" + video.YouTubeId + " stageVis=" + DetailHeroVideoStage.Visibility
                              + " stageH=" + DetailHeroVideoStage.Height
                              + " stageActualW=" + DetailHeroVideoStage.ActualWidth
                              + " stageActualH=" + DetailHeroVideoStage.ActualHeight
                              + " frameActualH=" + (DetailHeroFrame?.ActualHeight ?? -1)
                              + " loaded=" + DetailHeroVideoStage.IsLoaded
                              + " isVisible=" + DetailHeroVideoStage.IsVisible);
            player.PlayOver(DetailHeroVideoStage, embed);

            // Background priority runs after the pending layout work, so the logged sizes and the
            // second sizing pass see the player's first layout.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                UiStallProbe.Mark("HeroVideo.Post-layout stageActualW=" + DetailHeroVideoStage.ActualWidth
                                  + " stageActualH=" + DetailHeroVideoStage.ActualHeight
                                  + " stageVis=" + DetailHeroVideoStage.Visibility
                                  + " playerHasContainer=" + (player.Container != null)
                                  + " playerHasElement=" + (player.HasContainer));
                SizeDetailHeroVideoStage();
            }));
        }

        /// <summary>
        /// Only the player held in the stage's Tag is asked to stop, and any exception is swallowed
        /// so switching games continues.
        /// </summary>
        private void StopDetailHeroVideoPlayback()
        {
            if (DetailHeroVideoStage?.Tag is ProfileInlineVideo player)
            {
                try { player.Stop(); } catch { }
            }
        }

        private void HideHeroOverlaysForVideo()
        {
            if (DetailTransparentLogo != null) DetailTransparentLogo.Visibility = Visibility.Collapsed;
            if (DetailDescriptionHoverZone != null) DetailDescriptionHoverZone.Visibility = Visibility.Collapsed;
        }

        private void RestoreHeroOverlaysAfterVideo()
        {
            if (DetailTransparentLogo != null) DetailTransparentLogo.Visibility = Visibility.Visible;
            if (DetailDescriptionHoverZone != null) DetailDescriptionHoverZone.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs on every layout pass of the panel while a video is attached, so the stage follows
        /// hero resizes and the buttons stay anchored to it.
        /// </summary>
        private void OnDetailHeroVideoLayoutUpdated(object sender, EventArgs e)
        {
            SizeDetailHeroVideoStage();
            KeepHeroVideoButtonsAnchored();
        }

        /// <summary>
        /// Sets the stage height to the hero frame's height by default. clampBottom starts
        /// unbounded and is passed by ref to TryTightenHeroVideoClamp for the info cards row,
        /// achievement strip and action bar. If it ends bounded, the height becomes the space from
        /// the frame's top to that bottom minus an 8 px gap, e.g. 600 − 40 − 8 = 552. A result of 1
        /// px or less keeps the hero height.
        /// </summary>
        private void SizeDetailHeroVideoStage()
        {
            try
            {
                if (DetailHeroVideoStage == null || DetailHeroFrame == null || GameDetailPanel == null) return;
                if (DetailHeroVideoStage.Visibility != Visibility.Visible) return;

                double heroH = DetailHeroFrame.ActualHeight;
                if (heroH <= 1) return;

                const double gapBelow = 8;
                double clampBottom = double.MaxValue;
                TryTightenHeroVideoClamp(DetailInfoCardsRow, GameDetailPanel, ref clampBottom);
                TryTightenHeroVideoClamp(DetailAchievementStrip, GameDetailPanel, ref clampBottom);
                TryTightenHeroVideoClamp(DetailActionBar, GameDetailPanel, ref clampBottom);

                double targetH = heroH;

                if (clampBottom < double.MaxValue)
                {
                    double stageTopInPanel = DetailHeroFrame.TransformToAncestor(GameDetailPanel)
                        .Transform(new Point(0, 0)).Y;
                    double fits = clampBottom - stageTopInPanel - gapBelow;
                    if (fits > 1) targetH = fits;
                }

                double currentH = DetailHeroVideoStage.Height;
                // NaN means no Height was set yet. The 0.5 px tolerance avoids rewriting the same
                // height on each pass, which would trigger another LayoutUpdated.
                if (double.IsNaN(currentH) || Math.Abs(currentH - targetH) > 0.5)
                    DetailHeroVideoStage.Height = targetH;
            }
            catch { }
        }
    }
}
