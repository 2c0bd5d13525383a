/*
 * Helpers for the main window that build event handlers and wrap UI calls. Two factory methods
 * return closures that keep their own state: a tick counter for a timer that selects a ROM on the
 * retro page, and a one-time flag that fills a download submenu with video qualities when it first
 * opens. The logo sweep awaits logo generation for each game and runs one change callback on the
 * UI dispatcher only if some logo path changed. Several wrappers swallow exceptions, so a failing
 * focus, clipboard or player call does not surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvmeRen.Controls.PublicProfile;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Platform;
using EvmeRen.ViewModels.Retro;


namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        private GameData? FindGameByName(string name)
        {
            // Matches names case-insensitively. Returns null when Games is null or no game
            // matches.
            return ViewModel.Games?.FirstOrDefault(g => g != null && string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private async Task SweepTransparentLogosAsync(List<GameData> logoSweepGames, Action onLogosChanged)
        {
            bool changed = false;
            foreach (var game in logoSweepGames)
            {
                if (game == null) continue;
                try
                {
                    string before = game.LogoImagePath ?? string.Empty;
                    await GeneratedGameArtService.EnsureTransparentLogoPngAsync(game);
                    // A null path counts as empty and case is ignored, so only a real path change
                    // sets the flag. One changed game is enough for the single callback after the
                    // loop.
                    if (!string.Equals(before, game.LogoImagePath ?? string.Empty, StringComparison.OrdinalIgnoreCase)) changed = true;
                }
                catch { }
            }
            if (!changed) return;
            try { await Dispatcher.InvokeAsync(onLogosChanged); }
            catch { }
        }

        private void FocusGameListItem(GameData game)
        {
            try
            {
                // The container is null for items that are not realized, so the pattern fails and
                // nothing is focused. Items whose content already holds keyboard focus are left
                // alone.
                if (GamesListControl?.ItemContainerGenerator.ContainerFromItem(game) is ListBoxItem item && !item.IsKeyboardFocusWithin) item.Focus();
            }
            catch { }
        }

        private EventHandler CreateRetroRomVerifyHandler(string verifyRomTitle, DispatcherTimer verifyTimer)
        {
            // Each returned handler keeps its own counter across timer ticks. The 21st tick stops
            // the timer.
            int verifyTries = 0;
            return (_, _) =>
            {
                verifyTries++;
                if (verifyTries > 20) { verifyTimer.Stop(); return; }
                var vm = RetroPageContent?.DataContext as RetroPageViewModel;
                if (vm == null) return;
                // Takes the first ROM whose title contains the text, ignoring case.
                RetroGame? match = RomLib?.Games.FirstOrDefault(r => (r.Title ?? string.Empty).IndexOf(verifyRomTitle, StringComparison.OrdinalIgnoreCase) >= 0);
                if (match == null) return;
                // The reference check keeps later ticks from assigning the same game again.
                if (!ReferenceEquals(vm.SelectedGame, match)) vm.SelectedGame = match;
            };
        }

        private static void ToggleHeroVideoPlayback(ProfileInlineVideo player, bool paused)
        {
            // The flag holds the current state, so true resumes playback and false pauses it.
            if (paused) player.ResumePlayback(); else player.PausePlayback();
        }

        private RoutedEventHandler CreateHeroVideoQualityLoader(MenuItem downloadItem, PulseGameVideo video)
        {
            bool qualitiesLoaded = false;
            return async (_, _) =>
            {
                if (qualitiesLoaded) return;
                // Set before the await, so another open during the fetch returns early instead of
                // fetching again.
                qualitiesLoaded = true;
                var qualities = await VideoDownloadService.Current.GetQualitiesAsync(video.YouTubeId, CancellationToken.None);
                downloadItem.Items.Clear();
                if (qualities.Count == 0)
                {
                    downloadItem.Items.Add(new MenuItem { Header = Tr("No downloads available"), IsEnabled = false });
                    return;
                }
                foreach (var quality in qualities)
                {
                    var qualityItem = new MenuItem { Header = quality.Label };
                    // The foreach variable is new on each pass, so each item downloads its own
                    // quality.
                    qualityItem.Click += (_, _) => StartHeroVideoDownload(video, quality);
                    downloadItem.Items.Add(qualityItem);
                }
            };
        }

        private void CopyHeroVideoLink(PulseGameVideo video)
        {
            try
            {
                Clipboard.SetText("https://www.youtube.com/watch?v=" + video.YouTubeId);
                ShowNotificationText(Tr("Video link copied"));
            }
            catch { }
        }

        private static void StopHeroVideo(ProfileInlineVideo player)
        {
            try { player.Stop(); }
            catch { }
        }
    }
}
