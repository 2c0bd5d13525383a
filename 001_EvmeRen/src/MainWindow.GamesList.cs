using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Help;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;

namespace EvmeRen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Opens the PC Games view on the given game, or the Retro page when the game is a
        /// retro entry that the ROM library knows about.
        /// </summary>
        public void NavigateToPcGameAndSelect(GameData game)
        {
            if (game == null) return;

            try
            {
                if (game.IsRetro)
                {
                    // An entry with an empty RetroId matches nothing here, and a retro game the
                    // ROM library lacks falls through to the PC list below.
                    var retroGame = RomLib?.Games.FirstOrDefault(r => !string.IsNullOrEmpty(game.RetroId)
                        && string.Equals(r.Id, game.RetroId, StringComparison.Ordinal));
                    if (retroGame != null)
                    {
                        Retro_Click(this, null);
                        // If the page's DataContext is some other type, the Retro page still
                        // opens, just with nothing selected.
                        if (RetroPageContent?.DataContext is EvmeRen.ViewModels.Retro.RetroPageViewModel retroVm)
                            retroVm.SelectedGame = retroGame;
                        return;
                    }
                }

                // Tried in order: same ID, then the very same instance, then name plus path
                // ignoring case. A null path counts as empty, so a null path matches "".
                GameData match = ViewModel.Games.FirstOrDefault(g => !string.IsNullOrEmpty(game.ID) && g.ID == game.ID)
                    ?? ViewModel.Games.FirstOrDefault(g => ReferenceEquals(g, game))
                    ?? ViewModel.Games.FirstOrDefault(g => string.Equals(g.Name, game.Name, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(g.Path ?? string.Empty, game.Path ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    ShowNotificationText(LocalizationManager.Tr("Item not found."));
                    return;
                }

                NavigateToPCGamesSplitView();
                GamesListControl.SelectedItem = match;
                GamesListControl.ScrollIntoView(match);
                // Keeps the tracked selection in step with the list, so later comparisons against
                // it (such as the artwork pass refreshing the open game) see this game.
                _lastSelectedGameInListView = match;
                PopulateDetailPanel(match);
            }
            catch
            {
            }
        }

        // ---------------------------------------------------------------------
        // Group by title (PC Games Controls menu)
        //
        // Collapses the library so a duplicated game shows as one face, with the
        // other owned copies folding in as platform tags on that face. Toggling it
        // drives a refilter in ApplyGamesFilter.
        //
        // The menu item icon is a stacked-lines glyph; while the option is off a
        // strikethrough is drawn over it: a thick black stroke with a thinner grey
        // stroke on top. Both strokes are drawn as real shapes rather than text, so
        // SnapsToDevicePixels can keep the pair flush.
        // ---------------------------------------------------------------------
        private void ApplyGroupByTitleMenuState(MenuItem item)
        {
            try
            {
                if (item == null) return;

                bool active = ViewModel?.GroupLibraryByTitle ?? false;
                Brush glyph = ResolveMenuBrush(active ? "Brush_AAAAAA" : "Brush_FF777777", Brushes.Gray);

                var icon = new Grid { Width = GroupByTitleIconGutter };

                // The glyph first, the strokes over it, so the slash tops the icon.
                icon.Children.Add(new System.Windows.Shapes.Path
                {
                    Width = GroupByTitleGlyphSize,
                    Height = GroupByTitleGlyphSize,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Fill = glyph,
                    Data = Geometry.Parse(GroupByTitleGlyphPath)
                });

                // While off, a black stroke under a grey one draws the strikethrough.
                if (!active)
                {
                    // Order matters: the thicker black stroke goes down first and the thinner grey
                    // one over it, leaving (3.5 - 1.6) / 2 = 0.95 px of black showing along each
                    // side.
                    icon.Children.Add(BuildGroupByTitleSlash(ResolveMenuBrush("Brush_0A0A0A", Brushes.Black), 3.5));
                    icon.Children.Add(BuildGroupByTitleSlash(ResolveMenuBrush("Brush_AAAAAA", Brushes.DarkGray), 1.6));
                }

                item.Icon = icon;

                // Clearing while active lets the item's own hover Style do the red;
                // forcing a local value there would pin it grey on hover.
                if (active) item.ClearValue(Control.ForegroundProperty);
                else item.Foreground = glyph;
            }
            catch
            {
            }
        }

        private static System.Windows.Shapes.Line BuildGroupByTitleSlash(Brush stroke, double thickness)
        {
            // Runs bottom-left to top-right across the glyph's square, with round caps on both
            // ends.
            var slash = new System.Windows.Shapes.Line
            {
                X1 = 0,
                Y1 = GroupByTitleGlyphSize,
                X2 = GroupByTitleGlyphSize,
                Y2 = 0,
                Stroke = stroke,
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // Snapped to device pixels so the two strokes stay flush with each other.
            slash.SnapsToDevicePixels = true;

            return slash;
        }

        private Brush ResolveMenuBrush(string key, Brush fallback)
        {
            try
            {
                // A missing key and a resource that isn't a Brush both give null here, so both
                // fall back.
                return TryFindResource(key) as Brush ?? fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private void PcGamesGroupByTitle_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;
            ViewModel.GroupLibraryByTitle = !ViewModel.GroupLibraryByTitle;
            // Before initialization the flag still flips, but no refilter runs from here.
            if (!_isInitializationComplete) return;
            ApplyGamesFilter();
        }

        /// <summary>
        /// A platform copy arrived after the filter ran, so its face chip is stale. Redo
        /// the filter once the current batch stops landing, rather than once per copy.
        /// </summary>
        internal void QueueGroupedRefilter()
        {
            // Coalesces refilters: while one is queued, later arrivals return here, so a batch of
            // ten copies costs one ApplyGamesFilter rather than ten.
            if (ViewModel?.GroupLibraryByTitle != true || _groupRefilterQueued) return;

            _groupRefilterQueued = true;
            try
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // Cleared before the filter runs, so a copy that lands during this pass can
                    // queue one more.
                    _groupRefilterQueued = false;

                    try { ApplyGamesFilter(); } catch { }
                }));
            }
            catch
            {
                // If BeginInvoke throws, the flag is reset here; otherwise it would stay raised
                // and block every later refilter.
                _groupRefilterQueued = false;
            }
        }

        private void EnsureDetailPlatformSwitcherHooked()
        {
            // Subscribes only once; a second subscription would run OnDetailPlatformChosen twice
            // per pick.
            if (_platformSwitcherHooked || DetailPlatformSwitcher == null) return;

            _platformSwitcherHooked = true;
            DetailPlatformSwitcher.PlatformChosen += OnDetailPlatformChosen;
        }

        private void OnDetailPlatformChosen(object sender, GameData member)
        {
            if (member == null) return;

            // The shown game is the copy, but focus goes to its face, because the list rows are
            // faces.
            ViewModel.SelectedGame = member;

            // The detail panel is rebuilt without blocking here, so the switcher's own
            // flip is not painted over.
            QueueDetailPanelBuild(member, false);

            FocusGamesListRow(GroupFaceOf(member));
        }

        /// <summary>
        /// The card that owns a member, falling back to the member itself when it has
        /// no group of its own. In a group-by-title view the rows are face cards, so a
        /// lookup has to start from here.
        /// </summary>
        private static GameData GroupFaceOf(GameData member)
        {
            // Returns the first member flagged IsGroupPrimary. With no group list or no primary,
            // the member is its own face, and null gives null.
            if (member?.GroupMembers != null)
            {
                foreach (var candidate in member.GroupMembers)
                {
                    if (candidate != null && candidate.IsGroupPrimary) return candidate;
                }
            }

            return member;
        }

        /// <summary>
        /// Steps the platform chip with the controller's left/right. Returns false when
        /// there is nothing to step, so the caller keeps the d-pad's nav role.
        /// </summary>
        private bool TryStepPlatformVersion(int delta)
        {
            try
            {
                if (ViewModel == null || DetailPlatformSwitcher == null) return false;
                if (DetailPlatformSwitcher.Visibility != Visibility.Visible) return false;
                // With one option there is nothing to step, so false hands the d-pad back to
                // navigation.
                if (DetailPlatformSwitcher.OptionCount <= 1) return false;

                // Hooked before stepping so the PlatformChosen raised by TryStep is handled.
                EnsureDetailPlatformSwitcherHooked();

                // Falls back to the list selection when the view model has no selected game yet.
                var shown = ViewModel.SelectedGame ?? (GamesListControl?.SelectedItem as GameData);

                return DetailPlatformSwitcher.TryStep(shown, delta);
            }
            catch
            {
                return false;
            }
        }

        // A platform chip in a grouped row: open the copy that chip stands for.
        private void RowPlatformTag_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e != null) e.Handled = true; // don't let the click reach the row / re-selection

            var data = (sender as FrameworkElement)?.DataContext as GameData;
            if (data == null) return;

            OpenPlatformCopyFromRow(data);
        }

        /// <summary>
        /// Selects the platform copy a tapped row chip stands for, the same way the detail
        /// switcher does, so a chip opens that copy whether it is tapped in the row or
        /// picked from the switcher.
        /// </summary>
        private void OpenPlatformCopyFromRow(GameData member)
        {
            if (member == null || ViewModel == null) return;

            // GroupFaceOf only returns null for a null member, so this fallback does not change
            // the result here.
            var face = GroupFaceOf(member) ?? member;

            // The guard is raised BEFORE selecting, so every selection handler the move
            // triggers treats it as a replay and leaves the face where it was.
            _openingPlatformCopyFromRow = true;

            try
            {
                // Hand-moves the selected look onto the face: the old border highlight and
                // IsSelected flag are cleared so only one row reads as selected.
                if (_lastSelectedGameInListView != face)
                {
                    _lastSelectedBorder?.ClearValue(Border.BackgroundProperty);
                    _lastSelectedBorder = null;

                    if (_lastSelectedGameInListView != null) _lastSelectedGameInListView.IsSelected = false;

                    _lastSelectedGameInListView = face;
                    face.IsSelected = true;
                }

                if (GamesListControl != null && GamesListControl.SelectedItem != face) GamesListControl.SelectedItem = face;
            }
            catch
            {
            }
            finally
            {
                // Lowered in finally so a throw during selection can't leave every later selection
                // treated as a replay.
                _openingPlatformCopyFromRow = false;
            }

            // Runs after the guard is lowered: the list keeps the face selected while the detail
            // side shows the tapped copy.
            ViewModel.SelectedGame = member;

            // Build the detail panel for the chosen copy right away.
            QueueDetailPanelBuild(member, true);

            FocusGamesListRow(face);
        }

        // ---------------------------------------------------------------------
        // GS Focus (PC Games Controls menu)
        // ---------------------------------------------------------------------
        internal void GsFocus_Click(object sender, RoutedEventArgs e)
        {
            // Opens the settings window as a dialog, showing the focus section.
            try
            {
                Sfx.Navigation();
                var win = new EvmeRen.Views.Windows.SettingsWindow(GameAddingInitiated, false, true)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                LogNavCrash(nameof(GsFocus_Click), ex);
                try { ShowNotificationText(LocalizationManager.Tr("GS Focus failed to open. Please try again.")); } catch { }
            }
        }

        // GS Focus per-game rules for the game the menu was opened on.
        private void PcGamesGsFocusRules_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!GsFocusAccess.IsOwned())
                {
                    EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                        LocalizationManager.Tr("GS Focus isn't unlocked yet. Buy it in the Store to set per-game rules."),
                        LocalizationManager.Tr("GS Focus"),
                        MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }
                GameData g = GetGameFromMenuItem(sender);
                if (g == null) return;
                string gameId = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(g);
                if (string.IsNullOrWhiteSpace(gameId))
                {
                    EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                        LocalizationManager.Tr("GS Focus can't set rules for this game yet. Try again once it has been played or refreshed."),
                        LocalizationManager.Tr("GS Focus"),
                        MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }
                var dlg = new EvmeRen.Views.Dialogs.GsFocusGameRulesDialog(gameId, g.Name ?? string.Empty)
                {
                    Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                LogNavCrash(nameof(PcGamesGsFocusRules_Click), ex);
                try { ShowNotificationText(LocalizationManager.Tr("GS Focus rules failed to open. Please try again.")); } catch { }
            }
        }

        // Add this game to the GS Launcher at a chosen direction, pulling its box art as
        // the thumbnail. If no thumbnail can be resolved the slot is not pinned and a
        // toast says so.
        private async void AddToGsLauncher_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!GSLauncherAccess.IsOwned())
                {
                    EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                        LocalizationManager.Tr("GS Launcher isn't unlocked yet. Buy it in the Store to pin games to the quick-launch cross."),
                        LocalizationManager.Tr("GS Launcher"),
                        MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }

                // The menu item's Tag carries the direction. ParseLauncherDir is case-sensitive
                // and sends any other text to Up, so "down" in lower case pins to Up.
                if (sender is not MenuItem mi || mi.Tag is not string dirTag) return;
                var dir = ParseLauncherDir(dirTag);

                GameData g = GetGameFromMenuItem(sender);
                if (g == null) return;

                // In an async void handler, an exception would escape to the dispatcher; the catch
                // below turns it into a breadcrumb instead.
                var slot = await GSLauncherThumbnailResolver.ResolveFromGameAsync(g, dir);
                if (!slot.IsConfigured)
                {
                    // A failed pin stays on screen for 5 seconds, a success for 3.
                    ShowGsLauncherToast(LocalizationManager.Tr("COULDN'T ADD TO GS LAUNCHER"), g.Name, string.Empty, 5);
                    return;
                }

                // The slot is only stored once a thumbnail resolved; an unconfigured slot never
                // reaches SetSlot.
                GSLauncherPreferences.SetSlot(slot);
                ShowGsLauncherToast(LocalizationManager.Tr("ADDED TO GS LAUNCHER") + " " + DirectionArrow(dir), g.Name, slot.ThumbnailPath ?? string.Empty, 3);
            }
            catch (Exception ex)
            {
                try { CrashLogger.Breadcrumb("AddToGsLauncher_Click (suppressed): " + ex.Message); } catch { }
            }
        }

        // Nav-bar GS icon -> show/toggle the GS Launcher wheel.
        private void GsLauncherNav_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                App.Services.GetService<EvmeRen.Services.Core.GSLauncherWindowController>()?.Toggle();
            }
            catch { }
        }

        // Mirrors the GS Launcher's showing state into the nav icon, so it reads as lit
        // while the launcher is showing.
        public bool IsGsLauncherActive
        {
            get => (bool)GetValue(IsGsLauncherActiveProperty);
            set => SetValue(IsGsLauncherActiveProperty, value);
        }

        internal void WireGsLauncherActiveIndicator()
        {
            try
            {
                var controller = App.Services.GetService<EvmeRen.Services.Core.GSLauncherWindowController>();
                if (controller == null) return;

                controller.ShowingChanged += (s, showing) =>
                {
                    try
                    {
                        // ShowingChanged may fire off the UI thread, and a dependency property can
                        // only be set on its dispatcher thread.
                        if (Dispatcher.CheckAccess()) IsGsLauncherActive = showing;
                        else Dispatcher.BeginInvoke(new Action(() => { try { IsGsLauncherActive = showing; } catch { } }));
                    }
                    catch { }
                };

                // Read after subscribing, so a change between subscribing and reading is still
                // caught by the handler.
                IsGsLauncherActive = controller.IsShowing;
            }
            catch { }
        }

        // Brings the window back from hidden or minimized and to the front, leaving its
        // Topmost setting as it was.
        internal void RestoreAndFocusFromLauncher()
        {
            try
            {
                if (!IsVisible) Show();
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Activate();
                bool wasTop = Topmost;
                // Setting Topmost true and straight back raises the window above other windows in
                // z-order, which Activate alone may not manage; restoring it at once leaves the
                // player's own Topmost choice unchanged.
                Topmost = true;
                Topmost = wasTop;
                Focus();
            }
            catch { }
        }

        // Switches to the PC Games view and selects the game with the given id in the list.
        internal void ShowGameInLibrary(string gameId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gameId)) return;

                NavigateToPCGamesSplitView();

                // The id compare here ignores case.
                GameData game = ViewModel?.Games?.FirstOrDefault(g => g != null
                    && string.Equals(g.ID, gameId, StringComparison.OrdinalIgnoreCase));
                if (game == null) return;

                // Deferred until the filter/list has settled, so the card is actually
                // realized by the time it is selected and scrolled to.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        GamesListControl.SelectedItem = game;
                        GamesListControl.ScrollIntoView(game);
                    }
                    catch { }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { }
        }

        private static LauncherSlotDirection ParseLauncherDir(string tag) => tag switch
        {
            "Down"  => LauncherSlotDirection.Down,
            "Left"  => LauncherSlotDirection.Left,
            "Right" => LauncherSlotDirection.Right,
            _       => LauncherSlotDirection.Up
        };

        /// <summary>
        /// The trailing U+FE0F selector asks for emoji-style rendering of the arrow.
        /// </summary>
        private static string DirectionArrow(LauncherSlotDirection dir) => dir switch
        {
            LauncherSlotDirection.Up    => "\u2B06\uFE0F",
            LauncherSlotDirection.Down  => "\u2B07\uFE0F",
            LauncherSlotDirection.Left  => "\u2B05\uFE0F",
            _                           => "\u27A1\uFE0F"
        };

        private void ShowGsLauncherToast(string header, string gameName, string thumbnailPath, int seconds)
        {
            try
            {
                EvmeRen.Controls.AchievementToast.ShowActionableToast(
                    MainContentGrid,
                    string.Empty,
                    gameName,
                    string.Empty,
                    "#00C853",
                    header,
                    () => { },
                    thumbnailPath ?? string.Empty,   // right-hand art = the pinned box
                    string.Empty,
                    seconds,
                    "Reminders");
            }
            catch { }
        }

        // -----------------------------------------------------------------
        // Help: the top-bar button opens the contextual help window; hovering it
        // slides its label open and pushes the neighbouring button aside.
        // -----------------------------------------------------------------
        private void OpenHelp_Executed(object sender, ExecutedRoutedEventArgs e) => OpenHelpWindow();

        internal void Help_Click(object sender, RoutedEventArgs e) => OpenHelpWindow();

        private void HelpTopButton_MouseEnter(object sender, MouseEventArgs e) => AnimateHelpReveal(true);

        private void HelpTopButton_MouseLeave(object sender, MouseEventArgs e) => AnimateHelpReveal(false);

        private void AnimateHelpReveal(bool show)
        {
            var template = HelpTopButton?.Template;
            if (template == null) return;

            // The template parts are looked up once and cached; if any is missing the hover does
            // nothing.
            if (_helpLabelHost == null) _helpLabelHost = template.FindName("HelpNavLabelHost", HelpTopButton) as Border;
            if (_helpLeftGap == null) _helpLeftGap = template.FindName("HelpLeftGap", HelpTopButton) as Border;
            if (_helpLabel == null) _helpLabel = template.FindName("HelpNavLabel", HelpTopButton) as TextBlock;
            if (_helpLabelHost == null || _helpLeftGap == null || _helpLabel == null) return;

            double labelWidth = 0;
            if (show)
            {
                // Measured with unbounded space so the label reports its natural width even while
                // its host is animated to 0. If that still gives 0, 104 is used.
                _helpLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                labelWidth = _helpLabel.DesiredSize.Width;
                if (labelWidth <= 0) labelWidth = 104;
            }

            var duration = new Duration(TimeSpan.FromSeconds(show ? 0.15 : 0.13));
            _helpLabelHost.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(labelWidth, duration));
            _helpLeftGap.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(show ? 8 : 0, duration));
            // The text fades in over 0.17 s while the width opens in 0.15 s, and fades out in 0.1
            // s before the 0.13 s close, so the text never shows clipped.
            _helpLabel.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(show ? 1 : 0, new Duration(TimeSpan.FromSeconds(show ? 0.17 : 0.1))));

            // The neighbour shifts left by the gap plus the label. A 96 px label gives a push of
            // -(8 + 96) = -104.
            double push = show ? -(8 + labelWidth) : 0;
            DonatePushTransform?.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(push, duration));
        }

        private void OpenHelpWindow()
        {
            try
            {
                // While onboarding holds the lock, help stays shut. If the lock check itself
                // throws, help opens anyway.
                if (App.Services?.GetService<EvmeRen.Services.Core.OnboardingLockService>()?.IsLocked ?? false) return;
            }
            catch { }

            try { Sfx.Navigation(); } catch { }

            try
            {
                var help = EvmeRen.Services.Help.HelpWindowController.Instance;
                // Set only once. The help window can ask for the current page later, with
                // HelpContextProvider.Current taking precedence over the view model's page.
                if (help.ActivePageKeyProvider == null)
                    help.ActivePageKeyProvider = () => HelpContextProvider.Current ?? ViewModel?.ActivePage;

                string pageKey = (HelpContextProvider.Current ?? ViewModel?.ActivePage)?.Trim();
                // On the home page help opens at the add-a-game topic; on any other page it is
                // opened with null.
                if (!string.IsNullOrEmpty(pageKey) && string.Equals(pageKey, "home", StringComparison.OrdinalIgnoreCase))
                    help.Open("feature.add-a-game");
                else
                    help.Open(null);
            }
            catch { }
        }

        /// <summary>
        /// Finds owned games whose hero art still falls short and re-fetches a better
        /// one. Bounded by a time budget per run, plus a 300ms pause between each
        /// fetch - so a refresh never stalls and never hammers a store. Returns the
        /// number of games whose artwork was improved.
        /// </summary>
        private async Task<int> HealHeroArtworkAsync()
        {
            // A call made while a pass is already running returns 0 at once; the flag is cleared
            // in finally.
            if (_heroArtHealRunning) return 0;
            _heroArtHealRunning = true;

            int improved = 0;
            try
            {
                // Only games not yet examined, so the pass converges -
                // a repeat refresh moves on to anything new instead of re-walking.
                System.Collections.Generic.List<GameData> pending;
                try
                {
                    // Games already marked HeroArtHealAttempted, and games with blank names, never
                    // enter the pass.
                    pending = ViewModel.Games?
                        .Where(g => g != null && !g.HeroArtHealAttempted && !string.IsNullOrWhiteSpace(g.Name))
                        .ToList() ?? new System.Collections.Generic.List<GameData>();
                }
                catch { return 0; }

                if (pending.Count == 0) return 0;

                // Artwork the player can actually see goes first.
                try { pending = OrderVisibleFirst(pending); } catch { }

                var clock = Stopwatch.StartNew();
                bool ranOutOfTime = false;
                var surveyToken = LibraryRefreshToken;
                bool stoppedByUser = false;

                // The survey: checking off the UI thread which games still need a
                // better hero. It gets its own label and its own bar span.
                ViewModel.RefreshStatusText = LocalizationManager.Tr("Checking artwork");
                System.Collections.Generic.List<GameData> needy;
                try
                {
                    // Games found not to need better art are marked here, so later runs skip them.
                    // Games left unchecked when the budget or token stops the loop stay unmarked
                    // and come up next run.
                    needy = await Task.Run(() =>
                    {
                        var found = new System.Collections.Generic.List<GameData>();
                        foreach (var candidate in pending)
                        {
                            if (clock.Elapsed >= HeroArtHealBudget) break;
                            if (surveyToken.IsCancellationRequested) break;
                            try
                            {
                                if (HeroArtHealService.NeedsBetterHero(candidate)) found.Add(candidate);
                                else candidate.HeroArtHealAttempted = true;
                            }
                            catch { }
                        }
                        return found;
                    }).ConfigureAwait(true);
                }
                catch { needy = new System.Collections.Generic.List<GameData>(); }

                // The survey walks the same time budget the fetch pass does, so it can
                // stop early too - hitting the cap here is exactly as much "this run ran
                // out" as timing out mid-fetch would be.
                if (clock.Elapsed >= HeroArtHealBudget) ranOutOfTime = true;
                // The survey fills the first 15% of stage 6, and fetching fills the rest: 3 of 10
                // examined gives 0.15 + 0.85 * 0.3 = 0.405.
                ReportRefreshStage(6, 0.15);

                // From here each game is announced by name and count as it's examined,
                // and the bar tracks the same position.
                var token = surveyToken;
                int examined = 0;
                foreach (var game in needy)
                {
                    if (clock.Elapsed >= HeroArtHealBudget) { ranOutOfTime = true; break; }
                    if (token.IsCancellationRequested) { stoppedByUser = true; break; }

                    examined++;
                    ViewModel.RefreshStatusText = string.Format(
                        LocalizationManager.Tr("Improving artwork  {0} / {1}  -  {2}"), examined, needy.Count, ClampName(game.Name, 30));
                    ReportRefreshStage(6, 0.15 + 0.85 * (needy.Count > 0 ? (double)examined / needy.Count : 1));

                    bool healed = false;
                    // Task.Run keeps TryHealAsync's synchronous start off the UI thread.
                    try { healed = await Task.Run(() => HeroArtHealService.TryHealAsync(game, token)).ConfigureAwait(true); } catch { }

                    if (healed)
                    {
                        improved++;
                        // The detail panel is only rebuilt when the healed game is the one open in
                        // it.
                        if (_lastSelectedGameInListView == game)
                        {
                            try { PopulateDetailPanel(game); } catch { }
                        }
                    }

                    // The 300 ms pause also follows the last fetch.
                    try { await Task.Delay(300).ConfigureAwait(true); } catch { }
                }

                // Saved and flushed even when stopped or out of time, so art healed so far is
                // kept.
                try { await SaveGamesAsync(); } catch { }
                try { ImageDownloadLedger.FlushNow(); } catch { }

                // A cancelled run shows no summary.
                if (stoppedByUser) return improved;

                if (improved > 0 || ranOutOfTime)
                {
                    string message = improved > 0
                        ? string.Format(LocalizationManager.Tr(improved == 1 ? "Improved artwork for {0} game" : "Improved artwork for {0} games"), improved)
                        : LocalizationManager.Tr("Artwork up to date");
                    if (ranOutOfTime) message += "  -  " + LocalizationManager.Tr("Press Refresh again to continue");

                    ViewModel.RefreshStatusText = message;
                    // Holds the summary on screen for 1.8 s before the method returns.
                    try { await Task.Delay(1800).ConfigureAwait(true); } catch { }
                }
            }
            catch { }
            finally
            {
                _heroArtHealRunning = false;
            }
            return improved;
        }

        private void OnHeroVideoRightClicked(object sender, Point screenPoint)
        {
            var player = DetailHeroVideoStage?.Tag as EvmeRen.Controls.PublicProfile.ProfileInlineVideo;
            if (player == null) return;
            // The menu only opens for a video kind that is active and known; otherwise a
            // right-click does nothing.
            if (!_detailHeroActiveVideoKind.HasValue) return;
            if (!_detailHeroKnownVideoKinds.TryGetValue(_detailHeroActiveVideoKind.Value, out var video)) return;

            ShowHeroVideoRightClickMenu(video, player, screenPoint);
        }

        /// <summary>
        /// Profile gallery video right-click, the same per-video menu the detail panel
        /// hero uses. Each row passes its own player and video, so the menu always acts
        /// on the video that was clicked.
        /// </summary>
        public void ShowPulseVideoRightClickMenu(EvmeRen.Models.Pulse.PulseGameVideo video, EvmeRen.Controls.PublicProfile.ProfileInlineVideo player, Point screenPoint)
        {
            ShowHeroVideoRightClickMenu(video, player, screenPoint);
        }
    }
}
