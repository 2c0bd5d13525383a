using DiscordRPC;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;

namespace EvmeRen.Services.Social
{
    /// <summary>
    /// One-way Discord Rich Presence for the desktop app: while a tracked game is running, the user's
    /// Discord status shows what they're playing ("Playing X"), for how long (an elapsed clock),
    /// plus a "Get EvmeRen" link and EvmeRen branding.
    ///
    /// The spotlight game id from <see cref="GameSessionCoordinator"/> is matched against each tracked
    /// game's internal id. Refreshes on every coordinator signal and on gating changes; an unchanged
    /// state is re-sent at most every <see cref="MinSameStateRefresh"/>.
    /// </summary>
    public sealed class DiscordRichPresenceService : IDisposable
    {
        /// <summary>Discord application that owns the presence assets.</summary>
        private const string DiscordClientId = "YOUR_DISCORD_APPLICATION_ID";
        /// <summary>Large image asset key uploaded to that application ("evmeren_logo").</summary>
        private const string LargeImageKey = "evmeren_logo";
        /// <summary>Small image asset key ("evmeren_badge").</summary>
        private const string SmallImageKey = "evmeren_badge";
        /// <summary>Target of the presence's download button.</summary>
        private const string GetEvmeRenUrl = "https://download.example";
        private static readonly TimeSpan MinSameStateRefresh = TimeSpan.FromSeconds(15);

        private readonly GameSessionCoordinator _coordinator;
        private Func<IEnumerable<GameData>>? _gamesProvider;
        private DiscordRpcClient? _client;
        private bool _started;
        private bool _lastIdle;
        private bool _presenceShown;
        private DateTime _currentStartUtc;
        private readonly object _lock = new();

        // Last applied state. Used to skip redundant SetPresence calls when the game is unchanged and
        // to keep the same elapsed-clock start across re-applies for the same game.
        private string _lastGameId = string.Empty;
        private System.DateTime _lastSetUtc = System.DateTime.MinValue;

        public DiscordRichPresenceService(GameSessionCoordinator coordinator)
        {
            ArgumentNullException.ThrowIfNull(coordinator);
            _coordinator = coordinator;
        }

        /// <summary>Supplies the current tracked-games snapshot used to resolve the running game's name.</summary>
        public void SetGamesProvider(Func<IEnumerable<GameData>> provider) => _gamesProvider = provider;

        /// <summary>
        /// Create the Discord IPC client, attach to the tracked-game session stream, and push the running
        /// game (if any). Client failures are non-fatal and swallowed. Idempotent.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                // Only the flag is set under the lock; a second Start returns here even if the
                // first failed to create the client.
                if (_started) return;
                _started = true;
            }
            try
            {
                _client = new DiscordRpcClient(DiscordClientId);
                _client.Initialize();
            }
            catch { }

            _coordinator.SessionStarted += OnSessionStarted;
            _coordinator.SessionEnded += OnSessionEnded;
            _coordinator.IdleStateChanged += OnIdleStateChanged;
            _coordinator.NowPlayingChanged += OnNowPlayingChanged;
            if (App.FeatureGate != null) App.FeatureGate.FeaturesChanged += OnGatingChanged;
            EvmeRen.Helpers.DiscordPreferences.Changed += OnGatingChanged;

            RefreshPresence(stateChanged: true);
        }

        private static bool IsEnabled()
        {
            // Remote operator kill-switch — distinct from DiscordPreferences.RichPresenceEnabled below,
            // which is the user's own local toggle for this same feature. Both must be on.
            var state = App.FeatureGate?.State;
            // With no feature-gate state the remote switch counts as on; the local preference must
            // still be on.
            bool remoteEnabled = state == null || (state.IsDiscordEnabled && state.IsDiscordRichPresenceEnabled);
            return remoteEnabled && EvmeRen.Helpers.DiscordPreferences.RichPresenceEnabled;
        }

        private void OnSessionStarted(GamePlaySession session) => RefreshPresence(stateChanged: true);

        private void OnSessionEnded(GamePlaySession session)
        {
            if (_coordinator.RunningCount > 0)
                RefreshPresence(stateChanged: true);
            else
                ClearPresence();
        }

        private void OnIdleStateChanged(string gameId, bool isIdle) => RefreshPresence(stateChanged: true);

        private void OnNowPlayingChanged() => RefreshPresence(stateChanged: false);

        private void OnGatingChanged() => RefreshPresence(stateChanged: true);

        private void RefreshPresence(bool stateChanged)
        {
            try
            {
                if (!IsEnabled())
                {
                    ClearPresence();
                    return;
                }

                // A client that failed to initialize leaves _client null, and the refresh is
                // silently skipped.
                if (_client is not DiscordRpcClient client) return;

                string gameId = _coordinator.SpotlightGameId ?? string.Empty;
                if (_coordinator.RunningCount <= 0 || string.IsNullOrEmpty(gameId))
                {
                    // No tracked-game session is running — no activity at all.
                    ClearPresence();
                    return;
                }

                bool idle = _coordinator.IsIdle(gameId);
                bool gameChanged = !string.Equals(gameId, _lastGameId, StringComparison.OrdinalIgnoreCase);
                bool idleChanged = idle != _lastIdle;

                // Skip the write if nothing changed and the last one is recent enough.
                if (!stateChanged && !gameChanged && !idleChanged && _presenceShown
                    && DateTime.UtcNow - _lastSetUtc < MinSameStateRefresh)
                    return;

                // Preserve the elapsed-clock start across re-applies of the same game; for a new game it
                // is backed off by the game's total play time.
                if (gameChanged || _currentStartUtc == default)
                {
                    long totalSeconds = _coordinator.GetTotalSeconds(gameId);
                    _currentStartUtc = DateTime.UtcNow.AddSeconds(-Math.Max(0L, totalSeconds));
                }

                GameData? game = ResolveGame(gameId);
                // An empty but non-null trimmed name does not fall back to the summary; it becomes
                // "a game" below.
                string name = game?.Name?.Trim() ?? DeriveNameFromSummary();
                if (string.IsNullOrEmpty(name)) name = "a game";

                string platform = game?.Platform?.Trim() ?? string.Empty;

                // "Completing" is shown for a resolved game not yet marked complete; an unresolved
                // game always reads "Playing".
                string details = (game != null && !game.IsCompleted ? "Completing " : "Playing ") + name;
                string state = idle ? "Idle" : string.IsNullOrEmpty(platform) ? string.Empty : "on " + platform;

                var presence = new RichPresence
                {
                    Details = Trim(details, 128),
                    State = string.IsNullOrEmpty(state) ? null : Trim(state, 128),
                    Type = DiscordRPC.ActivityType.Playing,
                    Timestamps = new Timestamps(_currentStartUtc.ToUniversalTime()),
                    Assets = new Assets
                    {
                        LargeImageKey = LargeImageKey,
                        LargeImageText = Trim(name, 128),
                        SmallImageKey = SmallImageKey,
                        SmallImageText = "EvmeRen"
                    },
                    Buttons = new[] { new Button { Label = "Get EvmeRen", Url = GetEvmeRenUrl } }
                };
                client.SetPresence(presence);

                _lastGameId = gameId;
                _lastIdle = idle;
                _presenceShown = true;
                _lastSetUtc = DateTime.UtcNow;
            }
            catch
            {
                // Presence must never crash the desktop app.
            }
        }

        private void ClearPresence()
        {
            try
            {
                try
                {
                    // ClearPresence is sent only when a presence was shown, but local state is
                    // always reset so the next refresh rebuilds the clock.
                    if (_presenceShown && _client != null) _client.ClearPresence();
                }
                catch { }
            }
            finally
            {
                _presenceShown = false;
                _lastGameId = string.Empty;
                _lastIdle = false;
                _currentStartUtc = default;
            }
        }

        private GameData? ResolveGame(string gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return null;
            var provider = _gamesProvider;
            if (provider == null) return null;

            IEnumerable<GameData>? games;
            try { games = provider(); }
            catch { return null; }
            if (games == null) return null;

            foreach (var game in games)
            {
                if (game == null) continue;
                if (string.Equals(InternalIdHelper.ComputeInternalId(game), gameId, StringComparison.OrdinalIgnoreCase))
                    return game;
            }
            return null;
        }

        // The spotlight summary starts with the game name, optionally followed by "  +…".
        private string DeriveNameFromSummary()
        {
            string summary = _coordinator.SpotlightSummary ?? string.Empty;
            int plus = summary.IndexOf("  +", StringComparison.Ordinal);
            // plus > 0 ignores a marker at the start, so a summary starting with "  +" is used
            // whole.
            return (plus > 0 ? summary.Substring(0, plus) : summary).Trim();
        }

        /// <summary>
        /// Cuts to max characters, splitting a surrogate pair if one falls on the boundary.
        /// </summary>
        private static string Trim(string value, int max) =>
            string.IsNullOrEmpty(value) ? value : value.Length <= max ? value : value.Substring(0, max);

        public void Dispose()
        {
            try
            {
                _coordinator.SessionStarted -= OnSessionStarted;
                _coordinator.SessionEnded -= OnSessionEnded;
                _coordinator.IdleStateChanged -= OnIdleStateChanged;
                _coordinator.NowPlayingChanged -= OnNowPlayingChanged;
            }
            catch { }
            try { if (App.FeatureGate != null) App.FeatureGate.FeaturesChanged -= OnGatingChanged; } catch { }
            try { EvmeRen.Helpers.DiscordPreferences.Changed -= OnGatingChanged; } catch { }

            try { _client?.ClearPresence(); } catch { }
            try { _client?.Dispose(); } catch { }
            _client = null;
            _presenceShown = false;
        }
    }
}
