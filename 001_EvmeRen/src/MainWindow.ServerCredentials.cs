/*
 * Restores, at startup, the platform credentials stored on the server into the local AuthViewModel
 * sessions. It uses one switch case per provider and fills missing values from the matching server
 * account record (FindServerAccount) and the view model. A one-time flag stops repeated normal
 * runs, while a silent re-refresh skips that guard and the relink prompts. Providers the server
 * marks as needing a relink are not restored; their names are collected and, outside silent mode,
 * the user is prompted for each one after the loop. If at least one provider was restored, the
 * credential store is saved and the home view is updated on the UI thread, and any failure in the
 * sequence is swallowed so startup goes on with local state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Toolkit.Uwp.Notifications;
using ValveKeyValue;
using EvmeRen.Models;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels;
using EvmeRen.Views.Windows;
using Brushes = System.Windows.Media.Brushes;
using PointF = System.Drawing.PointF;  // WPF Point dışındaki tüm PointF'ler GDI+ uyumlu olsun
using EvmeRen.Services.Server;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        // ════════════════════════════════════════════════════════════════════
        // startup hesap senkronizasyonu: sunucudaki bağlantılı platform
        // credential'ları yerel oturumlara geri yüklenir.
        // ════════════════════════════════════════════════════════════════════
        private bool _serverCredsPulled;

        /// <summary>Sunucudaki platform kimliklerini çekip yerel oturumlara uygular.
        /// silentReRefresh=true tek seferlik korumayı atlar ve yeniden bağlama
        /// istemlerini göstermez.</summary>
        private async Task PullServerCredentialsOnStartAsync(bool silentReRefresh = false)
        {
            // Only normal calls check or set the flag, so a silent re-refresh neither is blocked
            // by it nor uses it up.
            if (!silentReRefresh)
            {
                if (_serverCredsPulled) return;
                // The flag is set before the first await, so a second normal call made while this
                // one is still running returns at once. It stays set even if the fetch later
                // fails, so a failed pull is not retried by another normal call.
                _serverCredsPulled = true;
            }
            try
            {
                // With no service container or no registered client, the method ends quietly, and
                // in normal mode the flag is already set.
                var live = App.Services?.GetService<PlatformCredentialsClient>();
                if (live == null) return;
                var creds = await live.FetchAsync(CancellationToken.None);

                // The Steam self-heal runs before the empty check, so it also gets a null or empty
                // list. An exception inside it is caught here and does not stop the restore.
                try { await TrySelfHealSteamLinkAsync(creds); } catch { /* nicety */ }

                if (creds == null || creds.Count == 0) return;

                // Holds the lowercased names of providers that need a relink, in server order. If
                // the server returns the same provider twice, its name appears twice.
                var repair = new List<string>();
                var serverOwnsPsnToken = false; int serverSynced = 0;
                foreach (var c in creds)
                {
                    // Lowercasing lets "PSN" and "psn" match the same case. A null provider
                    // becomes an empty string and matches no case, so it is skipped.
                    var provider = (c.Provider ?? "").ToLowerInvariant();
                    // This is set before the NeedsRelink check, so a PSN entry that needs a relink
                    // still counts as a server-owned token.
                    if (provider == "psn") serverOwnsPsnToken = true;
                    // Relink entries skip the switch completely, so any local credentials for that
                    // provider stay as they were.
                    if (c.NeedsRelink) { repair.Add(provider); continue; }
                    switch (provider)
                    {
                        case "retroachievements":
                            string raU = c.Field("raUsername"), raK = c.Field("raApiKey");
                            if (!string.IsNullOrWhiteSpace(raU) && !string.IsNullOrWhiteSpace(raK))
                            {
                                var ra = App.Services?.GetService<IRetroAchievementsService>();
                                // Signs in only when RetroAchievements is not already signed in,
                                // so an active session is not replaced.
                                if (ra != null && !ra.IsSignedIn)
                                {
                                    // The sign-in runs in the background and is not awaited. The
                                    // counter below goes up before the result is known, so a
                                    // failed sign-in still triggers the save. The avatar
                                    // suggestion is sent only when a session comes back.
                                    _ = Task.Run(async () => { try { var raSession = await ra.SignInAsync(raU, raK); if (raSession != null) ServerAvatarBulkEnqueue.Notify(new ServerAvatarBulkEnqueue.Suggestion("RetroAchievements", raU, null, null, YetkiOzetlerClass.AyarlarIcon.RetroAchievements)); } catch { /* RA API geçici hata — oturum sessiz kalır */ } });
                                    serverSynced++;
                                }
                            }
                            break;
                        case "screenscraper":
                            string ssU = c.Field("ssUsername"), ssP = c.Field("ssPassword");
                            if (!string.IsNullOrWhiteSpace(ssU) && !string.IsNullOrWhiteSpace(ssP))
                            {
                                // ScreenScraper counts as synced only when
                                // RestoreScreenScraperLogin reports success.
                                if (RestoreScreenScraperLogin(ssU, ssP)) serverSynced++;
                            }
                            break;
                        case "steam":
                            string stId = c.Field("steamId"), stTok = c.Field("accessToken");
                            // The Steam id is required, but the token is not. An empty token falls
                            // back to the token of the matching server account, or to an empty
                            // string.
                            if (string.IsNullOrEmpty(stId)) break;
                            var stSrv = FindServerAccount("Steam", stId);
                            // The profile name is chosen by precedence. The server account's name
                            // is used when IsRealPlatformName accepts it, then the view model's
                            // SteamProfileName, and otherwise the payload's profileName. Country,
                            // flag, member-since and avatar come from the server account, then the
                            // view model, then an empty string.
                            AuthViewModel.SteamCredentials = new PlatformCredentials
                            {
                                Platform = "Steam", UserId = stId,
                                AccessToken = !string.IsNullOrEmpty(stTok) ? stTok : (stSrv?.AccessToken ?? ""),
                                RefreshToken = stSrv?.RefreshToken ?? "",
                                ProfileName = IsRealPlatformName(stSrv?.ProfileName, "Steam")
                                    ? stSrv!.ProfileName
                                    : IsRealPlatformName(ViewModel.SteamProfileName, "Steam")
                                        ? ViewModel.SteamProfileName
                                        : c.Field("profileName"),
                                CountryCode = stSrv?.CountryCode ?? ViewModel.SteamCountryCode ?? "",
                                CountryFlagUrl = stSrv?.CountryFlagUrl ?? ViewModel.SteamCountryFlagUrl ?? "",
                                MemberSince = stSrv?.MemberSince ?? ViewModel.SteamMemberSince ?? "",
                                AvatarUrl = stSrv?.AvatarUrl ?? ViewModel.SteamAvatarUrl ?? ""
                            };
                            // The saved Steam account id and the view model's Steam64Id are filled
                            // only when blank and are never overwritten here.
                            if (string.IsNullOrWhiteSpace(SettingsService.GetSteamAccountId()))
                                SettingsService.SaveSteamAccountId(stId);
                            if (string.IsNullOrWhiteSpace(ViewModel.Steam64Id))
                                ViewModel.Steam64Id = stId;
                            serverSynced++;
                            break;
                        case "epic":
                            // Epic needs an access token. The payload's accountId wins over the
                            // server account's, and the refresh token, name and avatar come only
                            // from the server account.
                            string epTok = c.Field("accessToken"); if (string.IsNullOrEmpty(epTok)) break;
                            var epSrv = FindServerAccount("Epic", c.Field("accountId"));
                            AuthViewModel.EpicCredentials = new PlatformCredentials
                            {
                                Platform = "Epic", AccessToken = epTok,
                                RefreshToken = epSrv?.RefreshToken ?? "",
                                AccountId = !string.IsNullOrEmpty(c.Field("accountId")) ? c.Field("accountId") : (epSrv?.AccountId ?? ""),
                                ProfileName = epSrv?.ProfileName ?? "",
                                AvatarUrl = epSrv?.AvatarUrl ?? ""
                            };
                            serverSynced++;
                            break;
                        case "gog":
                            string gogAcc = c.Field("accessToken"), gogRef = c.Field("refreshToken");
                            // GOG is restored when either token is present. Each token that is
                            // missing falls back to the server account's copy.
                            if (string.IsNullOrEmpty(gogAcc) && string.IsNullOrEmpty(gogRef)) break;
                            var gogSrv = FindServerAccount("GOG", c.Field("userId"));
                            AuthViewModel.GogCredentials = new PlatformCredentials
                            {
                                Platform = "GOG",
                                AccessToken = !string.IsNullOrEmpty(gogAcc) ? gogAcc : (gogSrv?.AccessToken ?? ""),
                                RefreshToken = !string.IsNullOrEmpty(gogRef) ? gogRef : (gogSrv?.RefreshToken ?? ""),
                                UserId = !string.IsNullOrEmpty(c.Field("userId")) ? c.Field("userId") : (gogSrv?.UserId ?? ""),
                                ProfileName = IsRealPlatformName(gogSrv?.ProfileName, "GOG")
                                    ? gogSrv!.ProfileName
                                    : IsRealPlatformName(ViewModel.GogProfileName, "GOG")
                                        ? ViewModel.GogProfileName
                                        : c.Field("profileName"),
                                AvatarUrl = gogSrv?.AvatarUrl ?? ""
                            };
                            serverSynced++;
                            break;
                        case "xbox":
                            string xstsTok = c.Field("xstsToken"), xblHash = c.Field("xblUserHash");
                            // Xbox needs the XSTS token. The payload's xuid fills both UserId and
                            // AccountId, and each falls back to the matching server account field.
                            if (string.IsNullOrEmpty(xstsTok)) break;
                            var xblSrv = FindServerAccount("Xbox", c.Field("xuid"));
                            AuthViewModel.XboxCredentials = new PlatformCredentials
                            {
                                Platform = "Xbox", XstsToken = xstsTok,
                                XblUserHash = !string.IsNullOrEmpty(xblHash) ? xblHash : (xblSrv?.XblUserHash ?? ""),
                                UserId = !string.IsNullOrEmpty(c.Field("xuid")) ? c.Field("xuid") : (xblSrv?.UserId ?? ""),
                                AccountId = !string.IsNullOrEmpty(c.Field("xuid")) ? c.Field("xuid") : (xblSrv?.AccountId ?? ""),
                                RefreshToken = xblSrv?.RefreshToken ?? "",
                                ProfileName = xblSrv?.ProfileName ?? "",
                                AvatarUrl = xblSrv?.AvatarUrl ?? ""
                            };
                            serverSynced++;
                            break;
                        case "psn":   // PSN server'dan restore
                            string psnTok = c.Field("accessToken");
                            // PSN needs an access token. The refresh token and profile details
                            // come from the server account found by accountId.
                            if (string.IsNullOrEmpty(psnTok)) break;
                            // One accountId value fills both AccountId and UserId in the restored
                            // PSN credentials.
                            var psnAccountId = c.Field("accountId");
                            var psnSrv = FindServerAccount("PSN", psnAccountId);
                            AuthViewModel.PsnCredentials = new PlatformCredentials
                            {
                                Platform = "PSN", AccessToken = psnTok,
                                RefreshToken = psnSrv?.RefreshToken ?? "",
                                AccountId = !string.IsNullOrEmpty(psnAccountId) ? psnAccountId : (psnSrv?.AccountId ?? ""),
                                UserId = !string.IsNullOrEmpty(psnAccountId) ? psnAccountId : (psnSrv?.UserId ?? ""),
                                ProfileName = psnSrv?.ProfileName ?? "",
                                CountryCode = psnSrv?.CountryCode ?? "",
                                CountryFlagUrl = psnSrv?.CountryFlagUrl ?? "",
                                MemberSince = psnSrv?.MemberSince ?? "",
                                AvatarUrl = psnSrv?.AvatarUrl ?? ""
                            };
                            serverSynced++;
                            break;
                        case "ea":
                            string eaTok = c.Field("accessToken"); if (string.IsNullOrEmpty(eaTok)) break;
                            string eaRef = c.Field("refreshToken");
                            string eaUserId = c.Field("userId");
                            string eaPid = c.Field("personaId");
                            var eaSrv = FindServerAccount("EA", eaUserId);
                            // Unlike Steam and GOG, EA has no view-model fallback. A name that
                            // IsRealPlatformName rejects goes straight to the payload's
                            // profileName.
                            string eaProfileName = IsRealPlatformName(eaSrv?.ProfileName, "EA")
                                ? eaSrv!.ProfileName : c.Field("profileName");
                            AuthViewModel.EaCredentials = new PlatformCredentials
                            {
                                Platform = "EA", AccessToken = eaTok,
                                RefreshToken = !string.IsNullOrEmpty(eaRef) ? eaRef : (eaSrv?.RefreshToken ?? ""),
                                UserId = !string.IsNullOrEmpty(eaUserId) ? eaUserId : (eaSrv?.UserId ?? ""),
                                PersonaId = !string.IsNullOrEmpty(eaPid) ? eaPid : (eaSrv?.PersonaId ?? ""),
                                ProfileName = eaProfileName,
                                AvatarUrl = eaSrv?.AvatarUrl ?? ""
                            };
                            serverSynced++;
                            break;
                        case "itch":
                            string itchTok = c.Field("accessToken"); if (string.IsNullOrEmpty(itchTok)) break;
                            string itchUser = c.Field("userId");
                            // The itch.io profile name only needs to be non-blank on the server
                            // account. It is not checked with IsRealPlatformName before the
                            // payload's profileName is used.
                            var itchSrv = FindServerAccount("Itch", itchUser);
                            AuthViewModel.ItchCredentials = new PlatformCredentials
                            {
                                Platform = "Itch", AccessToken = itchTok,
                                UserId = !string.IsNullOrEmpty(itchUser) ? itchUser : (itchSrv?.UserId ?? ""),
                                ProfileName = !string.IsNullOrWhiteSpace(itchSrv?.ProfileName) ? itchSrv!.ProfileName : (c.Field("profileName")),
                                AvatarUrl = itchSrv?.AvatarUrl ?? ""
                            };
                            serverSynced++;
                            break;
                        case "valdemex":
                            // Valdemex and Battle.net carry no tokens here; an empty incoming name
                            // keeps the previous profile name, but the other fields of the old
                            // credentials are replaced.
                            AuthViewModel.ValdemexCredentials = new PlatformCredentials
                            {
                                Platform = "Valdemex",
                                ProfileName = !string.IsNullOrEmpty(c.Field("profileName")) ? c.Field("profileName") : (AuthViewModel.ValdemexCredentials?.ProfileName ?? "")
                            };
                            serverSynced++;
                            break;
                        case "battlenet":
                            AuthViewModel.BattlenetCredentials = new PlatformCredentials
                            {
                                Platform = "Battlenet",
                                ProfileName = !string.IsNullOrEmpty(c.Field("profileName")) ? c.Field("profileName") : (AuthViewModel.BattlenetCredentials?.ProfileName ?? "")
                            };
                            serverSynced++;
                            break;
                    }
                }

                // This is reset on every run that reaches this point, so a run with no PSN entry
                // clears it. An empty or null fetch returns earlier and leaves the previous value
                // in place.
                _serverOwnsPsnToken = serverOwnsPsnToken;

                // Save and UI refresh run only when at least one provider was restored or, for
                // RetroAchievements, a sign-in was started. Each is wrapped separately so a save
                // failure does not skip the UI update.
                if (serverSynced > 0)
                {
                    // Restore oturduktan sonra credential store + UI'ı yeni halle yaz.
                    try { PlatformCredentialStore.Save(AuthViewModel); } catch { }
                    // Dispatcher.Invoke runs the home update on the UI thread and waits for it to
                    // finish, whichever thread this method resumed on.
                    try { Dispatcher.Invoke(ReflectRestoredPlatformLinksOnHome); } catch { }
                }
                // Silent mode stops here. Restores and the save still happen, but no relink prompt
                // is shown.
                if (silentReRefresh) return;

                // Server'da bağlı gözüken ama token'ı geçersiz olan provider'lar →
                // kullanıcıyı bu platformu yeniden bağlamaya yönlendir.
                foreach (var provider in repair)
                {
                    // Prompts are awaited one at a time in collection order. A failure in one
                    // prompt is caught so the remaining providers are still offered.
                    try { await PromptPlatformRelinkAsync(provider); } catch { }
                }
            }
            catch { }
        }
    }
}
