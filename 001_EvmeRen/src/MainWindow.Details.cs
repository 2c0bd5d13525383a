/*
 * Supports the game detail panel with file-name sanitising, cached bitmap loading, logo lookup, a
 * ring-wedge geometry builder, the background hero art and logo loader, and the right-click hero
 * menu with its handlers. Hero loading runs on a pool thread after a coalescing delay. It tries a
 * custom background, then the best candidate image, then generated art. The result goes back
 * through the Dispatcher, but only while its cancellation token is live and the same game is still
 * shown. The hero menu opens only for clicks inside the hero reel area of GameDetailPanel and
 * enables each item from the current reel path, reel size and logo state, with shared state held
 * in fields such as _lastDetailPanelGame, _detailHeroCts and _heroReelCurrentPath.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using Microsoft.Win32;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using EvmeRen.Views.Dialogs;
using Microsoft.Toolkit.Uwp.Notifications;

namespace EvmeRen;

public partial class MainWindow
{
    /// <summary>
    /// The game last put into the detail panel; null until one has been shown.
    /// </summary>
    internal GameData? CurrentDetailGame => _lastDetailPanelGame;

    /// <summary>
    /// Splits on every invalid file-name character and rejoins with underscores, so "Foo: Bar?"
    /// becomes "Foo_ Bar_", and each invalid character yields one underscore.
    /// </summary>
    private static string GetSafeGameName(string gameName)
    {
        if (string.IsNullOrEmpty(gameName))
            return string.Empty;
        char[] invalidChars = Path.GetInvalidFileNameChars();
        return string.Join("_", gameName.Split(invalidChars));
    }

    /// <summary>
    /// A missing file returns null without touching the cache. The cache key holds both path and
    /// decode width, so one file decoded at two widths is cached twice.
    /// </summary>
    private static BitmapImage? TryLoadBitmap(string path, int decodePixelWidth = 0)
    {
        if (!File.Exists(path)) return null;
        string key = $"detail_{path}_{decodePixelWidth}";
        return ImageCacheService.GetOrLoad(key,
            () => GatedBitmap.FromUri(path, decodePixelWidth),
            decodePixelWidth);
    }

    /// <summary>
    /// Checks logo.png, logo.jpg and logo.webp in that order and returns the first that exists.
    /// </summary>
    private static string? ResolveLogoImagePath(string gameImgDir)
    {
        if (string.IsNullOrEmpty(gameImgDir)) return null;
        foreach (var ext in new[] { ".png", ".jpg", ".webp" })
        {
            var p = System.IO.Path.Combine(gameImgDir, "logo" + ext);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// Visible only for a status equal to INSTALLED ignoring case; null or any other status
    /// collapses the button.
    /// </summary>
    public static Visibility SetPlayButton(string status)
    {
        return status?.Equals("INSTALLED", StringComparison.OrdinalIgnoreCase) == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    #region Detail Panel

    #region Detail Panel Resource Management

    /// <summary>
    /// Releases the hero image by clearing the view-model source, and only when the DetailGameArt
    /// control exists.
    /// </summary>
    private void DisposeDetailPanelImages()
    {
        if (DetailGameArt is not null)
        {
            ViewModel.DetailGameArtSource = null;
        }
    }

    #endregion

    #region Third Detail Panel

    private void LoadThirdDetailGameThumbnails(GameData game)
    {
    }

    public async Task FetchGogPlayerSummaryAsync(string accessToken, string userId)
    {
    }

    public async Task FetchSteamGameDetailsAsync(int appId, GameData gameData)
    {
    }

    private void ClearPieSegments()
    {
        if (ThirdDetailPieChart is not null)
            ThirdDetailPieChart.Data = null;
    }

    #endregion

    /// <summary>
    /// Builds an SVG-style arc (donut wedge) path from <paramref name="startDeg"/> to <paramref name="endDeg"/>
    /// as a pie geometry.
    /// </summary>
    private static System.Windows.Media.Geometry BuildArcSegment(double cx, double cy, double outerR, double innerR,
        double startDeg, double endDeg)
    {
        // Convert degrees to radians.
        double startRad = startDeg * Math.PI / 180.0;
        double endRad = endDeg * Math.PI / 180.0;
        // ArcSegment needs this flag to choose the longer of the two possible arcs; a sweep from 0
        // to 270 degrees gives true.
        bool largeArc = (endDeg - startDeg) > 180.0;

        // Y subtracts the sine because screen Y grows downward, so angles run counterclockwise as
        // in ordinary maths; p0 and p1 lie on the outer ring, p2 and p3 on the inner ring.
        Point p0 = new(cx + outerR * Math.Cos(startRad), cy - outerR * Math.Sin(startRad));
        Point p1 = new(cx + outerR * Math.Cos(endRad), cy - outerR * Math.Sin(endRad));
        Point p2 = new(cx + innerR * Math.Cos(endRad), cy - innerR * Math.Sin(endRad));
        Point p3 = new(cx + innerR * Math.Cos(startRad), cy - innerR * Math.Sin(startRad));

        var figure = new PathFigure { StartPoint = p0, IsClosed = true };
        // Outer arc from start to end, a line inward, the inner arc back the other way, and
        // closing returns to p0; with innerR 0 the inner arc shrinks to the centre and the shape
        // is a plain pie slice.
        figure.Segments.Add(new ArcSegment(p1, new Size(outerR, outerR), 0, largeArc, SweepDirection.Counterclockwise, true));
        figure.Segments.Add(new LineSegment(p2, true));
        figure.Segments.Add(new ArcSegment(p3, new Size(innerR, innerR), 0, largeArc, SweepDirection.Clockwise, true));

        var geom = new PathGeometry();
        geom.Figures.Add(figure);
        return geom;
    }

    /// <summary>
    /// Runs the background-art + logo loading for <paramref name="game"/>. Schedules the actual load after a small
    /// delay and cancels any load still pending for a previous selection before applying the result, so scrolling
    /// through the list doesn't pile up competing image loads. A no-op if the selection has changed by the time the
    /// load finishes.
    /// </summary>
    private void BeginLoadDetailHeroAndLogo(GameData game, string gameImgDir)
    {
        if (game is null) return;

        // Cancels any pending load before replacing the field, so only the newest load's token
        // stays live and every earlier task stops at its next token check.
        try { _detailHeroCts?.Cancel(); } catch { }
        var cts = new CancellationTokenSource();
        _detailHeroCts = cts;
        var token = cts.Token;

        _ = Task.Run(async () =>
        {
            // A newer selection cancels the delay, which throws, and this load ends before reading
            // any image.
            try { await Task.Delay(DetailHeroCoalesceMs, token).ConfigureAwait(false); }
            catch { return; }
            if (token.IsCancellationRequested) return;

            BitmapImage? hero = null;
            bool everyCandidateBlank = false;
            bool needGenerated = false;
            string? heroPath = null;
            try
            {
                // The custom background is tried first; candidate selection runs only when it
                // yields nothing.
                hero = TryLoadCustomBackground(game, out heroPath);
            }
            catch { hero = null; heroPath = null; }
            if (token.IsCancellationRequested) return;
            if (hero is null)
            {
                try
                {
                    hero = SelectBestHeroImage(game, gameImgDir, out bool allBlank, out heroPath, token);
                    everyCandidateBlank = allBlank;
                }
                catch { hero = null; heroPath = null; }
                if (token.IsCancellationRequested) return;
                // Generated art is requested only when neither source gave a bitmap; the all-blank
                // flag travels with it to pick the generation route.
                if (hero is null) needGenerated = true;
            }

            BitmapImage? logo = null;
            try
            {
                string? logoPath = ResolveLogoImagePath(gameImgDir);
                // Logos are decoded at 512 pixels wide.
                logo = logoPath is not null ? TryLoadBitmap(logoPath, 512) : null;
            }
            catch { logo = null; }
            if (token.IsCancellationRequested) return;

            var heroResult = hero;
            string? heroPathResult = heroPath;
            var logoResult = logo;
            bool needGen = needGenerated;
            bool everyBlank = everyCandidateBlank;

            try
            {
                // Marshalled with BeginInvoke because the view model and controls belong to the UI
                // thread while this code runs on a pool thread.
                Dispatcher.BeginInvoke(() =>
                {
                    if (token.IsCancellationRequested) return;
                    // The token and game-identity checks are repeated here because the selection
                    // can change between queuing and running.
                    if (!ReferenceEquals(_lastDetailPanelGame, game)) return;

                    if (heroResult is not null)
                    {
                        ViewModel.DetailGameArtSource = heroResult;
                        ViewModel.IsDetailGameArtVisible = true;
                        ViewModel.IsDetailGameArtFallbackVisible = false;
                    }
                    else if (needGen)
                    {
                        // Generation happens on the UI thread.
                        ApplyGeneratedHeroOnUiThread(game, everyBlank);
                    }
                    else
                    {
                        ViewModel.DetailGameArtSource = null;
                        ViewModel.IsDetailGameArtVisible = false;
                        ViewModel.IsDetailGameArtFallbackVisible = true;
                    }

                    if (DetailTransparentLogo is not null)
                    {
                        DetailTransparentLogo.Source = logoResult;
                        ViewModel.IsDetailLogoVisible = logoResult is not null;
                    }

                    ApplyDetailLogoVisibility(game);
                    // The reel path is recorded only for a loaded hero; generated art and the
                    // fallback pass null.
                    SetHeroReelCurrentPath(game, heroResult is not null ? heroPathResult : null);
                });
            }
            catch { }
        });
    }

    /// <summary>
    /// When every candidate was blank it renders a bitmap directly; otherwise, or if rendering
    /// fails, it calls EnsureRequiredArt and loads game.BackgroundImagePath, resolving a relative
    /// path against the app base directory and skipping blank images. The game list is saved only
    /// when that route yields an image, and with no image the fallback is shown.
    /// </summary>
    private void ApplyGeneratedHeroOnUiThread(GameData game, bool everyCandidateBlank)
    {
        BitmapImage? gen = null;
        if (everyCandidateBlank)
        {
            try { gen = EvmeRen.Services.Platform.GeneratedGameArtService.RenderHeroBitmap(game); }
            catch { gen = null; }
        }

        if (gen is null)
        {
            try
            {
                EvmeRen.Services.Platform.GeneratedGameArtService.EnsureRequiredArt(game);
                string? bgPath = game.BackgroundImagePath;
                if (!string.IsNullOrWhiteSpace(bgPath))
                {
                    string bg = Path.IsPathRooted(bgPath)
                        ? bgPath
                        : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, bgPath);
                    if (!EvmeRen.Helpers.Imaging.ImageBlankDetector.IsBlank(bg))
                        gen = TryLoadBitmap(bg, HeroReelDecodeWidth);
                }
                if (gen is not null)
                    _ = SaveGamesAsync();
            }
            catch { gen = null; }
        }

        if (gen is not null)
        {
            ViewModel.DetailGameArtSource = gen;
            ViewModel.IsDetailGameArtVisible = true;
            ViewModel.IsDetailGameArtFallbackVisible = false;
        }
        else
        {
            ViewModel.DetailGameArtSource = null;
            ViewModel.IsDetailGameArtVisible = false;
            ViewModel.IsDetailGameArtFallbackVisible = true;
        }
    }

    #endregion

    #region Detail Panel Hero Menu

    private void GameDetailPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Returns without handling when another element owns the menu being opened, so nested
        // context menus still open.
        if (!OwnsOpeningContextMenu(e.Source, GameDetailPanel)) return;

        var game = _lastDetailPanelGame;
        if (game is null)
        {
            e.Handled = true;
            return;
        }

        Point mousePos;
        try { mousePos = Mouse.GetPosition(GameDetailPanel); }
        catch { e.Handled = true; return; }

        // A hero height of 1 or less means the reel cell has no usable size, so the menu is
        // suppressed.
        double heroH = HeroReelCellHeight();
        if (heroH <= 1 || mousePos.Y < 0 || mousePos.Y > heroH)
        {
            e.Handled = true;
            return;
        }

        if (mousePos.X < 0 || mousePos.X > GameDetailPanel!.ActualWidth)
        {
            e.Handled = true;
            return;
        }

        // The menu is allowed only with a game shown and the pointer inside the hero cell's height
        // and the panel's width.
        RefreshDetailHeroMenu(game);
    }

    /// <summary>
    /// Climbs from the clicked element to the nearest element that has a ContextMenu and returns
    /// true only if that element is the owner; visual-parent lookup failures fall back to the
    /// logical parent.
    /// </summary>
    private static bool OwnsOpeningContextMenu(object? clicked, FrameworkElement? owner)
    {
        if (owner is null) return false;
        var current = clicked as DependencyObject;
        while (current is not null)
        {
            if (current is FrameworkElement fe && fe.ContextMenu is not null)
                return fe == owner;
            DependencyObject? parent = null;
            try
            {
                if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                    parent = VisualTreeHelper.GetParent(current);
            }
            catch { parent = null; }
            parent ??= LogicalTreeHelper.GetParent(current);
            current = parent;
        }
        return false;
    }

    private void RefreshDetailHeroMenu(GameData game)
    {
        try
        {
            string? path = _heroReelCurrentPath;
            bool hasFile = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
            // Cycling needs more than one reel path and a valid index; file actions below need the
            // current path to exist on disk.
            bool cycleable = _heroReelPaths.Count > 1 && _heroReelIndex >= 0;
            bool hasLogo = DetailTransparentLogo?.Source is not null;

            if (DetailHeroMenuShowLogo is not null)
            {
                bool hidden = game.HideDetailLogo;
                // Enabled when a logo is loaded or the logo is hidden, so a hidden logo can still
                // be shown again.
                SetDetailHeroMenuItem(DetailHeroMenuShowLogo, "👁",
                    hidden ? "SHOW GAME LOGO" : "HIDE GAME LOGO",
                    hasLogo || game.HideDetailLogo);
            }
            SetDetailHeroMenuItem(DetailHeroMenuNextImage, "⬇", "NEXT IMAGE", cycleable);
            SetDetailHeroMenuItem(DetailHeroMenuPrevImage, "⬆", "PREVIOUS IMAGE", cycleable);
            SetDetailHeroMenuItem(DetailHeroMenuSetRowImage, "🖼", "SET AS ROW IMAGE", hasFile);
            SetDetailHeroMenuItem(DetailHeroMenuSetLogoImage, "🏷", "SET AS LOGO IMAGE", hasFile);
            SetDetailHeroMenuItem(DetailHeroMenuAddImage, "➕", "ADD CUSTOM IMAGE", true);
            SetDetailHeroMenuItem(DetailHeroMenuHideImage, "🚫", "HIDE THIS IMAGE", hasFile);
            // Enabled only when the game has a custom background set.
            SetDetailHeroMenuItem(DetailHeroMenuAutoArtwork, "🔄", "USE AUTOMATIC ARTWORK",
                game.HasCustomBackgroundImage || !string.IsNullOrWhiteSpace(game.CustomBackgroundImagePath));
            SetDetailHeroMenuItem(DetailHeroMenuOpenFolder, "📁", "OPEN IMAGES FOLDER", true);
            RefreshDetailSectionMenuItems(game);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("RefreshDetailHeroMenu (suppressed): " + ex.Message);
        }
    }

    private static void SetDetailHeroMenuItem(MenuItem item, string glyph, string englishText, bool enabled)
    {
        if (item is null) return;
        // The header is the glyph, two spaces and the localized text; a null item is ignored.
        item.Header = glyph + "  " + EvmeRen.Helpers.Localization.LocalizationManager.Tr(englishText);
        item.IsEnabled = enabled;
    }

    internal void ApplyDetailLogoVisibility(GameData? game)
    {
        if (DetailTransparentLogo is null) return;
        // A null game counts as visible, while IsDetailLogoVisible also requires a loaded logo
        // Source.
        bool visible = game is null || !game.HideDetailLogo;
        DetailTransparentLogo.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (ViewModel is not null) ViewModel.IsDetailLogoVisible = visible && DetailTransparentLogo.Source is not null;
    }

    #endregion

    private void DetailHeroMenuShowLogo_Click(object sender, RoutedEventArgs e)
    {
        var game = _lastDetailPanelGame;
        if (game is null) return;
        // Flips the flag, applies it at once and saves the game list without awaiting.
        game.HideDetailLogo = !game.HideDetailLogo;
        ApplyDetailLogoVisibility(game);
        _ = SaveGamesAsync();
    }

    private void DetailHeroMenuNextImage_Click(object sender, RoutedEventArgs e) => StepHeroReel(+1);

    private void DetailHeroMenuPrevImage_Click(object sender, RoutedEventArgs e) => StepHeroReel(-1);

    private void DetailHeroMenuSetRowImage_Click(object sender, RoutedEventArgs e)
    {
        var game = _lastDetailPanelGame;
        string? path = _heroReelCurrentPath;
        if (game is null || string.IsNullOrWhiteSpace(path)) return;
        // Uses the image currently shown in the hero reel; does nothing without a game or path.
        _ = ApplyRowImageAsync(game, path);
    }

    private void DetailHeroMenuSetLogoImage_Click(object sender, RoutedEventArgs e)
    {
        var game = _lastDetailPanelGame;
        string? path = _heroReelCurrentPath;
        if (game is null || string.IsNullOrWhiteSpace(path)) return;
        _ = ApplyLogoImageAsync(game, path);
    }

    /// <summary>
    /// async void event handler, so exceptions are caught here; the background is set only when an
    /// image path came back.
    /// </summary>
    private async void DetailHeroMenuAddImage_Click(object sender, RoutedEventArgs e)
    {
        var game = _lastDetailPanelGame;
        if (game is null) return;
        try
        {
            string? addedPath = await AddCustomImageAsync(game);
            if (string.IsNullOrWhiteSpace(addedPath)) return;
            await TrySetBackgroundImageAsync(game, addedPath);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("DetailHeroMenuAddImage (suppressed): " + ex.Message);
        }
    }

    private async void DetailHeroMenuHideImage_Click(object sender, RoutedEventArgs e)
    {
        var game = _lastDetailPanelGame;
        string? path = _heroReelCurrentPath;
        if (game is null || string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // The detail images are repopulated after the prompt whatever the user chose.
            await PromptDeleteImageAsync(game, path);
            PopulateDetailImages(game);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("DetailHeroMenuHideImage (suppressed): " + ex.Message);
        }
    }
}
