using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Riot;
using EvmeRen.Services.Server;
using EvmeRen.Services.Platform.Steam;
using EvmeRen.Services.Platform.Ea;
using EvmeRen.ViewModels;
using EvmeRen.ViewModels.Pages; // AvatarUrlToImageConverter

namespace EvmeRen.Views
{
    /// <summary>
    /// Modal popup shown when the user clicks an already-connected platform.
    /// Shows username / avatar / country / owned and imported game counts,
    /// lists the platform's accounts when there are two or more, and offers
    /// Import Library, Add/Change Account and Log Out &amp; Remove Games.
    ///
    /// The popup only collects the user's choice into
    /// <see cref="SelectedAccount"/> + <see cref="UserAction"/>; the caller
    /// carries out the action.
    ///
    /// Avatars and country flags with HTTP(S) URLs are loaded through
    /// <see cref="AvatarUrlToImageConverter"/>; a bundled platform logo is
    /// shown as the placeholder meanwhile.
    /// </summary>
    public partial class PlatformAccountWindow : Window
    {
        // Platform brand-logo pack URIs used as the popup header icon,
        // keyed on the _platform name verbatim ("Steam", "GOG", …).
        private static readonly Dictionary<string, string> PlatformLogoPaths
            = new Dictionary<string, string>
            {
                { "Steam",    "pack://application:,,,/img/steam-smallbutton.png" },
                { "Epic",     "pack://application:,,,/img/epicgameslogo2.png" },
                { "GOG",      "pack://application:,,,/img/goglogo.png" },
                { "Xbox",     "pack://application:,,,/img/xbox-smallbutton.png" },
                { "EA",       "pack://application:,,,/img/EAgold.png" },
                { "Itch",     "pack://application:,,,/img/itchbutton.png" },
                { "Valdemex",  "pack://application:,,,/img/oldVallaraButton.png" },
                { "Battlenet","pack://application:,,,/img/BNET.png" },
                { "Riot",     "pack://application:,,,/img/riotbutton.png" },
                { "PSN",      "pack://application:,,,/img/psbuttoncolored.png" },

                // EvmeRen user-account button.
                { "EvmeRen", "pack://application:,,,/img/ssbuttonlogo_blended.png" },
            };

        // Placeholder avatar per platform, used when no local avatar is
        // available (and while a remote avatar is still downloading).
        private static readonly Dictionary<string, string> DefaultAvatarPaths
            = new Dictionary<string, string>
            {
                { "Steam",    "pack://application:,,,/img/steam-smallbutton.png" },
                { "Epic",     "pack://application:,,,/img/epicgameslogo2.png" },
                { "GOG",      "pack://application:,,,/img/goglogo.png" },
                { "Xbox",     "pack://application:,,,/img/xbox-smallbutton.png" },
                { "EA",       "pack://application:,,,/img/EAgold.png" },
                { "Itch",     "pack://application:,,,/img/itchbutton.png" },
                { "Valdemex",  "pack://application:,,,/img/oldVallaraButton.png" },
                { "Battlenet","pack://application:,,,/img/BNET.png" },
                { "Riot",     "pack://application:,,,/img/riotbutton.png" },
                { "PSN",      "pack://application:,,,/img/psbuttoncolored.png" },
            };

        private readonly MainWindow _mainWindow;
        private readonly string _platform;
        private readonly PlatformCredentials _credentials;
        private readonly MultiPlatformAuthViewModel _authViewModel;

        // The account currently rendered in the card; used to drop stale async results.
        private PlatformCredentials? _cardCreds;

        // Asynchronously fetches the OWNED-game count for the platform bound
        // to this popup (_platform) and writes it into OwnedCountText.
        // Triggered from ApplySelection on every account change so toggling
        // between accounts refreshes the number.
        //
        // Silent on any error so the popup never throws — worst case it shows "?".
        private async System.Threading.Tasks.Task RefreshOwnedCountAsync(PlatformCredentials creds)
        {
            if (creds == null)
            {
                OwnedCountText.Text = "?";
                return;
            }
            try
            {
                int ownedCount = await FetchOwnedGameCountAsync(creds);
                // Guard: the user may have switched to a different account
                // while the fetch was in flight. We only update the popup if
                // the bound credentials are still the currently-displayed
                // ones — keeps the displayed count matching the header.
                if (!ReferenceEquals(_cardCreds, creds)) return;
                // A negative count means the fetcher skipped or failed. Zero is shown as "0" only
                // if a fetcher returns it, which only Riot does (when its reader yields null) and
                // GOG does (when totalProducts is 0).
                OwnedCountText.Text = ownedCount >= 0 ? ownedCount.ToString() : "?";
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PlatformAccountWindow.RefreshOwnedCountAsync (suppressed): " + ex.Message);
                // This runs in the catch. Setting the text could itself throw, so it is wrapped as
                // well; the async void-style fire-and-forget caller would otherwise lose the
                // exception.
                try { OwnedCountText.Text = "?"; } catch { /* best-effort fallback */ }
            }
        }

        // Per-platform dispatcher for the OWNED-count fetch.
        // Returns -1 on skip / silent failure. Caller writes "?" when -1.
        private async System.Threading.Tasks.Task<int> FetchOwnedGameCountAsync(PlatformCredentials creds)
        {
            try
            {
                switch (_platform)
                {
                    case "Steam":
                        return await FetchSteamOwnedCountAsync(creds);
                    case "GOG":
                        return await FetchGogOwnedCountAsync(creds);
                    case "Epic":
                        return await FetchEpicOwnedCountAsync(creds);
                    case "Valdemex":
                        return FetchValdemexOwnedCount();
                    case "EA":
                        return await FetchEaOwnedCountAsync(creds);
                    case "Itch":
                        return await FetchItchOwnedCountAsync(creds);
                    case "Xbox":
                        return await FetchXboxOwnedCountAsync(creds);
                    case "Battlenet":
                        // Pure local read — no account binding to filter by.
                        return FetchBattlenetOwnedCount();
                    case "Riot":
                        // Pure local read — no per-account filter.
                        return FetchRiotOwnedCount();
                    case "PSN":
                        return await FetchPsnOwnedCountAsync(creds);
                    default:
                        return -1;
                }
            }
            catch
            {
                // Silent — just show '?'.
                return -1;
            }
        }

        /// <summary>
        /// Riot owned-game count from the local library reader. Reports
        /// -1 when the Riot client isn't installed.
        /// </summary>
        private int FetchRiotOwnedCount()
        {
            try
            {
                if (!Services.Platform.Riot.RiotLocalLibraryReader.IsRiotClientInstalled())
                    return -1;
                var games = Services.Platform.Riot.RiotLocalLibraryReader.GetGames();
                // Unlike Battle.net, a null list here counts as 0. An installed Riot client with
                // no games therefore shows "0".
                return games == null ? 0 : games.Count;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Battle.net owned count is a pure local read, not filtered by
        /// account.
        /// </summary>
        private int FetchBattlenetOwnedCount()
        {
            try
            {
                var games = Services.Platform.Battlenet.BattlenetLocalLibraryReader.GetGames();
                // An empty local read is reported as -1, not 0. The badge shows "?" rather than
                // "0" when no Battle.net games are found.
                return games.Count > 0 ? games.Count : -1;
            }
            catch { return -1; }
        }

        // Steam. Requires a bound UserId; asks SteamOwnedGamesClient first
        // and falls back to the local VDF count.
        private async System.Threading.Tasks.Task<int> FetchSteamOwnedCountAsync(PlatformCredentials creds)
        {
            // UserId is only checked for presence. Neither the owned-games client call nor the VDF
            // read below takes it as an argument.
            if (string.IsNullOrEmpty(creds.UserId)) return -1;
            try
            {
                var ownedClient = App.Services
                    ?.GetService<Services.Server.SteamOwnedGamesClient>();
                if (ownedClient != null)
                {
                    var owned = await ownedClient.GetOwnedGamesAsync();
                    // A non-Ok result drops through to the local VDF count instead of returning
                    // -1.
                    if (owned.Ok)
                        return owned.Games.Count;
                }

                // Fallback — local VDF count.
                var local = new Services.Platform.Steam.LocalSteamLibraryReader()
                    .ReadOwnedGames();
                // An empty local library reads as unknown ("?"), matching the other fetchers.
                return local.Count > 0 ? local.Count : -1;
            }
            catch { return -1; }
        }

        // GOG. Reads `totalProducts` from the embed account endpoint
        // (getFilteredProducts?mediaType=1). No fallback: without an
        // AccessToken or on an HTTP failure the count is unknown.
        private async System.Threading.Tasks.Task<int> FetchGogOwnedCountAsync(PlatformCredentials creds)
        {
            var accessToken = creds.AccessToken;
            if (string.IsNullOrEmpty(accessToken)) return -1;

            // This uses a fresh client per call, so the Authorization header set below applies
            // only to this request. The 10 s timeout keeps the badge from hanging on "...".
            using var httpClient = new System.Net.Http.HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(10);
            httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");

            // `totalProducts` on page 1 covers the whole library, so we
            // don't page — we just read the top-level field.
            var url = "https://embed.gog.com/account/getFilteredProducts?mediaType=1&page=1";
            var response = await httpClient.GetAsync(url);
            // This method has no try/catch of its own. Parse errors or a non-integer totalProducts
            // throw into FetchOwnedGameCountAsync, which turns them into -1.
            if (!response.IsSuccessStatusCode) return -1;

            var json = await response.Content.ReadAsStringAsync();
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("totalProducts", out var totalEl))
            {
                // GetInt32 throws when totalProducts is not a 32-bit integer, and that also
                // becomes -1 in the caller.
                int total = totalEl.GetInt32();
                return total;
            }

            // No totalProducts → treat as "unknown". Caller will show "?".
            return -1;
        }

        // Epic. Walks the Library Service records (cursor-paged) and
        // dedupes client-side on appName, so separate edition records
        // of the same game count once.
        private async System.Threading.Tasks.Task<int> FetchEpicOwnedCountAsync(PlatformCredentials creds)
        {
            var accessToken = creds.AccessToken;
            if (string.IsNullOrEmpty(accessToken)) return -1;

            using var httpClient = new System.Net.Http.HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(15);

            var allAppNames = new System.Collections.Generic.HashSet<string>();
            string? cursor = null;
            bool hasMore = true;

            while (hasMore)
            {
                var url = "https://library-service.live.use1a.on.epicgames.com/library/api/public/items?includeMetadata=true&platform=Windows";
                // The cursor is appended as-is, without URL-encoding.
                if (!string.IsNullOrEmpty(cursor)) url += $"&cursor={cursor}";

                // The headers are cleared and re-added on every page, so the Authorization header
                // is never duplicated across loop iterations.
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.Add("Authorization", $"bearer {accessToken}");

                var response = await httpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    // Any failed page ends the walk. The names collected so far still count, so a
                    // failure part-way through gives a partial total instead of "?".
                    break;
                }

                var json = await response.Content.ReadAsStringAsync();
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (!root.TryGetProperty("records", out var recordsEl))
                {
                    break;
                }

                foreach (var record in recordsEl.EnumerateArray())
                {
                    if (record.TryGetProperty("appName", out var appNameEl))
                    {
                        var appName = appNameEl.GetString() ?? "";
                        if (!string.IsNullOrEmpty(appName))
                        {
                            // The HashSet dedupes on the exact appName, for example two records
                            // with the same appName add 1, not 2. Records without a non-empty
                            // appName are ignored.
                            allAppNames.Add(appName);
                        }
                    }
                }

                if (root.TryGetProperty("responseMetadata", out var metaEl) &&
                    metaEl.TryGetProperty("nextCursor", out var cursorEl))
                {
                    cursor = cursorEl.GetString();
                    // A missing, null or empty nextCursor ends paging. The loop has no page cap,
                    // so it relies on the server eventually returning no cursor.
                    hasMore = !string.IsNullOrEmpty(cursor);
                }
                else
                {
                    hasMore = false;
                }
            }

            return allAppNames.Count > 0 ? allAppNames.Count : -1;
        }

        // PSN. Asks the game-list API for a single title and reads
        // `totalItemCount` from the response.
        private async System.Threading.Tasks.Task<int> FetchPsnOwnedCountAsync(PlatformCredentials creds)
        {
            var accessToken = creds.AccessToken;
            if (string.IsNullOrEmpty(accessToken)) return -1;
            try
            {
                using var httpClient = new System.Net.Http.HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(15);

                using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,
                    "https://m.np.playstation.com/api/gamelist/v2/users/me/titles?limit=1&offset=0");
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                using var res = await httpClient.SendAsync(req);
                if (!res.IsSuccessStatusCode) return -1;

                var body = await res.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(body)) return -1;

                using var doc = System.Text.Json.JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return -1;
                if (doc.RootElement.TryGetProperty("totalItemCount", out var totalEl)
                    && totalEl.ValueKind == System.Text.Json.JsonValueKind.Number
                    && totalEl.TryGetInt32(out int total))
                {
                    // A zero total is reported as unknown, so an empty library shows "?".
                    return total > 0 ? total : -1;
                }
                return -1;
            }
            catch
            {
                return -1;
            }
        }

        // Valdemex — local library cache read only, no network.
        private int FetchValdemexOwnedCount()
        {
            try
            {
                int count = Helpers.ValdemexLibraryCacheReader.GetOwnedGames().Count;
                return count > 0 ? count : -1;
            }
            catch { return -1; }
        }

        // EA — owned game count via EaJunoClient.GetOwnedGamesAsync.
        // Requires a bound AccessToken; returns -1 otherwise.
        private async System.Threading.Tasks.Task<int> FetchEaOwnedCountAsync(PlatformCredentials creds)
        {
            var accessToken = creds.AccessToken;
            if (string.IsNullOrEmpty(accessToken)) return -1;
            try
            {
                var juno = new Services.Platform.Ea.EaJunoClient();
                var owned = await juno.GetOwnedGamesAsync(accessToken);
                // A null or empty result from the client shows "?" rather than "0".
                return (owned != null && owned.Count > 0) ? owned.Count : -1;
            }
            catch { return -1; }
        }

        // Itch. Pages through `GET /profile/owned-keys` until a page comes
        // back short or with zero records, then dedupes by the game's
        // numeric id.
        private async System.Threading.Tasks.Task<int> FetchItchOwnedCountAsync(PlatformCredentials creds)
        {
            var accessToken = creds.AccessToken;
            if (string.IsNullOrEmpty(accessToken)) return -1;
            try
            {
                using var httpClient = new System.Net.Http.HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(15);

                var seenIds = new HashSet<long>();
                int page = 1;
                // Caps the walk at 200 pages, so a server that keeps returning full pages cannot
                // loop forever.
                const int MaxPages = 200;

                while (true)
                {
                    var url = $"https://api.itch.io/profile/owned-keys?page={page}";
                    using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                    System.Net.Http.HttpResponseMessage resp;
                    try { resp = await httpClient.SendAsync(req); }
                    catch { break; }
                    if (!resp.IsSuccessStatusCode) break;

                    var body = await resp.Content.ReadAsStringAsync();
                    using var doc = System.Text.Json.JsonDocument.Parse(body);
                    var root = doc.RootElement;

                    // If per_page is missing, perPage is 0. The short-page test is then skipped,
                    // and only an empty page or the cap stops the loop.
                    int perPage = root.TryGetProperty("per_page", out var pp) && pp.TryGetInt32(out int ppv) ? ppv : 0;
                    int countThisPage = 0;

                    if (root.TryGetProperty("owned_keys", out var keys) && keys.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var key in keys.EnumerateArray())
                        {
                            // Every record counts toward the page size, including ones skipped
                            // below for a missing game or id. This keeps the short-page test tied
                            // to what the server sent.
                            countThisPage++;
                            // Each owned-keys record carries a `game`
                            // object; count it by its id.
                            if (!key.TryGetProperty("game", out var game) ||
                                game.ValueKind != System.Text.Json.JsonValueKind.Object) continue;

                            long gameId = 0;
                            if (game.TryGetProperty("id", out var idEl))
                            {
                                // The id may come as a number or a numeric string. Anything else,
                                // or a value of 0 or below, is left out of the count.
                                if (idEl.ValueKind == System.Text.Json.JsonValueKind.Number) idEl.TryGetInt64(out gameId);
                                else if (idEl.ValueKind == System.Text.Json.JsonValueKind.String && long.TryParse(idEl.GetString(), out long gp)) gameId = gp;
                            }
                            // Several keys for the same game add one id. For example, keys for ids
                            // 5, 5 and 9 give a count of 2.
                            if (gameId > 0) seenIds.Add(gameId);
                        }
                    }

                    // Stop when: server returned zero records, fewer
                    // records than a full page suggests we're at the
                    // end, or we've hit the page cap.
                    if (countThisPage == 0 || (perPage > 0 && countThisPage < perPage)) break;

                    page++;
                    if (page > MaxPages) break;
                }

                return seenIds.Count > 0 ? seenIds.Count : -1;
            }
            catch { return -1; }
        }

        // Xbox / Microsoft Store. Fetches the title history through
        // XboxManager and counts the distinct actual games.
        private async System.Threading.Tasks.Task<int> FetchXboxOwnedCountAsync(PlatformCredentials creds)
        {
            // Needs the stored userhash + XSTS token to build the
            // `XBL3.0` auth header, and the xuid (creds.UserId) for the
            // title-history request.
            if (string.IsNullOrEmpty(creds.XblUserHash)
                || string.IsNullOrEmpty(creds.XstsToken)
                || string.IsNullOrEmpty(creds.UserId)) return -1;
            try
            {
                var authHeader = EvmeRen.Helpers.XboxAuthHelper.BuildAuthHeader(
                    creds.XblUserHash, creds.XstsToken);
                var manager = new XboxManager();
                var allTitles = await manager.FetchTitleHistoryAsync(
                    creds.UserId, authHeader);
                if (allTitles == null) return -1;

                // Filter out non-game entries (XboxHelper.IsActualGame) and
                // dedupe by the normalised name (XboxHelper.NormalizeTitle).
                var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int count = 0;
                foreach (var title in allTitles)
                {
                    if (!EvmeRen.Helpers.XboxHelper.IsActualGame(title)) continue;
                    var normalized = EvmeRen.Helpers.XboxHelper.NormalizeTitle(title.Name);
                    // The comparer ignores case, so normalised names that differ only in case
                    // count once.
                    if (seen.Add(normalized)) count++;
                }
                return count > 0 ? count : -1;
            }
            catch { return -1; }
        }

        /// <summary>The account Log Out / Remove acts on. Set when the user
        /// selects a specific account in the <see cref="AccountList"/>;
        /// with a single account it is that account.</summary>
        public PlatformCredentials? SelectedAccount { get; private set; }

        /// <summary>The action the user chose before the popup closed.</summary>
        public PlatformAccountAction UserAction { get; private set; } = PlatformAccountAction.Cancel;

        /// <summary>Every per-account choice shown in the list.</summary>
        private readonly List<PlatformAccountChoice> _choices = new();

        public PlatformAccountWindow(
            MainWindow mainWindow,
            string platform,
            PlatformCredentials credentials,
            MultiPlatformAuthViewModel authViewModel)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            _platform = platform;
            _credentials = credentials;
            _authViewModel = authViewModel;

            PopulateHeader();
            PopulatePlatformAccounts();

            // Apply the initial selection from the list (or fall back to the
            // account that opened the popup when no account is selected yet).
            ApplySelection(SelectedAccount ?? _credentials);
        }

        private static string Tr(string key) => Helpers.Localization.LocalizationManager.Tr(key);

        // ----------------------------------------------------------------
        // HEADER / PLATFORM ACCOUNTS
        // ----------------------------------------------------------------

        private static string DisplayName(string platform) => platform switch
        {
            "Battlenet" => "Battle.net",
            "Itch" => "itch.io",
            // Brand name.
            "Riot" => "Riot Games",
            // Brand name.
            "PSN" => "PlayStation",
            _ => platform
        };

        /// <summary>Sets the popup header caption (e.g. "EPIC ACCOUNT") and
        /// swaps in the platform's brand logo for the icon column.</summary>
        private void PopulateHeader()
        {
            // The format string is localised before filling it in. Translations must keep the {0}
            // placeholder, or string.Format throws.
            HeaderText.Text = string.Format(Tr("{0} ACCOUNT"), DisplayName(_platform).ToUpper());
            if (PlatformLogoPaths.TryGetValue(_platform, out var logoSource))
            {
                // The pack URI is loaded directly. A load failure leaves the Image empty instead
                // of failing the popup.
                try { HeaderPlatformLogo.Source = GatedBitmap.FromUri(logoSource, 0, 0); }
                catch { /* keep the default icon */ }
            }
        }

        /// <summary>Builds the per-account list from the platform's accounts
        /// known to the auth view model.</summary>
        private void PopulatePlatformAccounts()
        {
            _choices.Clear();
            var accounts = _authViewModel.GetAccounts(_platform);
            foreach (var account in accounts)
            {
                if (account == null) continue;
                // DescribeAccountGames is also called for the card, so an account in the list is
                // described twice when it is shown.
                var stats = _mainWindow.DescribeAccountGames(_platform, account);
                var displayName = FirstNonEmpty(account.ProfileName, stats.ProfileName,
                    string.Format(Tr("{0} Player"), DisplayName(_platform)));
                var avatarSource = FirstNonEmpty(account.AvatarUrl, stats.AvatarUrl);

                var choice = new PlatformAccountChoice
                {
                    Credentials = account,
                    DisplayName = displayName,
                    Caption = stats.Count == 1 ? Tr("1 game in EvmeRen") : string.Format(Tr("{0} games in EvmeRen"), stats.Count),
                    AvatarSource = ResolveLocalAvatar(avatarSource),
                };
                _choices.Add(choice);

                if (IsRemoteUrl(avatarSource))
                    BeginRemoteImage(avatarSource, img => choice.AvatarSource = img);
            }

            // Show the account block only with ≥ 2 accounts.
            if (_choices.Count < 2)
            {
                // Zero (nothing imported yet) or one account — not multi-account, no list.
                SelectedAccount = _choices.Count == 1 ? _choices[0].Credentials : _credentials;
                return;
            }

            PlatformAccountsPanel.Visibility = Visibility.Visible;
            // Heading + hint reflect the account chooser. The hint just names the behaviour.
            PlatformAccountsHeader.Text = string.Format(Tr("YOUR {0} ACCOUNTS"), DisplayName(_platform).ToUpper());
            PlatformAccountsHint.Text = Tr("Pick the account you want to sign out of. Only that account's games are removed.");
            // The items are bound before SelectedIndex is set. SelectionChanged is wired in XAML
            // and may fire here, which calls ApplySelection before the constructor does.
            AccountList.ItemsSource = _choices;
            // No default selection (-1) — deliberate: the footer Log Out / Remove button
            // stays disabled until the user actually picks someone from the list, so an
            // accidental click can't guess an account.
            AccountList.SelectedIndex = -1;
            // With two or more accounts nothing is preselected. The constructor then falls back to
            // _credentials for the card, while SelectedAccount stays null, so Log Out stays
            // disabled.
            SelectedAccount = null;
        }

        /// <summary>Re-renders the account card + captions and flips the footer based on the
        /// currently targeted account. Log Out / Remove stays disabled while
        /// <see cref="SelectedAccount"/> is null — the user has to explicitly pick an account
        /// from the list, so an accidental click can't silently target the wrong one.</summary>
        private void ApplySelection(PlatformCredentials? creds)
        {
            RenderAccountCard(creds);
            RenderCaptions(creds);

            // Footer Log Out / Remove — disabled until the user explicitly picks an account.
            LogOutAndRemoveButton.IsEnabled = SelectedAccount != null;

            // Reset the owned-count badge to "..." and kick off an async refresh
            // for the freshly rendered account via FetchOwnedGameCountAsync.
            OwnedCountText.Text = "...";
            // This is fire-and-forget by design. Every path in RefreshOwnedCountAsync catches its
            // own errors, and a stale result is dropped by the _cardCreds check instead of being
            // cancelled.
            _ = RefreshOwnedCountAsync(creds);
        }

        private void RenderAccountCard(PlatformCredentials? creds)
        {
            // Set the current card account before any await or download starts. The owned-count
            // refresh and the avatar and flag callbacks compare against this reference and drop
            // their results once it has moved on.
            _cardCreds = creds;
            var stats = creds != null ? _mainWindow.DescribeAccountGames(_platform, creds)
                                      : (Count: 0, ProfileName: (string?)null, AvatarUrl: (string?)null);

            // Header + username block
            UsernameText.Text = FirstNonEmpty(
                creds?.ProfileName,
                stats.ProfileName,
                // Backfill from the platform username stamped on the loaded library entries,
                // so the fallback below doesn't show "Epic Player" for connected users.
                GameStampFor(_platform, g => g.PlatformUsername),
                string.Format(Tr("{0} Player"), DisplayName(_platform)));

            if (!string.IsNullOrEmpty(creds?.MemberSince))
            {
                // creds is not null here, because a null creds makes MemberSince null and takes
                // the else branch.
                MemberSinceText.Text = string.Format(Tr("Member since {0}"), creds.MemberSince);
                MemberSinceText.Visibility = Visibility.Visible;
            }
            else
            {
                MemberSinceText.Visibility = Visibility.Collapsed;
            }

            // Avatar — a local image or the platform placeholder first; a remote URL
            // replaces it once downloaded.
            var avatarSource = FirstNonEmpty(creds?.AvatarUrl, stats.AvatarUrl);
            // The credentials' own avatar wins over the one derived from the library stats.
            var source = ResolveLocalAvatar(avatarSource);
            AvatarImage.Source = source;
            // The Image collapses only when there is neither a local image nor a platform
            // placeholder.
            AvatarImage.Visibility = source != null ? Visibility.Visible : Visibility.Collapsed;
            if (IsRemoteUrl(avatarSource))
            {
                BeginRemoteImage(avatarSource, img =>
                {
                    // The closure captured the creds it was started for. Comparing by reference
                    // ignores results that arrive after the user picked another account.
                    if (!ReferenceEquals(_cardCreds, creds)) return; // user selected another account in the meantime
                    AvatarImage.Source = img;
                    AvatarImage.Visibility = Visibility.Visible;
                });
            }

            // Country — the flag URL is downloaded the same way.
            if (!string.IsNullOrEmpty(creds?.CountryCode))
            {
                CountryText.Text = creds.CountryCode!.ToUpper();
                // Clears the previous account's flag so it never shows beside the new country code
                // while the new flag downloads.
                CountryFlagImage.Source = null;
                CountryFlagImage.Visibility = Visibility.Collapsed;
                CountryPanel.Visibility = Visibility.Visible;

                if (IsRemoteUrl(creds.CountryFlagUrl))
                {
                    BeginRemoteImage(creds.CountryFlagUrl!, img =>
                    {
                        if (!ReferenceEquals(_cardCreds, creds)) return;
                        CountryFlagImage.Source = img;
                        CountryFlagImage.Visibility = Visibility.Visible;
                    });
                }
            }
            else
            {
                CountryPanel.Visibility = Visibility.Collapsed;
            }

            // IN EVMEREN count + IMPORT LIBRARY — the import button shows only while
            // none of the account's games are in EvmeRen.
            InEvmeRenCountText.Text = stats.Count.ToString();
            // Despite its name, this is true when none of the account's games are in EvmeRen,
            // which is when Import is offered.
            bool allInEvmeRen = stats.Count == 0;
            ImportLibraryButton.Visibility = allInEvmeRen ? Visibility.Visible : Visibility.Collapsed;
            ImportLibraryCaption.Visibility = allInEvmeRen ? Visibility.Visible : Visibility.Collapsed;
            if (allInEvmeRen)
            {
                ImportLibraryCaption.Text = string.Format(Tr("Add this account's {0} games to your library now."), DisplayName(_platform));
                // The margin is adjusted so the Add/Change button sits 14 below the import caption
                // when it is visible, and flush when it is collapsed.
                AddChangeAccountButton.Margin = new Thickness(0, 14, 0, 0);
            }
            else
            {
                AddChangeAccountButton.Margin = new Thickness(0);
            }
        }

        /// <summary>Renders the captions under the action buttons + the Log Out footer
        /// caption.</summary>
        private void RenderCaptions(PlatformCredentials? creds)
        {
            bool hasGamesAdded = _authViewModel.HasGamesBeenAdded(_platform);

            // The same button relabels itself based on whether the platform's games
            // have been added.
            AddChangeAccountButton.Content = hasGamesAdded ? Tr("ADD ACCOUNT →") : Tr("CHANGE ACCOUNT →");
            AddChangeCaption.Text = string.Format(Tr("Sign in with a different {0} account."), DisplayName(_platform));

            // Log Out & Remove caption — names whatever the user is targeting.
            if (SelectedAccount == null)
            {
                LogOutAndRemoveCaption.Text = Tr("Choose one of the accounts above first.");
            }
            else
            {
                // UsernameText has already been filled by RenderAccountCard, so the card's
                // fallback name is reused here. The render order in ApplySelection matters.
                var profile = FirstNonEmpty(creds?.ProfileName, UsernameText.Text);
                LogOutAndRemoveCaption.Text = _choices.Count >= 2
                    ? string.Format(Tr("Sign {0} out and remove only that account's games from your library."), profile)
                    : string.Format(Tr("Sign out and remove every {0} game from your library."), DisplayName(_platform));
            }
        }

        private void AccountList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var picked = AccountList.SelectedItem as PlatformAccountChoice;
            // Deselecting sets SelectedAccount to null. ApplySelection then renders an empty card
            // and disables Log Out.
            SelectedAccount = picked?.Credentials;
            ApplySelection(SelectedAccount);
        }

        private static ImageSource? SafeImage(string? source)
        {
            if (string.IsNullOrWhiteSpace(source)) return null;
            try { return GatedBitmap.FromUri(source, 0, 0); }
            catch { return null; }
        }

        private static bool IsRemoteUrl(string? source) =>
            !string.IsNullOrWhiteSpace(source) &&
            (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
             source.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

        /// <summary>Returns the source as an ImageSource only when it's a local
        /// resource, otherwise the platform's placeholder avatar (so the caller can
        /// show it while a remote URL downloads). Remote URLs are never loaded here.</summary>
        private ImageSource? ResolveLocalAvatar(string? source)
        {
            if (!IsRemoteUrl(source))
            {
                // Local paths and pack URIs are loaded synchronously. Anything that fails to load
                // falls back to the placeholder.
                var loaded = SafeImage(source);
                if (loaded != null) return loaded;
            }

            if (DefaultAvatarPaths.TryGetValue(_platform, out var defaultPath))
                return SafeImage(defaultPath);

            // Platforms missing from DefaultAvatarPaths, such as "EvmeRen", get no placeholder.
            return null;
        }

        /// <summary>Pulls the remote URL through <see cref="AvatarUrlToImageConverter"/>
        /// and applies the decoded ImageSource.</summary>
        private async void BeginRemoteImage(string url, Action<ImageSource> apply)
        {
            try
            {
                var img = await AvatarUrlToImageConverter.GetOrLoadAsync(url);
                // Continuing after await on the UI thread means apply can touch controls directly.
                if (img != null) apply(img);
            }
            catch { }
        }

        /// <summary>Reads the first non-empty stamp from the currently-loaded library for the platform.
        /// Used to backfill the popup when the account data is missing.</summary>
        private string GameStampFor(string platform, Func<EvmeRen.Models.GameData, string?> selector)
        {
            try
            {
                var games = _mainWindow?.ViewModel?.Games;
                if (games == null) return "";
                foreach (var g in games)
                {
                    // Platform names match case-insensitively here, unlike the exact-case
                    // dictionary lookups above.
                    if (!string.Equals(g.Platform, platform, StringComparison.OrdinalIgnoreCase)) continue;
                    var value = selector(g);
                    if (!string.IsNullOrWhiteSpace(value)) return value!;
                }
            }
            catch { /* ignore */ }
            // An empty string lets FirstNonEmpty move on to the "{0} Player" fallback.
            return "";
        }

        private static string FirstNonEmpty(params string?[]? candidates)
        {
            if (candidates == null) return "";
            foreach (var c in candidates)
            {
                if (!string.IsNullOrWhiteSpace(c)) return c!;
            }

            return "";
        }

        // ----------------------------------------------------------------
        // EVENTS
        // ----------------------------------------------------------------

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            UserAction = PlatformAccountAction.Cancel;
            Close();
        }

        private void LogOutAndRemove_Click(object sender, RoutedEventArgs e)
        {
            // This guards against a click reaching here while no account is picked, because the
            // button is also disabled in that state.
            if (SelectedAccount == null) return;
            UserAction = PlatformAccountAction.LogOutAndRemoveGames;
            Close();
        }

        private void AddAnother_Click(object sender, RoutedEventArgs e)
        {
            UserAction = PlatformAccountAction.AddAnotherAccount;
            Close();
        }

        private void ImportLibrary_Click(object sender, RoutedEventArgs e)
        {
            UserAction = PlatformAccountAction.ImportLibrary;
            Close();
        }

    }
}
