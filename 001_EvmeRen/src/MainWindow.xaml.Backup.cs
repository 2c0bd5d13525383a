/*
 * Fills blank profile name, country, flag, member-since and avatar fields on game rows of one
 * platform. It gathers values first from a stored credential matched to the row's account, then
 * from that platform's own sources, and last from the server's linked connections. It writes them
 * only into rows that lack a profile name, saves once if anything changed, and refreshes the
 * detail panel. The set _accountBackfillAttempted allows one try per platform and account id per
 * run. The file also declares the COM interface and structs that mirror native taskbar, point,
 * rect, monitor and min/max layouts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using EvmeRen.Models;
using EvmeRen.Services;
using EvmeRen.Services.Core;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Riot;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels;

namespace EvmeRen;

public partial class MainWindow
{
    /// <summary>
    /// Fills missing account fields (profile name, country, flag, member-since, avatar) on the
    /// library rows of the game's platform. The values are seeded from the stored credentials,
    /// the Steam settings and player summary, the local Riot account or the linked-account
    /// server. Runs once per platform and account id per app run; failures are swallowed.
    /// </summary>
    private async Task BackfillGameOrdering(GameData game)
    {
        try
        {
            // A null game gives an empty platform and returns here, so the later uses of game
            // without a null check are only reached with a real row.
            var platform = game?.Platform ?? "";
            if (string.IsNullOrEmpty(platform)) return;
            var backfillIdSelector = AccountIdSelector(platform);
            // With no selector the id is empty, so the attempt key becomes e.g. "Steam|". The id
            // is lowercased but the platform is not, so "Steam|ABC" and "Steam|abc" share one
            // attempt, while "steam" would count as a separate platform.
            var backfillAccountId = backfillIdSelector?.Invoke(game)?.Trim() ?? string.Empty;
            // Attempt once per app life per platform|account, hit or miss alike.
            if (!_accountBackfillAttempted.Add(platform + "|" + backfillAccountId.ToLowerInvariant())) return;
            // An empty string means "missing" for every field. Every source below either fills
            // only blanks or replaces a field outright, depending on the branch.
            string name = "", country = "", flag = "", memberSince = "", avatar = "";
            // Pick the credential whose stamp id matches the row's account id; with no stamp
            // on the row, a single stored credential is used directly.
            try
            {
                // A null or empty list leaves all five fields blank. An exception here is logged
                // and the platform branches still run.
                var all = AuthViewModel?.GetAccounts(platform);
                if (all != null && all.Count > 0)
                {
                    PlatformCredentials? chosen = null;
                    // The first credential whose stamp id equals the row's id, ignoring case,
                    // wins. If the row has an id that no credential matches, the single-credential
                    // fallback below does not apply.
                    if (backfillAccountId.Length > 0)
                    {
                        foreach (var acct in all)
                        {
                            if (acct == null) continue;
                            var disp = CredStampId(platform, acct);
                            if (string.Equals(disp, backfillAccountId, StringComparison.OrdinalIgnoreCase))
                            {
                                chosen = acct;
                                break;
                            }
                        }
                    }
                    // No stamp on the row + exactly one credential → use it directly.
                    if (chosen == null && backfillAccountId.Length == 0 && all.Count == 1)
                        chosen = all[0];
                    // Seeded values are trimmed, so a whitespace-only credential field counts as
                    // blank later.
                    if (chosen != null)
                    {
                        name = (chosen.ProfileName ?? "").Trim();
                        country = (chosen.CountryCode ?? "").Trim();
                        flag = (chosen.CountryFlagUrl ?? "").Trim();
                        memberSince = (chosen.MemberSince ?? "").Trim();
                        avatar = (chosen.AvatarUrl ?? "").Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                AccountBackfillLog($"seed {platform} FAILED: {ex.Message}");
            }
            // Platform names are compared here with ordinal, case-sensitive ==, so "steam" falls
            // through every branch. The row filter below ignores case.
            if (platform == "Steam")
            {
                // The candidate ids run from the row's own stamp, through sibling rows and
                // settings, to the view model's Steam64Id. The result drives both the settings
                // check and the summary fetch.
                var myFamiliarId64 = FirstNonEmpty(
                    game.SteamAccountId,
                    SiblingStampSameAccount(game, "Steam", g => g.SteamAccountId),
                    SiblingStamp("Steam", g => g.SteamAccountId),
                    SettingsService.GetSteamAccountId(),
                    ViewModel.Steam64Id);
                var persistedAcctId = SettingsService.GetSteamAccountId() ?? "";
                // If either id is empty the settings are still trusted. For example, persisted "A"
                // and row "a" match; persisted "A" and row "B" do not, and the settings block is
                // skipped.
                var credMatches = myFamiliarId64.Length == 0
                                  || persistedAcctId.Length == 0
                                  || string.Equals(persistedAcctId, myFamiliarId64, StringComparison.OrdinalIgnoreCase);
                // The settings-stored Steam profile only applies when it belongs to the row's account.
                if (credMatches)
                {
                    // Each settings value only fills a field that is still blank, so a matched
                    // credential keeps priority.
                    if (string.IsNullOrWhiteSpace(name)) name = SettingsService.GetSetting<string>("SteamProfileName", "") ?? "";
                    if (string.IsNullOrWhiteSpace(country)) country = SettingsService.GetSetting<string>("SteamCountryCode", "") ?? "";
                    if (string.IsNullOrWhiteSpace(flag)) flag = SettingsService.GetSetting<string>("SteamCountryFlagUrl", "") ?? "";
                    if (string.IsNullOrWhiteSpace(memberSince)) memberSince = SettingsService.GetSetting<string>("SteamMemberSince", "") ?? "";
                    if (string.IsNullOrWhiteSpace(avatar)) avatar = SettingsService.GetSetting<string>("SteamAvatarUrl", "") ?? "";
                }
                // Live fetch of the player summary when any field is still missing.
                if (!(!string.IsNullOrWhiteSpace(name)
                      && !string.IsNullOrWhiteSpace(country)
                      && !string.IsNullOrWhiteSpace(memberSince)
                      && !string.IsNullOrWhiteSpace(avatar)))
                {
                    // The signed-in access token is used unless the signed-in user differs from the row's id.
                    var bundleUserId = AuthViewModel?.SteamCredentials?.UserId ?? "";
                    // A missing flag alone does not trigger this fetch; only name, country,
                    // member-since or avatar do. The token is withheld only when both ids are
                    // known and differ (bundle "X", row "Y" gives null). Otherwise the signed-in
                    // token is passed, which may itself be null.
                    var bearerForSummary = myFamiliarId64.Length > 0
                                           && bundleUserId.Length > 0
                                           && !string.Equals(bundleUserId, myFamiliarId64, StringComparison.OrdinalIgnoreCase)
                                           ? null
                                           : AuthViewModel?.SteamCredentials?.AccessToken;
                    // With no resolved id or no Steam manager there is no live lookup, and the
                    // fields stay as seeded.
                    if (!string.IsNullOrEmpty(myFamiliarId64) && _steamManager != null)
                    {
                        var summary = await _steamManager.FetchSteamPlayerSummaryAsync(myFamiliarId64, bearerForSummary);
                        // A summary without a profile name is ignored entirely, even if it carries
                        // a country or avatar.
                        if (summary != null && !string.IsNullOrWhiteSpace(summary.ProfileName))
                        {
                            if (string.IsNullOrWhiteSpace(name)) name = summary.ProfileName;
                            country = !string.IsNullOrWhiteSpace(country) ? country : (summary.CountryCode ?? "");
                            flag = !string.IsNullOrWhiteSpace(flag) ? flag : (summary.CountryFlagUrl ?? "");
                            memberSince = !string.IsNullOrWhiteSpace(memberSince) ? memberSince : (summary.MemberSince ?? "");
                            avatar = !string.IsNullOrWhiteSpace(avatar) ? avatar : (summary.AvatarUrl ?? "");
                        }
                    }
                }
            }
            else if (platform == "Valdemex")
            {
                // A profile name equal to the platform name is treated as a placeholder and
                // skipped. Otherwise all five fields are replaced, so a blank credential field
                // clears a seeded value.
                var vallara = AuthViewModel?.ValdemexCredentials;
                var uName = vallara?.ProfileName ?? "";
                if (!string.IsNullOrWhiteSpace(uName) && !string.Equals(uName, "Valdemex", StringComparison.OrdinalIgnoreCase))
                {
                    name = uName;
                    country = vallara?.CountryCode ?? "";
                    flag = vallara?.CountryFlagUrl ?? "";
                    memberSince = vallara?.MemberSince ?? "";
                    avatar = vallara?.AvatarUrl ?? "";
                }
            }
            else if (platform == "Battlenet")
            {
                // Same rule as the branch above: placeholder names are rejected, and the
                // credential overwrites all five fields, blanks included.
                var bnet = AuthViewModel?.BattlenetCredentials;
                var bName = bnet?.ProfileName ?? "";
                if (!string.IsNullOrWhiteSpace(bName) && !string.Equals(bName, "Battlenet", StringComparison.OrdinalIgnoreCase))
                {
                    name = bName;
                    country = bnet?.CountryCode ?? "";
                    flag = bnet?.CountryFlagUrl ?? "";
                    memberSince = bnet?.MemberSince ?? "";
                    avatar = bnet?.AvatarUrl ?? "";
                }
            }
            else if (platform == "PSN")
            {
                // Any non-blank name is accepted here with no placeholder check, and the
                // credential replaces all five seeded fields.
                var psn = AuthViewModel?.PsnCredentials;
                var pName = psn?.ProfileName ?? "";
                if (!string.IsNullOrWhiteSpace(pName))
                {
                    name = pName;
                    country = psn?.CountryCode ?? "";
                    flag = psn?.CountryFlagUrl ?? "";
                    memberSince = psn?.MemberSince ?? "";
                    avatar = psn?.AvatarUrl ?? "";
                }
            }
            else if (platform == "Riot")
            {
                // Read straight from Riot's local account state.
                var riotAcct = await RiotAccountIdentity.ResolveAsync().ConfigureAwait(true);
                // Name, country and member-since are replaced unconditionally; flag and avatar
                // keep their seeded values. ConfigureAwait(true) resumes on the captured context
                // before the collections are touched.
                name = riotAcct.DisplayName;
                country = riotAcct.CountryCode;
                memberSince = riotAcct.MemberSince;
            }
            else if (platform == "Epic" || platform == "GOG" || platform == "Xbox" || platform == "EA" || platform == "itch")
            {
                // The enclosing condition already limits the platform to these five keys.
                var plat = platform switch
                {
                    "Epic" => AuthViewModel?.EpicCredentials,
                    "GOG" => AuthViewModel?.GogCredentials,
                    "Xbox" => AuthViewModel?.XboxCredentials,
                    "EA" => AuthViewModel?.EaCredentials,
                    "itch" => AuthViewModel?.ItchCredentials,
                    _ => (PlatformCredentials?)null
                };
                // Only a name that is neither blank nor the platform's own name unlocks this
                // credential.
                var pName = plat?.ProfileName ?? "";
                // The placeholder check matches the Valdemex and Battlenet branches, but here
                // seeded values win and only blanks are filled.
                if (!string.IsNullOrWhiteSpace(pName) && !string.Equals(pName, platform, StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(name)) name = pName;
                    if (string.IsNullOrWhiteSpace(country)) country = plat?.CountryCode ?? "";
                    if (string.IsNullOrWhiteSpace(flag)) flag = plat?.CountryFlagUrl ?? "";
                    if (string.IsNullOrWhiteSpace(memberSince)) memberSince = plat?.MemberSince ?? "";
                    if (string.IsNullOrWhiteSpace(avatar)) avatar = plat?.AvatarUrl ?? "";
                }
            }
            // Other platforms are a no-op here.

            // Still no name: ask the server for a linked connection on this platform and take
            // its user name and avatar. Transient failures are swallowed.
            if (string.IsNullOrWhiteSpace(name))
            {
                // An empty service, a failed list or no match leaves the name blank, and the
                // method then returns without writing.
                try
                {
                    var serverClient = App.Services?.GetService<PlatformLinkClient>();
                    if (serverClient != null)
                    {
                        var list = await serverClient.TryListAsync().ConfigureAwait(true);
                        if (list.Ok)
                        {
                            // Providers are matched against the lowercased platform, e.g. "Steam"
                            // becomes "steam". The comparison also ignores case, and the first
                            // matching connection is used.
                            var providerToken = platform.ToLowerInvariant();
                            var match = list.Connections.FirstOrDefault(
                                c => string.Equals(c.Provider, providerToken, StringComparison.OrdinalIgnoreCase));
                            if (match != null && !string.IsNullOrWhiteSpace(match.ProviderUsername))
                            {
                                name = match.ProviderUsername;
                                if (string.IsNullOrWhiteSpace(avatar)) avatar = match.ProviderAvatarUrl ?? "";
                            }
                        }
                    }
                }
                catch { }
            }

            // Clear the country sentinel so the card doesn't paint "Unknown".
            if (string.Equals(country, "Unknown", StringComparison.OrdinalIgnoreCase))
                country = "";

            // Returning here still leaves the attempt recorded, so this platform and account is
            // not retried in this run.
            if (string.IsNullOrWhiteSpace(name)) return;
            // This flag is captured and set by the local function, so both collections share one
            // save.
            var changed = false;
            // Both the main and pending game lists are patched with the same seed values.
            ApplyAccountFieldsIfHole(ViewModel.Games);
            ApplyAccountFieldsIfHole(ViewModel.PendingGames);
            if (changed)
                await SaveGamesAsync();
            // Refresh the detail panel if the game currently shown is on the backfilled platform.
            var selectedGame = ViewModel.SelectedGame ?? _lastDetailPanelGame;
            // Uses the selected game, or the last game shown in the detail panel, and compares its
            // platform case-sensitively.
            if (selectedGame != null && selectedGame.Platform == platform)
                PopulateDetailAccount(selectedGame);

            // Takes a non-generic IEnumerable and skips any item that is not a GameData.
            void ApplyAccountFieldsIfHole(IEnumerable col)
            {
                foreach (var item in col)
                {
                    if (item is not GameData g) continue;
                    if (!string.Equals(g.Platform, platform, StringComparison.OrdinalIgnoreCase)) continue;
                    // Only fill rows that carry no account stamp or the stamp the seed was taken for.
                    if (backfillIdSelector != null)
                    {
                        // When the row id was empty, only unstamped rows pass. With id "abc", rows
                        // stamped "ABC" or unstamped pass, and rows stamped "xyz" are skipped.
                        var currentDisp = backfillIdSelector(g)?.Trim() ?? "";
                        if (!string.IsNullOrEmpty(currentDisp) &&
                            !string.Equals(currentDisp, backfillAccountId, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    // A row that already has a real profile name is left entirely alone, even if
                    // its other fields are blank.
                    var needsProfileName = string.IsNullOrWhiteSpace(g.ProfileName) || string.Equals(g.ProfileName, "Unknown", StringComparison.OrdinalIgnoreCase);
                    if (!needsProfileName) continue;
                    // Each remaining field is filled only while empty (or "Unknown" for the country).
                    var needsCountry = string.IsNullOrWhiteSpace(g.Country) || string.Equals(g.Country, "Unknown", StringComparison.OrdinalIgnoreCase);
                    var needsFlag = string.IsNullOrWhiteSpace(g.CountryFlagUrl);
                    var needsMember = string.IsNullOrWhiteSpace(g.MemberSince);
                    var needsAvatar = string.IsNullOrWhiteSpace(g.AvatarUrl);
                    // A row missing only its profile name, with every other field present, is
                    // skipped and does not get the name.
                    if (!needsCountry && !needsFlag && !needsMember && !needsAvatar) continue;
                    // The name always replaces the row's blank or "Unknown" name. Other fields
                    // change only when that field is needed and the seed value is non-empty.
                    g.ProfileName = name;
                    if (needsCountry && country.Length > 0) g.Country = country;
                    if (needsFlag && flag.Length > 0) g.CountryFlagUrl = flag;
                    if (needsMember && memberSince.Length > 0) g.MemberSince = memberSince;
                    if (needsAvatar && avatar.Length > 0) g.AvatarUrl = avatar;
                    changed = true;
                }
            }
        }
        catch
        {
            // Best effort: a failed backfill leaves the rows as they are.
        }
    }

    /// <summary>
    /// The attribute supplies the COM interface id. Because the interface derives from IUnknown,
    /// the methods must stay in native vtable order, and HrInit is called before the others.
    /// </summary>
    [ComImport]
    [Guid("602D4995-B13A-429B-A66E-1935E44F4317")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList2
    {
        void HrInit();
        void AddTab(nint hwnd);
        void DeleteTab(nint hwnd);
        void ActivateTab(nint hwnd);
        void SetActiveAlt(nint hwnd);
        /// <summary>
        /// The flag is marshaled as a 4-byte Win32 BOOL rather than a 1-byte bool.
        /// </summary>
        void MarkFullscreenWindow(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);
    }

    /// <summary>
    /// The fields mirror the Win32 MINMAXINFO layout in declaration order, five POINT values, so
    /// reordering them would misread native memory.
    /// </summary>
    private struct NATIVEMINMAXINFO
    {
        public NATIVEPOINT ptReserved;
        public NATIVEPOINT ptMaxSize;
        public NATIVEPOINT ptMaxPosition;
        public NATIVEPOINT ptMinTrackSize;
        public NATIVEPOINT ptMaxTrackSize;
    }

    /// <summary>
    /// Mirrors Win32 MONITORINFO. cbSize must hold the struct size before it is passed to native
    /// code, and the struct has no string fields for CharSet to affect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct NATIVEMONITORINFO
    {
        public uint cbSize;
        public NATIVERECT rcMonitor;
        /// <summary>
        /// Unlike rcMonitor, rcWork is the monitor area minus space reserved by bars such as the
        /// taskbar.
        /// </summary>
        public NATIVERECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Matches the Win32 POINT layout: two 32-bit ints, in device pixels.
    /// </summary>
    private struct NATIVEPOINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Matches the Win32 RECT layout. Right and Bottom are edge coordinates, so width is Right
    /// minus Left, not a stored size.
    /// </summary>
    private struct NATIVERECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
