/*
 * Handles mouse interaction for game tiles, list rows, 3D boxes and banners, and builds the
 * coverflow carousel on CoverflowCanvas. Click handlers route play, favourite and rating actions
 * to the view model; exceptions are caught and written as breadcrumbs, and launch failures also
 * show a notification. The carousel keeps shared state in _coverflowIndex, _coverflowAnchorId,
 * _coverflowItems and _coverflowRefreshQueued, and RenderCoverflow rebuilds at most nine covers
 * around the index whenever the index, the displayed list or the bulk selection changes. Cover art
 * is decoded through ImageCacheService under a key made of the path and decode size, and dragged
 * box angles are saved through one shared debounce timer.
 */
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.UI;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Data;
using EvmeRen.Services.Core;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels.Retro;
using EvmeRen.Services.Retro;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.Specialized;
using System.Windows.Media.Imaging;
using System.IO;

namespace EvmeRen.Views.Retro;

public partial class RetroPage : UserControl
{
    /// <summary>
    /// In bulk mode a right-click adds the game to the selection and opens the bulk menu; otherwise
    /// it selects the game and opens that game's menu. The menu is rebuilt on every click so it
    /// matches the current game, and marking the event Handled keeps it from bubbling to parent
    /// elements.
    /// </summary>
    private void GameItem_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is RetroGame game)
        {
            if (_viewModel?.IsBulkMode == true)
            {
                // This only sets the flag and never clears it, so right-clicking an already
                // selected game keeps the existing selection for the bulk menu.
                if (!game.IsBulkSelected) game.IsBulkSelected = true;
                fe.ContextMenu = BuildBulkContextMenu();
                fe.ContextMenu.IsOpen = true;
                e.Handled = true;
            }
            else
            {
                _viewModel!.SelectedGame = game;
                fe.ContextMenu = BuildGameContextMenu(game);
                fe.ContextMenu.IsOpen = true;
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Exceptions are caught inside this async void handler because one escaping it would reach the
    /// dispatcher. A failure leaves only a breadcrumb and shows no notification, unlike the play
    /// handlers.
    /// </summary>
    private async void Favorite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_viewModel != null && sender is FrameworkElement fe && fe.DataContext is RetroGame game)
            {
                await _viewModel.ToggleFavoriteAsync(game);
            }
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb($"Favorite_Click (suppressed): {ex.Message}");
        }
    }

    private async void PlayFromTile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The RUN button's DataContext may not be the RetroGame directly; walk up.
            if (_viewModel == null || sender is not FrameworkElement fe) return;
            // Each step moves to the visual parent. The loop ends without a game when it reaches
            // the root or a parent that is not a FrameworkElement, because the as-cast then yields
            // null and nothing is launched.
            FrameworkElement? cur = fe;
            while (cur != null && cur.DataContext is not RetroGame)
                cur = System.Windows.Media.VisualTreeHelper.GetParent(cur) as FrameworkElement;
            if (cur?.DataContext is RetroGame game)
                await _viewModel.PlayGameAsync(game);
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb($"PlayFromTile_Click (suppressed): {ex.Message}");
            // The notification call has its own try so a failure while reporting cannot escape the
            // async void handler.
            try { (Application.Current?.MainWindow as MainWindow)?.ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Couldn't launch the game.")); } catch { }
        }
    }

    /// <summary>
    /// Launches whatever SelectedGame is at click time rather than the sender's DataContext.
    /// </summary>
    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_viewModel?.SelectedGame != null)
            {
                await _viewModel.PlayGameAsync(_viewModel.SelectedGame);
            }
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb($"Play_Click (suppressed): {ex.Message}");
            try { (Application.Current?.MainWindow as MainWindow)?.ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Couldn't launch the game.")); } catch { }
        }
    }

    private void QiStar_MouseEnter(object sender, MouseEventArgs e)
    {
        try
        {
            // Each star button holds its rating number in Tag. Hovering previews that many stars,
            // and a non-numeric Tag is ignored.
            if (sender is ToggleButton btn && int.TryParse(btn.Tag?.ToString(), out int value))
                UpdateRatingStars(value);
        }
        catch { }
    }

    private void QiRatingPanel_MouseLeave(object sender, MouseEventArgs e)
    {
        try
        {
            // Restores the stars to the saved rating, or zero stars when no game is selected.
            UpdateRatingStars(_viewModel?.SelectedGame?.PersonalRating ?? 0);
        }
        catch { }
    }

    private async void QiRating_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_viewModel?.SelectedGame == null || sender is not ToggleButton btn)
                return;
            if (int.TryParse(btn.Tag?.ToString(), out int rating))
            {
                // The stars are redrawn only after the save completes. If SetRatingAsync throws,
                // the stars keep whatever the hover preview last drew.
                await _viewModel.SetRatingAsync(_viewModel.SelectedGame, rating);
                UpdateRatingStars(rating);
            }
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb($"QiRating_Click (suppressed): {ex.Message}");
        }
    }

    private async void QiFavorite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_viewModel?.SelectedGame != null)
            {
                await _viewModel.ToggleFavoriteAsync(_viewModel.SelectedGame);
                // Reads IsFavorite back after the await so the toggle shows the model's value, not
                // the state the click itself gave the button.
                QiFavorite.IsChecked = _viewModel.SelectedGame!.IsFavorite;
            }
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb($"QiFavorite_Click (suppressed): {ex.Message}");
        }
    }

    private void ListRow_MouseEnter(object sender, MouseEventArgs e)
    {
        // A new brush is created on each hover; leaving the row resets the background to
        // transparent.
        if (sender is Border b) b.Background = new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x16));
    }

    private void ListRow_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Border b) b.Background = Brushes.Transparent;
    }

    private void Tile_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Border b)
        {
            // Lightens the tile and fades in its TileOverlay child over 120 ms, and
            // Tile_MouseLeave restores the darker colours. The animation's From is fixed at 0, so
            // re-entering quickly restarts the fade from transparent rather than from the current
            // opacity.
            b.BorderBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
            b.Background = new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x16));
            var overlay = FindChild<Border>(b, "TileOverlay");
            if (overlay != null)
            {
                var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120));
                overlay.BeginAnimation(OpacityProperty, anim);
            }
        }
    }

    private void Tile_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Border b)
        {
            b.BorderBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E));
            b.Background = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11));
            var overlay = FindChild<Border>(b, "TileOverlay");
            if (overlay != null)
            {
                var anim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120));
                overlay.BeginAnimation(OpacityProperty, anim);
            }
        }
    }

    /// <summary>
    /// Everest-style 3D box hover — scale pops the whole box out, translate brightens the front face.
    /// Resolves the named transforms once per Grid.Tag instead of two FindDescendant walks per hover.
    /// </summary>
    private static (System.Windows.Media.ScaleTransform? scale, System.Windows.Media.TranslateTransform? translate) GetBoxTransforms(System.Windows.Controls.Grid grid)
    {
        // Returns the pair cached in Tag and skips both tree walks. The pair is stored only when
        // both transforms are found, so a grid missing either one is searched again on every
        // hover, and storing it replaces whatever Tag held before.
        if (grid.Tag is ValueTuple<System.Windows.Media.ScaleTransform?, System.Windows.Media.TranslateTransform?> cached) return cached;
        var sc = FindDescendant<System.Windows.Media.ScaleTransform>(grid, "BoxFrontScale");
        var tr = FindDescendant<System.Windows.Media.TranslateTransform>(grid, "BoxFrontTranslate");
        if (sc != null && tr != null) grid.Tag = new ValueTuple<System.Windows.Media.ScaleTransform?, System.Windows.Media.TranslateTransform?>(sc, tr);
        return (sc, tr);
    }

    private void Box3D_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Grid g)
        {
            var (sc, tr) = GetBoxTransforms(g);
            if (sc != null)
            {
                // One animation object drives both ScaleX and ScaleY so the box grows evenly to
                // 1.05 while its front lifts 4 px. Box3D_MouseLeave runs the exact reverse over
                // the same 180 ms.
                var anim = new DoubleAnimation(1, 1.05, TimeSpan.FromMilliseconds(180));
                sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, anim);
                sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, anim);
            }
            if (tr != null)
                tr.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new DoubleAnimation(0, -4, TimeSpan.FromMilliseconds(180)));
        }
    }

    private void Box3D_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Grid g)
        {
            var (sc, tr) = GetBoxTransforms(g);
            if (sc != null)
            {
                var anim = new DoubleAnimation(1.05, 1, TimeSpan.FromMilliseconds(180));
                sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, anim);
                sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, anim);
            }
            if (tr != null)
                tr.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new DoubleAnimation(-4, 0, TimeSpan.FromMilliseconds(180)));
        }
    }

    private void Banner_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Border b)
        {
            // Uses the same hover and rest colours as the tiles but has no overlay fade.
            b.BorderBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
            b.Background = new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x16));
        }
    }

    private void Banner_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Border b)
        {
            b.BorderBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E));
            b.Background = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11));
        }
    }
    // ---- Coverflow helpers ----

    /// <summary>EvmeRen logo for the coverflow placeholder (SS3D-style shelf) — decoded once and frozen.</summary>
    private static BitmapImage? EvmeRenMark
    {
        get
        {
            // Created on first access and then reused. Freezing lets a single bitmap back every
            // placeholder, and the OnLoad cache option reads the whole resource during EndInit.
            if (_evmeRenMark == null)
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bmp.UriSource = new Uri("pack://application:,,,/img/ssbuttonlogo_blended.png", UriKind.Absolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                _evmeRenMark = bmp;
            }
            return _evmeRenMark;
        }
    }

    /// <summary>Loads one 3D box-face texture; bounded, downsampled copies come from ImageCacheService.</summary>
    private static System.Windows.Media.Imaging.BitmapImage? LoadBoxFace(string? path, int decodeWidth, int decodeHeight = 0)
    {
        // An empty path, a missing file or any exception from the check or decode all yield null,
        // so callers can pass optional media paths straight in.
        if (string.IsNullOrEmpty(path)) return null;
        try { return System.IO.File.Exists(path) ? DecodeCoverflowImage(path, decodeWidth, decodeHeight) : null; }
        catch { return null; }
    }

    /// <summary>Decodes a DecodePixel-bounded copy through the ImageCacheService and tracks it under the carousel prefix.</summary>
    private static System.Windows.Media.Imaging.BitmapImage? DecodeCoverflowImage(string path, int decodeWidth, int decodeHeight)
    {
        // Both decode sizes are part of the key, so one file requested at different sizes is
        // cached separately; for example, box.png at width 300 and height 0 becomes the prefix
        // followed by box.png_300x0.
        string key = CoverflowCacheKeyPrefix + path + "_" + decodeWidth + "x" + decodeHeight;
        return EvmeRen.Services.Data.ImageCacheService.GetOrLoad(key, () =>
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bmp.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // A zero size leaves that dimension unset. When only one of DecodePixelWidth or
                // DecodePixelHeight is set, WPF keeps the image's aspect ratio.
                if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
                if (decodeHeight > 0) bmp.DecodePixelHeight = decodeHeight;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }, decodeWidth);
    }

    /// <summary>Applies a dragged box rotation to the game (in memory) and schedules a debounced
    /// library save, so a faster machine doesn't write the file once per mouse-move frame.</summary>
    private static void PersistBoxAngle(EvmeRen.Models.Retro.RetroGame? game, double angle)
    {
        try
        {
            if (game == null) return;
            game.Box3DAngle = angle;
            // The timer is static, created once and shared by every caller. Each call restarts it,
            // so a drag that commits many angles triggers one save 1.5 s after the last commit.
            if (_boxAngleSaveTimer == null)
            {
                _boxAngleSaveTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(1500)
                };
                _boxAngleSaveTimer.Tick += (_, _) =>
                {
                    // Stopping inside Tick makes the timer fire once per burst rather than every
                    // 1.5 s.
                    try { _boxAngleSaveTimer?.Stop(); } catch { }
                    // The save task is discarded without being awaited, so any error from it is
                    // not observed here.
                    try { var lib = App.Services.GetService<EvmeRen.Services.Retro.IRomLibraryService>(); _ = lib?.SaveAsync(); } catch { }
                };
            }
            _boxAngleSaveTimer.Stop();
            _boxAngleSaveTimer.Start();
        }
        catch { }
    }

    /// <summary>Loads the game's cover image: the 3D render when allowed and present, else the resolved 2D box art.</summary>
    private static System.Windows.Media.Imaging.BitmapImage? LoadCoverflowImage(EvmeRen.Models.Retro.RetroGame game, bool allow3D, out bool isBox3D)
    {
        isBox3D = false;
        string? path = null;

        // The 3D render is used only when allow3D is set and the file still exists; a stale path
        // falls back to the resolved 2D box art.
        string? box3d = allow3D ? game.Media?.Box3DRender : null;
        if (!string.IsNullOrEmpty(box3d))
        {
            try
            {
                if (System.IO.File.Exists(box3d))
                {
                    path = box3d;
                    isBox3D = true;
                }
            }
            catch { }
        }

        if (string.IsNullOrEmpty(path))
        {
            // The resolver is looked up once and cached in a static field. If the service cannot
            // be resolved the field stays null, the lookup is retried on the next call, and the
            // cover yields no image.
            if (_coverflowArtResolver == null)
                _coverflowArtResolver = App.Services.GetService<EvmeRen.Services.Retro.IConsoleArtResolver>();
            path = _coverflowArtResolver?.ResolveBox(game);
        }

        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            // The width is bounded by CoverDecodeWidth and the height is left unset, so the cover
            // keeps its aspect ratio.
            return DecodeCoverflowImage(path, CoverDecodeWidth, 0);
        }
        catch { return null; }
    }


    // ---- Coverflow carousel (arrow keys + mouse wheel, shared with the big-picture host) ----

    // Re-render the carousel if it's the active view. MainWindow.OpenSelectedGame calls this
    // just before bubbling up, so the armed cover follows the game into Big Picture Mode even
    // when the shared view model's filter mutation already queued a (then-wrong-page) refresh.
    internal void RenderCoverflowIfActive()
    {
        // Errors are swallowed so this call never breaks the caller that opens the game.
        try { if (IsCarouselMode(_viewModel?.ViewMode)) RenderCoverflow(); }
        catch { }
    }

    private static bool IsCarouselMode(EvmeRen.Models.Retro.RetroViewMode? mode)
        => mode == EvmeRen.Models.Retro.RetroViewMode.Coverflow
            || mode == EvmeRen.Models.Retro.RetroViewMode.Coverflow2D;

    // Rebuild the coverflow when the filtered list changes, e.g. the
    // hide-empty toggle clearing and refilling DisplayedGames.
    private void DisplayedGames_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Combines many change events into one refresh. The first event sets the flag and queues a
        // Background-priority callback, and later events are dropped until that callback runs and
        // clears the flag.
        if (!IsCarouselMode(_viewModel?.ViewMode)) return;
        if (_coverflowRefreshQueued) return;
        _coverflowRefreshQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _coverflowRefreshQueued = false;
            // The view mode is checked again because it may have left carousel mode while the
            // callback was queued.
            if (!IsCarouselMode(_viewModel?.ViewMode)) return;
            // Re-anchor by id rather than by the collection-event payload — we coalesce many events into one refresh.
            int anchoredIndex = -1;
            if (!string.IsNullOrEmpty(_coverflowAnchorId) && _viewModel != null)
            {
                for (int i = 0; i < _viewModel.DisplayedGames.Count; i++)
                {
                    if (string.Equals(_viewModel.DisplayedGames[i]?.Id, _coverflowAnchorId,
                            StringComparison.Ordinal))
                    {
                        anchoredIndex = i;
                        break;
                    }
                }
            }
            // Re-centres on the anchored game's new position, or on the first cover if the game is
            // gone; for example, an anchor at index 12 that filtering moves to index 3 gives index
            // 3, and an anchor filtered out gives 0.
            _coverflowIndex = anchoredIndex >= 0 ? anchoredIndex : 0;
            RenderCoverflow();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RenderCoverflow()
    {
        // Every render starts from an empty canvas, so old boxes and the handlers attached to them
        // are discarded, never reused.
        CoverflowCanvas.Children.Clear();
        _coverflowItems.Clear();

        if (_viewModel == null || _viewModel.DisplayedGames.Count == 0) return;

        // Survive the DisplayedGames clear/re-add cycle of the filter pipeline.
        if (_coverflowIndex >= 0 && _coverflowIndex < _viewModel.DisplayedGames.Count)
            _coverflowAnchorId = _viewModel.DisplayedGames[_coverflowIndex]?.Id;

        // Before the first layout pass the canvas has no size — bail and wait for the real layout.
        double canvasWidth  = CoverflowCanvas.ActualWidth;
        double canvasHeight = CoverflowCanvas.ActualHeight;
        // Leaves the canvas empty until a later call after layout has given it a size.
        if (canvasWidth <= 0 || canvasHeight <= 0) return;

        double centerX = canvasWidth / 2;
        double centerY = canvasHeight / 2;

        // Display scale — a larger level grows the covers uniformly (they overlap a little by design)
        double scale = _viewModel.ViewScale > 0 ? _viewModel.ViewScale : 1.0;

        int centerIndex = _coverflowIndex;
        // Only the visible ±4 slots exist in the tree, so rebuilding the carousel (library switch, filter
        // change) is O(9) UI work instead of O(games).
        int total = _viewModel.DisplayedGames.Count;
        int visibleCount = Math.Min(9, total);
        // The window is clamped to the list ends; with 20 games and index 2 it covers 0..6 (seven
        // boxes), and with index 10 it covers 6..14.
        int start = Math.Max(0, centerIndex - 4);
        int end = Math.Min(total - 1, centerIndex + 4);
        for (int idx = start; idx <= end; idx++)
        {
            var game = _viewModel.DisplayedGames[idx];
            int offset = idx - centerIndex;

            // Platform aspect ratio (Puppeteers/BigBox approach): landscape systems
            // keep their landscape box art instead of being forced into a 2:3 portrait box.
            double coverAspect = EvmeRen.Helpers.Retro.RetroCoverAspectConverter.GetAspect(game);  // width / height
            // Cover area stays at 140800 × scale² whatever the aspect. At scale 1 a square cover
            // is about 375 × 375, and an aspect of 2/3 gives about 306 wide by 460 high.
            double baseWidth  = Math.Sqrt(140800.0 * coverAspect) * scale;   // ~376 px * scale at square
            double baseHeight = Math.Sqrt(140800.0 / coverAspect) * scale;   // ~376 px * scale at square

            bool isBulkSelected = _viewModel.IsBulkMode && game.IsBulkSelected;

            // The 3D carousel renders only the centred slot as a spinnable box built from its front scan.
            bool isBox3D;
            // The 3D render is allowed only in Coverflow mode, never in Coverflow2D.
            var bitmap = LoadCoverflowImage(game, allow3D: _viewModel.ViewMode == EvmeRen.Models.Retro.RetroViewMode.Coverflow, out isBox3D);
            bool wantsFlip = _viewModel.ViewMode == EvmeRen.Models.Retro.RetroViewMode.Coverflow && offset == 0;
            // Only the centred slot in 3D mode tries the front scan; without one it falls back to
            // the flat image below.
            var frontBmp = wantsFlip ? LoadBoxFace(game.Media?.BoxFront, BoxFrontDecodeWidth) : null;
            bool usesBoxView = frontBmp != null;
            // Transparent box for real textures (spinnable box included) so shelf depth shows; dark tile otherwise.
            bool hasTexture = isBox3D || usesBoxView;

            var box = new Border
            {
                Width = baseWidth,
                Height = baseHeight,
                Background = hasTexture ? Brushes.Transparent : new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11)),
                BorderBrush = isBulkSelected ? new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53)) : new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)),
                BorderThickness = new Thickness(isBulkSelected ? 3 : hasTexture ? 0 : 1),
                CornerRadius = new CornerRadius(4),
                ClipToBounds = !usesBoxView,  // barrel overhang must show; keep the flat tile inside its box
                Cursor = Cursors.Hand,
                Tag = game
            };

            var border = new Grid();

            // Since && binds tighter than ||, this is hasTexture or (Media present and
            // HasBoxFront). Resolved art can still exist when this is false, and it is then drawn
            // dimmed and inset with the logo placeholder on top.
            bool hasArt = hasTexture || game.Media != null && game.Media.HasBoxFront;
            if (usesBoxView)
            {
                // The centred cover is a spinnable 3D box with front, back and spine scans.
                var flip = new EvmeRen.Controls.Box3DView { Margin = new Thickness(6, 6, 6, 34) };
                flip.SetShape(coverAspect, EvmeRen.Helpers.Retro.RetroBoxDepth.ForGame(game, coverAspect));
                flip.SetTextures(frontBmp!,
                                 LoadBoxFace(game.Media?.BoxBack, BoxBackDecodeWidth),
                                 LoadBoxFace(game.Media?.BoxSpine, 0, BoxSpineDecodeHeight));
                // A game without a saved angle starts at the control's DefaultAngle.
                flip.SetAngle(game.Box3DAngle ?? EvmeRen.Controls.Box3DView.DefaultAngle);
                // The handlers capture this game; the control is rebuilt on each render, so
                // handlers never pile up on a reused control.
                flip.RotationCommitted += (_, angle) => PersistBoxAngle(game, angle);
                flip.Clicked += (_, _) =>
                {
                    if (_viewModel.IsBulkMode)
                    {
                        // The centred cover renders as a Box3DView — its click must still toggle
                        // bulk selection and repaint the carousel's selection borders.
                        game.IsBulkSelected = !game.IsBulkSelected;
                        // A full re-render is the only way the selection borders are repainted.
                        RenderCoverflow();
                    }
                    else _viewModel.SelectedGame = game;
                };
                border.Children.Add(flip);
            }
            else if (bitmap != null)
            {
                var image = new Image
                {
                    Source  = bitmap,
                    Stretch = Stretch.Uniform,
                    Opacity = hasArt ? 1.0 : 0.45,
                    Margin  = hasArt ? new Thickness(0) : new Thickness(14)
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                border.Children.Add(image);
            }

            // No art at all: SS3D-style shelf placeholder — the faint EvmeRen logo.
            if (!hasArt)
            {
                var placeholder = new Image
                {
                    Source = EvmeRenMark,
                    Stretch = Stretch.Uniform,
                    Opacity = 0.32,
                    MaxWidth = 120,
                    MaxHeight = 120,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                RenderOptions.SetBitmapScalingMode(placeholder, BitmapScalingMode.HighQuality);
                border.Children.Add(placeholder);
            }

            var titleBar = new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = new SolidColorBrush(Color.FromArgb(0xDD, 0x00, 0x00, 0x00)),
                Padding = new Thickness(8, 6, 8, 6)
            };
            var titleText = new TextBlock
            {
                Text = game.Title,
                Foreground = Brushes.White,
                FontSize = FontScaleService.Scaled(14),
                FontFamily = new FontFamily("Segoe UI"),
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            titleBar.Child = titleText;
            border.Children.Add(titleBar);

            box.Child = border;

            // The centred cover is enlarged, its neighbours shrink; scale is pivoted at the cover centre.
            double scaleFactor = offset == 0 ? 1.08 : 0.6;
            // Each slot steps 180 × scale from the centre; at scale 1 on a 1200 px canvas a 375 px
            // square cover sits at left 412.5 and its right neighbour at 592.5. The scale pivots
            // at the box centre, so a neighbour's visual centre lands 0.2 × baseHeight below
            // centerY (about 75 px here), while the centred box stays centred.
            double left = centerX - baseWidth / 2 + offset * 180 * scale;
            double top = offset == 0
                ? centerY - baseHeight / 2
                : centerY - (baseHeight * scaleFactor) / 2;

            var group = new TransformGroup();
            group.Children.Add(new ScaleTransform(scaleFactor, scaleFactor, baseWidth / 2, baseHeight / 2));

            Canvas.SetLeft(box, left);
            Canvas.SetTop(box, top);
            // The centre is drawn on top at 10; neighbours drop to 4 at ±1 down to 1 at ±4, so
            // nearer covers overlap farther ones.
            Panel.SetZIndex(box, offset == 0 ? 10 : 5 - Math.Abs(offset));
            // Neighbours are drawn at 0.7 opacity, and hidden games are multiplied by 0.35, giving
            // 0.35 for a hidden centre cover and 0.245 for a hidden neighbour.
            box.Opacity = (offset == 0 ? 1.0 : 0.7) * (game.Hidden ? 0.35 : 1.0);
            box.RenderTransform = group;

            // In bulk mode a click toggles selection and re-renders. Otherwise it selects the game
            // and re-centres only when the game is not already centred, so clicking the centre
            // cover leaves the layout untouched.
            box.MouseLeftButtonDown += (s, e) =>
            {
                if (s is Border b && b.Tag is EvmeRen.Models.Retro.RetroGame g)
                {
                    if (_viewModel.IsBulkMode)
                    {
                        // Coverflow renders via canvas-absolute shelf positioning, not a navigable ListBox — clicks must toggle bulk selection explicitly.
                        g.IsBulkSelected = !g.IsBulkSelected;
                        RenderCoverflow();
                    }
                    else
                    {
                        _viewModel.SelectedGame = g;
                        int newIndex = _viewModel.DisplayedGames.IndexOf(g);
                        if (newIndex >= 0 && newIndex != _coverflowIndex)
                        {
                            _coverflowIndex = newIndex;
                            RenderCoverflow();
                        }
                    }
                }
            };

            // Follows the same bulk and single-game rules as GameItem_RightClick, applied to the
            // canvas boxes.
            box.MouseRightButtonDown += (s, e) =>
            {
                if (s is Border b && b.Tag is EvmeRen.Models.Retro.RetroGame g && _viewModel != null)
                {
                    if (_viewModel.IsBulkMode)
                    {
                        if (!g.IsBulkSelected) g.IsBulkSelected = true;
                        b.ContextMenu = BuildBulkContextMenu();
                    }
                    else
                    {
                        _viewModel.SelectedGame = g;
                        b.ContextMenu = BuildGameContextMenu(g);
                    }
                    b.ContextMenu.IsOpen = true;
                    e.Handled = true;
                }
            };

            CoverflowCanvas.Children.Add(box);
            _coverflowItems.Add(box);
        }
    }

    private void Coverflow_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_viewModel == null || _viewModel.DisplayedGames.Count == 0) return;
        // A negative Delta (wheel down) moves forward; each event moves one slot whatever its
        // magnitude, clamped at both ends. The selection follows the index, and the carousel
        // re-renders even when clamping leaves the index unchanged.
        if (e.Delta < 0)
            _coverflowIndex = Math.Min(_coverflowIndex + 1, _viewModel.DisplayedGames.Count - 1);
        else
            _coverflowIndex = Math.Max(_coverflowIndex - 1, 0);

        _viewModel.SelectedGame = _viewModel.DisplayedGames[_coverflowIndex];
        RenderCoverflow();
    }
}
