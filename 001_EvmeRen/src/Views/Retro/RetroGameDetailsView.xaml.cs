/*
 * Shows a single retro game in an animated overlay panel and routes the user's actions back to its
 * view model, the main window and the host through events. Open builds the view model lazily,
 * loads the game, copies its values into the named XAML elements with PopulateUI, then fades the
 * overlay in; Close saves any pending notes, releases video and fullscreen media, fades out and
 * raises CloseRequested. A RetroAchievements summary loads in the background, and a version
 * counter lets a newer load discard the results of an older one. After a language switch, the
 * cached view-model values and achievement counts are painted again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Controls.Retro;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels.Retro;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;

namespace EvmeRen.Views.Retro
{
    public partial class RetroGameDetailsView : UserControl
    {
        /// <summary>
        /// Created on the first Open and reused after that; it stays null when any required service
        /// is missing, which is why every handler checks it before use.
        /// </summary>
        private RetroGameDetailsViewModel? _viewModel;

        // Cached RA summary for language-change repaint.
        private int _lastRaEarned;
        /// <summary>
        /// -1 means no achievement summary is cached, so RepaintRaProgressText does nothing; it is
        /// reset to -1 whenever the panel is hidden for lack of a link.
        /// </summary>
        private int _lastRaTotal = -1;

        // Incremented on every achievements load so a superseded load drops its late results.
        private int _raLoadVersion;

        /// <summary>
        /// Raised at the end of Close, after the fade-out has started but before it finishes.
        /// </summary>
        public event EventHandler? CloseRequested;
        /// <summary>
        /// Carries the game shown in the panel so the host can open its editor; raised only when a
        /// game is loaded.
        /// </summary>
        public event EventHandler<RetroGame>? EditRequested;
        public event EventHandler<RetroGame>? MediaManagerRequested;
        /// <summary>
        /// Raised by Remove_Click only after the view model reports that the game was removed.
        /// </summary>
        public event EventHandler? GameRemoved;

        public RetroGameDetailsView()
        {
            // Must run before the language callback is registered, because that callback touches
            // named elements created here.
            InitializeComponent();

            // Runtime language switch: repaint translated strings and the metadata text
            // so the panel never stays half old / half new.
            Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, () =>
            {
                // A hidden panel or an empty view model is skipped; the next Open fills every
                // field through PopulateUI anyway.
                if (_viewModel?.Game != null && OverlayRoot.Visibility == Visibility.Visible)
                    RepaintDetailPanelText();
            });
        }

        /// <summary>
        /// Repaints the panel's text after a runtime language switch, from the cached model data.
        /// </summary>
        private void RepaintDetailPanelText()
        {
            // Only text is rewritten here: images, stars, favorite state, tags, notes and element
            // visibility keep what PopulateUI set.
            if (_viewModel == null) return;

            // Title: only the text-title fallback (a clear logo stays).
            if (!_viewModel.HasClearLogo) TitleText.Text = _viewModel.Title;

            ConsoleBadgeText.Text = _viewModel.ConsoleBadge;
            RegionText.Text = _viewModel.Region;
            DevText.Text = _viewModel.Developer;
            PubText.Text = _viewModel.Publisher;
            ReleaseDateText.Text = _viewModel.ReleaseDate;
            EsrbText.Text = _viewModel.EsrbRating;
            GenresText.Text = _viewModel.Genres;
            MaxPlayersText.Text = _viewModel.MaxPlayers;
            FileFormatText.Text = _viewModel.FileFormat;
            FileSizeText.Text = _viewModel.FileSize;
            CommunityRatingText.Text = _viewModel.CommunityRating;
            PlayCountText.Text = _viewModel.PlayCount.ToString();
            PlaytimeText.Text = _viewModel.TotalPlaytime;
            LastPlayedText.Text = _viewModel.LastPlayed;

            // A game without a description keeps the collapsed header and text from PopulateUI, so
            // only the text of a visible description is replaced.
            if (_viewModel.HasDescription) DescriptionText.Text = _viewModel.Description;

            UpdateBacklogButtonLabel(_viewModel.Game);
            RepaintRaProgressText();
        }

        /// <summary>
        /// Repaint ONLY the "x/y achievements" text from cached values.
        /// </summary>
        private void RepaintRaProgressText()
        {
            // Example: with 12 earned of 40 cached and the panel visible, the translated format
            // string gives "12/40 achievements". Percent and bar width do not depend on the
            // language, so they are left alone.
            if (_lastRaTotal < 0 || RaAchievementsPanel.Visibility != Visibility.Visible) return;
            RaProgressText.Text = string.Format(
                LocalizationManager.Tr("{0}/{1} achievements"),
                _lastRaEarned, _lastRaTotal);
        }

        /// <summary>
        /// Order matters: the game is loaded into the view model before PopulateUI reads it, and
        /// the overlay is shown only after its content is filled.
        /// </summary>
        public void Open(RetroGame game)
        {
            if (_viewModel == null)
            {
                // All four services must resolve; if one is missing, Open returns silently and the
                // next Open tries again.
                var library = App.Services.GetService<IRomLibraryService>();
                var art = App.Services.GetService<IConsoleArtResolver>();
                var launch = App.Services.GetService<IRetroLaunchService>();
                var catalog = App.Services.GetService<RetroPlatformCatalog>();
                if (library != null && art != null && launch != null && catalog != null)
                    _viewModel = new RetroGameDetailsViewModel(library, art, launch, catalog);
            }

            if (_viewModel == null) return;

            // Every later read of _viewModel properties in this view reflects the game passed
            // here.
            _viewModel.LoadGame(game);

            PopulateUI();
            UpdateBacklogButtonLabel(game);
            ShowOverlay();
            // Keyboard focus on the control lets Details_KeyDown receive Esc without the user
            // clicking first.
            Focus();
        }

        /// <summary>
        /// Runs as async void, so any failure is caught and logged here instead of escaping to the
        /// dispatcher.
        /// </summary>
        public async void Close()
        {
            try
            {
                // Flush any pending notes save before tearing down
                if (_viewModel != null)
                {
                    // Awaited first so notes typed just before closing are saved before the panel
                    // is torn down.
                    await _viewModel.FlushPendingNotesAsync();
                }

                // Stop the video preview deterministically BEFORE hiding the
                // panel, so decode/audio resources are released on the UI thread.
                VideoPlayer.StopAndRelease();
                // Both fullscreen views are closed even if they were never opened;
                // CloseVideoFullscreen tolerates an empty player.
                GalleryViewer.CloseFullscreen();
                CloseVideoFullscreen();

                HideOverlay();
                // The host is told right after the fade starts, without waiting for the overlay to
                // collapse.
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("RetroGameDetailsView.Close (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Fills every element from the view model. It runs on each Open, so every field is written
        /// on both branches to overwrite values left by the previous game.
        /// </summary>
        private void PopulateUI()
        {
            if (_viewModel == null) return;

            // Load Fanart
            LoadImage(FanartImage, _viewModel.FanartPath, 1280);

            // Load Box Art
            LoadImage(BoxArtImage, _viewModel.BoxArtPath, 400);

            // Load or show text title
            if (_viewModel.HasClearLogo)
            {
                LoadImage(ClearLogoImage, _viewModel.ClearLogoPath, 512);
                ClearLogoImage.Visibility = Visibility.Visible;
                TitleText.Visibility = Visibility.Collapsed;
            }
            else
            {
                ClearLogoImage.Visibility = Visibility.Collapsed;
                TitleText.Text = _viewModel.Title;
                TitleText.Visibility = Visibility.Visible;
            }

            ConsoleBadgeText.Text = _viewModel.ConsoleBadge;
            RegionText.Text = _viewModel.Region;
            // Stars show the saved personal rating; clicks later update both the view model and
            // the stars through RatingStar_Click.
            UpdateRatingStars(_viewModel.PersonalRating);
            FavoriteToggle.IsChecked = _viewModel.IsFavorite;
            // Re-create the editor's collection from the view-model's tags.
            TagsEditor.Tags = new System.Collections.ObjectModel.ObservableCollection<string>(_viewModel.Tags);

            DevText.Text = _viewModel.Developer;
            PubText.Text = _viewModel.Publisher;
            ReleaseDateText.Text = _viewModel.ReleaseDate;
            EsrbText.Text = _viewModel.EsrbRating;
            GenresText.Text = _viewModel.Genres;
            MaxPlayersText.Text = _viewModel.MaxPlayers;

            FileFormatText.Text = _viewModel.FileFormat;
            FileSizeText.Text = _viewModel.FileSize;
            CommunityRatingText.Text = _viewModel.CommunityRating;

            PlayCountText.Text = _viewModel.PlayCount.ToString();
            PlaytimeText.Text = _viewModel.TotalPlaytime;
            LastPlayedText.Text = _viewModel.LastPlayed;

            // Setting the text raises Notes_TextChanged, which writes the same text back to the
            // view model; a null note shows as an empty box.
            NotesBox.Text = _viewModel.Notes ?? "";

            if (_viewModel.HasDescription)
            {
                DescriptionText.Text = _viewModel.Description;
                DescriptionHeader.Visibility = Visibility.Visible;
                DescriptionText.Visibility = Visibility.Visible;
            }
            else
            {
                DescriptionHeader.Visibility = Visibility.Collapsed;
                DescriptionText.Visibility = Visibility.Collapsed;
            }

            // The player receives the video path and a still image to fall back on; it plays
            // nothing itself until asked.
            VideoPlayer.VideoPath = _viewModel.VideoSnapPath;
            VideoPlayer.FallbackImagePath = _viewModel.FallbackSnapPath;

            GalleryViewer.SetMedia(_viewModel.MediaSet);

            // Show Locate button if broken
            LocateButton.Visibility = _viewModel.IsBroken ? Visibility.Visible : Visibility.Collapsed;

            // Load RetroAchievements summary for the panel (hidden if not a linked game).
            _ = LoadRaAchievementsAsync(_viewModel.Game);
        }

        /// <summary>
        /// Stars 1 to rating are checked and the rest cleared: rating 3 checks Star1 to Star3 and
        /// clears Star4 and Star5; 0 clears all, and anything above 5 checks all five.
        /// </summary>
        private void UpdateRatingStars(int rating)
        {
            Star1.IsChecked = rating >= 1;
            Star2.IsChecked = rating >= 2;
            Star3.IsChecked = rating >= 3;
            Star4.IsChecked = rating >= 4;
            Star5.IsChecked = rating >= 5;
        }

        /// <summary>
        /// An empty path, a missing file or any load error leaves the control with no image instead
        /// of throwing, so a bad media file never breaks PopulateUI. A decodePixelWidth of 0 is
        /// passed on unchanged.
        /// </summary>
        private void LoadImage(Image imageControl, string? path, int decodePixelWidth = 0)
        {
            if (string.IsNullOrEmpty(path))
            {
                imageControl.Source = null;
                return;
            }

            try
            {
                // Pack URIs (e.g. a placeholder resource) bypass file-existence checks.
                if (path.StartsWith("pack://"))
                {
                    // Pack resources live inside the assembly, so File.Exists would report them
                    // missing; they are loaded directly.
                    imageControl.Source = GatedBitmap.FromUri(path, decodePixelWidth);
                    return;
                }

                if (!File.Exists(path))
                {
                    imageControl.Source = null;
                    return;
                }

                imageControl.Source = GatedBitmap.FromUri(path, decodePixelWidth);
            }
            catch
            {
                imageControl.Source = null;
            }
        }

        private void ShowOverlay()
        {
            // Opacity and offset are set before the animations start so the first frame is already
            // transparent and 8 pixels lower, then both ease to their final values over 200 ms.
            OverlayRoot.Visibility = Visibility.Visible;
            OverlayRoot.Opacity = 0;
            PanelTranslate.Y = 8;

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var slideUp = new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // BeginAnimation replaces the fade-out held by HideOverlay, which would otherwise keep
            // the opacity at 0.
            OverlayRoot.BeginAnimation(OpacityProperty, fadeIn);
            PanelTranslate.BeginAnimation(TranslateTransform.YProperty, slideUp);
        }

        private void HideOverlay()
        {
            // The 150 ms fade holds its end value; the overlay is collapsed only once it
            // completes, so the fade remains visible and hit-testing stops afterwards.
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
            fadeOut.Completed += (s, e) => OverlayRoot.Visibility = Visibility.Collapsed;
            OverlayRoot.BeginAnimation(OpacityProperty, fadeOut);
        }

        // -------------------------
        // Event Handlers
        // -------------------------

        private void Details_KeyDown(object sender, KeyEventArgs e)
        {
            // Esc closes the fullscreen video first; only when it is not showing does Esc
            // close the whole details overlay. Esc is marked handled in both cases.
            if (e.Key == Key.Escape)
            {
                // Esc first closes the fullscreen video, and a second Esc closes the whole
                // overlay.
                if (VideoFullscreenOverlay.Visibility == Visibility.Visible)
                {
                    CloseVideoFullscreen();
                    e.Handled = true;
                }
                else
                {
                    Close();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// A click on the scrim around the panel closes the overlay.
        /// </summary>
        private void Scrim_Click(object sender, MouseButtonEventArgs e) => Close();

        /// <summary>
        /// Marked handled so a mouse-down inside the panel stops bubbling to ancestor handlers.
        /// </summary>
        private void Panel_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void VideoPlayer_FullscreenRequested(object? sender, EventArgs e)
        {
            // Only an existing file can go fullscreen; a missing or empty path makes the request
            // do nothing.
            var path = VideoPlayer.VideoPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

            try
            {
                // Fully release the inline preview before the fullscreen player starts.
                VideoPlayer.StopAndRelease();

                FullscreenVideo.Source = new Uri(path, UriKind.Absolute);
                // Fullscreen playback always starts at volume 0.6.
                FullscreenVideo.Volume = 0.6;
                VideoFullscreenOverlay.Visibility = Visibility.Visible;
                FullscreenVideo.Play();
                // Keyboard focus so Esc lands on the fullscreen video.
                FullscreenVideo.Focus();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"VideoPlayer_FullscreenRequested (suppressed): {ex.Message}");
            }
        }

        private void VideoFullscreen_Click(object? sender, MouseButtonEventArgs e) => CloseVideoFullscreen();

        /// <summary>
        /// Restarting from zero makes the fullscreen video loop until it is closed.
        /// </summary>
        private void FullscreenVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            FullscreenVideo.Position = TimeSpan.Zero;
            FullscreenVideo.Play();
        }

        /// <summary>
        /// Stop, then Close to release the media, then clear Source, so nothing stays open once the
        /// overlay is collapsed. Failures are logged and suppressed because Close calls this
        /// unconditionally.
        /// </summary>
        private void CloseVideoFullscreen()
        {
            try
            {
                FullscreenVideo.Stop();
                FullscreenVideo.Close();
                FullscreenVideo.Source = null;
                VideoFullscreenOverlay.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"CloseVideoFullscreen (suppressed): {ex.Message}");
            }
        }

        private void RatingStar_Click(object sender, RoutedEventArgs e)
        {
            // The star's Tag holds its number as a string, for example "4" sets rating 4; a
            // missing or non-numeric Tag is ignored.
            if (sender is ToggleButton tb && tb.Tag is string tag && int.TryParse(tag, out int rating))
            {
                if (_viewModel != null)
                {
                    _viewModel.PersonalRating = rating;
                    UpdateRatingStars(rating);
                }
            }
        }

        private void Favorite_Click(object sender, RoutedEventArgs e)
        {
            // Only the view model's favorite state is toggled; the checkbox keeps its own click
            // state.
            _viewModel?.ToggleFavoriteAsync();
        }

        /// <summary>
        /// The view model's tag list is replaced with the editor's full list in the editor's order,
        /// then the update is saved.
        /// </summary>
        private void Tags_Changed(object sender, System.EventArgs e)
        {
            if (_viewModel != null && TagsEditor.Tags != null)
            {
                _viewModel.Tags.Clear();
                foreach (var tag in TagsEditor.Tags)
                {
                    _viewModel.Tags.Add(tag);
                }
                _viewModel.UpdateTagsAsync();
            }
        }

        private void Notes_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_viewModel != null)
            {
                // Assigned on every keystroke; saving is left to the view model, and Close flushes
                // anything still pending.
                _viewModel.Notes = NotesBox.Text;
            }
        }

        /// <summary>
        /// A failed launch is logged and reported to the user through the main window's
        /// notification text.
        /// </summary>
        private async void Play_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_viewModel != null)
                    await _viewModel.PlayAsync();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"RetroGameDetailsView.Play_Click (suppressed): {ex.Message}");
                // The notification is wrapped in its own try so a failure while reporting the
                // error cannot escape this async void handler.
                try { (Application.Current?.MainWindow as MainWindow)?.ShowNotificationText(LocalizationManager.Tr("Couldn't launch the game.")); } catch { /* visible-failure path must never crash */ }
            }
        }

        /// <summary>
        /// Same as Play_Click, but launches through the view model's PlayWithAsync.
        /// </summary>
        private async void PlayWith_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_viewModel != null)
                    await _viewModel.PlayWithAsync();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"RetroGameDetailsView.PlayWith_Click (suppressed): {ex.Message}");
                try { (Application.Current?.MainWindow as MainWindow)?.ShowNotificationText(LocalizationManager.Tr("Couldn't launch the game.")); } catch { /* visible-failure path must never crash */ }
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel?.Game != null)
            {
                EditRequested?.Invoke(this, _viewModel.Game);
            }
        }

        private async void Backlog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var rom = _viewModel?.Game;
                // Needs both a loaded game and the main window, which owns the backlog; without
                // either, the click does nothing.
                if (rom == null) return;
                var mw = Application.Current?.MainWindow as MainWindow;
                if (mw == null) return;

                // Toggle semantics: a game already in the backlog is removed, otherwise it is added.
                if (mw.IsRetroInBacklog(rom))
                    await mw.RemoveRetroGameFromBacklogAsync(rom);
                else
                    await mw.AddRetroGameToBacklogAsync(rom);
                // The label is read back from the main window after the change, so it shows the
                // actual backlog state.
                UpdateBacklogButtonLabel(rom);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"RetroDetails.Backlog_Click (suppressed): {ex.Message}");
            }
        }

        private void Share_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _viewModel?.ShareCommand.Execute(null);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"RetroGameDetailsView.Share_Click (suppressed): {ex.Message}"); }
        }

        private async void MarkComplete_Click(object sender, RoutedEventArgs e)
        {
            // Retro games complete via the shared completion confirm dialog; dismissing it marks nothing.
            try
            {
                var rom = _viewModel?.Game;
                if (rom == null || _viewModel == null) return;

                // A completion record is prefilled from the retro game and passed with the game
                // itself to the shared completion dialog; no proof image is supplied.
                var seeded = LibraryGameToCompletedMapper.FromRetroGame(rom);
                var result = await CompletionFlowHelper.RunMarkCompleteFlowAsync(
                    seeded,
                    Window.GetWindow(this),
                    proofPath: null,
                    retroSourceGame: rom);
                if (result == null) return; // dialog dismissed → nothing marked

                // Only after the dialog confirms is the game marked complete, at 100.
                await _viewModel.SetCompletionAsync(true, 100);

                var mw = Application.Current?.MainWindow as MainWindow;
                // The main window is informed by game id, and the backlog label is read again
                // afterwards.
                if (mw != null) await mw.OnRetroGameCompletedAsync(rom.Id);
                UpdateBacklogButtonLabel(rom);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"RetroDetails.MarkComplete_Click (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Backlog label, re-evaluated from the main window's backlog state on every repaint.
        /// </summary>
        private void UpdateBacklogButtonLabel(RetroGame? rom)
        {
            // BacklogButton can still be null if this runs before the XAML is loaded, so it is
            // checked first; any error leaves the label unchanged.
            try
            {
                if (BacklogButton == null) return;
                var mw = Application.Current?.MainWindow as MainWindow;
                var inBacklog = rom != null && mw != null && mw.IsRetroInBacklog(rom);
                // The add label also shows the credit fee from ActionFeeService.AddToBacklog, for
                // example "➕ ADD TO BACKLOG · 25 CR" when that fee is 25.
                BacklogButton.Content = inBacklog
                    ? $"➖ {LocalizationManager.Tr("REMOVE FROM BACKLOG")}"
                    : $"➕ {LocalizationManager.Tr("ADD TO BACKLOG")}  ·  {Services.Economy.ActionFeeService.AddToBacklog} CR";
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Rescraping goes through the view model; failures are only logged.
        /// </summary>
        private async void Rescrape_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_viewModel != null)
                    await _viewModel.RescrapeMediaAsync();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"Rescrape_Click (suppressed): {ex.Message}");
            }
        }

        private void MediaManager_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel?.Game != null)
            {
                // The host opens the media manager for the game currently shown.
                MediaManagerRequested?.Invoke(this, _viewModel.Game);
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.OpenRomFolder();
        }

        private async void Locate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_viewModel != null)
                {
                    // The Locate button is hidden only when the view model reports the ROM was
                    // found; a cancelled or failed locate leaves it visible.
                    var located = await _viewModel.LocateRomAsync();
                    if (located)
                    {
                        LocateButton.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"Locate_Click (suppressed): {ex.Message}");
            }
        }

        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_viewModel != null)
                {
                    // On success the panel closes, then GameRemoved is raised. Close returns void
                    // and is not awaited, so the event can fire before the panel has finished
                    // hiding.
                    var removed = await _viewModel.RemoveGameAsync();
                    if (removed)
                    {
                        Close();
                        GameRemoved?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"Remove_Click (suppressed): {ex.Message}");
            }
        }

        // -------------------------
        // RetroAchievements panel
        // -------------------------

        /// <summary>
        /// Populate the RA achievements panel. Hidden entirely when the game is not a linked RA game,
        /// or when the link can't be established.
        /// </summary>
        private async Task LoadRaAchievementsAsync(RetroGame? game)
        {
            // The counter is incremented before any await, so every earlier load still in flight
            // sees a mismatch and discards its results.
            var version = ++_raLoadVersion;
            if (game == null)
            {
                RaAchievementsPanel.Visibility = Visibility.Collapsed;
                _lastRaTotal = -1;
                return;
            }

            var ra = App.Services.GetService<IRetroAchievementsService>();
            // Without a signed-in service the panel is hidden and the cached counts reset, so a
            // language repaint writes nothing.
            if (ra == null || !ra.IsSignedIn)
            {
                RaAchievementsPanel.Visibility = Visibility.Collapsed;
                _lastRaTotal = -1;
                return;
            }

            var catalog = App.Services.GetService<RetroPlatformCatalog>();
            // The platform is matched by id in the catalog; if none matches, id resolution is
            // skipped and only an id already stored on the game can show the panel.
            var platform = catalog?.Platforms.FirstOrDefault(p => p.Id == game.PlatformId);

            // Ensure the title's RA game id is resolved.
            if (platform != null && !game.RetroAchievementsGameId.HasValue)
            {
                // The check below reads game.RetroAchievementsGameId again, so the panel only
                // appears if this call set the id on the game.
                await ra.ResolveRaGameIdAsync(game, platform, System.Threading.CancellationToken.None);
            }

            if (!game.RetroAchievementsGameId.HasValue)
            {
                RaAchievementsPanel.Visibility = Visibility.Collapsed;
                _lastRaTotal = -1;
                return;
            }

            // The panel becomes visible before the progress request, so it shows while the counts
            // are still loading.
            RaAchievementsPanel.Visibility = Visibility.Visible;

            var progress = await ra.GetProgressAsync(game, System.Threading.CancellationToken.None);
            // A newer load has started, so these results are dropped without touching the UI.
            if (version != _raLoadVersion) return;
            if (progress != null)
            {
                _lastRaEarned = progress.AchievementsEarned;
                _lastRaTotal = progress.AchievementsTotal;
                RaProgressText.Text = string.Format(
                    LocalizationManager.Tr("{0}/{1} achievements"),
                    progress.AchievementsEarned, progress.AchievementsTotal);

                // Example: 7 of 9 earned gives 77.8, rounded to 78%; a total of 0 shows 0% instead
                // of dividing by zero.
                var pct = progress.AchievementsTotal > 0
                    ? (int)Math.Round(100.0 * progress.AchievementsEarned / progress.AchievementsTotal)
                    : 0;
                RaPercentText.Text = $"{pct}%";

                // Defer bar width until after layout so ActualWidth is authoritative.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The version is checked again because another load may have started before
                    // this callback ran. The fill's parent must be a laid-out Border; a track 300
                    // pixels wide with 7 of 9 earned gives a fill about 233 pixels wide. A zero
                    // total leaves the width unchanged.
                    if (version == _raLoadVersion && RaProgressFill.Parent is Border track && track.ActualWidth > 0 && progress.AchievementsTotal > 0)
                    {
                        var fraction = (double)progress.AchievementsEarned / progress.AchievementsTotal;
                        RaProgressFill.Width = track.ActualWidth * fraction;
                    }
                }), DispatcherPriority.Loaded);
            }

            // List every achievement from the service.
            var achievements = await ra.GetAchievementsAsync(game, System.Threading.CancellationToken.None);
            // The list is assigned only if no newer load has started during the request.
            if (version != _raLoadVersion) return;
            RaAchievementsList.ItemsSource = achievements;
        }

        /// <summary>
        /// A refresh bumps the version as well, so a slower earlier load cannot overwrite its
        /// results.
        /// </summary>
        private async void RaRefresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_viewModel?.Game != null)
                    await LoadRaAchievementsAsync(_viewModel.Game);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"RaRefresh_Click (suppressed): {ex.Message}");
            }
        }
    }
}
