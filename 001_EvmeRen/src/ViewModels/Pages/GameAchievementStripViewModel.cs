using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Achievements;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>
    /// Backs the achievement tile strip on the game detail page. Per-page so toggling games cancels stale
    /// fetches. Caches the last-fetched set per game so reopening a game paints instantly.
    /// </summary>
    public sealed class GameAchievementStripViewModel : INotifyPropertyChanged
    {
        private readonly GameAchievementService _service;
        private CancellationTokenSource _cts;

        // Per-game "already re-fetched live this app run" set, keyed by platform:appId. Once a game has
        // succeeded a live refresh this session, re-opening it paints from the cache without any
        // provider call at all.
        private static readonly ConcurrentDictionary<string, byte> _refreshedThisSession = new ConcurrentDictionary<string, byte>();

        // Shared client for the backend's /api/achievements/mine endpoint.
        private static readonly System.Net.Http.HttpClient ServerAchievementsHttp = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15),
        };

        // Carries the resolved size of a game's real achievement list back to the library so its card can
        // refresh its achievement ratio. Fired after a live provider fetch returns a non-empty
        // set whose counts differ from what the game record held.
        public static event Action<GameData> GameCountsResolved;

        private static string CacheKey(GameData g) => g.Platform + ":" + g.AppId;

        /// <summary>Forgets that a game has already been live-refreshed this session, so its next open fetches
        /// live again. No-op when the game is unknown.</summary>
        public static void InvalidateSessionRefresh(GameData game)
        {
            if (game == null)
            {
                return;
            }

            try
            {
                // The catch swallows any failure from building the key or removing the entry.
                _refreshedThisSession.TryRemove(CacheKey(game), out _);
            }
            catch
            {
            }
        }

        private string _currentGameKey = string.Empty;
        public ObservableCollection<GameAchievementTileViewModel> Achievements { get; } = new ObservableCollection<GameAchievementTileViewModel>();

        public void SetTileRevealed(GameAchievementTileViewModel tile, bool revealed)
        {
            // Tiles without a game key or id are skeletons or incomplete rows. They are never
            // written to the reveal store.
            if (tile == null || string.IsNullOrEmpty(tile.GameKey) || string.IsNullOrEmpty(tile.Id))
            {
                return;
            }

            HiddenAchievementRevealStore.SetRevealed(tile.GameKey, tile.Id, revealed);
            tile.IsRevealed = revealed;
        }

        public void RevealAllHidden()
        {
            foreach (GameAchievementTileViewModel tile in Achievements)
            {
                // Only hidden, unearned and not-yet-revealed tiles are touched. Earned tiles show
                // regardless.
                if (tile == null || !tile.IsHidden || tile.IsEarned || tile.IsRevealed)
                {
                    continue;
                }

                SetTileRevealed(tile, true);
            }
        }

        private bool _hasAchievements;
        public bool HasAchievements { get => _hasAchievements; private set { if (_hasAchievements != value) { _hasAchievements = value; OnPropertyChanged(nameof(HasAchievements)); RaiseDerived(); } } }

        private bool _hasEmptyStateMessage;
        public bool HasEmptyStateMessage { get => _hasEmptyStateMessage; private set { if (_hasEmptyStateMessage != value) { _hasEmptyStateMessage = value; OnPropertyChanged(nameof(HasEmptyStateMessage)); RaiseDerived(); } } }

        private bool _isSectionEnabled = true;
        public bool IsSectionEnabled { get => _isSectionEnabled; set { if (_isSectionEnabled != value) { _isSectionEnabled = value; OnPropertyChanged(nameof(IsSectionEnabled)); RaiseDerived(); } } }

        // Raised together with IsSectionEnabled because every derived flag folds it in:
        // turning the section toggle off must hide a strip that was already visible, not only
        // block a refresh from turning it on.
        public bool ShowTiles => HasAchievements;
        public bool ShowMessage => !HasAchievements && HasEmptyStateMessage;
        public bool HasAnyContent => ShowTiles || ShowMessage;
        public bool IsStripVisible => IsSectionEnabled && HasAnyContent;

        private void RaiseDerived()
        {
            OnPropertyChanged(nameof(ShowTiles));
            OnPropertyChanged(nameof(ShowMessage));
            OnPropertyChanged(nameof(HasAnyContent));
            OnPropertyChanged(nameof(IsStripVisible));
        }

        private bool _showSteamPublicLink;
        public bool ShowSteamPublicLink { get => _showSteamPublicLink; private set { if (_showSteamPublicLink != value) { _showSteamPublicLink = value; OnPropertyChanged(nameof(ShowSteamPublicLink)); } } }

        private enum MessageKind
        {
            None,
            SignIn,
            PrivateSteam,
            PrivatePlayStation,
            PrivateOther,
            NotTrackedPlayStation,
            NotTrackedOther,
            NotTrackedBattlenet
        }

        // Track both the kind and the last human-count it was computed for, so a live language
        // change can recompute the message/count in the new language without a refetch.
        private MessageKind _messageKind = MessageKind.None;
        private string _message = string.Empty;
        public string Message { get => _message; private set { if (_message != value) { _message = value; OnPropertyChanged(nameof(Message)); } } }

        private void SetMessage(MessageKind kind)
        {
            _messageKind = kind;
            Message = ComputeMessage(kind);
        }

        private static string ComputeMessage(MessageKind kind) => kind switch
        {
            MessageKind.SignIn => Tr("Sign in to this platform in EvmeRen to see your achievements on this device."),
            MessageKind.PrivateSteam => Tr("You need to set your Steam account to public so your achievements can be displayed."),
            MessageKind.PrivatePlayStation => Tr("This account's trophies are private."),
            MessageKind.PrivateOther => Tr("This account's achievements are private."),
            MessageKind.NotTrackedPlayStation => Tr("PlayStation has no trophy record for this game on your account."),
            MessageKind.NotTrackedOther => Tr("This platform has no achievement record for this game on your account."),
            MessageKind.NotTrackedBattlenet => Tr("Blizzard only publishes achievements for World of Warcraft, so this game has none to show."),
            _ => string.Empty
        };

        private int _lastEarnedCount;
        private int _lastTotalCount;

        public GameAchievementStripViewModel()
        {
            _service = App.Services?.GetService<GameAchievementService>();
            LanguageChangeListener.Attach(this, OnLanguageChanged);
        }

        /// <summary>
        /// The text is rebuilt from the stored kind and counts, so switching language does not
        /// refetch anything.
        /// </summary>
        private void OnLanguageChanged()
        {
            Message = ComputeMessage(_messageKind);
            // The count text is rebuilt only while tiles are showing. Otherwise CountText stays
            // empty.
            if (HasAchievements)
            {
                CountText = string.Format(Tr("{0} / {1} UNLOCKED"), _lastEarnedCount, _lastTotalCount);
            }

            PlatformLabel = _currentGame != null ? BuildPlatformLabel(_currentGame) : string.Empty;
        }

        private GameData _currentGame;

        private string _gameTitle = string.Empty;
        public string GameTitle { get => _gameTitle; private set { if (_gameTitle != value) { _gameTitle = value; OnPropertyChanged(nameof(GameTitle)); } } }

        private string _platformLabel = string.Empty;
        public string PlatformLabel { get => _platformLabel; private set { if (_platformLabel != value) { _platformLabel = value; OnPropertyChanged(nameof(PlatformLabel)); } } }

        private string _countText = string.Empty;
        public string CountText { get => _countText; private set { if (_countText != value) { _countText = value; OnPropertyChanged(nameof(CountText)); } } }

        private void SetCountText(int earned, int total)
        {
            _lastEarnedCount = earned;
            _lastTotalCount = total;
            CountText = string.Format(Tr("{0} / {1} UNLOCKED"), earned, total);
        }

        private double _percent;
        public double Percent { get => _percent; private set { if (_percent != value) { _percent = value; OnPropertyChanged(nameof(Percent)); OnPropertyChanged(nameof(PercentText)); } } }
        public string PercentText => $"{(int)Math.Floor(Percent)}%";

        private bool _isComplete;
        public bool IsComplete { get => _isComplete; private set { if (_isComplete != value) { _isComplete = value; OnPropertyChanged(nameof(IsComplete)); } } }

        /// <remarks>
        /// <paramref name="allowComplete"/> exists so a set whose <paramref name="total"/> can't be trusted as a
        /// real schema (e.g. one padded with server-only entries) can't celebrate a 100%.
        /// </remarks>
        private void SetPercent(int earned, int total, bool allowComplete = true)
        {
            // A total of zero or less gives 0% and never counts as complete, which avoids division
            // by zero.
            if (total <= 0)
            {
                Percent = 0;
                IsComplete = false;
                return;
            }

            // earned is clamped into the range 0 to total. For example, 12 earned out of 10 shows
            // 100%.
            if (earned < 0) { earned = 0; }
            if (earned > total) { earned = total; }
            Percent = earned * 100.0 / total;
            IsComplete = allowComplete && earned == total;
        }

        public async Task LoadAsync(GameData game)
        {
            // The previous load's token is cancelled before the new one replaces it. An old loop
            // in a Delay or fetch then stops at its next check. The old source is not disposed.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            _currentGame = game;

            // All visible state is reset before any await, so the previous game's tiles or message
            // never show on the new game.
            Achievements.Clear();
            HasAchievements = false;
            HasEmptyStateMessage = false;
            ShowSteamPublicLink = false;
            CountText = string.Empty;
            Percent = 0;
            IsComplete = false;
            SetMessage(MessageKind.None);

            PlatformLabel = game != null ? BuildPlatformLabel(game) : string.Empty;

            // A missing service counts as unsupported. That can only continue when cached tiles
            // exist, and in that case no fetch happens at all.
            bool supported = _service?.IsSupported(game) ?? false;

            // Proceed when EITHER the service supports the platform OR cached entries exist.
            string key = game != null ? CacheKey(game) : string.Empty;
            _currentGameKey = key;
            GameAchievementSet cached = game != null ? AchievementTileCacheStore.TryGet(key) : null;
            bool hasCache = cached != null && cached.Entries.Count > 0;

            // A null game, or an unsupported game with no cache, leaves the strip empty and
            // invisible.
            if (game == null || (!supported && !hasCache))
            {
                GameTitle = string.Empty;
                return;
            }

            GameTitle = game.Name ?? string.Empty;

            bool preShown = false;
            if (hasCache)
            {
                // Render tiles from cache. Provider-backed flows then run a background refresh
                // and reconcile via the swap-when-different path.
                ApplySet(cached, preShown: false);
                // preShown follows whether any cached tiles actually rendered.
                preShown = HasAchievements;
            }
            else if (game.TotalAchievements > 0)
            {
                ShowSkeletons(game);
                preShown = true;
            }

            if (supported)
            {
                // Skip the fetch entirely when this game was already live-refreshed this app run
                // (the display cache is already hot).
                if (hasCache && !string.IsNullOrEmpty(key) && _refreshedThisSession.ContainsKey(key))
                {
                    return;
                }

                // Waits before each attempt, in milliseconds. The first attempt runs at once.
                // Waiting through all five retries adds up to 54 seconds before the final attempt,
                // not counting fetch time. A cancelled token ends the wait early.
                int[] backoffMs = { 0, 2000, 4000, 8000, 15000, 25000 };

                for (int attempt = 0; attempt < backoffMs.Length; attempt++)
                {
                    if (backoffMs[attempt] > 0)
                    {
                        try
                        {
                            await Task.Delay(backoffMs[attempt], ct).ConfigureAwait(continueOnCapturedContext: true);
                        }
                        catch (OperationCanceledException)
                        {
                            // Superseded by a newer tile load — exit immediately.
                            return;
                        }
                    }

                    // Another attempt may be superseded by a newer tile load while we were sleeping or
                    // waiting on the network — check both before issuing the (expensive) fetch.
                    if (ct.IsCancellationRequested || !ReferenceEquals(_currentGame, game))
                    {
                        return;
                    }

                    GameAchievementSet set;
                    try
                    {
                        // GetAsync runs on the thread pool so that any synchronous work in the
                        // provider call stays off the UI thread. The await returns to the captured
                        // context because the code that follows changes Achievements, an
                        // ObservableCollection bound to the view.
                        set = await Task.Run(() => _service.GetAsync(game, ct)).ConfigureAwait(continueOnCapturedContext: true);
                    }
                    catch
                    {
                        // Any exception counts as an Unavailable empty set. That status is not one
                        // of the settled statuses, so the loop keeps retrying instead of showing a
                        // message.
                        set = GameAchievementSet.Empty(game.Platform ?? string.Empty, GameAchievementStatus.Unavailable);
                    }

                    // The same guard is repeated after the await, because a new load may have
                    // started while the fetch was running. Without it, tiles for the old game
                    // could overwrite the new one.
                    if (ct.IsCancellationRequested || !ReferenceEquals(_currentGame, game))
                    {
                        return;
                    }

                    // A live fetch just returned the game's real achievement list. If it differs from what
                    // the game record carried, correct the game record (so this window shows it now) and
                    // notify the library so the game's card badge self-corrects too.
                    if (set.Entries.Count > 0)
                    {
                        // Runs before the visual swap decision below, so it corrects the game record and
                        // notifies the library even when the tile set itself is unchanged.
                        try
                        {
                            // TotalCount takes priority, and the entry count is used when the
                            // provider reports no total. For example, with TotalCount 0 and 42
                            // entries, liveTotal is 42.
                            int liveTotal = set.TotalCount > 0 ? set.TotalCount : set.Entries.Count;
                            int liveEarned = set.EarnedCount;
                            if (liveTotal > 0 && (game.TotalAchievements != liveTotal || game.UnlockedAchievements != liveEarned))
                            {
                                game.TotalAchievements = liveTotal;
                                game.UnlockedAchievements = liveEarned;
                                // Listener exceptions are swallowed so that a library handler that
                                // throws cannot stop the tile swap below.
                                try { GameCountsResolved?.Invoke(game); } catch { }
                            }
                        }
                        catch
                        {
                        }

                        // Visual swap-only-when-different: the background refresh must not flicker
                        // tiles when the fetched set matches what the cache already rendered.
                        bool changed = !MatchesDisplayed(set);
                        if (changed)
                        {
                            // Replace the on-disk tile cache with the freshest set.
                            AchievementTileCacheStore.Put(key!, set, strictMerge: true);
                            ApplySet(set, preShown: false);
                        }

                        // Fire-and-forget icon localization pass (writes straight to disk).
                        AchievementIconStore.LocalizeAndPersistAsync(game.Name ?? string.Empty, key, set, strictMerge: true);

                        if (!string.IsNullOrEmpty(key))
                        {
                            // The key is recorded only after a non-empty live set arrives. Failed
                            // or settled fetches do not suppress the next open's refresh.
                            _refreshedThisSession[key] = 0;
                        }

                        return;
                    }

                    // If the service already classified this as a settled state (no error, private profile,
                    // platform has no per-game tracking), don't burn the full backoff schedule -- apply it now.
                    bool permanentStatus = set.Status == GameAchievementStatus.None || set.Status == GameAchievementStatus.Private || set.Status == GameAchievementStatus.NotTracked;
                    if (permanentStatus)
                    {
                        // Skeletons are placeholders and not real rows, so preShown is forced to
                        // false when they are showing. ApplySet then replaces them with the status
                        // message. With cached tiles showing, preShown stays true and the real
                        // tiles are kept.
                        ApplySet(set, preShown: (Achievements.Count > 0 && Achievements[0].IsSkeleton) ? false : preShown);
                        return;
                    }

                    // Retrying Battle.net doesn't help, so stop after the first attempt.
                    if (string.Equals(game.Platform, "Battlenet", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                }

                // Provider fetches all failed. Last fallback: when no real tiles are showing, ask the
                // backend for the user's earned list.
                bool showingRealTiles = Achievements.Count > 0 && !Achievements[0].IsSkeleton;
                if (!showingRealTiles && !ct.IsCancellationRequested && ReferenceEquals(_currentGame, game))
                {
                    bool builtFromServer = false;
                    try
                    {
                        builtFromServer = await TryApplyServerAchievementsAsync(game, key, ct).ConfigureAwait(continueOnCapturedContext: true);
                    }
                    catch
                    {
                        builtFromServer = false;
                    }

                    if (builtFromServer)
                    {
                        return;
                    }
                }

                // Cached real tiles survive a total failure. Only placeholder skeletons are
                // replaced by the sign-in message.
                if (Achievements.Count > 0 && Achievements[0].IsSkeleton)
                {
                    Achievements.Clear();
                    HasAchievements = false;
                    CountText = string.Empty;
                    Percent = 0;
                    IsComplete = false;
                    // Skeletons still showing means nothing could be loaded for this account.
                    SetMessage(MessageKind.SignIn);
                    HasEmptyStateMessage = true;
                }

                return;
            }
        }

        /// <summary>
        /// Fallback for games whose live provider fetch produced nothing after every retry attempt. Asks the
        /// backend for the user's earned list and merges it with the set sitting in the tile cache.
        /// Signed-out users get nothing back and stay on the <see cref="MessageKind.SignIn"/> empty state.
        /// </summary>
        /// <returns><c>true</c> when the merged set contained at least one earned row and the tile strip was rebuilt;
        /// <c>false</c> when the caller should keep walking the existing empty-state cascade.</returns>
        private async Task<bool> TryApplyServerAchievementsAsync(GameData game, string key, CancellationToken ct)
        {
            if (game == null || string.IsNullOrWhiteSpace(game.Platform) || string.IsNullOrWhiteSpace(game.AppId))
            {
                return false;
            }

            // Fetch the backend's per-user earned rows first.
            List<(string Id, DateTime UnlockedUtc, string Name, string Description, string IconUrl)> unlocked = await FetchServerUnlockedAchievementsAsync(game.Platform, game.AppId, ct).ConfigureAwait(true);
            // An empty list covers being signed out, an HTTP failure, a parse failure and a user
            // with no earned rows. All of these leave the empty-state cascade to the caller.
            if (unlocked.Count == 0)
            {
                return false;
            }

            // This is checked again after the network await, because the user may have switched
            // games in the meantime.
            if (ct.IsCancellationRequested || !ReferenceEquals(_currentGame, game))
            {
                return false;
            }

            // Cached entries, when present, supply the full catalog including locked ones the server doesn't list.
            GameAchievementSet cachedSet = AchievementTileCacheStore.TryGet(key!);
            Dictionary<string, GameAchievementEntry> cachedById = new Dictionary<string, GameAchievementEntry>(StringComparer.Ordinal);
            if (cachedSet?.Entries != null)
            {
                foreach (GameAchievementEntry e in cachedSet.Entries)
                {
                    // Cached rows with no id or name are skipped, so they cannot key the merge or
                    // render as blank tiles.
                    if (e == null || string.IsNullOrWhiteSpace(e.Id) || string.IsNullOrWhiteSpace(e.Name))
                    {
                        continue;
                    }

                    cachedById[e.Id] = e;
                }
            }

            Dictionary<string, (DateTime Unlocked, string Name, string Description, string IconUrl)> unlockedById = new Dictionary<string, (DateTime, string, string, string)>(StringComparer.Ordinal);
            foreach ((string Id, DateTime UnlockedUtc, string Name, string Description, string IconUrl) row in unlocked)
            {
                if (!string.IsNullOrWhiteSpace(row.Id))
                {
                    // Duplicate server ids collapse with last-wins, so each achievement counts as
                    // earned once.
                    unlockedById[row.Id] = (row.UnlockedUtc, row.Name, row.Description, row.IconUrl);
                }
            }

            List<GameAchievementEntry> merged = new List<GameAchievementEntry>();
            int earnedCount = 0;
            foreach (GameAchievementEntry e in cachedById.Values)
            {
                bool isEarned = unlockedById.TryGetValue(e.Id, out (DateTime Unlocked, string Name, string Description, string IconUrl) info);
                if (isEarned)
                {
                    // earnedCount counts only ids that are present in both sets. Server ids that
                    // are missing from the cache are added in the loop below.
                    earnedCount++;
                }

                merged.Add(new GameAchievementEntry
                {
                    Id = e.Id,
                    Name = e.Name,
                    Description = e.Description,
                    EarnedIconUrl = e.EarnedIconUrl,
                    LockedIconUrl = e.LockedIconUrl,
                    IsEarned = isEarned,
                    UnlockedAt = isEarned ? info.Unlocked : (DateTime?)null,
                    IsHidden = e.IsHidden
                });
            }

            // Server-known earned ids that weren't in cachedById: synthesize an entry from the server's metadata
            // when present. When the name is empty we skip them rather than invent a placeholder the renderer
            // can't paint usefully.
            bool anyServerOnlyEntry = false;
            foreach (KeyValuePair<string, (DateTime Unlocked, string Name, string Description, string IconUrl)> kvp in unlockedById)
            {
                if (cachedById.ContainsKey(kvp.Key))
                {
                    continue;
                }

                string name = kvp.Value.Name;
                if (string.IsNullOrWhiteSpace(name))
                {
                    // A nameless server-only row is dropped and does not add to earnedCount.
                    continue;
                }

                earnedCount++;
                anyServerOnlyEntry = true;
                merged.Add(new GameAchievementEntry
                {
                    Id = kvp.Key,
                    Name = name,
                    Description = kvp.Value.Description ?? string.Empty,
                    EarnedIconUrl = kvp.Value.IconUrl ?? string.Empty,
                    LockedIconUrl = kvp.Value.IconUrl ?? string.Empty,
                    IsEarned = true,
                    UnlockedAt = kvp.Value.Unlocked,
                    IsHidden = false
                });
            }

            // A cache-only catalog with no earned matches returns false. This keeps a strip of all
            // locked tiles from replacing the sign-in message.
            if (earnedCount == 0)
            {
                return false;
            }

            Achievements.Clear();
            foreach (GameAchievementEntry e in DisplayOrder(merged))
            {
                Achievements.Add(new GameAchievementTileViewModel
                {
                    Id = e.Id,
                    Name = e.Name,
                    Description = e.Description,
                    EarnedIconUrl = e.EarnedIconUrl,
                    LockedIconUrl = e.LockedIconUrl,
                    IsEarned = e.IsEarned,
                    UnlockedAt = e.UnlockedAt,
                    IsHidden = e.IsHidden,
                    GameKey = key!,
                    IsRevealed = HiddenAchievementRevealStore.IsRevealed(key!, e.Id)
                });
            }

            HasAchievements = true;
            SetCountText(earnedCount, merged.Count);
            // With server-only entries the denominator isn't a real schema, so don't celebrate
            // with the "Complete" treatment.
            SetPercent(earnedCount, merged.Count, !anyServerOnlyEntry);
            SetMessage(MessageKind.None);
            HasEmptyStateMessage = false;
            ShowSteamPublicLink = false;
            return true;
        }

        private static async Task<List<(string Id, DateTime UnlockedUtc, string Name, string Description, string IconUrl)>> FetchServerUnlockedAchievementsAsync(
            string provider,
            string gameId,
            CancellationToken ct)
        {
            List<(string Id, DateTime UnlockedUtc, string Name, string Description, string IconUrl)> result = new List<(string Id, DateTime UnlockedUtc, string Name, string Description, string IconUrl)>();
            try
            {
                if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(gameId))
                {
                    return result;
                }

                ServerAuthBridge auth = App.Services?.GetService<ServerAuthBridge>() ?? new ServerAuthBridge();
                string token = auth.AccessToken;
                if (string.IsNullOrEmpty(token))
                {
                    return result;
                }

                string url = "https://app.example/api/achievements/mine?provider=" + Uri.EscapeDataString(provider.Trim().ToLowerInvariant())
                    + "&gameId=" + Uri.EscapeDataString(gameId.Trim());

                using (System.Net.Http.HttpRequestMessage req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url))
                {
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    // This does not resume on the UI context. The method touches no view state,
                    // and its caller resumes on the UI context itself.
                    using (System.Net.Http.HttpResponseMessage resp = await ServerAchievementsHttp.SendAsync(req, ct).ConfigureAwait(continueOnCapturedContext: false))
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            return result;
                        }

                        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
                        using (JsonDocument doc = JsonDocument.Parse(body))
                        {
                            if (!doc.RootElement.TryGetProperty("achievements", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
                            {
                                return result;
                            }

                            foreach (JsonElement row in arr.EnumerateArray())
                            {
                                string id = row.TryGetProperty("achievementId", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String
                                    ? (idEl.GetString() ?? "")
                                    : "";
                                if (string.IsNullOrWhiteSpace(id))
                                {
                                    continue;
                                }

                                // A row with a missing or unparsable timestamp falls back to the
                                // time it was read, so it sorts as the most recent unlock.
                                DateTime unlockedUtc = DateTime.UtcNow;
                                if (row.TryGetProperty("unlockedUtc", out JsonElement uEl) && uEl.ValueKind == JsonValueKind.String
                                    && DateTime.TryParse(uEl.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime parsed))
                                {
                                    // AdjustToUniversal already converts an offset to UTC.
                                    // SpecifyKind also marks a value with no offset as UTC instead
                                    // of Unspecified.
                                    unlockedUtc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                                }

                                string name = row.TryGetProperty("name", out JsonElement nameEl) && nameEl.ValueKind == JsonValueKind.String
                                    ? nameEl.GetString()
                                    : null;
                                string description = row.TryGetProperty("description", out JsonElement descEl) && descEl.ValueKind == JsonValueKind.String
                                    ? descEl.GetString()
                                    : null;
                                string iconUrl = row.TryGetProperty("iconUrl", out JsonElement iconEl) && iconEl.ValueKind == JsonValueKind.String
                                    ? iconEl.GetString()
                                    : null;

                                result.Add((id, unlockedUtc, name, description, iconUrl));
                            }
                        }
                    }
                }
            }
            catch
            {
                // Best effort: a network or parse failure returns whatever rows were read.
            }

            return result;
        }

        private void ShowSkeletons(GameData game)
        {
            Achievements.Clear();
            int total = game.TotalAchievements;
            // This shows between 1 and 60 placeholders. For example, a total of 0 gives 1 and a
            // total of 250 gives 60. The count text still uses the real total.
            int count = Math.Min(Math.Max(total, 1), 60);
            for (int i = 0; i < count; i++)
            {
                Achievements.Add(new GameAchievementTileViewModel { IsSkeleton = true });
            }

            SetCountText(game.UnlockedAchievements, total);
            SetPercent(game.UnlockedAchievements, total);
            SetMessage(MessageKind.None);
            HasEmptyStateMessage = false;
            ShowSteamPublicLink = false;
            HasAchievements = true;
        }

        private bool MatchesDisplayed(GameAchievementSet set)
        {
            if (set?.Entries == null)
            {
                return false;
            }

            if (Achievements.Count == 0 || Achievements.Count != set.Entries.Count)
            {
                return false;
            }

            // A skeleton strip never matches, so the first live set always replaces the
            // placeholders.
            if (Achievements[0].IsSkeleton)
            {
                return false;
            }

            // The fetched set is compared in display order, because the tiles were added in that
            // order.
            IReadOnlyList<GameAchievementEntry> displayOrder = DisplayOrder(set.Entries);

            for (int i = 0; i < displayOrder.Count; i++)
            {
                GameAchievementTileViewModel a = Achievements[i];
                GameAchievementEntry b = displayOrder[i];
                if (a == null || b == null)
                {
                    return false;
                }

                if (a.IsEarned != b.IsEarned)
                {
                    return false;
                }

                if (a.IsHidden != b.IsHidden)
                {
                    return false;
                }

                if (!string.Equals(a.Id, b.Id, StringComparison.Ordinal))
                {
                    return false;
                }

                if (RemoteIconChanged(a.EarnedIconUrl, b.EarnedIconUrl))
                {
                    return false;
                }

                if (RemoteIconChanged(a.LockedIconUrl, b.LockedIconUrl))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool RemoteIconChanged(string displayed, string fetched)
        {
            // A change is reported only when both sides are remote URLs. A local or empty path on
            // either side does not count as a change, so swapping a cached local icon for its
            // remote source does not force a redraw.
            if (string.IsNullOrEmpty(displayed) || !displayed.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.IsNullOrEmpty(fetched) || !fetched.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return !string.Equals(displayed, fetched, StringComparison.OrdinalIgnoreCase);
        }

        // Earned-first ordering, most recently unlocked first within earned; locked
        // keeps source order. Single place both the render and change-diff use it so they agree.
        private static IReadOnlyList<GameAchievementEntry> DisplayOrder(IReadOnlyList<GameAchievementEntry> entries)
        {
            if (entries == null || entries.Count == 0)
            {
                return Array.Empty<GameAchievementEntry>();
            }

            return entries
                .OrderBy(e => e != null && e.IsEarned ? 0 : 1)
                .ThenByDescending(e => e != null && e.IsEarned && e.UnlockedAt.HasValue ? e.UnlockedAt.Value : DateTime.MinValue)
                .ToList();
        }

        private void ApplySet(GameAchievementSet set, bool preShown)
        {
            // This keeps the displayed tiles in place. It also leaves the previous count and
            // message untouched.
            if (set.Entries.Count == 0 && preShown)
            {
                // Fetch came back empty while tiles are still displayed; leave them so the user
                // doesn't see a swap from real rows to an empty state during the background refresh.
                return;
            }

            Achievements.Clear();
            foreach (GameAchievementEntry entry in DisplayOrder(set.Entries))
            {
                Achievements.Add(new GameAchievementTileViewModel
                {
                    Id = entry.Id,
                    Name = entry.Name,
                    Description = entry.Description,
                    EarnedIconUrl = entry.EarnedIconUrl,
                    LockedIconUrl = entry.LockedIconUrl,
                    IsEarned = entry.IsEarned,
                    UnlockedAt = entry.UnlockedAt,
                    IsHidden = entry.IsHidden,
                    GameKey = _currentGameKey,
                    IsRevealed = HiddenAchievementRevealStore.IsRevealed(_currentGameKey, entry.Id)
                });
            }

            HasAchievements = Achievements.Count > 0;

            if (HasAchievements)
            {
                // When the set reports zero or no counts, the values are computed from the tiles.
                // An EarnedCount of 0 therefore still yields the counted earned tiles, and those
                // can only also be 0.
                int earned = set.EarnedCount > 0 ? set.EarnedCount : Achievements.Count(a => a.IsEarned);
                int total = set.TotalCount > 0 ? set.TotalCount : Achievements.Count;
                SetCountText(earned, total);
                SetPercent(earned, total);
                SetMessage(MessageKind.None);
                HasEmptyStateMessage = false;
                ShowSteamPublicLink = false;
                return;
            }

            bool isSteam = string.Equals(set.Platform, "Steam", StringComparison.OrdinalIgnoreCase);

            if (set.Status == GameAchievementStatus.Private)
            {
                SetMessage(isSteam
                    ? MessageKind.PrivateSteam
                    : IsPlayStation(set.Platform)
                        ? MessageKind.PrivatePlayStation
                        : MessageKind.PrivateOther);
                ShowSteamPublicLink = isSteam;
                HasEmptyStateMessage = true;
                return;
            }

            if (set.Status == GameAchievementStatus.NotTracked)
            {
                SetMessage(IsPlayStation(set.Platform)
                    ? MessageKind.NotTrackedPlayStation
                    : IsBattlenet(set.Platform)
                        ? MessageKind.NotTrackedBattlenet
                        : MessageKind.NotTrackedOther);
                ShowSteamPublicLink = false;
                HasEmptyStateMessage = true;
                return;
            }

            // None and Unavailable empty sets hide both the tiles and the message, so
            // IsStripVisible becomes false.
            SetMessage(MessageKind.None);
            ShowSteamPublicLink = false;
            HasEmptyStateMessage = false;
        }

        // Header reads the game's platform edition when it has one, else the platform's display name,
        // followed by TROPHIES for PlayStation or ACHIEVEMENTS otherwise.
        private static string BuildPlatformLabel(GameData game)
        {
            string platform = game?.Platform ?? string.Empty;
            string brand = ResolveHeaderBrand(game, platform).ToUpperInvariant();
            string tail = IsPlayStation(platform) ? Tr("TROPHIES") : Tr("ACHIEVEMENTS");
            return string.IsNullOrEmpty(brand) ? tail : brand + " " + tail;
        }

        private static string ResolveHeaderBrand(GameData game, string platform)
        {
            // PlayStation always uses the platform display name. The edition override applies to
            // other platforms only.
            if (game != null && !IsPlayStation(platform))
            {
                string edition = (game.EffectivePlatformEdition ?? string.Empty).Trim();
                if (edition.Length > 0)
                {
                    return edition;
                }
            }

            return PlatformDisplayNameConverter.ToDisplayName(platform);
        }

        private static bool IsPlayStation(string platform) => string.Equals(platform, "PSN", StringComparison.OrdinalIgnoreCase);

        private static bool IsBattlenet(string platform) => string.Equals(platform, "Battlenet", StringComparison.OrdinalIgnoreCase);

        private static string Tr(string key) => LocalizationManager.Tr(key);

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        #endregion
    }
}
