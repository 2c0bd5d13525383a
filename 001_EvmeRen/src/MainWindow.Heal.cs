/*
 * Keeps the detail panel, the platform account panels and the now-playing strip in step with their
 * view models by pushing values into named elements in code. WireDetailPanelHeal is the entry
 * point. It subscribes once to ViewModel.PropertyChanged, then runs the detail and account syncs
 * and wires the account and now-playing paths. Further subscriptions follow the selected game and
 * the now-playing strip's game, switching handlers whenever the tracked reference changes. Cover
 * and now-playing handlers move their work onto the UI dispatcher when raised from another thread.
 * Every wiring and sync method swallows its own exceptions, so a failure in one leaves the others
 * to run.
 */
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace EvmeRen
{
    // The detail panel's named elements can stay null, so every element is checked on its own:
    // one panel can never blank another.
    public partial class MainWindow
    {
        /// <summary>
        /// This guard ensures OnViewModelForDetailHeal is added to ViewModel.PropertyChanged at
        /// most once, however often WireDetailPanelHeal runs.
        /// </summary>
        private bool _detailPanelHealWired;
        /// <summary>
        /// This holds the game whose PropertyChanged currently feeds OnSelectedGameForNowPlaying.
        /// It is needed so that handler can be removed when the selection changes.
        /// </summary>
        private GameData? _npTrackedGame;
        /// <summary>
        /// Same at-most-once guard as above, but for the NowPlayingVm subscription.
        /// </summary>
        private bool _nowPlayingVmHealWired;
        /// <summary>
        /// This holds the game whose Cover changes currently feed the now-playing strip. It is
        /// tracked separately from the selected game because the strip follows
        /// NowPlayingVm.CurrentGame.
        /// </summary>
        private GameData? _npStripCoverGame;

        /// <summary>
        /// The method can run repeatedly: the flag blocks a second subscription, and each call
        /// re-pushes the current values. If ViewModel is still null, nothing is subscribed and the
        /// flag stays false, so a later call can subscribe.
        /// </summary>
        internal void WireDetailPanelHeal()
        {
            try
            {
                if (ViewModel != null && !_detailPanelHealWired)
                {
                    ViewModel.PropertyChanged += OnViewModelForDetailHeal;
                    _detailPanelHealWired = true;
                }
                SyncDetailPanelElements();
                SyncPlatformAccountElements();
                WireAccountHeal();
                WireNowPlayingHeal();
            }
            catch { }
        }

        /// <summary>
        /// A null, empty or whitespace value collapses the row. Any other value shows it. A null
        /// row is ignored.
        /// </summary>
        private static void SetRowVisible(FrameworkElement? row, string? value)
        {
            if (row != null) row.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
        }

        private static string? AccountAge(string? memberSince) => EvmeRen.Helpers.AccountAgeHelper.Describe(memberSince);

        /// <summary>
        /// The age text is derived from memberSince by AccountAgeHelper.Describe. Its row is hidden
        /// whenever that result is blank, independent of the country row.
        /// </summary>
        private static void SetCountryAndAgeRow(FrameworkElement? countryRow, TextBlock? countryText, string? countryCode,
            FrameworkElement? ageRow, Run? ageRun, string? memberSince)
        {
            SetTb(countryText, countryCode);
            SetRowVisible(countryRow, countryCode);
            string? age = AccountAge(memberSince);
            SetRun(ageRun, age);
            SetRowVisible(ageRow, age);
        }

        // Push the account strings/visibility unconditionally and guard every element.
        internal void SyncPlatformAccountElements()
        {
            try
            {
                var vm = ViewModel;
                if (vm == null) return;

                // Each platform panel's visibility comes straight from its own flag on the view
                // model, and each null element is skipped individually.
                if (SteamAccountPanel != null) SteamAccountPanel.Visibility = vm.IsSteamAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (GogAccountPanel != null) GogAccountPanel.Visibility = vm.IsGogAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (EpicAccountPanel != null) EpicAccountPanel.Visibility = vm.IsEpicAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (XboxAccountPanel != null) XboxAccountPanel.Visibility = vm.IsXboxAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (EvmeRenAccountPanel != null) EvmeRenAccountPanel.Visibility = vm.IsEvmeRenAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (PsnAccountPanel != null) PsnAccountPanel.Visibility = vm.IsPsnAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (BattlenetAccountPanel != null) BattlenetAccountPanel.Visibility = vm.IsBattlenetAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (EaAccountPanel != null) EaAccountPanel.Visibility = vm.IsEaAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (ValdemexAccountPanel != null) ValdemexAccountPanel.Visibility = vm.IsValdemexAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                SetTb(PlatformAccountHeaderText, vm.PlatformAccountHeader);

                SetRun(SteamProfileNameRun, vm.SteamProfileName);
                SetCountryAndAgeRow(SteamCountryRow, SteamCountryCodeText, vm.SteamCountryCode, SteamAgeRow, SteamMemberSinceRun, vm.SteamMemberSince);

                SetRun(GogProfileNameRun, vm.GogProfileName);
                // For GOG and Epic, the member-since panel is passed as the age row, so it
                // collapses when no age text can be derived.
                SetCountryAndAgeRow(GogCountryRow, GogCountryCodeText, vm.GogCountryCode, GogMemberSincePanel, GogMemberSinceRun, vm.GogMemberSince);

                SetRun(EpicProfileNameRun, vm.EpicDisplayName);
                SetCountryAndAgeRow(EpicCountryRow, EpicCountryCodeText, vm.EpicCountryCode, EpicMemberSincePanel, EpicMemberSinceRun, vm.EpicMemberSince);

                // Xbox is handled outside SetCountryAndAgeRow. The profile name goes into a
                // TextBlock, and the age comes from a tenure in years rather than a member-since
                // value.
                SetTb(XboxProfileNameText, vm.XboxProfileName);
                SetTb(XboxCountryCodeText, vm.XboxCountryCode);
                SetRowVisible(XboxCountryRow, vm.XboxCountryCode);
                // N0 formats with the current culture's group separator and no decimals; 12345
                // becomes "12,345" under en-US. This value has no row to hide, so it is always
                // pushed.
                SetTb(XboxGamerscoreText, vm.XboxGamerscore.ToString("N0"));

                string? xboxAge = EvmeRen.Helpers.AccountAgeHelper.DescribeYears(vm.XboxTenureYears);
                SetTb(XboxAgeText, xboxAge);
                SetRowVisible(XboxAgeRow, xboxAge);

                SetTb(PsnProfileNameText, vm.PsnProfileName);
                SetCountryAndAgeRow(PsnCountryRow, PsnCountryCodeText, vm.PsnCountryCode, PsnAgeRow, PsnMemberSinceRun, vm.PsnMemberSince);

                SetTb(EvmeRenProfileNameText, vm.EvmeRenProfileName);
                SetCountryAndAgeRow(EvmeRenCountryRow, EvmeRenCountryCodeText, vm.EvmeRenCountryCode, EvmeRenAgeRow, EvmeRenMemberSinceRun, vm.EvmeRenMemberSince);

                SetTb(BattlenetProfileNameText, vm.BattlenetProfileName);
                SetCountryAndAgeRow(BattlenetCountryRow, BattlenetCountryCodeText, vm.BattlenetCountryCode, BattlenetAgeRow, BattlenetMemberSinceRun, vm.BattlenetMemberSince);

                SetTb(EaProfileNameText, vm.EaProfileName);
                SetCountryAndAgeRow(EaCountryRow, EaCountryCodeText, vm.EaCountryCode, EaAgeRow, EaMemberSinceRun, vm.EaMemberSince);

                SetTb(ValdemexProfileNameText, vm.ValdemexProfileName);
                SetCountryAndAgeRow(ValdemexCountryRow, ValdemexCountryCodeText, vm.ValdemexCountryCode, ValdemexAgeRow, ValdemexMemberSinceRun, vm.ValdemexMemberSince);

                // Avatar borders mostly follow the same account flags as the panels. The EvmeRen
                // logo and the Riot avatar use their own avatar flags instead.
                if (XboxAvatarBorder != null) XboxAvatarBorder.Visibility = vm.IsXboxAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (GogAvatarBorder != null) GogAvatarBorder.Visibility = vm.IsGogAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (SteamAvatarBorder != null) SteamAvatarBorder.Visibility = vm.IsSteamAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (EpicAvatarBorder != null) EpicAvatarBorder.Visibility = vm.IsEpicAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (EvmeRenLogoBorder != null) EvmeRenLogoBorder.Visibility = vm.IsEvmeRenAvatarVisible ? Visibility.Visible : Visibility.Collapsed;
                if (RiotAvatarBorder != null) RiotAvatarBorder.Visibility = vm.IsRiotAvatarVisible ? Visibility.Visible : Visibility.Collapsed;
                if (PsnAvatarBorder != null) PsnAvatarBorder.Visibility = vm.IsPsnAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (BattlenetAvatarBorder != null) BattlenetAvatarBorder.Visibility = vm.IsBattlenetAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (EaAvatarBorder != null) EaAvatarBorder.Visibility = vm.IsEaAccountVisible ? Visibility.Visible : Visibility.Collapsed;
                if (ValdemexAvatarBorder != null) ValdemexAvatarBorder.Visibility = vm.IsValdemexAccountVisible ? Visibility.Visible : Visibility.Collapsed;

                // Image sources are pushed from URL strings through GatedImage, one guarded
                // element at a time.
                if (SteamAvatarImage != null) GatedImage.SetSource(SteamAvatarImage, vm.SteamAvatarUrl);
                if (GogAvatarImage != null) GatedImage.SetSource(GogAvatarImage, vm.GogAvatarUrl);
                if (SteamCountryFlag != null) GatedImage.SetSource(SteamCountryFlag, vm.SteamCountryFlagUrl);
                if (GogCountryFlag != null) GatedImage.SetSource(GogCountryFlag, vm.GogCountryFlagUrl);
                if (EpicCountryFlag != null) GatedImage.SetSource(EpicCountryFlag, vm.EpicCountryFlagUrl);
                if (EvmeRenCountryFlag != null) GatedImage.SetSource(EvmeRenCountryFlag, vm.EvmeRenCountryFlagUrl);
                if (PsnAvatarImage != null) GatedImage.SetSource(PsnAvatarImage, vm.PsnAvatarUrl);
                if (PsnCountryFlag != null) GatedImage.SetSource(PsnCountryFlag, vm.PsnCountryFlagUrl);
                if (XboxCountryFlag != null) GatedImage.SetSource(XboxCountryFlag, vm.XboxCountryFlagUrl);
                if (BattlenetAvatarImage != null) GatedImage.SetSource(BattlenetAvatarImage, vm.BattlenetAvatarUrl);
                if (BattlenetCountryFlag != null) GatedImage.SetSource(BattlenetCountryFlag, vm.BattlenetCountryFlagUrl);
                if (EaAvatarImage != null) GatedImage.SetSource(EaAvatarImage, vm.EaAvatarUrl);
                if (EaCountryFlag != null) GatedImage.SetSource(EaCountryFlag, vm.EaCountryFlagUrl);
                if (ValdemexAvatarImage != null) GatedImage.SetSource(ValdemexAvatarImage, vm.ValdemexAvatarUrl);
                if (ValdemexCountryFlag != null) GatedImage.SetSource(ValdemexCountryFlag, vm.ValdemexCountryFlagUrl);
            }
            catch { }
        }

        internal void WireNowPlayingHeal()
        {
            try
            {
                // The selected game is re-checked on each call, because the subscription follows
                // whatever ViewModel.SelectedGame holds at that moment.
                HookSelectedGameForNowPlaying();
                if (NowPlayingVm != null && !_nowPlayingVmHealWired)
                {
                    NowPlayingVm.PropertyChanged += OnNowPlayingVmForHeal;
                    _nowPlayingVmHealWired = true;
                }
                SyncNowPlayingElements();
            }
            catch { }
        }

        private void HookSelectedGameForNowPlaying()
        {
            var current = ViewModel?.SelectedGame;
            // An unchanged reference returns early, so repeated calls never add the same handler
            // twice.
            if (ReferenceEquals(current, _npTrackedGame)) return;
            // The handler is removed from the previous game before it is attached to the new one.
            // Changes on a game that is no longer selected therefore stop driving the panel.
            if (_npTrackedGame != null) _npTrackedGame.PropertyChanged -= OnSelectedGameForNowPlaying;
            _npTrackedGame = current;
            if (_npTrackedGame != null) _npTrackedGame.PropertyChanged += OnSelectedGameForNowPlaying;
        }

        private void OnSelectedGameForNowPlaying(object? sender, PropertyChangedEventArgs e)
        {
            // Only running, idle and console-play properties resync the now-playing elements. A
            // null or empty property name, meaning all properties changed, triggers both branches.
            if (e.PropertyName == nameof(GameData.IsRunning) || e.PropertyName == nameof(GameData.IsIdle)
                || e.PropertyName == nameof(GameData.IsConsolePlaying) || e.PropertyName == nameof(GameData.IsXboxConsolePlaying)
                || string.IsNullOrEmpty(e.PropertyName))
                SyncNowPlayingElements();
            if (e.PropertyName == nameof(GameData.RowThumbnail) || e.PropertyName == nameof(GameData.Cover)
                || string.IsNullOrEmpty(e.PropertyName))
            {
                // The cover push touches UI elements, so it is queued on the dispatcher when the
                // change is raised off the UI thread.
                if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke(new Action(PushDetailActionCover));
                else PushDetailActionCover();
            }
        }

        private void OnNowPlayingVmForHeal(object? sender, PropertyChangedEventArgs e)
        {
            // Every NowPlayingVm property change re-syncs the whole now-playing set. It is
            // marshalled to the UI thread when needed.
            if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke(new Action(SyncNowPlayingElements));
            else SyncNowPlayingElements();
        }

        internal void SyncNowPlayingElements()
        {
            try
            {
                var vm = ViewModel;
                // This uses the selected game, not the now-playing game. A null view model or no
                // selection collapses the live background.
                var backlogVis = vm?.SelectedGame?.IsRunning == true ? Visibility.Visible : Visibility.Collapsed;
                if (BacklogLiveBg != null) BacklogLiveBg.Visibility = backlogVis;

                // Console play on PSN drives both the metal card background and the backlog live
                // background. The Xbox pair below works the same way.
                var psnVis = vm?.SelectedGame?.IsConsolePlaying == true ? Visibility.Visible : Visibility.Collapsed;
                if (CardMetalBgPsn != null) CardMetalBgPsn.Visibility = psnVis;
                if (BacklogLiveBgPsn != null) BacklogLiveBgPsn.Visibility = psnVis;

                var xboxVis = vm?.SelectedGame?.IsXboxConsolePlaying == true ? Visibility.Visible : Visibility.Collapsed;
                if (CardMetalBgXbox != null) CardMetalBgXbox.Visibility = xboxVis;
                if (BacklogLiveBgXbox != null) BacklogLiveBgXbox.Visibility = xboxVis;

                UpdateNowPlayingPresentation();

                // The strip shows NowPlayingVm.CurrentGame, which need not be the game selected in
                // the detail panel.
                var npGame = NowPlayingVm?.CurrentGame;
                SetTb(NpStripName, npGame?.Name);
                SetTb(NpStripLiveState, NowPlayingVm?.LiveStateText);
                SetTb(NpStripTotal, NowPlayingVm?.ElapsedTotalText);
                SetTb(NpStripElapsed, NowPlayingVm?.ElapsedActiveText);
                SetTb(NpStripMore, NowPlayingVm?.MoreCountText);

                // The order is hook, request load, push. The push shows whatever cover exists now.
                // If the queued load later raises a Cover change, the hook set just before pushes
                // it again.
                HookStripCoverGame(npGame);
                EnsureGameCoverLoaded(npGame);
                PushStripCover();
            }
            catch { }
        }

        // Follow the strip game's cover as it changes.
        private void HookStripCoverGame(GameData? game)
        {
            if (ReferenceEquals(game, _npStripCoverGame)) return;
            if (_npStripCoverGame != null) _npStripCoverGame.PropertyChanged -= OnStripCoverGameChanged;
            _npStripCoverGame = game;
            if (_npStripCoverGame != null) _npStripCoverGame.PropertyChanged += OnStripCoverGameChanged;
        }

        private void OnStripCoverGameChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GameData.Cover) || string.IsNullOrEmpty(e.PropertyName))
            {
                if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke(new Action(PushStripCover));
                else PushStripCover();
            }
        }

        private void PushStripCover()
        {
            try
            {
                var npGame = NowPlayingVm?.CurrentGame;
                // The initial letter and the cover source are both set on every push. The initial
                // is taken from the strip game's name, and a missing game gives "?".
                if (NpStripCoverInitial != null) NpStripCoverInitial.Text = GameInitialMark(npGame?.Name);
                if (NpStripCover != null) NpStripCover.Source = npGame?.Cover;
            }
            catch { }
        }

        private static string GameInitialMark(string? name)
        {
            // Leading spaces are trimmed before the first character is taken. For example, "
            // halo" becomes "H", while a null or blank name becomes "?".
            string t = name?.Trim() ?? "";
            return t.Length == 0 ? "?" : t.Substring(0, 1).ToUpperInvariant();
        }

        // Request the cover directly when it hasn't been decoded yet.
        private static void EnsureGameCoverLoaded(GameData? game)
        {
            // There is nothing to do without a game or when a cover is already decoded. Otherwise
            // the full image load is queued on ImageWorkQueue with its exceptions swallowed.
            if (game == null || game.Cover != null) return;
            ImageWorkQueue.Enqueue(() =>
            {
                try { EvmeRen.Services.Platform.ImageDownloadService.LoadAllImagesForGame(game); } catch { }
            });
        }

        private void PushDetailActionCover()
        {
            try
            {
                var g = ViewModel?.SelectedGame;
                if (DetailActionCoverInitial != null) DetailActionCoverInitial.Text = GameInitialMark(g?.Name);
                // The row thumbnail is preferred, with the full cover as the fallback. No
                // selection clears the source.
                if (DetailActionCover != null) DetailActionCover.Source = g?.RowThumbnail ?? g?.Cover;
                // Row cover loading is requested on every push for a selected game, even when a
                // thumbnail was already shown above.
                if (g != null) EvmeRen.Services.Platform.ImageStorageService.LoadCoverImageForRow(g);
                EnsureGameCoverLoaded(g);
            }
            catch { }
        }

        internal void WireAccountHeal()
        {
            try
            {
                // Same once-only subscription pattern as the other heal wiring, followed by an
                // immediate push of the current account values.
                if (AccountDisplayVm != null && !_accountHealWired)
                {
                    AccountDisplayVm.PropertyChanged += OnAccountForHeal;
                    _accountHealWired = true;
                }
                SyncAccountElements();
            }
            catch { }
        }
    }
}
