/*
 * Builds the per-platform account card on a game's detail page and repairs missing PlayStation
 * account identities. PopulateDetailAccount first clears every card flag. It then fills one
 * platform's name, country, flag, member-since or gamerscore and avatar from ranked candidates:
 * the game row, other rows, caches, linked credentials and localized defaults. When the row and
 * its account-scoped rows still lack any of four fields, it starts a background backfill. For
 * PlayStation, HealPsnAccountIdentityAsync queries the service for accounts that have a token but
 * no name, ApplyPsnIdentities merges the answers into stored credentials on the UI thread, and
 * StampPsnIdentityOntoGames copies them onto game rows when only one account is linked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Platform;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Ea;
using EvmeRen.Services.Platform.Epic;
using EvmeRen.Services.Platform.Psn;
using EvmeRen.Services.Platform.Riot;
using EvmeRen.Services.Platform.Steam;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using LiveChartsCore.SkiaSharpView.WPF;
using LiveChartsCore.Measure;
using EvmeRen.Helpers.Imaging;
using Microsoft.Win32.SafeHandles;
using System.Windows.Media.Effects;
using System.IO.Compression;
using System.Security.Principal;
using EvmeRen.Services.GameAdding;
using EvmeRen.Helpers.Localization;
using Vortice.DXGI;
using Windows.Media.Control;

namespace EvmeRen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Fills the detail page's account card for the game's platform: profile name,
        /// country, flag, member-since (or gamerscore on Xbox) and avatar. Each field
        /// falls back from the row to sibling rows, then to connected credentials.
        /// </summary>
        private void PopulateDetailAccount(GameData game) {
            // Reset visibility
            ViewModel.IsSteamAccountVisible = false;
            ViewModel.IsGogAccountVisible = false;
            ViewModel.IsEpicAccountVisible = false;
            ViewModel.IsXboxAccountVisible = false;
            ViewModel.IsEvmeRenAccountVisible = false;
            ViewModel.IsEaAccountVisible = false;
            ViewModel.IsValdemexAccountVisible = false;
            ViewModel.IsBattlenetAccountVisible = false;
            ViewModel.IsPsnAccountVisible = false;
            // The Riot avatar flag is reset along with the card flags because only the fallback
            // branch turns it back on, and only for Riot, so a Riot avatar from a previously shown
            // game cannot linger.
            ViewModel.IsRiotAvatarVisible = false;

            // Platform is matched with ordinal, case-sensitive ==, so a value such as "steam"
            // misses every named branch and lands on the built-in card under its own name.
            string platform = game.Platform;

            if (platform == "Steam") {
                ViewModel.IsSteamAccountVisible = true;
                // Country is resolved once and reused twice: as the stored code and as the second
                // input to the flag URL below.
                var country = FirstNonEmpty(game.PlatformCountry,
                    AccountScopedStamp(game, "Steam", g => g.PlatformCountry));
                // Candidates are listed in priority order: the row, a row on the same Steam
                // account, the name cache keyed by SteamAccountId, any Steam row, the connected
                // credentials, and finally the localized "{0} Player" text. For example, a blank
                // row with no same-account sibling but a cache hit shows the cached name, even if
                // another account's row has a name.
                ViewModel.SteamProfileName = FirstNonEmpty(
                    game.PlatformUsername,
                    SiblingStampSameAccount(game, "Steam", g => g.PlatformUsername),
                    EvmeRen.Helpers.Platform.SteamAccountNameCache.TryGet(game.SteamAccountId),
                    SiblingStamp("Steam", g => g.PlatformUsername),
                    AuthViewModel?.SteamCredentials?.ProfileName,
                    string.Format(LocalizationManager.Tr("{0} Player"), "Steam"));
                ViewModel.SteamCountryCode = country;
                // The flag candidate and the resolved country are both passed to
                // FlagUrlOrFromCode. Steam's flag and member-since scan only rows scoped to the
                // same account, never every Steam row.
                ViewModel.SteamCountryFlagUrl = FlagUrlOrFromCode(
                    FirstNonEmpty(game.PlatformFlag, AccountScopedStamp(game, "Steam", g => g.PlatformFlag)),
                    country);
                ViewModel.SteamMemberSince = FirstNonEmpty(game.PlatformMemberSince,
                    AccountScopedStamp(game, "Steam", g => g.PlatformMemberSince));
                // The Steam avatar checks the avatar cache after same-account rows but has no
                // bundled-image fallback, unlike Battle.net, PSN, EA and Valdemex. It can
                // therefore end up empty.
                ViewModel.SteamAvatarUrl = FirstNonEmpty(
                    game.PlatformAvatar,
                    SiblingStampSameAccount(game, "Steam", g => g.PlatformAvatar),
                    EvmeRen.Helpers.Platform.SteamAccountNameCache.TryGetAvatar(game.SteamAccountId),
                    SiblingStamp("Steam", g => g.PlatformAvatar));
            } else if (platform == "GOG") {
                ViewModel.IsGogAccountVisible = true;
                // Row first, account scan second, connected credentials last.
                var country = FirstNonEmpty(game.PlatformCountry,
                    AccountScopedStamp(game, "GOG", g => g.PlatformCountry));
                // GOG uses the same name ladder as Steam without the cache step: row, same-account
                // row, any GOG row, credentials, then the localized default.
                ViewModel.GogProfileName = FirstNonEmpty(
                    game.PlatformUsername,
                    SiblingStampSameAccount(game, "GOG", g => g.PlatformUsername),
                    SiblingStamp("GOG", g => g.PlatformUsername),
                    AuthViewModel?.GogCredentials?.ProfileName,
                    string.Format(LocalizationManager.Tr("{0} Player"), "GOG"));
                ViewModel.GogCountryCode = country;
                ViewModel.GogCountryFlagUrl = FlagUrlOrFromCode(
                    FirstNonEmpty(game.PlatformFlag, AccountScopedStamp(game, "GOG", g => g.PlatformFlag)),
                    country);
                ViewModel.GogMemberSince = FirstNonEmpty(game.PlatformMemberSince,
                    AccountScopedStamp(game, "GOG", g => g.PlatformMemberSince));
                // The GOG avatar comes only from the row or same-account rows. There is no
                // credential or image fallback.
                ViewModel.GogAvatarUrl = FirstNonEmpty(game.PlatformAvatar,
                    AccountScopedStamp(game, "GOG", g => g.PlatformAvatar));
            } else if (platform == "Epic") {
                ViewModel.IsEpicAccountVisible = true;
                // Epic repeats the GOG pattern: country, flag, member-since and avatar come from
                // the row or same-account rows, while the name also tries any Epic row and the
                // credentials.
                var country = FirstNonEmpty(game.PlatformCountry, AccountScopedStamp(game, "Epic", g => g.PlatformCountry));
                ViewModel.EpicDisplayName = FirstNonEmpty(
                    game.PlatformUsername,
                    SiblingStampSameAccount(game, "Epic", g => g.PlatformUsername),
                    SiblingStamp("Epic", g => g.PlatformUsername),
                    AuthViewModel?.EpicCredentials?.ProfileName,
                    string.Format(LocalizationManager.Tr("{0} Player"), "Epic"));
                ViewModel.EpicCountryCode = country;
                ViewModel.EpicCountryFlagUrl = FlagUrlOrFromCode(
                    FirstNonEmpty(game.PlatformFlag, AccountScopedStamp(game, "Epic", g => g.PlatformFlag)),
                    country);
                ViewModel.EpicMemberSince = FirstNonEmpty(game.PlatformMemberSince,
                    AccountScopedStamp(game, "Epic", g => g.PlatformMemberSince));
                // The Epic avatar goes directly to the image control through AccountImageLoader,
                // with the bundled Epic logo as the fallback source, instead of through a
                // view-model URL property.
                var epicAvatarSrc = FirstNonEmpty(game.PlatformAvatar,
                    AccountScopedStamp(game, "Epic", g => g.PlatformAvatar));
                AccountImageLoader.SetSource(EpicAvatarImage, epicAvatarSrc, "pack://application:,,,/img/epicgameslogo2.png", 0);
            } else if (platform == "Battlenet") {
                ViewModel.IsBattlenetAccountVisible = true;
                // Battle.net, PSN and Valdemex take country, flag and member-since from any row on
                // the platform, not from rows scoped to the same account.
                var country = FirstNonEmpty(game.PlatformCountry,
                    SiblingStamp("Battlenet", g => g.PlatformCountry));
                // Only the name keeps the same-account step on Battle.net. Every other field
                // borrows from any Battle.net row.
                ViewModel.BattlenetProfileName = FirstNonEmpty(
                    game.PlatformUsername,
                    SiblingStampSameAccount(game, "Battlenet", g => g.PlatformUsername),
                    SiblingStamp("Battlenet", g => g.PlatformUsername),
                    AuthViewModel?.BattlenetCredentials?.ProfileName,
                    string.Format(LocalizationManager.Tr("{0} Player"), "Battle.net"));
                ViewModel.BattlenetCountryCode = country;
                ViewModel.BattlenetCountryFlagUrl = FlagUrlOrFromCode(
                    FirstNonEmpty(game.PlatformFlag,
                        SiblingStamp("Battlenet", g => g.PlatformFlag)),
                    country);
                ViewModel.BattlenetMemberSince = FirstNonEmpty(game.PlatformMemberSince,
                    SiblingStamp("Battlenet", g => g.PlatformMemberSince));
                // The avatar ends at the bundled Battle.net image, so the card always has some
                // picture.
                ViewModel.BattlenetAvatarUrl = FirstNonEmpty(
                    game.PlatformAvatar,
                    SiblingStamp("Battlenet", g => g.PlatformAvatar),
                    "pack://application:,,,/img/BNET.png");
            } else if (platform == "PSN") {
                ViewModel.IsPsnAccountVisible = true;
                // The credentials are read once and used for country, flag, name and avatar. PSN
                // is the only branch whose country and flag can come from linked credentials.
                var cred = AuthViewModel?.PsnCredentials;
                var country = FirstNonEmpty(game.PlatformCountry,
                    SiblingStamp("PSN", g => g.PlatformCountry),
                    cred?.CountryCode);
                ViewModel.PsnProfileName = FirstNonEmpty(
                    game.PlatformUsername,
                    SiblingStampSameAccount(game, "PSN", g => g.PlatformUsername),
                    SiblingStamp("PSN", g => g.PlatformUsername),
                    cred?.ProfileName,
                    string.Format(LocalizationManager.Tr("{0} Player"), "PlayStation"));
                ViewModel.PsnCountryCode = country;
                ViewModel.PsnCountryFlagUrl = FlagUrlOrFromCode(
                    FirstNonEmpty(game.PlatformFlag,
                        SiblingStamp("PSN", g => g.PlatformFlag),
                        cred?.CountryFlagUrl),
                    country);
                ViewModel.PsnMemberSince = FirstNonEmpty(game.PlatformMemberSince,
                    SiblingStamp("PSN", g => g.PlatformMemberSince));
                // PSN's avatar order is row, any PSN row, linked credentials, then the bundled
                // PlayStation button image.
                ViewModel.PsnAvatarUrl = FirstNonEmpty(
                    game.PlatformAvatar,
                    SiblingStamp("PSN", g => g.PlatformAvatar),
                    cred?.AvatarUrl,
                    "pack://application:,,,/img/psbuttoncolored.png");
            } else if (platform == "Xbox") {
                ViewModel.IsXboxAccountVisible = true;
                // The Xbox name follows the common ladder: row, same-account row, any Xbox row,
                // credentials, localized default.
                ViewModel.XboxProfileName = FirstNonEmpty(
                    game.PlatformUsername,
                    SiblingStampSameAccount(game, "Xbox", g => g.PlatformUsername),
                    SiblingStamp("Xbox", g => g.PlatformUsername),
                    AuthViewModel?.XboxCredentials?.ProfileName,
                    string.Format(LocalizationManager.Tr("{0} Player"), "Xbox"));
                var country = FirstNonEmpty(game.PlatformCountry,
                    AccountScopedStamp(game, "Xbox", g => g.PlatformCountry));
                ViewModel.XboxCountryCode = country;
                ViewModel.XboxCountryFlagUrl = FlagUrlOrFromCode(
                    FirstNonEmpty(game.PlatformFlag, AccountScopedStamp(game, "Xbox", g => g.PlatformFlag)),
                    country);
                // On Xbox the PlatformMemberSince field carries the gamerscore. Commas are
                // stripped before parsing, so "12,345" becomes 12345. Text that does not parse
                // leaves XboxGamerscore unchanged from whatever it held before, because it is not
                // reset above.
                var gamerscore = FirstNonEmpty(game.PlatformMemberSince,
                    AccountScopedStamp(game, "Xbox", g => g.PlatformMemberSince));
                if (int.TryParse(gamerscore.Replace(",", ""), out int _gs))
                    ViewModel.XboxGamerscore = _gs;
                // The Xbox avatar is sent straight to its image control from the row or
                // same-account rows, with no fallback image passed.
                AccountImageLoader.SetSource(XboxAvatarImage, FirstNonEmpty(
                    game.PlatformAvatar, AccountScopedStamp(game, "Xbox", g => g.PlatformAvatar)));
            } else if (platform == "EA") {
                ViewModel.IsEaAccountVisible = true;
                // The stamp is read once and serves as the last candidate for EA's country, flag
                // and member-since. The EA name does not use it.
                var stamp = GetEvmeRenAccountStamp();
                // EA alone falls back to the stored EvmeRen account stamp for country, flag and
                // member-since after the row and account scans.
                var country = FirstNonEmpty(
                    game.PlatformCountry,
                    AccountScopedStamp(game, "EA", g => g.PlatformCountry),
                    stamp.CountryCode);
                ViewModel.EaProfileName = FirstNonEmpty(
                    game.PlatformUsername,
                    SiblingStampSameAccount(game, "EA", g => g.PlatformUsername),
                    SiblingStamp("EA", g => g.PlatformUsername),
                    AuthViewModel?.EaCredentials?.ProfileName,
                    string.Format(LocalizationManager.Tr("{0} Player"), "EA"));
                ViewModel.EaCountryCode = country;
                ViewModel.EaCountryFlagUrl = FlagUrlOrFromCode(
                    FirstNonEmpty(game.PlatformFlag,
                        AccountScopedStamp(game, "EA", g => g.PlatformFlag), stamp.CountryFlag),
                    country);
                ViewModel.EaMemberSince = FirstNonEmpty(game.PlatformMemberSince,
                    AccountScopedStamp(game, "EA", g => g.PlatformMemberSince),
                    stamp.MemberSinceText);
                // The EA avatar skips credentials and falls back to the bundled EA image.
                ViewModel.EaAvatarUrl = FirstNonEmpty(game.PlatformAvatar,
                    AccountScopedStamp(game, "EA", g => g.PlatformAvatar),
                    "pack://application:,,,/img/EAgold.png");
            } else if (platform == "Valdemex") {
                ViewModel.IsValdemexAccountVisible = true;
                var country = FirstNonEmpty(game.PlatformCountry,
                    SiblingStamp("Valdemex", g => g.PlatformCountry));
                // Valdemex has no same-account step anywhere; even the name goes from the row
                // straight to any Valdemex row.
                ViewModel.ValdemexProfileName = FirstNonEmpty(
                    game.PlatformUsername,
                    SiblingStamp("Valdemex", g => g.PlatformUsername),
                    AuthViewModel?.ValdemexCredentials?.ProfileName,
                    string.Format(LocalizationManager.Tr("{0} Player"), "Valdemex"));
                ViewModel.ValdemexCountryCode = country;
                ViewModel.ValdemexCountryFlagUrl = FlagUrlOrFromCode(
                    FirstNonEmpty(game.PlatformFlag,
                        SiblingStamp("Valdemex", g => g.PlatformFlag)),
                    country);
                ViewModel.ValdemexMemberSince = FirstNonEmpty(game.PlatformMemberSince,
                    SiblingStamp("Valdemex", g => g.PlatformMemberSince));
                // The Valdemex avatar ends at its bundled button image.
                ViewModel.ValdemexAvatarUrl = FirstNonEmpty(
                    game.PlatformAvatar,
                    SiblingStamp("Valdemex", g => g.PlatformAvatar),
                    "pack://application:,,,/img/oldVallaraButton.png");
            } else {
                // An empty or unrecognized platform falls here too and is shown
                // on the built-in card.
                var card = string.IsNullOrEmpty(platform) ? "EvmeRen" : platform;
                ViewModel.IsEvmeRenAccountVisible = true;
                // Unlike the branch matching above, Riot is recognized here case-insensitively, so
                // "riot" also shows the Riot avatar.
                ViewModel.IsRiotAvatarVisible = string.Equals(card, "Riot", StringComparison.OrdinalIgnoreCase);

                var connectedName = string.Empty;
                // Only itch and Riot have a connected name. Any exception while reading
                // credentials leaves the name empty so the card still renders.
                try
                {
                    if (string.Equals(card, "itch", StringComparison.OrdinalIgnoreCase))
                        connectedName = AuthViewModel?.ItchCredentials?.ProfileName ?? string.Empty;
                    else if (string.Equals(card, "Riot", StringComparison.OrdinalIgnoreCase))
                        connectedName = AuthViewModel?.RiotCredentials?.ProfileName ?? string.Empty;

                    // Never fall back to the platform label itself.
                    if (string.Equals(connectedName, card, StringComparison.OrdinalIgnoreCase))
                        connectedName = string.Empty;
                }
                catch { connectedName = string.Empty; }

                // Only the built-in card reads the stored account stamp.
                EvmeRenAccountStamp stamp = string.Equals(card, "EvmeRen", StringComparison.OrdinalIgnoreCase)
                    ? GetEvmeRenAccountStamp()
                    : new EvmeRenAccountStamp();
                // On the built-in card the stamp outranks the row. For any other card the stamp is
                // a new, empty instance, so the row leads. Example: for "itch" with a blank row
                // country and another itch row holding "DE", the country resolves to "DE".
                var country = FirstNonEmpty(stamp.CountryCode, game.PlatformCountry,
                    SiblingStamp(card, g => g.PlatformCountry));
                // The connected name comes after all row data. The final default always reads as
                // the EvmeRen player label, even on an itch or Riot card.
                ViewModel.EvmeRenProfileName = FirstNonEmpty(
                    stamp.DisplayName,
                    game.PlatformUsername,
                    SiblingStamp(card, g => g.PlatformUsername),
                    connectedName,
                    string.Format(LocalizationManager.Tr("{0} Player"), "EvmeRen"));
                ViewModel.EvmeRenCountryCode = country;
                ViewModel.EvmeRenCountryFlagUrl = FlagUrlOrFromCode(
                    FirstNonEmpty(stamp.CountryFlag, game.PlatformFlag,
                        SiblingStamp(card, g => g.PlatformFlag)),
                    country);
                // The stored RiotMemberSince setting is the last member-since candidate and
                // applies only to Riot. A null setting is coalesced to an empty string.
                var riotSince = string.Equals(card, "Riot", StringComparison.OrdinalIgnoreCase)
                    ? SettingsService.GetSetting<string>("RiotMemberSince", "") ?? "" : "";
                ViewModel.EvmeRenMemberSince = FirstNonEmpty(
                    stamp.MemberSinceText,
                    game.PlatformMemberSince,
                    SiblingStamp(card, g => g.PlatformMemberSince),
                    riotSince);
            }

            // A null platform becomes empty, so the check below skips backfill for the built-in
            // card shown for games with no platform.
            var platformKey = game.Platform ?? "";
            if (!string.IsNullOrEmpty(platformKey))
            {
                // Kick off backfill if ANY of the four data points that drive
                // the account card's rendered look are missing.
                bool wantsBackfill =
                    string.IsNullOrWhiteSpace(FirstNonEmpty(game.PlatformUsername, AccountScopedStamp(game, platformKey, g => g.PlatformUsername)))
                    || string.IsNullOrWhiteSpace(FirstNonEmpty(game.PlatformCountry, AccountScopedStamp(game, platformKey, g => g.PlatformCountry)))
                    || string.IsNullOrWhiteSpace(FirstNonEmpty(game.PlatformAvatar, AccountScopedStamp(game, platformKey, g => g.PlatformAvatar)))
                    || string.IsNullOrWhiteSpace(FirstNonEmpty(game.PlatformMemberSince, AccountScopedStamp(game, platformKey, g => g.PlatformMemberSince)));
                // The check above always uses account-scoped rows, even for Battle.net, PSN and
                // Valdemex, whose cards read any platform row. A card showing a borrowed value can
                // therefore still trigger backfill. The task is discarded, not awaited, so the
                // card shows what was found now and this method never sees the backfill's result
                // or exceptions.
                if (wantsBackfill)
                    _ = BackfillGameOrdering(game);
            }

            // This runs after every branch, so it sees the view-model values just set for
            // whichever card is visible.
            SyncPlatformAccountElements();
        }

        /// <summary>
        /// Small diagnostic trace for the account-card backfill path.
        /// </summary>
        private static void AccountBackfillLog(string message)
        {
            // Each message gets a second-resolution timestamp and is appended to the account-card
            // diagnostic file. Any failure is swallowed so tracing can never interrupt card
            // rendering.
            try
            {
                DebugLog.WriteToDebugFiles("Account-Card-Diagnostic.txt", $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null or empty input yields the placeholder "N/A" rather than an empty string. Anything
        /// else is cut to maxChars by GameDataService.
        /// </summary>
        private static string Truncate(string value, int maxChars)
        {
            if (string.IsNullOrEmpty(value))
                return "N/A";
            return GameDataService.TruncateToMaxChars(value, maxChars);
        }

        /// <summary>
        /// The window is attached to BrowserAirspace first. Then sixteen overlays are registered
        /// with PopupTrafficController, each under a name paired with a predicate method of this
        /// window.
        /// </summary>
        internal void RegisterPopupBlockers()
        {
            BrowserAirspace.AttachWindow(this);
            PopupTrafficController.RegisterBlocker("LevelUpOverlay", IsLevelUpOverlayBlocking);
            PopupTrafficController.RegisterBlocker("GameCompletedOverlay", IsGameCompletedOverlayBlocking);
            PopupTrafficController.RegisterBlocker("LibrarySyncResultsOverlay", IsLibrarySyncResultsOverlayBlocking);
            PopupTrafficController.RegisterBlocker("ExportCompleteOverlay", IsExportCompleteOverlayBlocking);
            PopupTrafficController.RegisterBlocker("AchievementDetailOverlay", IsAchievementDetailOverlayBlocking);
            PopupTrafficController.RegisterBlocker("MessageDetailOverlay", IsMessageDetailOverlayBlocking);
            PopupTrafficController.RegisterBlocker("InviteFriendOverlay", IsInviteFriendOverlayBlocking);
            PopupTrafficController.RegisterBlocker("WelcomeOverlay", IsWelcomeOverlayBlocking);
            PopupTrafficController.RegisterBlocker("FeatureSpotlightOverlay", IsFeatureSpotlightOverlayBlocking);
            PopupTrafficController.RegisterBlocker("PlayToAddOverlay", IsPlayToAddOverlayBlocking);
            PopupTrafficController.RegisterBlocker("NotAGameReportOverlay", IsNotAGameReportOverlayBlocking);
            PopupTrafficController.RegisterBlocker("CoachMarkHost", IsCoachMarkHostBlocking);
            PopupTrafficController.RegisterBlocker("ShortcutCheatsheetHost", IsShortcutCheatsheetHostBlocking);
            PopupTrafficController.RegisterBlocker("ShareDialogOverlay", IsShareDialogOverlayBlocking);
            PopupTrafficController.RegisterBlocker("RestoreProgressOverlay", IsRestoreProgressOverlayBlocking);
            PopupTrafficController.RegisterBlocker("ClaimAllDialog", IsClaimAllDialogBlocking);
        }

        /// <summary>
        /// Asks Sony for the online ID, avatar and country of any linked PlayStation
        /// account that has a token but no profile name, then applies the answers.
        /// </summary>
        internal async Task HealPsnAccountIdentityAsync()
        {
            // This flag guards against re-entry: a second call while the first is still awaiting
            // the service returns at once. The finally block clears it on every exit path,
            // including early returns and exceptions.
            if (_psnIdentityHealRunning) return;
            _psnIdentityHealRunning = true;
            try
            {
                var accounts = AuthViewModel?.GetAccounts("PSN");
                if (accounts == null || accounts.Count == 0) return;

                // The scan only decides whether any linked account has a token but no profile
                // name. The resolver still receives the whole account list.
                bool anyMissing = false;
                foreach (var account in accounts)
                {
                    if (account == null) continue;
                    if (string.IsNullOrWhiteSpace(account.ProfileName) && !string.IsNullOrWhiteSpace(account.AccessToken))
                    {
                        anyMissing = true;
                        break;
                    }
                }
                if (!anyMissing) return;

                PsnTrace("HealPsnAccountIdentityAsync: " + accounts.Count.ToString() + " PlayStation account(s) linked; at least one is missing its online ID. Asking Sony.");
                // ConfigureAwait(true) resumes on the captured context, so when called from the UI
                // thread ApplyPsnIdentities runs there. CancellationToken.None means the request
                // cannot be cancelled from here.
                List<PsnAccountIdentity> healed = await PsnAccountIdentityHealer.ResolveMissingAsync(accounts, System.Threading.CancellationToken.None).ConfigureAwait(true);
                PsnTrace("HealPsnAccountIdentityAsync: Sony answered for " + healed.Count.ToString() + " account(s).");
                if (healed.Count == 0) return;
                ApplyPsnIdentities(healed);
            }
            catch (Exception ex)
            {
                // Failures are recorded as a crash breadcrumb and swallowed, so callers always see
                // a completed task.
                CrashLogger.Breadcrumb("HealPsnAccountIdentityAsync (suppressed): " + ex.Message);
            }
            finally
            {
                _psnIdentityHealRunning = false;
            }
        }

        private void ApplyPsnIdentities(List<PsnAccountIdentity> healed)
        {
            if (healed == null || healed.Count == 0) return;
            // When called off the UI thread, the method re-enters itself through
            // Dispatcher.Invoke, which blocks the calling thread until the update finishes.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ApplyPsnIdentities(healed));
                return;
            }

            try
            {
                var accounts = AuthViewModel?.GetAccounts("PSN");
                if (accounts == null || accounts.Count == 0) return;

                bool changed = false;
                // Each identity is matched to a linked account by AccountKey, ignoring case, and
                // only the first match is updated. Identities with a blank key, or matching no
                // account, change nothing.
                foreach (var identity in healed)
                {
                    if (identity == null || string.IsNullOrWhiteSpace(identity.AccountKey)) continue;
                    foreach (var account in accounts)
                    {
                        if (account == null) continue;
                        if (!string.Equals(MultiPlatformAuthViewModel.AccountKey(account), identity.AccountKey, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // A new credentials object is built and handed to AddOrUpdateAccount
                        // instead of editing the existing one in place.
                        var updated = WithPsnIdentity(account, identity);
                        AuthViewModel.AddOrUpdateAccount("PSN", updated);
                        changed = true;
                        break;
                    }
                }
                // Nothing is saved or re-stamped when no identity matched an account.
                if (!changed) return;

                // Credentials are persisted before game rows are touched, so the repaired names
                // survive even if re-stamping finds nothing to change.
                PlatformCredentialStore.Save(AuthViewModel);
                int restamped = StampPsnIdentityOntoGames(healed);
                PsnTrace("ApplyPsnIdentities: credentials repaired; " + restamped.ToString() + " game row(s) re-stamped.");
                // Games are saved and the platform filter rebuilt only when at least one row
                // changed. A failed filter rebuild is swallowed on its own so it cannot undo the
                // saved state.
                if (restamped > 0)
                {
                    SaveGamesAsync();
                    try
                    {
                        RebuildPlatformFilterToggles();
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("ApplyPsnIdentities (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Stamps the healed identity onto PlayStation game rows, but only when exactly
        /// one account is linked and exactly one identity came back.
        /// </summary>
        private int StampPsnIdentityOntoGames(List<PsnAccountIdentity> healed)
        {
            try
            {
                // StampPsnIdentityOnto does not check which account a row belongs to. Requiring
                // exactly one healed identity and exactly one linked account keeps an identity
                // from being written onto another account's rows.
                if (healed == null || healed.Count != 1) return 0;
                var accounts = AuthViewModel?.GetAccounts("PSN");
                if (accounts == null || accounts.Count != 1) return 0;
                var identity = healed[0];
                if (identity == null || string.IsNullOrWhiteSpace(identity.OnlineId)) return 0;
                int count = 0;
                // Only rows in ViewModel.Games are stamped. A null collection contributes zero.
                count += StampPsnIdentityOnto(ViewModel?.Games, identity);
                return count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Copies the identity onto PSN rows, matched case-insensitively, filling only fields that
        /// are blank and only from non-empty identity values. It returns how many rows changed.
        /// Example: of three PSN rows, one missing name and avatar, one complete and one missing
        /// country, two are counted.
        /// </summary>
        private static int StampPsnIdentityOnto(IEnumerable<GameData> rows, PsnAccountIdentity identity)
        {
            if (rows == null) return 0;
            int count = 0;
            foreach (var row in rows)
            {
                if (row == null) continue;
                if (!string.Equals(row.Platform, "PSN", StringComparison.OrdinalIgnoreCase))
                    continue;
                bool touched = false;
                if (string.IsNullOrWhiteSpace(row.PlatformUsername) && identity.OnlineId.Length > 0)
                {
                    row.PlatformUsername = identity.OnlineId;
                    touched = true;
                }
                if (string.IsNullOrWhiteSpace(row.PlatformAvatar) && identity.AvatarUrl.Length > 0)
                {
                    row.PlatformAvatar = identity.AvatarUrl;
                    touched = true;
                }
                if (string.IsNullOrWhiteSpace(row.PlatformCountry) && identity.CountryCode.Length > 0)
                {
                    row.PlatformCountry = identity.CountryCode;
                    touched = true;
                }
                if (touched) count++;
            }
            return count;
        }

        /// <summary>
        /// Copies every credential field from source. The identity only fills ProfileName,
        /// CountryCode and AvatarUrl when the source value is blank, so existing data always wins.
        /// Example: a source with avatar "a.png" keeps it even if the identity has another avatar.
        /// CountryFlagUrl and MemberSince never come from the identity.
        /// </summary>
        private static PlatformCredentials WithPsnIdentity(PlatformCredentials source, PsnAccountIdentity identity)
        {
            return new PlatformCredentials
            {
                Platform = source.Platform,
                AccessToken = source.AccessToken,
                AccountId = source.AccountId,
                UserId = source.UserId,
                RefreshToken = source.RefreshToken,
                PersonaId = source.PersonaId,
                Ticket = source.Ticket,
                SessionId = source.SessionId,
                RememberMeTicket = source.RememberMeTicket,
                TicketExpiryUtc = source.TicketExpiryUtc,
                ProfileName = !string.IsNullOrWhiteSpace(source.ProfileName) ? source.ProfileName : identity.OnlineId,
                CountryCode = !string.IsNullOrWhiteSpace(source.CountryCode) ? source.CountryCode : identity.CountryCode,
                CountryFlagUrl = source.CountryFlagUrl,
                MemberSince = source.MemberSince,
                AvatarUrl = !string.IsNullOrWhiteSpace(source.AvatarUrl) ? source.AvatarUrl : identity.AvatarUrl,
                XblUserHash = source.XblUserHash,
                XstsToken = source.XstsToken,
                DiscordUserId = source.DiscordUserId,
                DiscordUsername = source.DiscordUsername,
                DiscordAvatarUrl = source.DiscordAvatarUrl
            };
        }

        /// <summary>
        /// Appends a millisecond-timestamped line, followed by two spaces and the message, to the
        /// PSN link trace file. Failures are swallowed so tracing never breaks the heal flow.
        /// </summary>
        private static void PsnTrace(string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine;
                DebugLog.WriteToDebugFiles("PSN-Link-Trace.txt", line);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The border brush is applied once the button loads. Any failure is ignored, leaving the
        /// button with its default border.
        /// </summary>
        private void ConnectPsnButton_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ConnectPsnButtonBorder.BorderBrush = ChromeEdgeBrush();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The logo swap has its own try block, so the heading, description and the remembered
        /// "PSN" hover still update if the image cannot be applied.
        /// </summary>
        private void PsnConnectButton_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                HomeHeroLogo.Apply(HomePlatformLogoViewbox, HomePlatformLogo, "pack://application:,,,/img/psbox.png");
            }
            catch
            {
            }
            _lastHoveredHomeLibraryPlatform = "PSN";
            ViewModel.HomeLibraryHeading = LocalizationManager.Tr("ADD YOUR PLAYSTATION LIBRARY");
            ViewModel.HomeLibraryDescription = LocalizationManager.Tr("Automatically detect and add all games from your PlayStation library");
        }
    }
}
