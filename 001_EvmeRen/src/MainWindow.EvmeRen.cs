/*
 * Builds the header's account summary, meaning game score, wallet, level, avatar and account name,
 * and wires the now-playing widgets to the main view model. Both view models come from the service
 * container and either may be missing, so each block checks for null before using it. Later
 * changes from the account view model and from the page selection are forwarded through
 * PropertyChanged handlers. Any exception during setup leaves zero-value fallback texts in the
 * header.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using EvmeRen.Helpers;
using EvmeRen.ViewModels;
using EvmeRen.ViewModels.NowPlaying;
using EvmeRen.Models;
using EvmeRen.Services;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Career;
using EvmeRen.Services.Social;
using EvmeRen.Services.Platform;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Server;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Playtime;
using EvmeRen.Helpers.UI;
using System.Windows.Interop;

namespace EvmeRen;

public partial class MainWindow
{
    private void InitializeScoreAndWalletDisplay()
    {
        try
        {
            // Launching privately turns streamer mode on before anything in the header is
            // populated.
            if (Helpers.AccountPreferences.StartLaunchPrivate)
                Helpers.AccountPreferences.StreamerMode = true;
            var cache = App.Services.GetService<EvmeRen.Services.Server.L6DB2Cache>();
            if (cache != null)
                AccountDisplayVm = new AccountDisplayViewModel(cache);

            // Seeds the privacy flag with the current running state, then keeps it in step through
            // the handler below.
            NowPlayingVm = App.Services.GetService<NowPlayingViewModel>();
            if (NowPlayingVm != null)
            {
                Helpers.AccountPreferences.GameRunningForPrivacy = NowPlayingVm.IsAnyGameRunning;
                NowPlayingVm.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(EvmeRen.ViewModels.NowPlaying.NowPlayingViewModel.IsAnyGameRunning))
                        Helpers.AccountPreferences.GameRunningForPrivacy = NowPlayingVm.IsAnyGameRunning;
                };
            }

            if (NowPlayingVm != null)
            {
                // The provider can be called from any thread. It copies the library on the UI
                // thread and returns an empty list if there is no view model or the invoke throws.
                NowPlayingVm.SetGamesProvider(() =>
                {
                    var snap = new List<GameData>();
                    try
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (ViewModel?.Games != null) snap = new List<GameData>(ViewModel.LibraryGames);
                        });
                    }
                    catch { }
                    return snap;
                });
                // The widgets are mounted only after the games provider is set, so they have a
                // source as soon as they exist.
                MountNowPlayingStrip();
                MountNowPlayingHudPill();
                MountNowPlayingRailCard();
                MountAccountBarConsoleChip();
                try
                {
                    // Pushes the current page once, because the handler below only sees later
                    // changes. An empty string stands in when there is no view model.
                    NowPlayingVm.SetActivePage(ViewModel?.ActivePage ?? string.Empty);
                    if (ViewModel != null)
                        ViewModel.PropertyChanged += (s, e) =>
                        {
                            if (e.PropertyName == nameof(MainViewModel.ActivePage))
                                NowPlayingVm.SetActivePage(ViewModel.ActivePage);
                        };
                }
                catch { }
            }

            // Copies the initial values synchronously. The handler below repeats the same copy for
            // each later change.
            if (_accountDisplayVm != null)
            {
                GameScoreDisplayText = _accountDisplayVm.GameScoreDisplayText;
                WalletDisplayText = _accountDisplayVm.WalletDisplayText;
                UserLevelDisplayText = _accountDisplayVm.UserLevelDisplayText;
                AvatarOpacity = _accountDisplayVm.AvatarOpacity;
                // A missing avatar image falls back to the blended placeholder, so the source is
                // never set from a null avatar.
                ImageSource raw = _accountDisplayVm.AvatarImage
                    ?? EvmeRenBlendedAvatarFallback;
                EvmeRenAvatarSource = raw;

                // An empty account name keeps whatever name is already shown rather than blanking
                // it.
                if (!string.IsNullOrEmpty(_accountDisplayVm.AccountNameDisplayText))
                    EvmeRenAccountName = _accountDisplayVm.AccountNameDisplayText;

                // Every property change refreshes all header fields at once, not just the property
                // that changed.
                _accountDisplayVm.PropertyChanged += (sender, e) =>
                {
                    var d = Dispatcher;
                    if (d == null) return;

                    Action ui = () =>
                    {
                        GameScoreDisplayText = _accountDisplayVm.GameScoreDisplayText;
                        WalletDisplayText = _accountDisplayVm.WalletDisplayText;
                        UserLevelDisplayText = _accountDisplayVm.UserLevelDisplayText;
                        AvatarOpacity = _accountDisplayVm.AvatarOpacity;
                        ImageSource raw = _accountDisplayVm.AvatarImage
                            ?? EvmeRenBlendedAvatarFallback;
                        EvmeRenAvatarSource = raw;

                        if (!string.IsNullOrEmpty(_accountDisplayVm.AccountNameDisplayText))
                        {
                            EvmeRenAccountName = _accountDisplayVm.AccountNameDisplayText;
                        }
                    };

                    // The copy runs inline on the UI thread. From another thread it is queued
                    // without blocking the raiser.
                    if (d.CheckAccess())
                        ui();
                    else
                        d.BeginInvoke(ui);
                };
            }

            var leveling = App.Services.GetService<LevelingService>();
            if (leveling != null)
            {
                leveling.LeveledUp += (sender, e) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                    });
                };
            }
        }
        catch (Exception)
        {
            // Reached when anything above throws. The three texts are reset even if they were
            // already copied from the account view model.
            GameScoreDisplayText = "0 GS";
            WalletDisplayText = "0c";
            UserLevelDisplayText = "1";
        }
    }
}
