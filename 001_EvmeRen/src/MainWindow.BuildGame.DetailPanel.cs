/*
 * Fills and clears the game detail panel: placeholders, art, metadata, playtime with a pie slice,
 * action-button labels and per-account stamps. ResetDetailPanelToEmptyCore puts every view-model
 * field back to a placeholder, drops images and clears the shared fields _lastDetailPanelGame and
 * _detailActionHookedGame. PopulateDetailImages, PopulateDetailMetadata and PopulateDetailPlaytime
 * write one game's values into ViewModel and the named controls. Button labels come from
 * entitlements, the wallet, the completed-game store and the game's backlog fields. A
 * PropertyChanged hook on the shown game redraws those labels when its Status or backlog fields
 * change. Async callbacks compare their game with _lastDetailPanelGame before touching the panel,
 * so a stale result for a game no longer shown is dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Social;
using EvmeRen.Models;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Career;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Profile;
using DiscordRPC;
using Microsoft.Win32;

namespace EvmeRen
{
    // Detail panel UI (game art, metadata, playtime, pie chart, action buttons, account stamps).
    public partial class MainWindow
    {
        /// <summary>
        /// Returns the panel to the bare "select a game" state: placeholder grid visible,
        /// detail panel hidden, every per-game element cleared.
        /// </summary>
        private void ResetDetailPanelToEmptyCore()
        {
            NoGameSelectedPlaceholder.Visibility = Visibility.Visible;
            GameDetailPanel.Visibility = Visibility.Collapsed;
            GameDataService.PopulateAccountContainerFromGame(null, ViewModel);

            ResetDetailHeroVideo(null);
            // The text fields get the same placeholders that PopulateDetailMetadata writes when a
            // game has no value: "N/A" for metadata, an empty string for price and percentage, and
            // localized "no data" text for achievements and news.
            ViewModel.DetailDescription = "";
            ViewModel.DetailMetacriticScore = "N/A";
            ViewModel.HasDetailMetacriticLink = false;
            ApplyMetacriticBadge(null);
            ViewModel.DetailAchievementCount = LocalizationManager.Tr("NO ACHIEVEMENT DATA");
            ViewModel.DetailAchievementPercentage = "";
            ViewModel.DetailGameActionText = "";
            ViewModel.DetailBacklogButtonText = LocalizationManager.Tr("ADD TO BACKLOG");
            ViewModel.DetailDeveloper = "N/A";
            ViewModel.DetailPublisher = "N/A";
            ViewModel.DetailGenre = "N/A";
            ViewModel.DetailReleaseDate = "N/A";
            ViewModel.DetailCompletionTime = "N/A";
            ViewModel.DetailGameSize = "N/A";
            ViewModel.DetailYourRatingValue = 0;
            ViewModel.DetailGameMode = "N/A";
            ViewModel.DetailSteamCloud = "N/A";
            ViewModel.DetailControllerSupport = "N/A";
            ViewModel.DetailVac = "N/A";
            ViewModel.DetailWebsite = "N/A";
            ViewModel.HasDetailWebsiteLink = false;
            ViewModel.DetailGamePrice = "";
            ViewModel.DetailPlaytimePercentage = "0.0H";
            // The hour strings use the same localized templates as PopulateDetailPlaytimeCore,
            // filled with "0.0H", so the empty panel shows the same wording as a game with no
            // playtime.
            ViewModel.DetailPlaytimeSubtext = string.Format(LocalizationManager.Tr("OF {0} IN LIBRARY"), "0.0H");
            ViewModel.DetailThisWeekHours = "0.0H";
            ViewModel.DetailThisMonthHours = "0.0H";
            ViewModel.DetailThisYearHours = "0.0H";
            ViewModel.DetailThisGameHours = string.Format(LocalizationManager.Tr("THIS GAME {0}"), "0.0H");
            ViewModel.DetailTotalHours = string.Format(LocalizationManager.Tr("LIBRARY {0}"), "0.0H");
            ViewModel.DetailSteamVsEvmeRen = "";
            ViewModel.DetailPieChartPercentage = "0%";
            ViewModel.DetailNewsHeadline = LocalizationManager.Tr("No news available");
            ViewModel.DetailNewsDescription = LocalizationManager.Tr("No description available");
            ViewModel.DetailArticleHeadline = LocalizationManager.Tr("No article available");
            ViewModel.DetailArticleDescription = LocalizationManager.Tr("No description available");
            // Logo and game art are hidden and the fallback art is shown, which is the same state
            // a game whose art has not loaded yet would have.
            ViewModel.IsDetailLogoVisible = false;
            ViewModel.IsDetailGameArtVisible = false;
            ViewModel.IsDetailGameArtFallbackVisible = true;

            // Each named control is null-checked so the reset still runs if that element is
            // absent. Clearing the Tags drops the game object and the path strings that
            // PopulateDetailMetadata stored on the action, backlog and uninstall buttons.
            if (DetailTransparentLogo != null) DetailTransparentLogo.Source = null;
            if (DetailPlatformLogo != null) DetailPlatformLogo.Source = null;
            if (DetailGameAction != null) DetailGameAction.Tag = null;
            if (DetailAddToBacklog != null) DetailAddToBacklog.Tag = null;
            if (DetailUninstall != null) DetailUninstall.Tag = null;
            // Mark-complete is re-enabled so that a disabled state from the previous game, such as
            // too few credits, does not carry over into the empty panel.
            if (DetailMarkCompleted != null) DetailMarkCompleted.IsEnabled = true;

            ClearPieSegments();
            if (ThirdDetailGameThumbnails != null) ThirdDetailGameThumbnails.Children.Clear();
            ForgetPcImagesPanelContents();
            DisposeDetailPanelImages();
            DetailAchievementStrip?.ShowGame(null);
            DetailPlatformSwitcher?.ShowGroup(null, null);
            // Clearing the remembered game makes pending callbacks stop. The mark-complete reload
            // continuation compares against this field, and RefreshDisplayedGamePlaytime returns
            // early when it is null.
            _lastDetailPanelGame = null;
            // Passing null detaches the PropertyChanged handler from the previously hooked game
            // and subscribes nothing new.
            HookDetailActionButtonLiveRefresh(null);

        }

        /// <summary>
        /// Combines three flags: whether "completed_page_unlocked" is owned, whether the wallet
        /// covers ActionFeeService.MarkComplete, and whether this game is already completed. Any
        /// service that cannot be resolved leaves its flag false. The entitlement and wallet calls
        /// are blocked on with GetResult.
        /// </summary>
        private void UpdateMarkCompleteButtonState(GameData game)
        {
            if (DetailMarkCompleted == null) return;
            var entitlements = App.Services.GetService<EntitlementsService>();
            var walletSvc = App.Services.GetService<WalletService>();
            var completedSvc = App.Services.GetService<CompletedGameService>();

            bool hasCompletedFeature = false;
            bool canAfford = false;
            bool alreadyCompleted = false;

            if (entitlements != null)
                hasCompletedFeature = entitlements.IsOwnedAsync("completed_page_unlocked").GetAwaiter().GetResult();

            // The wallet is read only when the feature is owned. Without the feature, canAfford
            // stays false, but this does not disable the button because shouldDisable also
            // requires the feature.
            if (walletSvc != null && hasCompletedFeature)
            {
                var wallet = walletSvc.LoadAsync().GetAwaiter().GetResult();
                canAfford = wallet.CurrentCredits >= ActionFeeService.MarkComplete;
            }

            if (completedSvc != null)
            {
                // The game's ID is the key, with AppId used when ID is null. The same key selects
                // the removal fee below.
                string gameId = game.ID ?? game.AppId;
                // Not waited on here (the load finishes on this thread, so blocking would hang):
                // before the first load ends, the button is set again once it has.
                var load = completedSvc.LoadAsync();
                // If the load is still running, IsAlreadyCompleted reads whatever has loaded so
                // far. The continuation reruns this method on the dispatcher only when the load
                // ran to completion and the same game object is still displayed. A faulted or
                // cancelled load does not trigger a rerun.
                if (!load.IsCompleted)
                    _ = load.ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
                        { if (ReferenceEquals(_lastDetailPanelGame, game)) UpdateMarkCompleteButtonState(game); })),
                        TaskContinuationOptions.OnlyOnRanToCompletion);
                alreadyCompleted = completedSvc.IsAlreadyCompleted(gameId);
            }

            // Already-completed games stay enabled so removal is always reachable. Otherwise the
            // button is disabled only when the feature is owned and credits are below the fee. For
            // example, an owned feature with credits under the fee gives a disabled button, while
            // an unowned feature gives an enabled button showing the lock prefix.
            bool shouldDisable = hasCompletedFeature && !canAfford;
            DetailMarkCompleted.IsEnabled = alreadyCompleted ? true : !shouldDisable;

            string btnText;
            if (alreadyCompleted)
            {
                // The "FREE" variant is chosen when CompletionRemovalFee for this game's key is
                // zero or less.
                string removeLabel = EvmeRen.Services.Economy.CompletionRemovalFee
                                                .ForSourceGameId(game.ID ?? game.AppId) > 0
                    ? LocalizationManager.Tr("REMOVE COMPLETED")
                    : LocalizationManager.Tr("REMOVE COMPLETED  ·  FREE");
                btnText = "🗑 " + removeLabel;
            }
            else
            {
                // The lock prefix marks a feature that is not owned. The button is still enabled
                // in that case, per the rule above.
                btnText = !hasCompletedFeature ? "🔒 " + LocalizationManager.Tr("MARK COMPLETE") : LocalizationManager.Tr("MARK COMPLETE");
            }
            DetailMarkCompleted.Content = btnText;
            // The compact button copies both the text and the enabled state from the main button,
            // so the two never disagree.
            if (CompactMarkCompleted != null)
            {
                CompactMarkCompleted.Content = btnText;
                CompactMarkCompleted.IsEnabled = DetailMarkCompleted.IsEnabled;
            }
        }
        /// <summary>
        /// Refreshes the play/install label first, then the backlog label. This method is the one
        /// rerun by the live PropertyChanged hook.
        /// </summary>
        private void RefreshDetailActionButtons(GameData game)
        {
            if (game == null || ViewModel == null) return;

            RefreshDetailGameActionLabel(game);

            bool hasBacklogFeature = false;
            var entitlements = App.Services.GetService<EntitlementsService>();
            // Any failure while checking the entitlement is swallowed and treated as not owned.
            if (entitlements != null) { try { hasBacklogFeature = entitlements.IsOwnedAsync("backlog_page_unlocked").GetAwaiter().GetResult(); } catch { } }

            // A game with a non-empty BacklogType that is not yet completed always offers removal,
            // even without the entitlement. For example, BacklogType set with BacklogCompleted
            // true falls through to one of the add labels, with a lock prefix only when the
            // feature is not owned.
            if (!string.IsNullOrEmpty(game.BacklogType) && !game.BacklogCompleted) ViewModel.DetailBacklogButtonText = LocalizationManager.Tr("REMOVE FROM BACKLOG");
            else if (!hasBacklogFeature) ViewModel.DetailBacklogButtonText = "🔒 " + LocalizationManager.Tr("ADD TO BACKLOG");
            else ViewModel.DetailBacklogButtonText = LocalizationManager.Tr("ADD TO BACKLOG");


        }
        private void RefreshDetailGameActionLabel(GameData game)
        {
            if (game == null || ViewModel == null) return;
            // The PSN and Xbox platform checks are case-insensitive. A game counts as Xbox 360
            // only when its platform is Xbox and XboxEditionLabel reports a 360 edition; such
            // games get no action button.
            bool isPs3 = string.Equals(game.Platform, "PSN", StringComparison.OrdinalIgnoreCase);
            bool isX360 = string.Equals(game.Platform, "Xbox", StringComparison.OrdinalIgnoreCase)
                          && XboxEditionLabel.IsXbox360(game.EffectivePlatformEdition);


            ViewModel.DetailGameActionVisibility = isX360 ? Visibility.Collapsed : Visibility.Visible;
            string close = BuildDetailCloseLabel(game, isPs3);
            // A non-null label from BuildDetailCloseLabel wins. Otherwise PSN games always show
            // PLAY, and other games show PLAY only when Status equals "INSTALLED" exactly
            // (case-sensitive); any other status shows INSTALL.
            ViewModel.DetailGameActionText = close
                ?? (isPs3 || game.Status == "INSTALLED" ? "▶ " + LocalizationManager.Tr("PLAY") : LocalizationManager.Tr("INSTALL"));

            // Hero button: only touched directly on the UI thread.
            if (DetailGameAction != null && Dispatcher.CheckAccess())
            {
                DetailGameAction.Content = ViewModel.DetailGameActionText;
                DetailGameAction.Visibility = ViewModel.DetailGameActionVisibility;
            }

            // Party-up button: visibility from availability, enabled state from readiness.
            ViewModel.DetailPartyUpVisibility = PartyUp.IsAvailable(game) ? Visibility.Visible : Visibility.Collapsed;
            // The view-model values are set on any thread. The controls themselves are written
            // below only on the dispatcher thread.
            ViewModel.DetailPartyUpIsEnabled = IsPartyUpReady(game);
            if (DetailPartyUp != null && Dispatcher.CheckAccess())
            {
                DetailPartyUp.Visibility = ViewModel.DetailPartyUpVisibility;
                DetailPartyUp.IsEnabled = ViewModel.DetailPartyUpIsEnabled;
            }
        }


        /// <summary>
        /// At most one game is subscribed at a time. Hooking the same reference again is a no-op so
        /// the handler is never attached twice, and null only detaches the current game.
        /// </summary>
        private void HookDetailActionButtonLiveRefresh(GameData game)
        {
            if (ReferenceEquals(_detailActionHookedGame, game)) return;

            if (_detailActionHookedGame != null)
            {
                _detailActionHookedGame.PropertyChanged -= OnDetailActionGamePropertyChanged;
                _detailActionHookedGame = null;
            }

            if (game == null) return;

            _detailActionHookedGame = game;
            game.PropertyChanged += OnDetailActionGamePropertyChanged;
        }

        private void OnDetailActionGamePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these three properties change the button labels, so all other notifications are
            // ignored.
            if (e.PropertyName is not ("Status" or "BacklogType" or "BacklogCompleted"))
                return;

            var game = sender as GameData;
            // The reference check drops events still arriving from a game that was unhooked after
            // it raised them.
            if (game == null || !ReferenceEquals(game, _detailActionHookedGame))
                return;

            // The refresh always runs on the dispatcher thread, and is held back through
            // DeferUntilDetailHealBatchEnded. Events raised on other threads are posted with
            // BeginInvoke.
            if (Dispatcher.CheckAccess())
                DeferUntilDetailHealBatchEnded(() => RefreshDetailActionButtons(game));
            else
                Dispatcher.BeginInvoke(new Action(() => DeferUntilDetailHealBatchEnded(() => RefreshDetailActionButtons(game))));
        }

        private void PopulateDetailImages(GameData game)
{
    // Splitting on the invalid file-name characters and joining with "_" replaces each such
    // character. For example, "Half:Life" becomes "Half_Life" and "A<>B" becomes "A__B". The
    // result names a folder under Data/img in the app's base directory.
    var safeName = string.Join("_", game.Name.Split(Path.GetInvalidFileNameChars()));
    var gameImgDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "img", safeName);

    // Platform brand next to the title, from the logo cache.
    if (DetailPlatformLogo != null)
        DetailPlatformLogo.Source = PlatformLogoCache.GetStatsColumnLogo(game.Platform);

    // Reset the transparent logo for the new game; BeginLoadDetailHeroAndLogo populates it.
    if (DetailTransparentLogo != null) DetailTransparentLogo.Source = null;
    ViewModel.IsDetailLogoVisible = false;

    // Both incoming hero layers are cleared before the new hero, logo and reel loads are started.
    ClearHeroReelIncomingLayer(DetailHeroArtIncoming);
    ClearHeroReelIncomingLayer(DetailHeroArtNextIncoming);
    BeginLoadDetailHeroAndLogo(game, gameImgDir);

    BeginLoadHeroReel(game);
}


        /// <summary>
        /// Candidates are tried in a fixed order: background.jpg, background.png, wide.jpg and
        /// wide.png from the game folder, then the header image, then ImageStorageService's list.
        /// Missing and duplicate paths are skipped. Blank images are removed, and each remaining
        /// image is scored with FillScore on its header pixel size. The result is null on no
        /// candidates, cancellation, an unloadable winner or any exception; chosenPath is set only
        /// when the bitmap loads.
        /// </summary>
        private BitmapImage SelectBestHeroImage(
            GameData game,
            string gameImgDir,
            out bool everyCandidateBlank,
            out string chosenPath,
            CancellationToken token = default)
        {
            everyCandidateBlank = false;
            chosenPath = null;
            try
            {
                var candidates = new List<string>();
                void AddIfExists(string p) { if (!string.IsNullOrEmpty(p) && File.Exists(p) && !candidates.Contains(p)) candidates.Add(p); }

                AddIfExists(Path.Combine(gameImgDir, "background.jpg"));
                AddIfExists(Path.Combine(gameImgDir, "background.png"));
                AddIfExists(Path.Combine(gameImgDir, "wide.jpg"));
                AddIfExists(Path.Combine(gameImgDir, "wide.png"));

                if (!string.IsNullOrEmpty(game.HeaderImagePath) &&
                    !game.HeaderImagePath.StartsWith("pack://"))
                    AddIfExists(Path.IsPathRooted(game.HeaderImagePath)
                        ? game.HeaderImagePath
                        : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, game.HeaderImagePath));

                try
                {
                    // A failure while listing the storage candidates is swallowed, so the folder
                    // and header candidates still count.
                    foreach (var p in EvmeRen.Services.Platform.ImageStorageService.GetHeroArtworkCandidates(game.Name))
                    {
                        AddIfExists(Path.IsPathRooted(p) ? p : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p));
                    }
                }
                catch { }

                if (candidates.Count == 0) return null;
                if (token.IsCancellationRequested) return null;

                var nonBlank = new List<string>();
                foreach (var p in candidates)
                {
                    if (token.IsCancellationRequested) return null;
                    if (!EvmeRen.Helpers.Imaging.ImageBlankDetector.IsBlank(p)) nonBlank.Add(p);
                }

                // This separates "images exist but every one is blank" from "no images at all",
                // which only returns null.
                if (nonBlank.Count == 0)
                {
                    everyCandidateBlank = true; // signal fallback-card to force
                    return null;
                }

                string bestPath = null;
                double bestScore = double.MinValue;
                // Header reads happen after the blank check.
                foreach (var p in nonBlank)
                {
                    if (token.IsCancellationRequested) return null;
                    var (w, h) = HeroPixelSize(p);
                    double s = EvmeRen.Services.Platform.HeroArtScoring.FillScore(w, h);
                    // The comparison is strict, so on a tie the earlier path in candidate order
                    // wins. For example, background.jpg beats a wide.png with an equal score.
                    if (s > bestScore) { bestScore = s; bestPath = p; }
                }

                if (token.IsCancellationRequested) return null;
                if (bestPath == null) return null;

                var bmp = TryLoadBitmap(bestPath, HeroReelDecodeWidth);
                if (bmp != null) chosenPath = bestPath;
                return bmp;
            }
            catch { return null; }
        }

        // Cheap header dimension peek, used to score hero candidates by fill.
        private static (int w, int h) HeroPixelSize(string path)
            => EvmeRen.Helpers.Imaging.ImageHeaderReader.GetPixelSize(path);
        // User-picked background. Empty, remote, pack, missing or unloadable paths return null.
        private BitmapImage TryLoadCustomBackground(GameData game, out string chosenPath)
        {
            // Any value starting with "http" is rejected, which covers "https" too. Relative paths
            // are resolved against the app's base directory before the existence check.
            chosenPath = null;
            string raw = game?.CustomBackgroundImagePath;
            if (string.IsNullOrWhiteSpace(raw)) return null;
            if (raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return null;
            if (raw.StartsWith("pack://", StringComparison.OrdinalIgnoreCase)) return null;

            string abs = Path.IsPathRooted(raw)
                ? raw
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, raw);
            if (!File.Exists(abs)) return null;
            var bmp = TryLoadBitmap(abs, HeroReelDecodeWidth);
            if (bmp != null) chosenPath = abs;
            return bmp;
        }
        private void PopulateDetailMetadata(GameData game)
{
    // Long desc falls back LongDescription → BlurbDescription → bare placeholder so a game
    // with either source populated still renders.
    var longDesc  = game.LongDescription ?? string.Empty;
    var blurbDesc = game.BlurbDescription ?? string.Empty;
    // Skip imported placeholder-gibberish in LongDescription; fall back to BlurbDescription.
    var description = !EvmeRen.Services.Platform.InstalledGamesMetadataEnricher.IsBlankOrPlaceholderDescription(longDesc) ? longDesc
                   : !EvmeRen.Services.Platform.InstalledGamesMetadataEnricher.IsBlankOrPlaceholderDescription(blurbDesc) ? blurbDesc
                   : LocalizationManager.Tr("No description available.");
    ViewModel.DetailDescription = description;
    ViewModel.DetailMetacriticScore = game.MetacriticScore ?? "N/A";
    // Metacritic link only when a score can be read.
    ViewModel.HasDetailMetacriticLink = EvmeRen.Helpers.MetacriticHelper.TryGetScore(game, out _);
    ApplyMetacriticBadge(game);
    // Achievement count + percent label.
    if (game.TotalAchievements > 0)
    {
        // The shown percent is computed from the counts, while the count string shows the game's
        // own AchievementPercentage. For example, 10 of 40 gives 25, displayed as "25%". A zero
        // total takes the "N/A" branch, so there is no division by zero.
        double progressPercentage = (double)game.UnlockedAchievements / game.TotalAchievements * 100;
        ViewModel.DetailAchievementCount = string.Format(LocalizationManager.Tr("{0} OF {1} ({2}%)"), game.UnlockedAchievements, game.TotalAchievements, game.AchievementPercentage);
        ViewModel.DetailAchievementPercentage = $"{progressPercentage:F0}%";
    }
    else
    {
        ViewModel.DetailAchievementCount = "N/A";
        ViewModel.DetailAchievementPercentage = "";
    }

    // The action button carries the whole game, while the backlog and uninstall buttons carry only
    // game.Path. The reset clears all three.
    if (DetailGameAction != null) DetailGameAction.Tag = game;
    if (DetailAddToBacklog != null) DetailAddToBacklog.Tag = game.Path;
    if (DetailUninstall != null) DetailUninstall.Tag = game.Path;

    // Runs after the Tags are set and before the metadata rows. The completion time below is
    // uppercased inside the localized "HOURS" template.
    RefreshDetailActionButtons(game);

    ViewModel.DetailDeveloper = !string.IsNullOrEmpty(game.Developer) ? game.Developer : "N/A";
    ViewModel.DetailPublisher = !string.IsNullOrEmpty(game.Publisher) ? game.Publisher : "N/A";
    ViewModel.DetailGenre = !string.IsNullOrEmpty(game.Genre) ? game.Genre : "N/A";
    ViewModel.DetailReleaseDate = FormatReleaseDateLocalized(game.ReleaseDate);
    ViewModel.DetailCompletionTime = !string.IsNullOrEmpty(game.CompletionTime)
        ? string.Format(LocalizationManager.Tr("{0} HOURS"), game.CompletionTime.ToUpper())
        : "N/A";
    ViewModel.DetailGameSize = !string.IsNullOrEmpty(game.SizeInGB) ? game.SizeInGB : "N/A";
    // Personal star rating.
    ViewModel.DetailYourRatingValue = EvmeRen.Helpers.GameRatingMirror.ToStarValue(game.PersonalRating);
    // GameModes first, then GameMode, then "N/A".
    ViewModel.DetailGameMode = !string.IsNullOrWhiteSpace(game.GameModes) ? game.GameModes
        : !string.IsNullOrEmpty(game.GameMode) ? game.GameMode
        : "N/A";
    ViewModel.DetailSteamCloud = !string.IsNullOrEmpty(game.SteamCloudSupport) ? game.SteamCloudSupport : "N/A";
    ViewModel.DetailControllerSupport = !string.IsNullOrEmpty(game.ControllerSupport) ? game.ControllerSupport : "N/A";
    ViewModel.DetailVac = !string.IsNullOrEmpty(game.VacSupportedStatus) ? game.VacSupportedStatus : "N/A";
    ViewModel.DetailGamePrice = !string.IsNullOrEmpty(game.GamePrice) ? game.GamePrice : "";
    ViewModel.DetailWebsite = !string.IsNullOrEmpty(game.GameWebsite) ? game.GameWebsite : "N/A";
    // Clickable only when a website URL is present.
    ViewModel.HasDetailWebsiteLink = !string.IsNullOrWhiteSpace(game.GameWebsite);
    // Platform rows are applied after the generic fields because for PSN the row logic overwrites
    // DetailControllerSupport with "FULL SUPPORT".
    ViewModel.IsPieChartPercentageVisible = true;
    ApplyPlatformSpecificDetailRows(game);

    // Recent news: shown only when the language filter passes; text is sanitized.
    bool showNews = NewsLanguageMatcher.ShouldShow(
        game.NewsHeadline + " " + game.LatestNewsDescription);
    string newsHeadline = showNews ? NewsContentSanitizer.Clean(game.NewsHeadline) : "";
    string newsDescription = showNews ? NewsContentSanitizer.Clean(game.LatestNewsDescription) : "";
    ViewModel.DetailNewsHeadline = !string.IsNullOrEmpty(newsHeadline) ? newsHeadline : "No news available";
    ViewModel.DetailNewsDescription = !string.IsNullOrEmpty(newsDescription)
        ? GameDataService.TruncateToMaxChars(newsDescription, 800)
        : "No description available";
    // The link is null unless the news is shown, the link text is non-empty and it parses as an
    // absolute URI.
    DetailNewsLink.NavigateUri = showNews && !string.IsNullOrEmpty(game.NewsLink) && Uri.TryCreate(game.NewsLink, UriKind.Absolute, out var newsUri) ? newsUri : null;

    // Recent article: same gating and cleaning.
    bool showArticle = NewsLanguageMatcher.ShouldShow(
        game.LatestArticleHeadline + " " + game.LatestArticleDescription);
    string articleHeadline = showArticle ? NewsContentSanitizer.Clean(game.LatestArticleHeadline) : "";
    string articleDescription = showArticle ? NewsContentSanitizer.Clean(game.LatestArticleDescription) : "";
    ViewModel.DetailArticleHeadline = !string.IsNullOrEmpty(articleHeadline) ? articleHeadline : "No article available";
    ViewModel.DetailArticleDescription = !string.IsNullOrEmpty(articleDescription)
        ? GameDataService.TruncateToMaxChars(articleDescription, 800)
        : "No description available";
    DetailArticleLink.NavigateUri = showArticle && !string.IsNullOrEmpty(game.LatestArticleLink) && Uri.TryCreate(game.LatestArticleLink, UriKind.Absolute, out var articleUri) ? articleUri : null;
}
/// <summary>
/// Shows the VAC row only for Steam, hides the size row for PSN, and shows the controller row for
/// PSN or whenever controller text exists. PSN relabels achievements as trophies and hides that row
/// when the total is zero, while other platforms always show it. Any exception is swallowed.
/// </summary>
private void ApplyPlatformSpecificDetailRows(GameData game)
        {
            try
            {
                bool isPsn = string.Equals(game?.Platform, "PSN", StringComparison.OrdinalIgnoreCase);
                bool isSteam = string.Equals(game?.Platform, "Steam", StringComparison.OrdinalIgnoreCase);

                if (ThirdDetailValveAntiCheat != null)
                    ThirdDetailValveAntiCheat.Visibility = isSteam ? Visibility.Visible : Visibility.Collapsed;

                if (ThirdDetailGameSize != null)
                    ThirdDetailGameSize.Visibility = isPsn ? Visibility.Collapsed : Visibility.Visible;

                if (ThirdDetailControllerSupport != null)
                    ThirdDetailControllerSupport.Visibility = isPsn || !string.IsNullOrWhiteSpace(game?.ControllerSupport)
                        ? Visibility.Visible
                        : Visibility.Collapsed;

                if (isPsn)
                {
                    ViewModel.DetailControllerSupport = "FULL SUPPORT";
                    if (ThirdDetailAchievementsLabel != null)
                        ThirdDetailAchievementsLabel.Text = LocalizationManager.Tr("TROPHIES");
                    if (ThirdDetailAchievements != null)
                        ThirdDetailAchievements.Visibility = (game?.TotalAchievements ?? 0) > 0
                            ? Visibility.Visible
                            : Visibility.Collapsed;
                }
                else
                {
                    if (ThirdDetailAchievementsLabel != null)
                        ThirdDetailAchievementsLabel.Text = LocalizationManager.Tr("MainWindow_AchievementsColon");
                    if (ThirdDetailAchievements != null)
                        ThirdDetailAchievements.Visibility = Visibility.Visible;
                }
            }
            catch { /* Layout null — nothing to hide */ }
        }

        /// <summary>
        /// An unset language or any "en" / "en-*" language (for example "en-GB") shows the raw text
        /// cut by Truncate at 30. Other languages try the invariant culture first, then the app
        /// culture, and format a parsed date with DateDisplayHelper.Date. If neither parse
        /// succeeds, the truncated raw text is returned.
        /// </summary>
        private static string FormatReleaseDateLocalized(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "N/A";
            var lang = LocalizationManager.Instance.CurrentLanguage;
            bool isEnUS = string.IsNullOrWhiteSpace(lang)
                       || lang.Equals("en", StringComparison.OrdinalIgnoreCase)
                       || lang.StartsWith("en-", StringComparison.OrdinalIgnoreCase);
            if (isEnUS) return Truncate(raw, 30);

            try
            {
                var culture = ResolveCulture(lang);
                if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                    || DateTime.TryParse(raw, culture, DateTimeStyles.None, out d))
                {
                    return DateDisplayHelper.Date(d);
                }
            }
            catch { /* fall through */ }
            return Truncate(raw, 30);
        }

        /// <summary>
        /// An unknown culture name makes GetCultureInfo throw, and that exception is caught so the
        /// invariant culture is returned instead.
        /// </summary>
        private static CultureInfo ResolveCulture(string appLang)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(appLang))
                    return CultureInfo.GetCultureInfo(appLang);
            }
            catch { }
            return CultureInfo.InvariantCulture;
        }
       
        private void PopulateDetailPlaytime(GameData game)
        {
            // The finally block ensures EndDetailPanelHealBatch always pairs with
            // BeginDetailPanelHealBatch, even when the core throws.
            BeginDetailPanelHealBatch();
            try
            {
                PopulateDetailPlaytimeCore(game);
            }
            finally
            {
                EndDetailPanelHealBatch();
            }
        }

        private void PopulateDetailPlaytimeCore(GameData game)
        {
            // Week / month / year / game total from GameIntervalBreakdown.
            var iv = PlaytimeDisplayResolver.GameIntervalBreakdown(game);
            double liveWeekMinutes = iv.Week;
            double liveMonthMinutes = iv.Month;
            double liveYearMinutes = iv.Year;
            double totalPlaySeconds = iv.GameTotal;
            double totalMinutes = totalPlaySeconds / 60.0;
            // Launch count.
            int launchCount = GameTitleTotals.ResolveLaunches(game, null, null);
            ViewModel.DetailLaunches = launchCount.ToString("N0", CultureInfo.CurrentCulture);
            // Library minutes take the larger of the sum of non-negative PlaytimeMinutes and the
            // tracker's total seconds divided by 60. For example, a games sum of 600 and a tracker
            // total of 45,000 seconds (750 minutes) gives 750.
            double libraryMinutesFromGames = ViewModel.Games.Sum(g => Math.Max(0, g.PlaytimeMinutes));
            var playtimeSvc = App.Services?.GetService<GamePlaytimeService>();
            double libraryMinutesFromTracker = (playtimeSvc?.GetTotalTrackedSeconds() ?? 0) / 60.0;
            double libraryMinutes = Math.Max(libraryMinutesFromGames, libraryMinutesFromTracker);
            libraryMinutes = Math.Max(libraryMinutes, totalPlaySeconds);
            double libraryHours = libraryMinutes / 60.0;

            // "THIS GAME" shows N/A when the game's playtime is flagged unavailable.
            string totalDisplay = game != null && game.PlaytimeUnavailable
                ? LocalizationManager.Tr("N/A")
                : FormatHours(totalPlaySeconds);
            ViewModel.DetailTotalHours = string.Format(
                LocalizationManager.Tr("LIBRARY {0}"),
                FormatHours(libraryMinutes));
            ViewModel.DetailThisGameHours = string.Format(
                LocalizationManager.Tr("THIS GAME {0}"),
                totalDisplay);
            ViewModel.DetailSteamVsEvmeRen = ViewModel.ComputeSteamVsEvmeRen(game);
            ViewModel.DetailThisWeekHours = FormatHours(liveWeekMinutes);
            ViewModel.DetailThisMonthHours = FormatHours(liveMonthMinutes);
            ViewModel.DetailThisYearHours = FormatHours(liveYearMinutes);
            ViewModel.DetailPlaytimePercentage = FormatHours(totalPlaySeconds);
            ViewModel.DetailPlaytimeSubtext = string.Format(
                LocalizationManager.Tr("OF {0} IN LIBRARY"),
                FormatHours(libraryMinutes));

            // A zero library total gives 0 instead of dividing by zero, and the result is clamped
            // to the range 0 to 100.
            double percentage = libraryHours > 0 ? (totalMinutes / libraryHours) * 100 : 0;
            if (percentage < 0) percentage = 0;
            if (percentage > 100) percentage = 100;

            ClearPieSegments();
            if (percentage > 0 && ThirdDetailPieChart != null)
            {
                // The sweep is the percentage of 360 degrees, raised to at least 6 degrees so a
                // tiny share still shows and capped at 359.9 because a full 360-degree arc has the
                // same start and end point. For example, 50% gives 180 and an arc from -90 to 90,
                // while 1% gives 3.6, raised to 6.
                double sweep = Math.Min(359.9, Math.Max(6, (percentage / 100.0) * 360.0));
                ThirdDetailPieChart.Data = BuildArcSegment(
                    60, 60, 60, 37,
                    90 - sweep,
                    90
                );
            }

            // 0 shows "0%", anything below 0.1 shows "<0.1%", and otherwise at most one decimal is
            // shown. For example, 12.345 shows "12.3%" and 50 shows "50%".
            ViewModel.DetailPieChartPercentage =
                percentage <= 0 ? "0%" : (percentage < 0.1 ? "<0.1%" : percentage.ToString("0.#") + "%");
        }

        /// <summary>
        /// Re-populates the detail panel's playtime for the currently displayed game,
        /// marshalling to the UI thread when called from another thread.
        /// </summary>
        internal void RefreshDisplayedGamePlaytime()
        {
            // The field is read once, so the posted delegate works on the game shown when the call
            // was made, even if the selection changes before it runs.
            var target = _lastDetailPanelGame;
            if (target == null) return;
            try
            {
                if (Dispatcher.CheckAccess()) PopulateDetailPlaytime(target);
                else Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { PopulateDetailPlaytime(target); } catch { /* detail panel may already be reset */ }
                }));
            }
            catch { }
        }


        /// <summary>
        /// Returns the first value that is not null or whitespace, unmodified and untrimmed, or an
        /// empty string when none qualifies.
        /// </summary>
        private static string FirstNonEmpty(params string[] candidates)
        {
            foreach (var c in candidates)
                if (!string.IsNullOrWhiteSpace(c)) return c;
            return string.Empty;
        }

        /// <summary>
        /// Searches Games first, then PendingGames, for a game on the same platform
        /// (case-insensitive) with a non-blank selector value, so an indexed game wins over a
        /// pending one. The selector is invoked again on the match to read the value.
        /// </summary>
        private string SiblingStamp(string platform, Func<GameData, string> selector)
        {
            bool Match(GameData g) => string.Equals(g.Platform, platform, StringComparison.OrdinalIgnoreCase)
                                      && !string.IsNullOrWhiteSpace(selector(g));
            return FirstNonEmpty(
                ViewModel.Games.FirstOrDefault(Match) is { } indexed ? selector(indexed) : null,
                ViewModel.PendingGames.FirstOrDefault(Match) is { } pending ? selector(pending) : null);
        }

        /// <summary>
        /// Same search as SiblingStamp, but the account ID must also match, trimmed and
        /// case-insensitive. With no ID selector for the platform, or a blank ID on this game, it
        /// returns an empty string instead of falling back to a platform-wide match.
        /// </summary>
        private string SiblingStampSameAccount(GameData game, string platform, Func<GameData, string> selector)
        {
            var idSel = AccountIdSelector(platform);
            var myId = idSel?.Invoke(game)?.Trim() ?? string.Empty;
            if (idSel == null || myId.Length == 0) return string.Empty;

            bool Match(GameData g) => string.Equals(g.Platform, platform, StringComparison.OrdinalIgnoreCase)
                                      && !string.IsNullOrWhiteSpace(selector(g))
                                      && string.Equals(idSel(g)?.Trim(), myId,
                                                       StringComparison.OrdinalIgnoreCase);
            return FirstNonEmpty(
                ViewModel.Games.FirstOrDefault(Match) is { } indexed ? selector(indexed) : null,
                ViewModel.PendingGames.FirstOrDefault(Match) is { } pending ? selector(pending) : null);
        }

    
        // Account = account ID when one is known, whole platform otherwise.
        private string AccountScopedStamp(GameData game, string platform, Func<GameData, string> selector)
        {
            // With a known account ID only that account's siblings are searched; otherwise the
            // first sibling on the platform is used.
            var idSel = AccountIdSelector(platform);
            var myId = idSel?.Invoke(game)?.Trim() ?? string.Empty;
            if (idSel != null && myId.Length > 0)
                return SiblingStampSameAccount(game, platform, selector);
            return SiblingStamp(platform, selector);
        }

        private static string FlagUrlOrFromCode(string flagUrl, string countryCode)
        {
            // An explicit URL wins. Otherwise a two-letter code builds a flag image URL from the
            // lowercased code, for example "DE" becomes "de". Any other code length yields an
            // empty string.
            if (!string.IsNullOrWhiteSpace(flagUrl)) return flagUrl;
            if (countryCode.Length == 2)
                return $"https://flagcdn.com/w40/{countryCode.ToLowerInvariant()}.png";
            return string.Empty;
        }

        /// <summary>Account stamp from the lazily resolved provider; an empty stamp on failure.</summary>
        private EvmeRenAccountStamp GetEvmeRenAccountStamp()
        {
            try
            {
                // The provider is resolved once and cached in _evmeRenStampProvider. If it
                // resolves to null, the ??= retries on the next call, and both a missing provider
                // and an exception return an empty stamp.
                _evmeRenStampProvider ??= App.Services?.GetService<EvmeRenAccountStampProvider>();
                return _evmeRenStampProvider?.GetStamp() ?? new EvmeRenAccountStamp();
            }
            catch { return new EvmeRenAccountStamp(); }
        }
    }
}
