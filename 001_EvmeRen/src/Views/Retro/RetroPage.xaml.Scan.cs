using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels.Retro;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Retro
{
    // Partial class - right panel, fanart, search/sort/view controls and import flow.
    // Contains methods for importing ROMs, scanning metadata, and the import progress banner

    public partial class RetroPage
    {
        // --- IMPORT PROGRESS BANNER ------------------------------------------
        // Paints the metadata refresh progress into the import banner: count line,
        // filling track, percent and time remaining.

        private void PaintMetadataRefresh(Models.Retro.RetroRefreshProgress p)
        {
            try
            {
                if (p == null) return;

                if (p.IsFinished)
                {
                    HideImportControls();
                    if (ImportBannerPercent != null)
                        ImportBannerPercent.Text = "100%";
                    // The bar is set to the track's current width; if the track has not been laid
                    // out yet its ActualWidth is 0 and the bar stays empty.
                    if (ImportBannerBar != null && ImportBannerTrack != null)
                        ImportBannerBar.Width = ImportBannerTrack.ActualWidth;
                    // No "time remaining" once finished — clear the ETA line.
                    if (ImportBannerEta != null) ImportBannerEta.Text = string.Empty;

                    SetImportBannerStatus(string.Format(
                        p.WasCancelled ? LocalizationManager.Tr("METADATA REFRESH STOPPED — {0} GAMES UPDATED") : LocalizationManager.Tr("METADATA REFRESH COMPLETE — {0} GAMES UPDATED"),
                        p.UpdatedCount));

                    // A fresh timer is made for each finished paint; two finishes within 8 seconds
                    // give two timers, and each collapses the banner on its own tick.
                    var retire = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(8)
                    };
                    retire.Tick += (_, _) =>
                    {
                        // Stopped on the first tick so the collapse runs once rather than every 8
                        // seconds.
                        retire.Stop();
                        try
                        {
                            // Don't blank it if an import batch took over the banner.
                            if (!_importAggregator.IsActive)
                                ImportProgressBanner.Visibility = Visibility.Collapsed;
                        }
                        catch { }
                    };
                    retire.Start();
                    return;
                }

                if (ImportBannerPercent != null)
                    ImportBannerPercent.Text = $"{p.Percent}%";
                // Total must be positive to avoid dividing by zero. Example: track 400, done 30 of
                // 120 gives a bar width of 100.
                if (ImportBannerBar != null && ImportBannerTrack != null && p.Total > 0)
                    ImportBannerBar.Width = ImportBannerTrack.ActualWidth * p.Done / p.Total;

                // Hero: thumbnail and game name of the game currently being processed.
                if (p.CurrentGame != null)
                    SetImportBannerGame(p.CurrentGame);

                if (ImportBannerCount != null)
                {
                    var l = string.Format(LocalizationManager.Tr("REFRESHED {0} OF {1}"), p.Done.ToString("N0"), p.Total.ToString("N0"));
                    if (!string.IsNullOrWhiteSpace(p.CurrentAction))
                        l += "  ·  " + p.CurrentAction;
                    ImportBannerCount.Text = Up(l);
                }

                // Time-remaining: while paused, hide it entirely.
                if (p.IsPaused)
                {
                    if (ImportBannerEta != null) ImportBannerEta.Text = string.Empty;
                }
                else
                {
                    // Any other progress paint reaches UpdateImportEta, which feeds the estimator;
                    // paused paints skip it, so paused time never reaches the estimator through
                    // this method.
                    UpdateImportEta(p.Done, p.Total);
                }
            }
            catch { }
        }

        private void UpdateRightPanel()
        {
            if (_viewModel == null) return;
            
            var selected = _viewModel.SelectedGame;
            
            if (selected == null)
            {
                RpEmptyHint.Visibility = Visibility.Visible;
                RpContent.Visibility = Visibility.Collapsed;
                return;
            }
            
            RpEmptyHint.Visibility = Visibility.Collapsed;
            RpContent.Visibility = Visibility.Visible;

            RpTitle.Text = selected.Title;
            
            string platformName = _viewModel.Sidebar.GetPlatformName(selected.PlatformId);
            RpConsole.Text = platformName.ToUpperInvariant();

            // Per-platform logo.
            // Falls through silently if no logo is on disk.
            try
            {
                var logoPath = _viewModel.ResolvePlatformLogo(selected.PlatformId);
                if (!string.IsNullOrEmpty(logoPath))
                {
                    var logoBmp = EvmeRen.Helpers.Imaging.GatedBitmap.FromUri(logoPath, 36, 0);
                    RpConsoleImage.Source = logoBmp;
                }
                else RpConsoleImage.Source = null;
            }
            catch { RpConsoleImage.Source = null; }
            
            // Stats
            RpPlayCount.Text = selected.PlayCount.ToString();

            // Minutes are split into hours and remainder. Example: 125 minutes shows "2h 5m"; 45
            // shows "45m".
            int hours = (int)(selected.TotalPlaytimeMinutes / 60);
            int mins = (int)(selected.TotalPlaytimeMinutes % 60);
            RpPlaytime.Text = hours > 0 ? $"{hours}h {mins}m" : $"{mins}m";
            
            // One star per rating point; zero or negative shows a dash.
            RpRating.Text = selected.PersonalRating > 0 ? new string('★', selected.PersonalRating) : "—";
            
            RpLastPlayed.Text = selected.LastPlayed.HasValue ? EvmeRen.Helpers.DateDisplayHelper.Date(selected.LastPlayed.Value) : "—";
            
            // Region short name. Falls
            // back to a dash when the ROM has no region tag.
            string regionShort = RegionFlags.GetShortName(selected.Region);
            RpRegion.Text = string.IsNullOrEmpty(regionShort) ? "—" : regionShort;

            // Re-paint every metadata chip from the selected game's
            // current fields.
            RepaintRightPanelMetadata(selected);

            // Runs on every selection change, after the chips are painted from the current fields.
            KickOffMetadataSelfHeal(selected);

            // File info
            double sizeKb = selected.FileSizeBytes / 1024.0;
            // Below 1024 KB the size shows in whole KB, otherwise in MB with one decimal. Example:
            // 1536000 bytes is 1500 KB, shown as "1.5 MB".
            string sizeStr = sizeKb < 1024 ? $"{sizeKb:F0} KB" : $"{sizeKb / 1024.0:F1} MB";
            RpFileInfo.Text = System.IO.Path.GetFileName(selected.RomPath) + " • " + sizeStr;
            
            // Box art via the console art resolver.
            try
            {
                var _artResolver = App.Services.GetService<IConsoleArtResolver>();
                var cover = _artResolver?.ResolveBox(selected);
                if (!string.IsNullOrEmpty(cover))
                {
                    var bmp = EvmeRen.Helpers.Imaging.GatedBitmap.FromUri(cover, 260, 0);
                    RpBoxArt.Source = bmp;
                }
                else RpBoxArt.Source = null;
            }
            catch { RpBoxArt.Source = null; }
        }

        private void HighlightSelectedTile(FrameworkElement clickedElement)
        {
            // Reset previous
            if (_selectedTileBorder != null)
            {
                // A new brush is made on each reset; the previous border goes back to the
                // unselected look before the new one is chosen.
                _selectedTileBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30));
                _selectedTileBorder.BorderThickness = new Thickness(1);
            }

            // Find border in same DataTemplate if possible (for standard tiles)
            var border = clickedElement as Border;
            if (border == null && clickedElement != null)
            {
                // Non-border elements are searched for a child named "TileBorder"; tiles without
                // one get no highlight.
                border = FindChild<Border>(clickedElement, "TileBorder");
            }

            if (border != null)
            {
                border.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 83)); // #00C853
                border.BorderThickness = new Thickness(2);
                // Only a border that was found is remembered; if none is found, the old border has
                // already been reset and nothing stays highlighted.
                _selectedTileBorder = border;
            }
        }


        // Two stacked <Image> layers crossfade on each selection change. The request counter
        // discards late BeginInvoke callbacks so only the latest selection lands.
        private void CrossfadeFanart(Models.Retro.RetroGame game)
        {
            // Only fanart, gated by FanartBackgroundEnabled; a missing fanart fades both layers out.
            var retroSettings = App.Services.GetService<IRomLibraryService>()?.Settings;
            bool fanartOnEffective = retroSettings?.FanartBackgroundEnabled ?? true;
            double targetOpacity = retroSettings?.FanartOpacity ?? 0.55;
            // A stored opacity of exactly 0.30 is treated as unset and replaced by 0.55; any other
            // stored value, including values near 0.30 but more than 0.001 away, is used as is.
            if (Math.Abs(targetOpacity - 0.30) < 0.001) targetOpacity = 0.55;
            // Each call takes a new request number, including calls that end with no fanart, so a
            // decode still in flight for an earlier game is discarded when it lands.
            int request = ++_fanartRequest;
            var wantedPath = (!fanartOnEffective || !(game.Media?.HasFanart ?? false)) ? null : game.Media.Fanart;

            if (string.IsNullOrEmpty(wantedPath))
            {
                // Fade the visible layer to 0 so it doesn't linger pointing at a deleted file.
                _fanartCurrentPath = null;
                FadeFanartLayer(FanartImageA, 0);
                FadeFanartLayer(FanartImageB, 0);
                return;
            }
            // No-op re-selects keep the loaded backdrop.
            if (string.Equals(wantedPath, _fanartCurrentPath, StringComparison.OrdinalIgnoreCase)) return;
            // The path is recorded before the decode finishes, so a quick re-select of the same
            // game returns early even if the first decode later yields null.
            _fanartCurrentPath = wantedPath;
            // Decode on a worker, route through the bounded cache at 1600 px.
            System.Threading.Tasks.Task.Run(() =>
            {
                var bitmap = EvmeRen.Services.Data.ImageCacheService.GetOrLoad(
                    "retrofanart::" + wantedPath,
                    () => GatedBitmap.FromFile(wantedPath, 1600, 0),
                    1600);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A decode finishing after a newer selection must not overwrite the newer
                    // backdrop; only the callback whose request number is still current may paint.
                    if (request != _fanartRequest) return; // late decode for a superseded game
                    if (bitmap == null) return;             // keep showing the previous backdrop
                    try
                    {
                        // layerToShow (hidden back layer) takes the new bitmap and fades INTO its
                        // opacity; layerToHide (currently shown front layer) fades OUT. After the
                        // start, _fanartFrontIsB flips so the next crossfade targets the other layer.
                        var layerToShow = _fanartFrontIsB ? FanartImageA : FanartImageB;
                        var layerToHide = _fanartFrontIsB ? FanartImageB : FanartImageA;

                        // BeginAnimation(null) clears any leftover animation
                        // before assigning Opacity, so the write isn't shadowed.
                        layerToShow.BeginAnimation(UIElement.OpacityProperty, null);
                        layerToShow.Opacity = 0;
                        layerToShow.Source = bitmap;
                        FadeFanartLayer(layerToShow, targetOpacity);
                        FadeFanartLayer(layerToHide, 0);
                        // The flip happens only after a bitmap actually lands, so a discarded or
                        // null decode leaves the front/back roles unchanged.
                        _fanartFrontIsB = !_fanartFrontIsB;
                    }
                    catch { }
                }), System.Windows.Threading.DispatcherPriority.Background);
            });
        }

        // Animate the layer's opacity to {to} over FanartFade.
        private static void FadeFanartLayer(Image layer, double to)
        {
            if (layer == null) return;
            // Skip only when fading to zero and already at zero; a non-zero target always restarts
            // the animation, even if the layer already sits there, so a held fade from a previous
            // crossfade is replaced.
            if (Math.Abs(layer.Opacity - to) < 0.001 && to == 0.0) return;
            var anim = new System.Windows.Media.Animation.DoubleAnimation(to, FanartFade)
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                },
                FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
            };
            layer.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (RetroSearchClearButton != null)
                RetroSearchClearButton.Visibility = string.IsNullOrEmpty(SearchBox?.Text) ? Visibility.Collapsed : Visibility.Visible;
            if (_viewModel != null)
            {
                var text = SearchBox.Text;
                // Check if advanced search syntax is used
                if (text.Contains(':'))
                {
                    ApplySearchWithAdvancedSyntax(text);
                }
                else
                {
                    _viewModel.AdvancedFilters = new List<string>();
                    _viewModel.SearchText = text;
                }
            }
        }

        private void RetroSearchClear_Click(object sender, RoutedEventArgs e)
        {
            if (SearchBox == null) return;
            SearchBox.Text = string.Empty;
            SearchBox.Focus();
        }

        private void RestoreSortControls()
        {
            if (_viewModel == null || SortCombo == null) return;
            // Map current SortField enum back to the ComboBoxItem that
            // carries it. Using Tag lets us store the enum name without
            // a hard coupling between the XAML and the sort configuration.
            try
            {
                try
                {
                    // Set before selecting so the SelectionChanged handler ignores this
                    // programmatic change; the outer finally clears it even if the lookup throws.
                    _restoringSort = true;
                    var target = _viewModel.SortField.ToString();
                    foreach (var item in SortCombo.Items)
                    {
                        if (item is ComboBoxItem cbi && string.Equals(cbi.Tag?.ToString(), target, StringComparison.Ordinal))
                        {
                            SortCombo.SelectedItem = cbi;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    EvmeRen.Helpers.CrashLogger.Breadcrumb($"RestoreSortControls (suppressed): {ex.Message}");
                }
            }
            finally { _restoringSort = false; }
            UpdateSortDirectionGlyph();
        }

        private void SortCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignore programmatic re-selection (RestoreSortControls) — only a
            // genuine user pick drives SetSort.
            if (_restoringSort) return;
            if (_viewModel == null || !(SortCombo.SelectedItem is ComboBoxItem item)) return;
            // An item with no Tag falls back to sorting by title.
            var tag = item.Tag?.ToString() ?? "Title";
            if (Enum.TryParse<SortField>(tag, out var field))
            {
                // A new sort field picked from the list resets direction: Title and Console
                // ascending, every other field descending.
                bool asc = field == SortField.Title || field == SortField.Console;
                _viewModel.SetSort(field, asc);
                UpdateSortDirectionGlyph();
            }
        }

        private void SortDirection_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;
            _viewModel.SetSort(_viewModel.SortField, !_viewModel.SortAscending);
            UpdateSortDirectionGlyph();
        }

        private void UpdateSortDirectionGlyph()
        {
            if (_viewModel == null || SortDirectionBtn == null) return;
            SortDirectionBtn.Content = _viewModel.SortAscending ? "▲" : "▼";
        }

        private void ViewSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_viewModel == null) return;

            // Round so the slider value lands on a valid view mode.
            var mode = (RetroViewMode)(int)Math.Round(e.NewValue);
            _viewModel.ViewMode = mode;
        }

        private void ViewMode_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null || !(sender is System.Windows.Controls.Primitives.ToggleButton btn)) return;
            if (int.TryParse(btn.Tag?.ToString(), out int mode))
            {
                _viewModel.ViewMode = (RetroViewMode)mode;
                // Keep the slider in sync with the clicked button.
                ViewSlider.Value = mode;
            }
        }

        private void ScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_viewModel == null) return;
            _viewModel.ViewScale = e.NewValue;

            // Re-lay the coverflow only while in a carousel mode.
            if (IsCarouselMode(_viewModel.ViewMode)) RenderCoverflow();
        }

        // --- ROM SCANNING -----------------------------------------------------

        private async void AddGame_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_viewModel == null) return;
                
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = LocalizationManager.Tr("Select ROM File"),
                    Filter = "All files (*.*)|*.*",
                    Multiselect = false,
                    CheckFileExists = true
                };
                
                if (dialog.ShowDialog() == true)
                {
                    // Recorded before the add but not used afterwards.
                    var gamesBefore = _viewModel.DisplayedGames.Count;
                    await _viewModel.AddGameFromFileAsync(dialog.FileName);
                    
                    // Get added ROM name
                    string fileName = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
                    
                    // Resolve the freshly-added ROM's cover for the toast.
                    var romCover = string.Empty;
                    try
                    {
                        foreach (var rg in _viewModel.DisplayedGames)
                            if (rg != null && string.Equals(rg.RomPath, dialog.FileName, StringComparison.OrdinalIgnoreCase))
                            {
                                romCover = EvmeRen.Helpers.Achievements.AchievementIconMapper.FirstUsableCover(new[] { rg.Media?.BoxFront });
                                break;
                            }
                    }
                    catch { /* best-effort */ }

                    // Show EvmeRen toast on MainWindow with all parameters
                    var mainWindow = System.Windows.Application.Current?.MainWindow as MainWindow;
                    if (mainWindow?.MainContentGrid != null)
                    {
                        EvmeRen.Controls.AchievementToast.ShowAchievementToast(
                            mainWindow.MainContentGrid,
                            "🎮", // Icon: ROM/Emulator
                            fileName, // Title: Game name
                            LocalizationManager.Tr("Added to Retro library"), // Description
                            "#00C853", // Color: Green (success)
                            0, // totalAchievements (not used for ROMs)
                            0, // currentAchievements (not used for ROMs)
                            LocalizationManager.Tr("ADDED 1 GAME"), // CustomTitle
                            0, // CustomPercent (not used for ROMs)
                            "", // iconPath (not used, using emoji)
                            "EVMEREN", // gameNameBrand
                            romCover // Cover art
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"AddGame_Click (suppressed): {ex.Message}");
                // The failure toast is itself guarded so a missing main window can't throw out of
                // this async void handler.
                try { (System.Windows.Application.Current?.MainWindow as MainWindow)?.ShowNotificationText(LocalizationManager.Tr("Couldn't add that ROM.")); } catch { }
            }
        }

        // --- IMPORT PROGRESS BANNER (body) -----------------------------------
        private static string Up(string s) => string.IsNullOrEmpty(s) ? string.Empty : s.ToUpperInvariant();

        private void SetImportBannerStatus(string statusText)
        {
            if (ImportBannerCount != null) ImportBannerCount.Text = Up(statusText);
            // Clearing the name, console and thumbnail keeps the previous game's hero row from
            // showing next to a status message.
            if (ImportBannerNameRun != null) ImportBannerNameRun.Text = string.Empty;
            if (ImportBannerForRun != null) ImportBannerForRun.Text = string.Empty;
            if (ImportBannerThumbHost != null) ImportBannerThumbHost.Visibility = Visibility.Collapsed;
            if (ImportBannerThumb != null) ImportBannerThumb.Source = null;
        }

        /// <summary>
        /// Paints the hero row (thumbnail + name + "for &lt;console&gt;")
        /// for the game currently being processed.
        /// </summary>
        private void SetImportBannerGame(RetroGame game)
        {
            if (game == null) return;

            // Game name, uppercased like the rest of the banner.
            if (ImportBannerNameRun != null) ImportBannerNameRun.Text = Up(game.Title);

            // "for <console>" using the platform's short code.
            if (ImportBannerForRun != null)
            {
                var consoleCode = _viewModel?.GetPlatformShortCode(game.PlatformId);
                // No short code means no "for" suffix at all, rather than a dangling "FOR".
                ImportBannerForRun.Text = string.IsNullOrEmpty(consoleCode)
                    ? string.Empty
                    : " " + Up(string.Format(LocalizationManager.Tr("FOR {0}"), consoleCode));
            }

            // Resolved cover through the same BoxArtConverter the tiles use;
            // the thumbnail host is hidden when no art resolves.
            try
            {
                var art = _bannerThumbConverter.Convert(
                    game, typeof(System.Windows.Media.ImageSource), null,
                    System.Globalization.CultureInfo.CurrentCulture) as System.Windows.Media.ImageSource;
                if (art != null && ImportBannerThumb != null && ImportBannerThumbHost != null)
                {
                    ImportBannerThumb.Source = art;
                    ImportBannerThumbHost.Visibility = Visibility.Visible;
                }
                else if (ImportBannerThumbHost != null)
                {
                    ImportBannerThumbHost.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                if (ImportBannerThumbHost != null) ImportBannerThumbHost.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// "1 hour 3 minutes" / "18 minutes" — the long-form time-remaining label.
        /// Whole-minute units only; sub-minute estimates collapse to "&lt; 1 minute".
        /// </summary>
        private static string FormatDurationLong(double seconds)
        {
            if (seconds < 0) seconds = 0;
            // Seconds are rounded to whole minutes first. Example: 3780 s is 63 minutes, giving "1
            // hour 3 minutes"; 29 s rounds to 0 and gives "< 1 minute"; 90 s rounds to 2 minutes.
            var totalMinutes = (long)Math.Round(seconds / 60.0);
            var h = totalMinutes / 60;
            var m = totalMinutes % 60;
            var parts = new System.Collections.Generic.List<string>(2);
            if (h > 0) parts.Add(string.Format(LocalizationManager.Tr(h == 1 ? "{0} hour" : "{0} hours"), h));
            if (m > 0) parts.Add(string.Format(LocalizationManager.Tr(m == 1 ? "{0} minute" : "{0} minutes"), m));
            if (parts.Count == 0) parts.Add(LocalizationManager.Tr("< 1 minute"));
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Refreshes only the time-remaining line, without touching percent/bar.
        /// </summary>
        private void UpdateImportEta(int done, int total)
        {
            if (ImportBannerEta == null) return;
            // Nothing left to process (or done overshooting total) clears the label instead of
            // asking the estimator.
            if (total - done <= 0) { ImportBannerEta.Text = string.Empty; return; }
            var raw = _etaEstimator.Update(done, total, DateTime.UtcNow);
            // A null estimate leaves whatever text was shown before, so an older estimate can stay
            // visible until a new one arrives.
            if (!raw.HasValue) return; // no estimate yet — label stays as it is
            ImportBannerEta.Text = Up(string.Format(
                LocalizationManager.Tr("Estimated time remaining: {0}"), FormatDurationLong(raw.Value)));
        }

        /// <summary>
        /// Subscribes once to the aggregator's progress events. The event can fire on
        /// a worker thread, so the paint hops to the UI dispatcher.
        /// </summary>
        private void EnsureImportAggregator()
        {
            // Guard so the handler is attached once; a second subscription would paint every
            // change twice.
            if (_importAggregatorWired) return;
            _importAggregatorWired = true;
            // The lambda keeps this page referenced from the aggregator for as long as the
            // aggregator lives.
            _importAggregator.Changed += (_, _) =>
                Dispatcher.BeginInvoke(new Action(PaintBannerFromAggregate));
        }

        /// <summary>
        /// Paints the banner from the aggregated snapshot.
        /// No-op while the aggregator is idle.
        /// </summary>
        private void PaintBannerFromAggregate()
        {
            try
            {
                var total = _importAggregator.Total;
                var done = _importAggregator.Done;
                // A zero total means no batch is running; returning keeps the last status text
                // instead of painting 0%.
                if (total <= 0) return; // idle — the session's final paint stands

                var pct = _importAggregator.Percent;
                if (ImportBannerPercent != null) ImportBannerPercent.Text = $"{pct}%";
                if (ImportBannerBar != null && ImportBannerTrack != null)
                    ImportBannerBar.Width = ImportBannerTrack.ActualWidth * done / total;

                // The count line is written only once at least one game is added, so an earlier
                // status line stays until the first item completes.
                if (done > 0 && ImportBannerCount != null)
                    ImportBannerCount.Text = Up(string.Format(LocalizationManager.Tr("ADDED {0} OF {1}"), done, total));

                UpdateImportEta(done, total);
            }
            catch { }
        }

        private void ShowImportControls(RomImportWizardViewModel vm)
        {
            _activeImportVm = vm;
            if (ImportControlsPanel != null) ImportControlsPanel.Visibility = Visibility.Visible;
            // Each import starts unpaused — reset the button to its pause glyph so a stale
            // ▶ from a previously-paused batch doesn't carry over.
            if (ImportPauseButton != null)
            {
                // ApplyTemplate forces the template to be built so FindName can locate the icon
                // even before the button is first rendered.
                ImportPauseButton.ApplyTemplate();
                if (ImportPauseButton.Template?.FindName("ImportPauseIcon", ImportPauseButton)
                    is System.Windows.Controls.TextBlock pg1)
                    pg1.Text = "⏸";
                ImportPauseButton.ToolTip = LocalizationManager.Tr("Pause adding");
            }
        }

        private void HideImportControls()
        {
            if (ImportControlsPanel != null) ImportControlsPanel.Visibility = Visibility.Collapsed;
            _activeImportVm = null;
        }

        private void ImportPause_Click(object sender, RoutedEventArgs e)
        {
            var refreshSvc = _viewModel?.MetadataRefreshService;
            // With no import batch active but a refresh running, the buttons drive the metadata
            // refresh; an active import batch always takes precedence.
            if (_activeImportVm == null && (refreshSvc?.IsRunning ?? false))
            {
                bool nowPaused;
                if (refreshSvc.IsPaused) { refreshSvc.Resume(); nowPaused = false; }
                else { refreshSvc.Pause(); nowPaused = true; }
                if (ImportPauseButton?.Template?.FindName("ImportPauseIcon", ImportPauseButton) is System.Windows.Controls.TextBlock rg)
                    rg.Text = nowPaused ? "▶" : "⏸";
                if (ImportPauseButton != null)
                    ImportPauseButton.ToolTip = LocalizationManager.Tr(nowPaused ? "Resume metadata refresh" : "Pause metadata refresh");
                return;
            }
            var vm = _activeImportVm;
            if (vm == null) return;
            if (vm.IsImportPaused)
            {
                vm.ResumeImport();
                // This path reads Template without a null check, unlike the refresh path above.
                if (ImportPauseButton.Template.FindName("ImportPauseIcon", ImportPauseButton) is System.Windows.Controls.TextBlock pg)
                    pg.Text = "⏸";
                ImportPauseButton.ToolTip = LocalizationManager.Tr("Pause adding");
            }
            else
            {
                vm.PauseImport();
                if (ImportPauseButton.Template.FindName("ImportPauseIcon", ImportPauseButton) is System.Windows.Controls.TextBlock pp)
                    pp.Text = "▶";
                ImportPauseButton.ToolTip = LocalizationManager.Tr("Resume adding");
            }
        }

        private void ImportStop_Click(object sender, RoutedEventArgs e)
        {
            var refreshSvc = _viewModel?.MetadataRefreshService;
            // Stop follows the same precedence as pause: the refresh is cancelled only when no
            // import batch owns the controls.
            if (_activeImportVm == null && (refreshSvc?.IsRunning ?? false))
            {
                refreshSvc.Cancel();
                HideImportControls();
                // The final "stopped" line comes later from the refresh's finished progress; this
                // placeholder covers the gap until then.
                SetImportBannerStatus(LocalizationManager.Tr("STOPPING METADATA REFRESH..."));
                return;
            }
            var vm = _activeImportVm;
            if (vm == null) return;
            vm.CancelImport();
            HideImportControls();
        }

        private void SelectImportTargetConsole(IEnumerable<string> platformIds)
        {
            if (_viewModel == null || platformIds == null) return;

            // Majority-platform heuristic: if ≥80% of the just-arrived scan results
            // share a single platform, treat that as the probable intent and switch
            // the sidebar to that console. A mixed scan leaves the sidebar alone.
            var groups = platformIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .GroupBy(id => id, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { Id = g.Key, Count = g.Count() })
                .OrderByDescending(x => x.Count)
                .ToList();
            if (groups.Count == 0) return;
            int totalConsidered = groups.Sum(c => c.Count);
            var top = groups[0];
            // Blank ids are excluded before counting. Example: 8 of 10 ids on one platform is
            // exactly 0.8 and switches; 7 of 10 leaves the sidebar unchanged.
            if (totalConsidered <= 0 || (double)top.Count / totalConsidered < 0.8) return;

            // Platform ids are grouped ignoring case, but this lookup compares with ==, so a
            // case-only difference finds no sidebar item and nothing changes.
            var sidebarItem = _viewModel.Sidebar.SystemItems.FirstOrDefault(s => s.PlatformId == top.Id);
            if (sidebarItem != null && !ReferenceEquals(_viewModel.Sidebar.SelectedItem, sidebarItem))
            {
                _viewModel.Sidebar.SelectedItem = sidebarItem;
            }
        }

        // --- IMPORT RESUME ---------------------------------------------------
        //
        // On navigate-in, take the pending resume states handed over at startup and
        // resume every session that is still in progress.

        private async Task CheckAndResumeRomImportAsync()
        {
            // The pending states are consumed once; clear them so they aren't resumed twice.
            var pendingStates = WindowInitializationService.PendingRomResumeStates;
            // Cleared before any check so a later navigate-in never resumes the same states again,
            // even if this visit returns early.
            WindowInitializationService.PendingRomResumeStates = null;

            if (pendingStates == null || pendingStates.Count == 0 || _viewModel == null) return;

            var sessionsToResume = pendingStates
                .Where(s => s != null && s.IsInProgress)
                .ToList();
            if (sessionsToResume.Count == 0) return;

            // Single combined notification toast so the user sees one "we're back" cue
            // instead of one toast per picker batch.
            try
            {
                // The toast total counts only sessions still in progress, summing their remaining
                // items.
                int combinedRemaining = sessionsToResume.Sum(s => s.RemainingItems.Count);
                Services.Core.GameAddToastNotifier.ShowCustom(
                    LocalizationManager.Tr("Resuming ROM import"),
                    string.Format(LocalizationManager.Tr("{0} games remaining."), combinedRemaining),
                    "openRetro");
            }
            catch { }

            // All sessions resume concurrently; WhenAll rethrows if any one fails, after all have
            // finished.
            var resumeTasks = sessionsToResume.Select(ResumeOneSessionAsync).ToList();
            await Task.WhenAll(resumeTasks);
        }
    }
}
