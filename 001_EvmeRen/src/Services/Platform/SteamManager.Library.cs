using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Platform;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform.Steam;
using EvmeRen.ViewModels;
using EvmeRen.Views.Windows;

namespace EvmeRen.Services.Platform
{
    public partial class SteamManager
    {
        /// <summary>
        /// Adds the Steam games of this PC's libraries and of the linked account that the library
        /// lacks. The list and each row come from <see cref="SteamGameProvider"/> (the server's
        /// owned list joined with Steam's own files); games already in the library are passed to
        /// it as done, so nothing is fetched for them. Progress shows in a Steam progress window,
        /// the outcome in the Steam results window. Rows go in through the library's chokepoint
        /// (<see cref="MainWindow.TryAddGameDeduped"/>), which also adds each title to the title list.
        /// </summary>
        public async Task AddSteamLibrariesAsync(
            MainViewModel viewModel,
            Action<string> showNotification,
            Dispatcher dispatcher,
            Action<bool> setButtonsEnabled,
            Action<SteamProgressWindow, Window, Dictionary<Window, Point>> showProgressWindow,
            Action<SteamProgressWindow> closeProgressWindow,
            Action showInstalled,
            Func<string> generateGameId,
            Action<string> addToTitleArray,
            Action showSteamLogo,
            Func<Task> saveGamesAsync,
            bool shouldStopAdding,
            int expectedTotalGames,
            bool isDownloadingAdditionalImages,
            Dictionary<Window, Point> childWindowOffsets,
            TimeZoneInfo selectedTimezone,
            MetadataService metadataService,
            MainWindow mainWindow)
        {
            if (viewModel.IsAddingGames)
            {
                showNotification(LocalizationManager.Tr("Games are already being added."));
                return;
            }

            var credentials = mainWindow.AuthViewModel.SteamCredentials
                              ?? new PlatformCredentials { Platform = "Steam", UserId = viewModel.Steam64Id ?? "" };
            var provider = new SteamGameProvider(mainWindow, credentials);
            var added = new List<GameData>();
            var skipped = new ObservableCollection<SkippedGame>();
            int installed = 0, notInstalled = 0;
            SteamProgressWindow? progress = null;

            setButtonsEnabled(false);
            viewModel.IsAddingGames = true;
            try
            {
                progress = new SteamProgressWindow();
                showProgressWindow(progress, mainWindow, childWindowOffsets);
                progress.SetProgressText(LocalizationManager.Tr("READING YOUR STEAM LIBRARIES"));
                progress.SetProgress(0, expectedTotalGames);
                progress.SetEqualizerVisible(true);
                showSteamLogo();
                var window = progress;
                provider.OnStep = step => dispatcher.BeginInvoke(new Action(() => window.SetDetailText(step)));

                var inLibrary = new HashSet<string>(
                    viewModel.Games.Where(IsSteamRow).Select(g => g.AppId.Trim()), StringComparer.OrdinalIgnoreCase);
                var list = await provider.FetchGameListAsync(new PlatformResumeState
                {
                    Platform = ResumePlatform.Steam,
                    IsInProgress = true,
                    AddedGameIds = inLibrary.ToList(),
                });
                int toAdd = provider.FetchedIdentities.Count(i => !inLibrary.Contains(i.Id));
                viewModel.TotalGamesFromSteam = list.TotalGames;
                viewModel.TotalGamesToAdd = toAdd;
                viewModel.GamesAddedCount = 0;
                progress.SetProgress(0, toAdd);

                while (provider.HasMore && !shouldStopAdding && !progress.ShouldStop)
                {
                    var result = await provider.GetNextGameAsync();
                    if (result == null) break;
                    var game = result.GameData;
                    if (game == null) continue;
                    if (string.IsNullOrWhiteSpace(game.ID)) game.ID = generateGameId();
                    // The install time is shown in the user's chosen time zone.
                    if (result.IsInstalled)
                        game.TimeInstalled = TimeZoneInfo.ConvertTime(DateTime.Now, selectedTimezone).ToString("HH:mm");

                    // The library's own chokepoint adds the row (and its title) or merges it into
                    // the card the library already holds for the same game.
                    if (!mainWindow.TryAddGameDeduped(game))
                    {
                        skipped.Add(new SkippedGame { Name = game.Name, Reason = LocalizationManager.Tr("Already in your library"), GameData = game });
                        continue;
                    }
                    await dispatcher.InvokeAsync(() =>
                    {
                        viewModel.GamesAddedCount++;
                        window.SetProgress(viewModel.GamesAddedCount, toAdd);
                        window.SetCountText($"{viewModel.GamesAddedCount} / {toAdd}");
                        window.SetProgressText(string.Format(LocalizationManager.Tr("ADDING {0}"), game.Name));
                    });
                    added.Add(game);
                    if (result.IsInstalled) installed++; else notInstalled++;
                    SettingsService.SaveSteamInstallCounts(game.Status);
                }

                viewModel.TotalInstalledSteamGames += installed;
                viewModel.TotalNotInstalledSteamGames += notInstalled;
                if (added.Count > 0) await saveGamesAsync();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("AddSteamLibrariesAsync: " + ex.Message);
                showNotification(string.Format(LocalizationManager.Tr("Error adding Steam games: {0}"), FriendlyError.For(ex)));
            }
            finally
            {
                viewModel.IsAddingGames = false;
                setButtonsEnabled(true);
                if (progress != null)
                {
                    // The progress window only minimises unless closing is allowed.
                    SteamProgressWindow.AllowClose = true;
                    try { closeProgressWindow(progress); } catch { }
                    finally { SteamProgressWindow.AllowClose = false; }
                }
            }

            if (added.Count == 0 && skipped.Count == 0)
            {
                showNotification(LocalizationManager.Tr("No new Steam games were found."));
                return;
            }
            new SteamResultsWindow(added.Count, installed, notInstalled, skipped, added).Show();
            showInstalled();

            // Extra artwork for the new rows, unless a download of extras is already running.
            if (!isDownloadingAdditionalImages && added.Count > 0)
            {
                foreach (var game in added)
                {
                    try
                    {
                        await metadataService.DownloadAdditionalImagesForGameAsync(game,
                            a => dispatcher.Invoke(a), () => _ = saveGamesAsync(), () => { }, _ => { });
                    }
                    catch { }
                }
            }
        }

        private static bool IsSteamRow(GameData? g)
            => g != null && !string.IsNullOrWhiteSpace(g.AppId)
               && (g.IsSteamGame || string.Equals(g.Platform, "Steam", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Signs Steam back in without the login window, from the SteamID64 this install already
        /// knows (the main view, then settings): the profile must still read and pass the privacy
        /// gate. Returns false, changing nothing, when there is no id or the profile can't be read.
        /// </summary>
        public async Task<bool> AutoAuthenticateSteamAsync(MainWindow mainWindow)
        {
            try
            {
                var auth = mainWindow.AuthViewModel;
                string steamId = new[] { mainWindow.ViewModel.Steam64Id, SettingsService.GetSteamAccountId(), auth.SteamCredentials?.UserId }
                    .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim() ?? "";
                if (steamId.Length == 0) return false;

                var summary = await FetchSteamPlayerSummaryAsync(steamId);
                if (summary == null || string.IsNullOrWhiteSpace(summary.ProfileName)) return false;
                if (!await SteamPrivacyGate.EnsurePublicAsync(mainWindow, steamId)) return false;

                var vm = mainWindow.ViewModel;
                vm.Steam64Id = steamId;
                vm.SteamProfileName = summary.ProfileName;
                vm.SteamProfileUrl = summary.ProfileUrl;
                vm.SteamCountryCode = summary.CountryCode;
                vm.SteamCountryFlagUrl = summary.CountryFlagUrl;
                vm.SteamMemberSince = summary.MemberSince;
                vm.SteamAvatarUrl = summary.AvatarUrl;
                SteamAccountNameCache.SeedFetched(steamId, summary.ProfileName, summary.AvatarUrl);

                var old = auth.SteamCredentials;
                bool sameAccount = old != null && string.Equals(old.UserId, steamId, StringComparison.Ordinal);
                auth.SteamCredentials = new PlatformCredentials
                {
                    Platform = "Steam",
                    UserId = steamId,
                    // A sign-in token of the same account is kept.
                    AccessToken = sameAccount ? old!.AccessToken : "",
                    RefreshToken = sameAccount ? old!.RefreshToken : "",
                    ProfileName = summary.ProfileName,
                    AvatarUrl = summary.AvatarUrl,
                    CountryCode = summary.CountryCode,
                    CountryFlagUrl = summary.CountryFlagUrl,
                    MemberSince = summary.MemberSince,
                };
                auth.IsSteamAuthenticated = true;
                SettingsService.SaveSteam64IdToSettings(steamId);
                PlatformCredentialStore.Save(auth);
                mainWindow.MarkLoginButtonAsAuthenticatedForResume(mainWindow.AddSteamLibrariesButton,
                    mainWindow.AddSteamLibrariesButtonBorder, LocalizationManager.Tr("STEAM CONNECTED"));
                mainWindow.WarmSteamAccountNames();
                return true;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("AutoAuthenticateSteamAsync: " + ex.Message);
                return false;
            }
        }
    }
}
