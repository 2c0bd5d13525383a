/*
 * Handles the game detail panel's hero media and image-management actions. The hero video and
 * cover buttons switch between a known set of clips and the cover image. PopulatePcImagesContainer
 * hands the selected game's thumbnail panel to the image manager, wiring each thumbnail action to
 * one of the async methods below. Those methods change files through ImageStorageService, update
 * the GameData fields, persist with SaveGamesAsync, refresh the logo or thumbnail panel, and show
 * a notification. Failures inside them are logged as breadcrumbs rather than rethrown. Adding and
 * deleting images pin the current game selection for the length of the dialog and file work.
 */
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.UI;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Platform;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        private void DetailHeroVideoButton_Click(PulseVideoKind kind)
        {
            // A long-press was just handled. Swallow the click so the current video is left
            // running instead of jumping to a freshly selected clip.
            if (ConsumeHeroVideoLongPress()) return;

            // Selecting the clip that is already active does nothing, so it is not stopped and
            // restarted.
            if (kind == _detailHeroActiveVideoKind) return;
            // Kinds absent from _detailHeroKnownVideoKinds have no clip to play and are ignored.
            if (!_detailHeroKnownVideoKinds.TryGetValue(kind, out var selectedVideo)) return;

            // Playback is stopped before the new kind is recorded and styled. Whatever the stop
            // does to the hero state therefore happens before the new selection is applied and
            // played.
            StopDetailHeroVideoPlayback();
            _detailHeroActiveVideoKind = kind;
            RefreshDetailHeroVideoButtonStyles();
            PlayDetailHeroVideo(selectedVideo);
        }

        private void DetailHeroCoverButton_Click()
        {
            // Return the hero to its cover. Tapping the cover while it's already showing does
            // nothing — only a playing video gets dismissed.
            if (_detailHeroActiveVideoKind == null) return;
            StopDetailHeroVideoPlayback();
        }

        internal void PopulatePcImagesContainer(GameData? game, Action<int>? onBuilt = null)
        {
            // When the game, the image manager or the thumbnail panel is missing, onBuilt receives
            // -1 in place of a count. Any exception thrown by that callback is swallowed.
            if (game == null || _gameImageManager == null || ThirdDetailGameThumbnails == null)
            {
                try { onBuilt?.Invoke(-1); } catch { }
                return;
            }

            // The manager builds the thumbnail list and receives one callback per action:
            // background, row, logo, delete, add custom and restore logo. onBuilt is passed
            // through so the caller learns when the build finishes.
            _gameImageManager.UpdateThumbnailsForSelectedGame(
                game.Name,
                ThirdDetailGameThumbnails,
                Dispatcher,
                game,
                async (imagePath) =>
                {
                    await TrySetBackgroundImageAsync(game, imagePath);
                },
                (imagePath) =>
                {
                    ApplyRowImageAsync(game, imagePath);
                },
                (imagePath) =>
                {
                    // The returned task is not awaited. ApplyLogoImageAsync catches its own
                    // exceptions, so none escape here.
                    ApplyLogoImageAsync(game, imagePath);
                },
                (imagePath) =>
                {
                    PromptDeleteImageAsync(game, imagePath);
                },
                () =>
                {
                    AddCustomImageAsync(game);
                },
                () =>
                {
                    RestoreOriginalLogoAsync(game);
                },
                onBuilt);
        }

        internal async Task RestoreOriginalLogoAsync(GameData? game)
        {
            if (game == null) return;
            try
            {
                // 1. Revert to the original logo: backup first, then network.
                bool restored = await Task.Run(() => ImageStorageService.TryRestoreOriginalRootLogo(game.Name));
                // This remembers whether the local backup succeeded, before the network fallback
                // can overwrite restored. The final message uses it to say "restored" or
                // "downloaded again".
                bool fromBackup = restored;
                if (!restored)
                {
                    // A non-numeric or non-positive AppId becomes null. For example, "570" passes
                    // 570 and "0" passes null.
                    int? appId = int.TryParse(game.AppId, out int resolvedAppId) && resolvedAppId > 0 ? resolvedAppId : null;
                    // The current root logo is deleted before the fetch. If the fetch then fails,
                    // the logo stays deleted and the failure notice below is shown.
                    await Task.Run(() => ImageStorageService.DeleteRootLogo(game.Name));
                    restored = await GameImageFetcher.FetchTransparentLogoAsync(game.Name, appId);
                }

                string rel = ImageStorageService.RootLogoRelativePath(game.Name);
                string resolved = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rel);
                // Success needs both the reported flag and the file actually existing at the
                // resolved root path.
                if (!restored || !File.Exists(resolved))
                {
                    ShowNotificationText(string.Format(LocalizationManager.Tr("Could not restore the original logo for {0}."), game.Name));
                    return;
                }

                // 2. Point straight at the root path + clear any stale hide flag, then show it.
                game.LogoImagePath = rel;
                var bmp = GatedBitmap.FromUri(resolved, 0, 0);
                if (DetailTransparentLogo != null && bmp != null)
                {
                    DetailTransparentLogo.Source = bmp;
                    ViewModel.IsDetailLogoVisible = true;
                    game.HideDetailLogo = false;
                    ApplyDetailLogoVisibility(game);
                }

                // 3. Persist.
                await SaveGamesAsync();

                ShowNotificationText(string.Format(LocalizationManager.Tr(fromBackup
                    ? "Original logo restored for {0}"
                    : "Original logo downloaded again for {0}"), game.Name));
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("RestoreOriginalLogoAsync (suppressed): " + ex.Message);
                // The notification is tried on its own, so a failure while reporting the error
                // cannot escape the catch.
                try { ShowNotificationText(string.Format(LocalizationManager.Tr("Could not restore the original logo for {0}."), game.Name)); } catch { }
            }
        }

        private void ImagesContainerAddCustom_Click(object sender, RoutedEventArgs e)
        {
            // The target is the view model selection, then the last game shown in the detail
            // panel, then the list's selected item.
            var game = ViewModel.SelectedGame ?? _lastDetailPanelGame
                ?? GamesListControl.SelectedItem as GameData;
            if (game != null) _ = AddCustomImageAsync(game);
        }

        internal async Task<bool> TrySetBackgroundImageAsync(GameData? game, string imagePath)
        {
            if (game == null || string.IsNullOrWhiteSpace(imagePath)) return false;
            try
            {
                // If the image is already the custom background (paths compared
                // case-insensitively), this returns true without saving or fading.
                if (string.Equals(game.CustomBackgroundImagePath, imagePath, StringComparison.OrdinalIgnoreCase)) return true;

                // The current hero image source and a save callback are handed over, so the
                // storage service can use the existing art and persist the game itself.
                await ImageStorageService.SetCustomBackgroundImageAsync(
                    game,
                    imagePath,
                    DetailGameArt?.Source,
                    () => SaveGamesAsync());

                await FadeHeroToChosenPictureAsync(game, imagePath);
                return true;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("TrySetBackgroundImageAsync (suppressed): " + ex.Message);
                return false;
            }
        }

        internal async Task ApplyLogoImageAsync(GameData? game, string? sourceImagePath)
        {
            if (game == null || string.IsNullOrWhiteSpace(sourceImagePath)) return;
            try
            {
                // The chosen image is saved as the game's root logo PNG on a worker thread. An
                // empty returned path means nothing was saved, and the method returns silently
                // with no notification.
                string rel = await Task.Run(() => ImageStorageService.SaveGameRootLogoPng(sourceImagePath, game.Name));
                if (string.IsNullOrEmpty(rel)) return;

                game.LogoImagePath = rel;
                string resolved = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rel);

                var bmp = GatedBitmap.FromUri(resolved, 0, 0);
                if (DetailTransparentLogo != null && bmp != null)
                {
                    DetailTransparentLogo.Source = bmp;
                    ViewModel.IsDetailLogoVisible = true;
                    game.HideDetailLogo = false;
                    ApplyDetailLogoVisibility(game);
                }

                await SaveGamesAsync();
                ShowNotificationText(string.Format(LocalizationManager.Tr("Logo updated for {0}"), game.Name));
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("ApplyLogoImageAsync (suppressed): " + ex.Message);
            }
        }

        internal async Task PromptDeleteImageAsync(GameData? game, string? imagePath)
        {
            if (game == null || string.IsNullOrWhiteSpace(imagePath)) return;
            // The pin is taken before the try, and the finally releases it on every exit from the
            // try, including Cancel and exceptions.
            PinGameSelection(game);
            try
            {
                var choice = Views.Dialogs.RemoveImageDialog.Show(this);
                if (choice == Views.Dialogs.ImageRemovalChoice.Cancel) return;

                // The image is identified by the MD5 of its contents and added to
                // HiddenImageHashes at most once (case-insensitive). This happens for both removal
                // choices. An empty hash records nothing.
                string md5 = await Task.Run(() => ImageStorageService.ComputeFileMd5(imagePath));
                if (!string.IsNullOrEmpty(md5))
                {
                    game.HiddenImageHashes ??= new List<string>();
                    if (!game.HiddenImageHashes.Contains(md5, StringComparer.OrdinalIgnoreCase))
                        game.HiddenImageHashes.Add(md5);
                }

                if (choice == Views.Dialogs.ImageRemovalChoice.DeleteFromDisk)
                {
                    // A failed disk delete is only logged. The hide hash, save and panel refresh
                    // still go ahead.
                    try { if (File.Exists(imagePath)) File.Delete(imagePath); }
                    catch (Exception ex) { CrashLogger.Breadcrumb("DeleteImageFromDisk (suppressed): " + ex.Message); }
                }

                await SaveGamesAsync();
                // The cached panel contents are discarded before the refresh, so the rebuilt list
                // no longer shows the hidden or deleted image.
                ForgetPcImagesPanelContents();
                RefreshPcImagesForSelectedGame(game);
                ShowNotificationText(choice == Views.Dialogs.ImageRemovalChoice.DeleteFromDisk
                    ? LocalizationManager.Tr("Image deleted")
                    : LocalizationManager.Tr("Image hidden from EvmeRen"));
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PromptDeleteImageAsync (suppressed): " + ex.Message);
            }
            finally
            {
                ReleaseGameSelectionPinSoon();
            }
        }

        /// <summary>
        /// Returns the copied file's destination path. It returns null when there is no game, the
        /// dialog is cancelled, the copy produces no path, or an exception occurs.
        /// </summary>
        internal async Task<string?> AddCustomImageAsync(GameData? game)
        {
            if (game == null) return null;
            PinGameSelection(game);
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Image files (*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp)|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp",
                    Title = LocalizationManager.Instance["MainWindow_CtxAddCustomImage"],
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
                };
                if (dlg.ShowDialog(this) != true) return null;

                string? dest = await Task.Run(() => ImageStorageService.CopyCustomImageIntoGameFolder(dlg.FileName, game.Name));
                if (string.IsNullOrEmpty(dest)) return null;

                // The new file's hash is removed from HiddenImageHashes, so an image that was
                // hidden earlier and is added again becomes visible. A null hash list is skipped
                // by the null-conditional call.
                string md5 = await Task.Run(() => ImageStorageService.ComputeFileMd5(dest));
                if (!string.IsNullOrEmpty(md5))
                    game.HiddenImageHashes?.RemoveAll(h => string.Equals(h, md5, StringComparison.OrdinalIgnoreCase));

                await SaveGamesAsync();
                ForgetPcImagesPanelContents();
                RefreshPcImagesForSelectedGame(game);
                ShowNotificationText(string.Format(LocalizationManager.Tr("Custom image added to {0}"), game.Name));
                return dest;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("AddCustomImageAsync (suppressed): " + ex.Message);
            }
            finally
            {
                ReleaseGameSelectionPinSoon();
            }
            return null;
        }
    }
}
