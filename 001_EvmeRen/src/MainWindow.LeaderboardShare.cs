/*
 * Pushes leaderboards when a game session ends and opens the share dialog for share requests. The
 * session-end hook subscribes at most once, and pushes are rate-limited under a lock. Share
 * requests, including the account rank card built here, pass through the share service and come
 * back to OnShareRequested, which mounts the dialog view model on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Social;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Models.Social;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels;
using EvmeRen.ViewModels.Social;

namespace EvmeRen;

public partial class MainWindow
{
    internal void HookSessionEndLeaderboardPush()
    {
        // The volatile read is a fast exit. The Exchange below is what makes sure only one caller
        // subscribes.
        if (System.Threading.Volatile.Read(ref _sessionEndPushHooked) == 1) return;
        try
        {
            var coordinator = App.Services?.GetService<GameSessionCoordinator>();
            // With no coordinator the flag stays 0, so a later call can still hook.
            if (coordinator == null) return;
            if (System.Threading.Interlocked.Exchange(ref _sessionEndPushHooked, 1) == 1) return;
            coordinator.SessionEnded += OnSessionEndedPushLeaderboards;
        }
        catch
        {
            // On failure the flag is reset so that a later call can try again.
            System.Threading.Interlocked.Exchange(ref _sessionEndPushHooked, 0);
        }
    }

    private void OnSessionEndedPushLeaderboards(GamePlaySession session)
    {
        try
        {
            lock (_sessionEndPushGate)
            {
                // Sessions that end within the minimum interval of the last push are dropped. The
                // timestamp is read and set under the same lock.
                if (DateTime.UtcNow - _lastSessionEndPushUtc < SessionEndPushMinInterval) return;
                _lastSessionEndPushUtc = DateTime.UtcNow;
            }
            UpdateAllLeaderboardsNow("game session ended", true);
        }
        catch { }
    }

    internal void InitializeShareDialog()
    {
        // The flag is set only after subscribing, so a missing service leaves wiring to a later
        // call.
        if (_shareWired) return;
        var share = App.Services?.GetService<ShareService>();
        if (share == null) return;
        share.ShareRequested += content => OnShareRequested(content);
        _shareWired = true;
    }

    private void OnShareRequested(ShareContent content)
    {
        if (content == null) return;
        try
        {
            Dispatcher.Invoke(() =>
            {
                // Reading the overlay creates and mounts it when the idle warm-up has not yet.
                _ = ShareDialogOverlay;
                var vm = new ShareDialogViewModel(content);
                vm.CloseRequested += CloseShareDialog;
                ViewModel.ActiveShareDialog = vm;
                ViewModel.IsShareOverlayActive = true;
                // Rendering is started but not awaited, so the overlay shows before the card is
                // ready.
                _ = vm.RenderAsync();
            });
        }
        catch { }
    }

    private void CloseShareDialog()
    {
        try
        {
            ViewModel.IsShareOverlayActive = false;
            ViewModel.ActiveShareDialog = null;
        }
        catch { }
    }

    private void AccountShareButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Does nothing unless at least one rank exists. The first rank becomes the headline.
            if (AccountDisplayVm is { TopRanks.Count: > 0 } vm)
            {
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                var best = vm.TopRanks[0];
                // Ranks use the current culture's grouping, so 1234 becomes "#1,234" under en-US.
                var rankText = "#" + best.Rank.ToString("N0", culture);

                var content = new ShareContent
                {
                    Kind = ShareCardKind.LeaderboardRank,
                    Title = rankText,
                    Subtitle = Tr("Share_Subtitle_LeaderboardRank"),
                    ImagePath = ShareAvatarResolver.ResolveSelfAvatar(null, vm.AvatarPath),
                    PlayerName = string.IsNullOrWhiteSpace(vm.DisplayName) ? null : vm.DisplayName,
                    AccentColorHex = "#00C853",
                    CaptionKey = "Share_Caption_LeaderboardRank"
                };
                // The caption arguments go in order: rank text first, then the translated title.
                content.CaptionArgs.Add(rankText);
                content.CaptionArgs.Add(Tr(best.Title));

                // Every rank, including the headline one, is also listed as a stat line.
                foreach (var rank in vm.TopRanks)
                    content.Stats.Add(new ShareStatLine(Tr(rank.Title), "#" + rank.Rank.ToString("N0", culture)));

                App.Services?.GetService<ShareService>()?.RequestShare(content);
            }
        }
        catch { }
    }
}
