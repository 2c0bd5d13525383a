/*
 * Mirrors view-model state onto hand-named WPF elements of the main window: the account-bar
 * figures, badges and visibility flags, the game detail panel, and the platform account elements.
 * PropertyChanged handlers filter by property name. When a change is raised off the UI thread,
 * they move to it with Dispatcher.BeginInvoke, then call Sync* methods that null-check each
 * element and swallow exceptions. Detail syncing can be deferred: while a batch depth counter is
 * above zero, matching changes only set owe flags, and the outermost EndDetailPanelHealBatch
 * replays each owed sync once. The file also handles detail-section toggles, loadout flyout
 * clicks, display-mode switching, and wiring for the key-sequence service and remote feature
 * gates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using System.IO;
using System.Text.Json;
using System.Windows.Controls.Primitives;
using System.Collections.Concurrent;

using System.Windows.Media.Animation;
using System.Linq;
using System.Globalization;
using MemoryStream = System.IO.MemoryStream;
using FileAccess = System.IO.FileAccess;
using HttpClient = System.Net.Http.HttpClient;
using JsonSerializer = System.Text.Json.JsonSerializer;
using HttpResponseMessage = System.Net.Http.HttpResponseMessage;

using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.EasterEggs;
using EvmeRen.Services.Server;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Social;
using EvmeRen.Resources.Converters;
using EvmeRen.Services;
using EvmeRen.ViewModels;
namespace EvmeRen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Handles account view-model PropertyChanged through two independent filters. A null or
        /// empty property name means every property changed, by the INotifyPropertyChanged
        /// convention. Such a name passes both filters, as ValuesReady does, so it triggers the XP
        /// delta check and a full account-bar sync. Each branch runs inline on the UI thread, or is
        /// queued there with BeginInvoke, so a background raiser never waits for the UI.
        /// </summary>
        private void OnAccountForHeal(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var pn = e.PropertyName;
            if (pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.Xp)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.ValuesReady)
                || string.IsNullOrEmpty(pn))
            {
                if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke(new System.Action(TryFloatXpDelta));
                else TryFloatXpDelta();
            }
            // Re-apply the snapshot when any visual property changes, not just the
            // origin ones (Gs/Cr/AvatarImage). The snapshot is idempotent so
            // re-applying on subsequent changes is harmless.
            if (pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.Gs)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.Cr)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.AvatarImage)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.HasTopRanks)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.TopRanks)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.ShowDonatePill)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.IsPro)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.HasDonated)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.IsAdmin)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.IsModerator)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.IsStaff)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.IsFounder)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.ValuesReady)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.NumbersReadyVisible)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.NumbersLoadingVisible)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.StreamerMode)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.GameScoreVisible)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.CreditsVisible)
                || pn == nameof(EvmeRen.ViewModels.AccountDisplayViewModel.LevelVisible)
                || string.IsNullOrEmpty(pn))
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new System.Action(SyncAccountElements));
                }
                else SyncAccountElements();
            }
        }

        // Pushes the VM's account-bar state onto the named UI elements.
        // VM is the source of truth for visibility flags.
        // Called from the VM PropertyChanged handler.
        internal void SyncAccountElements()
        {
            try
            {
                // The VM reference and ValuesReady are read once, so every element below is set
                // from the same snapshot of the ready flag.
                var vm = AccountDisplayVm;
                if (vm == null) return;
                bool ready = vm.ValuesReady;
                // Only mark the ticker ready once values have landed, so the bar never
                // flashes the raw figure before the roll-up effect.
                if (AccountGsTicker != null)
                {
                    // Ready is cleared before Value is assigned and set again only afterwards.
                    // While values are not ready, the assignment therefore always happens with
                    // Ready false. Once they are ready, Ready is never dropped across the
                    // assignment.
                    if (!ready) AccountGsTicker.Ready = false;
                    AccountGsTicker.Value = vm.Gs;
                    // Later live changes count up.
                    if (ready) AccountGsTicker.Ready = true;
                }

                // Every number-row element flips between its value and its loading
                // placeholder together; streamer mode hides both.
                bool streamerMode = vm.StreamerMode;
                // Worked cases: ready and not streaming gives data Visible and loading Collapsed.
                // Not ready and not streaming gives the reverse. Streamer mode collapses both
                // whatever ready is.
                System.Windows.Visibility statsDataVis = ready && !streamerMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                System.Windows.Visibility statsLoadingVis = !ready && !streamerMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                if (AccountGsTicker != null) AccountGsTicker.Visibility = statsDataVis;
                if (AccountGsLoading != null) AccountGsLoading.Visibility = statsLoadingVis;
                if (AccountCrTicker != null) AccountCrTicker.Visibility = statsDataVis;
                if (AccountCrLoading != null) AccountCrLoading.Visibility = statsLoadingVis;
                if (AccountLevelText != null)
                {
                    AccountLevelText.Visibility = statsDataVis;
                    // The level metal styling is applied only when the level text element exists,
                    // using the current UserLevelDisplayText.
                    ApplyAccountBarLevelMetal(UserLevelDisplayText);
                }
                if (AccountLevelLoading != null) AccountLevelLoading.Visibility = statsLoadingVis;

                // Per-stat Profile -> Settings toggles, AND'd with the streamer-mode override.
                // Fully hide each stat's separator + panel so toggling a stat off leaves
                // whatever remains visually flush instead of a stranded divider with empty
                // space after it.
                bool showLevel = EvmeRen.Helpers.AccountPreferences.ShowAccountBarLevel;
                bool showGs    = EvmeRen.Helpers.AccountPreferences.ShowAccountBarGameScore;
                bool showCr    = EvmeRen.Helpers.AccountPreferences.ShowAccountBarCredits;
                // These flags ignore ready. A stat's separator and panel stay visible while
                // loading, and the data/loading pair chosen above decides what shows inside the
                // panel. For example, showGs false collapses the whole Gs panel even after values
                // arrive.
                System.Windows.Visibility levelVis = showLevel && !streamerMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                System.Windows.Visibility gsVis    = showGs    && !streamerMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                System.Windows.Visibility crVis    = showCr    && !streamerMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                if (AccountLevelSeparator != null) AccountLevelSeparator.Visibility = levelVis;
                if (AccountLevelPanel     != null) AccountLevelPanel.Visibility     = levelVis;
                if (AccountGsSeparator    != null) AccountGsSeparator.Visibility    = gsVis;
                if (AccountGsPanel        != null) AccountGsPanel.Visibility        = gsVis;
                if (AccountCrSeparator    != null) AccountCrSeparator.Visibility    = crVis;
                if (AccountCrPanel        != null) AccountCrPanel.Visibility        = crVis;

                // A null avatar leaves the brush's previous image in place rather than clearing
                // it.
                if (AccountAvatarBrush != null && vm.AvatarImage != null)
                    AccountAvatarBrush.ImageSource = vm.AvatarImage;
                // ItemsSource is reassigned on every sync, including syncs triggered by unrelated
                // flags such as StreamerMode.
                if (AccountTopRanksItems != null) AccountTopRanksItems.ItemsSource = vm.TopRanks;
                // HasTopRanks drives two elements in opposite directions: the coming-soon
                // placeholder shows only when there are no ranks, and the share button only when
                // there are.
                if (AccountRanksComingSoon != null)
                    AccountRanksComingSoon.Visibility = vm.HasTopRanks
                        ? System.Windows.Visibility.Collapsed
                        : System.Windows.Visibility.Visible;
                if (AccountShareButton != null)
                    AccountShareButton.Visibility = vm.HasTopRanks
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;
                if (DonatePill != null)
                    DonatePill.Visibility = vm.ShowDonatePill
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;
                // The hint is only ever collapsed here, never shown. While the pill is visible,
                // the hint keeps whatever visibility other code gave it.
                if (DonateHideHint != null && !vm.ShowDonatePill)
                    DonateHideHint.Visibility = System.Windows.Visibility.Collapsed;

                // Pro chip next to the title, shown only once values are ready.
                var logoProWish = vm.IsPro && vm.ValuesReady;
                if (LogoProPill != null)
                {
                    // IsFounder is set false on this chip, while the name colour below does pass
                    // vm.IsFounder. Visibility also needs ValuesReady, so a pro user sees no chip
                    // until values load.
                    LogoProPill.IsPro = vm.IsPro;
                    LogoProPill.IsFounder = false;
                    LogoProPill.Visibility = logoProWish ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
                if (NameAdminPill != null) NameAdminPill.IsAdmin = vm.IsAdmin;
                if (NameModeratorPill != null) NameModeratorPill.IsModerator = vm.IsModerator;

                // Name color follows the pro/founder/admin/moderator flags.
                if (EvmeRenAccountNameText != null)
                {
                    EvmeRenAccountNameText.Foreground = NameFlairBrushConverter.ForFlags(
                        vm.IsPro, vm.IsFounder, vm.IsAdmin, vm.IsModerator);
                }

                // Prestige is never lower than the tier implied by the level.
                int prestigeLine = vm.Prestige;
                int prestigeMin = CareerXpHelper.PrestigeForLevel(vm.Level);
                if (prestigeMin > prestigeLine) prestigeLine = prestigeMin;
                if (NamePrestigePill != null)
                    NamePrestigePill.PrestigeTier = prestigeLine;
                if (NameRankIcon != null)
                {
                    NameRankIcon.Level = vm.Level;
                    NameRankIcon.PrestigeTier = prestigeLine;
                }
            }
            catch { /* sync is best-effort and must never trip the window */ }
        }

        // Suppresses nested re-syncs while we're bulk-mutating detail state. Property
        // changes inside the scope are recorded, and the detail UI is synced once when
        // the outermost EndDetailPanelHealBatch runs. Calls must be paired.
        internal void BeginDetailPanelHealBatch()
        {
            // Only the dispatcher thread changes the depth, and calls from other threads are
            // ignored. Nested Begins stack: two Begins take the depth to 2, and two Ends are
            // needed before anything flushes.
            if (!Dispatcher.CheckAccess()) return;
            _detailHealBatchDepth++;
        }

        /// <summary>
        /// The depth is decremented but never below zero, and the method acts only when the depth
        /// ends at zero. For example, 2 to 1 returns at once and 1 to 0 proceeds. An End at depth 0
        /// stays at 0 and still runs the flush.
        /// </summary>
        internal void EndDetailPanelHealBatch()
        {
            if (!Dispatcher.CheckAccess()) return;
            if (_detailHealBatchDepth > 0) _detailHealBatchDepth--;
            if (_detailHealBatchDepth > 0) return;
            // The owe flags are copied and cleared before any sync runs. The depth is already zero
            // at that point, so a change raised while flushing goes through the normal unbatched
            // path instead of setting a flag.
            bool owesDetail = _detailHealBatchOwesDetail;
            bool owesPlatform = _detailHealBatchOwesPlatform;
            bool owesGame = _detailHealBatchOwesSelectedGame;
            _detailHealBatchOwesDetail = false;
            _detailHealBatchOwesPlatform = false;
            _detailHealBatchOwesSelectedGame = false;
            try
            {
                // Same order as the unbatched handler: detail fields first, then the now-playing
                // hook only if SelectedGame itself changed during the batch, then the now-playing
                // sync. The platform sync depends only on its own flag.
                if (owesDetail)
                {
                    SyncDetailPanelElements();
                    if (owesGame) HookSelectedGameForNowPlaying();
                    SyncNowPlayingElements();
                }
                if (owesPlatform) SyncPlatformAccountElements();
            }
            catch { /* best-effort */ }
            // This call sits outside the try, so it runs even when a sync throws, and on every
            // outermost End, including ones where nothing was owed.
            RunAfterDetailHealBatch();
        }

        // Bridge between the VM and the detail panel's hand-populated elements:
        // replays Detail*/SelectedGame changes onto the detail fields and platform
        // account changes onto the platform elements.
        private void OnViewModelForDetailHeal(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Unlike the account handler, a null or empty name is ignored here. Routing is by
            // ordinal, case-sensitive prefix, so any VM property named with one of these prefixes
            // is picked up without listing it. For example, a name beginning Detail counts as
            // detail, and one beginning IsSteam counts as platform.
            var pn = e.PropertyName;
            if (string.IsNullOrEmpty(pn)) return;
            bool detail = pn.StartsWith("Detail", System.StringComparison.Ordinal)
                || pn == "SelectedGame"
                || pn == "IsDetailGameArtVisible";
            bool platform = pn.StartsWith("Steam", System.StringComparison.Ordinal)
                || pn.StartsWith("Gog", System.StringComparison.Ordinal)
                || pn.StartsWith("Epic", System.StringComparison.Ordinal)
                || pn.StartsWith("Xbox", System.StringComparison.Ordinal)
                || pn.StartsWith("EvmeRen", System.StringComparison.Ordinal)
                || pn.StartsWith("Platform", System.StringComparison.Ordinal)
                || pn.StartsWith("IsSteam", System.StringComparison.Ordinal)
                || pn.StartsWith("IsGog", System.StringComparison.Ordinal)
                || pn.StartsWith("IsEpic", System.StringComparison.Ordinal)
                || pn.StartsWith("IsXbox", System.StringComparison.Ordinal)
                || pn.StartsWith("IsEvmeRen", System.StringComparison.Ordinal)
                || pn.StartsWith("Psn", System.StringComparison.Ordinal)
                || pn.StartsWith("IsPsn", System.StringComparison.Ordinal)
                || pn.StartsWith("Battlenet", System.StringComparison.Ordinal)
                || pn.StartsWith("IsBattlenet", System.StringComparison.Ordinal)
                || pn.StartsWith("Ea", System.StringComparison.Ordinal)
                || pn.StartsWith("IsEa", System.StringComparison.Ordinal)
                || pn.StartsWith("Valdemex", System.StringComparison.Ordinal)
                || pn.StartsWith("IsValdemex", System.StringComparison.Ordinal)
                // Riot
                || pn.StartsWith("IsRiot", System.StringComparison.Ordinal);
            if (!(detail || platform)) return;
            // Batched: defer full UI sync until the open/populate scope ends.
            if (_detailHealBatchDepth > 0 && Dispatcher.CheckAccess())
            {
                _detailHealBatchOwesDetail |= detail;
                _detailHealBatchOwesPlatform |= platform;
                // SelectedGame is tracked on its own because the now-playing hook only needs
                // rerunning when the game itself changed, not for other Detail* updates.
                if (pn == "SelectedGame") _detailHealBatchOwesSelectedGame = true;
                return;
            }
            // The closure captures detail, platform and pn, so a queued sync still knows which
            // branches to run when the dispatcher executes it later.
            var dispatcherAction = new System.Action(() =>
            {
                if (detail)
                {
                    SyncDetailPanelElements();
                    if (pn == "SelectedGame")
                        HookSelectedGameForNowPlaying();
                    SyncNowPlayingElements();
                }
                if (platform) SyncPlatformAccountElements();
            });
            if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke(dispatcherAction);
            else dispatcherAction();
        }

        /// <summary>
        /// Filled on the first successful resource lookup. If the resource is absent, the field
        /// stays null and the lookup is retried on the next call.
        /// </summary>
        private System.Windows.Data.IValueConverter? _localizeConv;

        // Resolve a game-data token through LocalizeConverter so detail fields show
        // translated genres/modes/status instead of raw English.
        private string LocalizeToken(string? value)
        {
            try
            {
                _localizeConv ??= TryFindResource("LocalizeConverter") as System.Windows.Data.IValueConverter;
                // Falls back to the raw token when the converter returns a non-string or throws,
                // and to empty text when the token is null. The result is therefore never null.
                if (_localizeConv != null)
                    return _localizeConv.Convert(value, typeof(string), null!, System.Globalization.CultureInfo.CurrentCulture) as string ?? value ?? string.Empty;
            }
            catch { }
            return value ?? string.Empty;
        }

        /// <summary>
        /// Single route for stat values through StatValueDisplayConverter.Display. The game mode,
        /// controller support and VAC fields use it in both the action strip and the info panel.
        /// </summary>
        private static string StatValueToken(string? value) => StatValueDisplayConverter.Display(value);

        /// <summary>
        /// Null-tolerant setters: a missing element is skipped and null text becomes empty, so VM
        /// values and optional elements can be passed in directly.
        /// </summary>
        private static void SetRun(System.Windows.Documents.Run? r, string? text)
        {
            if (r != null) r.Text = text ?? string.Empty;
        }

        private static void SetTb(System.Windows.Controls.TextBlock? t, string? text)
        {
            if (t != null) t.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Shows/hides the 1–10 star rating. <paramref name="isPreview"/> true is the hover
        /// preview: the same lit/unlit as a saved value, just dimmed via opacity. Every reset
        /// path must pass false so a leftover preview can never lock the opacity into the
        /// stale "dimmed" state.
        /// </summary>
        private void SetRatingStars(int rating, bool isPreview = false)
        {
            // Examples: rating 7 shows stars 1 to 7 with the label 7/10. Rating 14 clamps to 10.
            // Rating -3 clamps to 0, which hides every star and clears the label.
            rating = System.Math.Clamp(rating, 0, 10);
            // Every star receives the same opacity, hidden ones included, so a star that later
            // becomes visible already has the current opacity.
            double starOpacity = isPreview ? RatingPreviewOpacity : 1.0;
            SetStarFill(DetailRatingStar1Fill, rating, 1, starOpacity);
            SetStarFill(DetailRatingStar2Fill, rating, 2, starOpacity);
            SetStarFill(DetailRatingStar3Fill, rating, 3, starOpacity);
            SetStarFill(DetailRatingStar4Fill, rating, 4, starOpacity);
            SetStarFill(DetailRatingStar5Fill, rating, 5, starOpacity);
            SetStarFill(DetailRatingStar6Fill, rating, 6, starOpacity);
            SetStarFill(DetailRatingStar7Fill, rating, 7, starOpacity);
            SetStarFill(DetailRatingStar8Fill, rating, 8, starOpacity);
            SetStarFill(DetailRatingStar9Fill, rating, 9, starOpacity);
            SetStarFill(DetailRatingStar10Fill, rating, 10, starOpacity);
            // The stars are updated before this return, so a missing label element still leaves
            // them correct.
            if (DetailRatingLabelText == null) return;
            bool hasRating = rating > 0;
            DetailRatingLabelText.Text = hasRating ? $"{rating}/10" : string.Empty;
            // The foreground is reset to white on every call, replacing any colour set elsewhere.
            DetailRatingLabelText.Foreground = System.Windows.Media.Brushes.White;
            // Label rides the same opacity so the hover preview is distinguishable from a
            // saved value.
            DetailRatingLabelText.Opacity = starOpacity;
        }

        /// <summary>
        /// A star is lit by being visible. Star n shows when the rating is at least n; otherwise it
        /// is collapsed.
        /// </summary>
        private static void SetStarFill(System.Windows.Controls.TextBlock star, int rating, int index, double opacity = 1.0)
        {
            if (star == null) return;
            star.Opacity = opacity;
            star.Visibility = rating >= index ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Freezing makes the brush immutable, so it can be shared across elements and used from
        /// any thread.
        /// </summary>
        private static System.Windows.Media.Brush MakeFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// With no link, the hyperlink is disabled, shows an arrow cursor and takes NaGrayBrush;
        /// with a link, it is enabled with a hand cursor and LinkGreenBrush. The optional value run
        /// is recoloured the same way. Passing null for the run leaves the run's colour untouched.
        /// </summary>
        private static void SetLink(
            System.Windows.Documents.Hyperlink? link,
            bool hasLink,
            System.Windows.Documents.Run? valueRun = null)
        {
            if (link != null)
            {
                link.IsEnabled = hasLink;
                link.Cursor = hasLink ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
                link.Foreground = hasLink ? LinkGreenBrush : NaGrayBrush;
            }

            if (valueRun != null)
                valueRun.Foreground = hasLink ? LinkGreenBrush : NaGrayBrush;
        }

        /// <summary>
        /// TextBox overload of SetTb; the compiler picks it from the element's declared type, so
        /// the same call style serves TextBlock and TextBox fields.
        /// </summary>
        private static void SetTb(System.Windows.Controls.TextBox? t, string? text)
        {
            if (t != null) t.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Pushes VM Detail* state onto the hand-populated detail panel elements so the
        /// already-open detail panel repaints when that state changes after the initial
        /// populate. Called from the VM PropertyChanged heal.
        /// </summary>
        internal void SyncDetailPanelElements()
        {
            try
            {
                // Every detail value is re-read on each call, not only the one that changed, so a
                // single call brings the whole panel in line with the VM.
                var vm = ViewModel;
                if (vm == null) return;

                if (DetailGameArt != null)
                {
                    DetailGameArt.Source = vm.DetailGameArtSource;
                    DetailGameArt.Visibility = vm.IsDetailGameArtVisible
                        ? Visibility.Visible : Visibility.Collapsed;
                }

                ApplyDescriptionForCurrentGame(vm.DetailDescription);
                if (DetailDescriptionRefreshButton != null)
                {
                    string refreshGameName = vm.SelectedGame?.Name ?? string.Empty;
                    // The refresh tooltip is rebuilt from the selected game's name, or from empty
                    // text when nothing is selected.
                    DetailDescriptionRefreshButton.ToolTip = BuildDescriptionRefreshToolTip(refreshGameName);
                }
                UpdateTranslateButtonVisibility(vm.DetailDescription);

                if (DetailGameAction != null)
                {
                    DetailGameAction.Content = vm.DetailGameActionText;
                    DetailGameAction.Visibility = vm.DetailGameActionVisibility;
                }

                if (DetailPartyUp != null)
                {
                    // CurrentDetailGame takes precedence over SelectedGame. The PartyUp values are
                    // written into the VM first and then copied from it to the button. The button
                    // is enabled only for a non-null game that passes IsPartyUpReady, whether or
                    // not PartyUp reports it as available.
                    var game = CurrentDetailGame ?? vm.SelectedGame;
                    var partyUpVisibility = PartyUp.IsAvailable(game) ? Visibility.Visible : Visibility.Collapsed;
                    vm.DetailPartyUpVisibility = partyUpVisibility;
                    vm.DetailPartyUpIsEnabled = game != null && IsPartyUpReady(game);
                    DetailPartyUp.Visibility = vm.DetailPartyUpVisibility;
                    DetailPartyUp.IsEnabled = vm.DetailPartyUpIsEnabled;
                }

                if (DetailAddToBacklog != null)
                    DetailAddToBacklog.Content = vm.DetailBacklogButtonText;

                SetTb(DetailNewsHeadline, vm.DetailNewsHeadline);
                SetTb(DetailNewsDescription, vm.DetailNewsDescription);
                SetTb(DetailArticleHeadline, vm.DetailArticleHeadline);
                SetTb(DetailArticleDescription, vm.DetailArticleDescription);

                // g may be null, in which case the game name, genre and status fields receive
                // empty text through the null-tolerant setters.
                var g = vm.SelectedGame;
                SetTb(DetailGameName, g?.Name);
                // Action-strip fields localize like the card templates
                SetTb(DetailActionGenre, LocalizeToken(g?.Genre));
                SetTb(DetailActionGameMode, StatValueToken(vm.DetailGameMode));
                SetTb(DetailActionStatus, LocalizeToken(g?.Status));

                // Action-strip Total: the game's full-history total (summed across the
                // platform rows it aggregates), empty when absent.
                SetTb(DetailActionTotalPlaytime, g == null ? string.Empty
                    : PlaytimeDisplayResolver.FormatHoursMinutes(PlaytimeDisplayResolver.GroupTotalMinutes(g)));

                // The action-strip cover is pushed after the text fields for the same game.
                PushDetailActionCover();

                // Called without isPreview, so every sync resets any hover-preview dimming to full
                // opacity, as SetRatingStars requires of reset paths.
                SetRatingStars(vm.DetailYourRatingValue);
                SetRun(ThirdDetailGameDeveloperValue, vm.DetailDeveloper);
                SetRun(ThirdDetailGamePublisherValue, vm.DetailPublisher);
                SetRun(ThirdDetailGameGenreValue, LocalizeToken(vm.DetailGenre));
                SetRun(ThirdDetailGameReleaseDateValue, vm.DetailReleaseDate);
                SetRun(ThirdDetailGameSizeValue, vm.DetailGameSize);
                SetRun(ThirdDetailMetacriticScore, vm.DetailMetacriticScore);
                SetLink(ThirdDetailMetacriticHyperlink, vm.HasDetailMetacriticLink, null);
                SetRun(ThirdDetailLaunchesValue, vm.DetailLaunches);
                // The Metacritic badge uses the selected game, or ResolveMetacriticGame when
                // nothing is selected.
                ApplyMetacriticBadge(g ?? ResolveMetacriticGame());
                SetRun(ThirdDetailGameModeValue, StatValueToken(vm.DetailGameMode));
                SetRun(ThirdDetailAchievementsValue, vm.DetailAchievementCount);
                SetRun(ThirdDetailControllerSupportValue, StatValueToken(vm.DetailControllerSupport));
                SetRun(ThirdDetailValveAntiCheatValue, StatValueToken(vm.DetailVac));
                SetRun(ThirdDetailGameWebsiteValue, vm.DetailWebsite);
                // Only the website link passes its value run for recolouring. The Metacritic score
                // run keeps its own colour.
                SetLink(ThirdDetailGameWebsiteHyperlink, vm.HasDetailWebsiteLink, ThirdDetailGameWebsiteValue);
                SetRun(ThirdDetailGamePrice, vm.DetailGamePrice);

                SetTb(ThirdDetailPlaytimePercentage, vm.DetailPlaytimePercentage);
                SetTb(ThirdDetailPlaytimeSubtext, vm.DetailPlaytimeSubtext);
                SetRun(ThirdDetailThisWeekHoursValue, vm.DetailThisWeekHours);
                SetRun(ThirdDetailThisMonthHoursValue, vm.DetailThisMonthHours);
                SetRun(ThirdDetailThisYearHoursValue, vm.DetailThisYearHours);
                SetTb(ThirdDetailThisGameHours, vm.DetailThisGameHours);
                SetTb(ThirdDetailSteamVsEvmeRen, vm.DetailSteamVsEvmeRen);
                SetTb(ThirdDetailPieChartPercentage, vm.DetailPieChartPercentage);
            }
            catch { /* mirror is best-effort; never trip the window */ }
        }

        /// <summary>
        /// Reads five per-game visibility flags by section id and applies them. These ids must
        /// match the ones ToggleDetailSection and the menu items use, or a toggle would write a
        /// flag that nothing reads. Any failure is recorded as a crash-log breadcrumb instead of
        /// being raised.
        /// </summary>
        private void ApplyDetailSectionVisibility(GameData game)
        {
            try
            {
                bool sh = DetailSectionVisibilityService.IsVisible(game, "description");
                bool sn = DetailSectionVisibilityService.IsVisible(game, "news");
                bool sar = DetailSectionVisibilityService.IsVisible(game, "article");
                bool simg = DetailSectionVisibilityService.IsVisible(game, "images");
                bool sach = DetailSectionVisibilityService.IsVisible(game, "achievements");
                if (DetailDescriptionPanel != null)
                    DetailDescriptionPanel.Visibility = sh ? Visibility.Visible : Visibility.Collapsed;
                // Column indexes 0, 1 and 2 must match the positions of the news, article and
                // images cards in DetailInfoCardsRow's column definitions.
                ApplyDetailInfoCardVisible(DetailNewsCard, 0, sn);
                ApplyDetailInfoCardVisible(DetailArticleCard, 1, sar);
                ApplyDetailInfoCardVisible(DetailImagesCard, 2, simg);
                if (DetailInfoCardsRow != null)
                {
                    // Row only holds cards; hide the whole row when every card is off.
                    DetailInfoCardsRow.Visibility = (sn || sar || simg) ? Visibility.Visible : Visibility.Collapsed;
                }
                // The achievement strip is told whether its section is on; with the
                // null-conditional, a missing strip is skipped.
                DetailAchievementStrip?.SetSectionVisible(sach);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("ApplyDetailSectionVisibility (suppressed): " + ex.Message); }
        }

        // Hide/show a news/article/images card and collapse its column, so a hidden
        // card never leaves a dead gap and the remaining cards share the row equally.
        private void ApplyDetailInfoCardVisible(System.Windows.Controls.Border? card, int columnIndex, bool visible)
        {
            // Example: with all three cards visible, each column is 1*, a third of the row each.
            // Hiding the article sets column 1 to width 0, so news and images split the row in
            // half. A column index outside the grid changes only the card.
            if (card != null) card.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            var cols = DetailInfoCardsRow?.ColumnDefinitions;
            if (cols == null || columnIndex < 0 || columnIndex >= cols.Count) return;
            cols[columnIndex].Width = visible
                ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
                : new System.Windows.GridLength(0);
        }

        /// <summary>
        /// Flips the stored flag for the game last shown in the panel, or the selected game if none
        /// was shown, and then reapplies every section. Turning images on (visible was false) also
        /// refreshes the PC images for that game; turning them off does not.
        /// </summary>
        private void ToggleDetailSection(string sectionId)
        {
            try
            {
                var game = _lastDetailPanelGame ?? ViewModel?.SelectedGame;
                if (game == null || string.IsNullOrEmpty(sectionId)) return;
                bool visible = DetailSectionVisibilityService.IsVisible(game, sectionId);
                DetailSectionVisibilityService.SetVisible(game, sectionId, !visible);
                ApplyDetailSectionVisibility(game);
                if (!visible && sectionId == "images")
                    RefreshPcImagesForSelectedGame(game);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("ToggleDetailSection (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Menu labels are English keys passed through LocalizationManager.Tr. PSN games get the
        /// trophies label. When the strip has no content and the game reports zero achievements,
        /// the achievements item is disabled and unchecked, whatever the stored flag says.
        /// </summary>
        private void RefreshDetailSectionMenuItems(GameData game)
        {
            SetDetailSectionMenuItem(DetailHeroMenuShowDescription, "SHOW DESCRIPTION", "description", game);
            SetDetailSectionMenuItem(DetailHeroMenuShowNews, "SHOW LATEST NEWS", "news", game);
            SetDetailSectionMenuItem(DetailHeroMenuShowArticle, "SHOW LATEST ARTICLE", "article", game);
            SetDetailSectionMenuItem(DetailHeroMenuShowImages, "SHOW IMAGES", "images", game);
            bool hasAchRows = (DetailAchievementStrip?.HasContentToShow ?? false)
                              || game.TotalAchievements > 0;
            SetDetailSectionMenuItem(DetailHeroMenuShowAchievements,
                IsPlayStationGame(game) ? "SHOW TROPHIES" : "SHOW ACHIEVEMENTS",
                "achievements", game, enabled: hasAchRows, forceUnchecked: !hasAchRows);
        }

        /// <summary>
        /// forceUnchecked affects only the check mark. The stored visibility flag is left as it is,
        /// so it reappears once achievement rows exist.
        /// </summary>
        private static void SetDetailSectionMenuItem(MenuItem? item, string englishText, string sectionId, GameData game, bool enabled = true, bool forceUnchecked = false)
        {
            if (item == null) return;
            item.Header = Helpers.Localization.LocalizationManager.Tr(englishText);
            item.IsChecked = !forceUnchecked && DetailSectionVisibilityService.IsVisible(game, sectionId);
            item.IsEnabled = enabled;
        }

        /// <summary>
        /// Case-insensitive, and null-safe: a null game or platform compares unequal and gives
        /// false.
        /// </summary>
        private static bool IsPlayStationGame(GameData game)
            => string.Equals(game?.Platform, "PSN", StringComparison.OrdinalIgnoreCase);

        private void DetailHeroMenuShowDescription_Click(object sender, RoutedEventArgs e) => ToggleDetailSection("description");
        private void DetailHeroMenuShowNews_Click(object sender, RoutedEventArgs e) => ToggleDetailSection("news");
        private void DetailHeroMenuShowArticle_Click(object sender, RoutedEventArgs e) => ToggleDetailSection("article");
        private void DetailHeroMenuShowImages_Click(object sender, RoutedEventArgs e) => ToggleDetailSection("images");
        private void DetailHeroMenuShowAchievements_Click(object sender, RoutedEventArgs e) => ToggleDetailSection("achievements");

        private void BacklogDiscover_Click(object sender, RoutedEventArgs e)
        {
            // Opens the backlog discovery overlay.
            OpenBacklogDiscovery();
        }

        private void DiscoveryClose_Click(object sender, RoutedEventArgs e)
        {
            if (BacklogDiscoveryOverlay != null) BacklogDiscoveryOverlay.Visibility = Visibility.Collapsed;
        }

        private async void DiscoverySpin_Click(object sender, RoutedEventArgs e)
        {
            await SurpriseMeFromDiscovery();
        }

        /// <summary>
        /// Takes the name shown in the detail panel and falls back to the selected game's name when
        /// that text is blank. The flyout and the save below resolve the name the same way, so both
        /// work on the same loadout.
        /// </summary>
        private async void DetailLoadout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var gameName = DetailGameName?.Text;
                if (string.IsNullOrWhiteSpace(gameName)) gameName = ViewModel.SelectedGame?.Name;
                await LoadoutPanelHelper.ToggleFlyoutAsync(
                    LoadoutFlyoutPanel, LoadoutLaunchArgs, LoadoutModNotes,
                    LoadoutGraphicsNotes, LoadoutControllerNotes, gameName);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("DetailLoadout_Click (suppressed): " + ex.Message); }
        }

        private void LoadoutClose_Click(object sender, RoutedEventArgs e)
        {
            LoadoutPanelHelper.CloseFlyout(LoadoutFlyoutPanel);
        }

        /// <summary>
        /// The flyout closes only after the save completes. If saving throws, the flyout stays open
        /// and the message goes to a crash-log breadcrumb.
        /// </summary>
        private async void LoadoutSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var gameName = DetailGameName?.Text;
                if (string.IsNullOrWhiteSpace(gameName)) gameName = ViewModel.SelectedGame?.Name;
                await LoadoutPanelHelper.SaveLoadoutAsync(
                    LoadoutLaunchArgs, LoadoutModNotes,
                    LoadoutGraphicsNotes, LoadoutControllerNotes, gameName);
                LoadoutPanelHelper.CloseFlyout(LoadoutFlyoutPanel);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("LoadoutSave_Click (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// The mode comes from the clicked button's Tag. A sender that is not a Button, or that has
        /// a non-string Tag, is ignored.
        /// </summary>
        private void DisplayModeButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string mode)
            {
                // Ignore clicks on the mode that is already active.
                if (ViewModel.CurrentDisplayMode == mode) return;
                ViewModel.CurrentDisplayMode = mode;

                // Persist so the next launch opens in the same mode.
                SettingsService.SaveDisplayModeToSettings(mode);
                ApplyDisplayMode(mode);
            }
        }

        /// <summary>
        /// _isPreloaded is set only after the mode has been applied.
        /// </summary>
        public void ApplyDisplayModeSync()
        {
            ApplyDisplayMode(ViewModel.CurrentDisplayMode);
            _isPreloaded = true;
        }

        /// <summary>
        /// Shows the games list and the detail container. If a game was last selected in the list
        /// view, it also repopulates the detail panel from that game.
        /// </summary>
        internal void ApplyDisplayMode(string displayMode)
        {
            ViewModel.IsGamesListVisible = true;
            GameDetailContainer.Visibility = Visibility.Visible;

            if (_lastSelectedGameInListView != null)
            {
                PopulateDetailPanel(_lastSelectedGameInListView);
            }
        }

        // ---- Profile-hub easter eggs -----------------------------------------

        // Subscribe to EasterEggService.EggDiscovered, register a preview-key
        // handler on the Window for the key-sequence detector, and report page visits.
        internal void InitEasterEggs()
        {
            // When the service is not registered, nothing is wired: no key handler, no discovery
            // handler and no page reporting.
            _eggService = App.Services?.GetService<EasterEggService>();
            if (_eggService == null) return;

            // PreviewKeyDown so the sequence detector sees keys even when a
            // child control has handled and marked them e.Handled = true.
            PreviewKeyDown += OnEasterEggPreviewKey;
            _eggService.EggDiscovered += OnEasterEggDiscovered;

            // Report page changes, plus the page the VM is already on at first paint.
            try
            {
                // Whenever ActivePage changes, the new page is reported, converted with
                // Convert.ToString, which gives an empty string for null.
                ViewModel.PropertyChanged += (s, ev) =>
                {
                    if (ev.PropertyName == "ActivePage")
                        _eggService?.RegisterPageVisit(Convert.ToString(ViewModel.ActivePage));
                };
                // The current page is reported at once, so the page already open at startup counts
                // even if no ActivePage change follows.
                _eggService.RegisterPageVisit(Convert.ToString(ViewModel.ActivePage));
            }
            catch { }
        }

        private void OnEasterEggPreviewKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                // Auto-repeat events are dropped, so holding a key feeds it to the detector only
                // once.
                if (e.IsRepeat) return;
                // Tell the sequence detector when the user is typing in a text-entry control.
                bool gated = false;
                var focusedEl = System.Windows.Input.Keyboard.FocusedElement;
                // The gate covers any TextBoxBase (TextBox, RichTextBox), password boxes and
                // editable combo boxes. The key is still fed with the flag set, and the service
                // decides what to do with it.
                if (focusedEl is System.Windows.Controls.Primitives.TextBoxBase ||
                    focusedEl is System.Windows.Controls.PasswordBox ||
                    (focusedEl is System.Windows.Controls.ComboBox cb && cb.IsEditable))
                {
                    gated = true;
                }

                _eggService?.FeedKey(e.Key, gated);
            }
            catch { }
        }

        /// <summary>
        /// Always queued with BeginInvoke, whichever thread raised the event, so the modal opens
        /// after the current dispatcher work. Exceptions from queueing and from showing the modal
        /// are both swallowed.
        /// </summary>
        private void OnEasterEggDiscovered(EvmeRen.Services.EasterEggs.EasterEggDef def, bool alreadyFound)
        {
            try
            {
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    try { EvmeRen.Controls.EasterEgg.EasterEggModal.Show(MainContentGrid, def, alreadyFound); }
                    catch { }
                }));
            }
            catch { }
        }

        // Subscribe to RemoteFeatureGate.FeaturesChanged + apply once. The
        // _featureGatesWired flag keeps repeated calls from subscribing twice.
        internal void InitFeatureGates()
        {
            // Returns before any subscription or apply when no gate exists.
            var gate = App.FeatureGate;
            if (gate == null) return;

            // Each subscription has its own guard flag, so repeated calls subscribe neither the
            // gate nor the lock service twice. Every call still reapplies the gates at the end.
            if (!_featureGatesWired)
            {
                gate.FeaturesChanged += OnFeaturesChanged;
                _featureGatesWired = true;
            }

            // OnboardingLockService.LockStateChanged also triggers a re-apply of the gates.
            try
            {
                // The lock-service subscription is guarded apart from the gate flag. If the
                // service is missing on one call, a later call can still subscribe.
                var lockSvc = App.Services.GetService<EvmeRen.Services.Core.OnboardingLockService>();
                if (lockSvc != null && !_featureGatesLockSubWired)
                {
                    lockSvc.LockStateChanged += (_, _) => OnFeaturesChanged();
                    _featureGatesLockSubWired = true;
                }
            }
            catch { }
            ApplyFeatureGates();
        }

        private void OnFeaturesChanged()
        {
            try
            {
                // Both FeaturesChanged and LockStateChanged route here. Off the UI thread,
                // ApplyFeatureGates is queued on the dispatcher; on the UI thread it runs inline.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new System.Action(ApplyFeatureGates));
                    return;
                }
                ApplyFeatureGates();
            }
            catch { }
        }
    }
}
