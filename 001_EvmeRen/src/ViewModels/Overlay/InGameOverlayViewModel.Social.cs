/*
 * Drives the overlay's social block: the Discord feed and mentions from the message cache, the
 * Discord link status, a rich-presence status line, posting a reply, sharing a completed game, and
 * the spotlight game's cover image. InitSocial resolves the clients, calls InitBroadcast, wires
 * the commands and the cache and preference events, then builds the feed. It starts the link check
 * and the cache seed without awaiting them. Results from asynchronous work are applied through
 * OnUi.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;
using EvmeRen.Services.Server;
using EvmeRen.Services.Social;

namespace EvmeRen.ViewModels.Overlay
{
    public sealed partial class InGameOverlayViewModel
    {
        /// <summary>
        /// Frozen brushes for the challenge difficulty tiers, created once and shared by every
        /// challenge row.
        /// </summary>
        private static readonly System.Windows.Media.Brush EasyBrush = Frozen("#4CAF50");
        private static readonly System.Windows.Media.Brush MediumBrush = Frozen("#F4B740");
        private static readonly System.Windows.Media.Brush HardBrush = Frozen("#E0556B");
        public ObservableCollection<DiscordMessageDto> DiscordFeed { get; } = new ObservableCollection<DiscordMessageDto>();
        public ObservableCollection<DiscordMessageDto> DiscordMentions { get; } = new ObservableCollection<DiscordMessageDto>();

        private bool _mentionsEmpty = true;
        public bool MentionsEmpty
        {
            get => _mentionsEmpty;
            private set { _mentionsEmpty = value; Raise(); }
        }

        private bool _discordLinked;
        public bool DiscordLinked
        {
            get => _discordLinked;
            // Also raises DiscordUnlinked, which is derived from the same field, and CanSend.
            private set { _discordLinked = value; Raise(); Raise(nameof(DiscordUnlinked)); Raise(nameof(CanSend)); }
        }
        public bool DiscordUnlinked => !_discordLinked;

        /// <summary>
        /// Shown until RefreshLinkStatusAsync finishes; if that method returns early, this text
        /// stays.
        /// </summary>
        private string _discordLinkStatusText = LocalizationManager.Tr("Checking Discord…");
        public string DiscordLinkStatusText
        {
            get => _discordLinkStatusText;
            private set { _discordLinkStatusText = value; Raise(); }
        }

        private string _discordAvatarUrl = string.Empty;
        public string DiscordAvatarUrl
        {
            get => _discordAvatarUrl;
            private set { _discordAvatarUrl = value; Raise(); }
        }

        private string _richPresenceStatusText = LocalizationManager.Tr("Rich Presence: Off");
        public string RichPresenceStatusText
        {
            get => _richPresenceStatusText;
            private set { _richPresenceStatusText = value; Raise(); }
        }

        private string _replyText = string.Empty;
        public string ReplyText
        {
            get => _replyText;
            set { _replyText = value; Raise(); }
        }

        private string _socialStatusText = string.Empty;
        public string SocialStatusText
        {
            get => _socialStatusText;
            private set { _socialStatusText = value; Raise(); }
        }

        private bool _feedEmpty = true;
        public bool FeedEmpty
        {
            get => _feedEmpty;
            private set { _feedEmpty = value; Raise(); }
        }

        /// <summary>
        /// Do-nothing placeholders so the properties are never null; InitSocial replaces all three.
        /// </summary>
        public ICommand SendReplyCommand { get; private set; } = new RelayCommand(() => { });
        public ICommand ShareToBraggingCommand { get; private set; } = new RelayCommand(() => { });
        public ICommand LinkDiscordCommand { get; private set; } = new RelayCommand(() => { });

        private void InitSocial()
        {
            _msgCache = App.Services?.GetService<DiscordMessageCache>();
            _linkClient = App.Services?.GetService<PlatformLinkClient>();
            _completedClient = App.Services?.GetService<CompletedGamesClient>();
            // Creates the broadcast client and cooldown timer before the send command that relies
            // on them is wired.
            InitBroadcast();

            SendReplyCommand = new RelayCommand(() => { _ = SendReplyAsync(); });
            ShareToBraggingCommand = new RelayCommand(() => ShareToBragging());
            LinkDiscordCommand = new RelayCommand(() => { _ = StartDiscordLinkAsync(); });

            if (_msgCache != null) _msgCache.Changed += OnDiscordMessagesChanged;
            DiscordPreferences.Changed += OnDiscordPrefsChanged;

            RebuildFeed();
            RefreshRichPresenceStatus();
            // Not awaited; the link status text keeps its initial "checking" value until this
            // completes.
            _ = RefreshLinkStatusAsync();

            // Not awaited; when the cache raises Changed, OnDiscordMessagesChanged rebuilds the
            // feed on the UI thread.
            _ = _msgCache?.SeedAsync();

            System.ComponentModel.PropertyChangedEventManager.AddHandler(
                LocalizationManager.Instance,
                OnSocialLanguageChanged,
                nameof(LocalizationManager.CurrentLanguage));
        }

        private void OnSocialLanguageChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RefreshRichPresenceStatus();
        }

        private void DisposeSocial()
        {
            try { if (_msgCache != null) _msgCache.Changed -= OnDiscordMessagesChanged; } catch { }
            try { DiscordPreferences.Changed -= OnDiscordPrefsChanged; } catch { }
            DisposeBroadcast();
        }

        private void OnDiscordMessagesChanged() => OnUi(RebuildFeed);
        private void OnDiscordPrefsChanged() => OnUi(RefreshRichPresenceStatus);

        private void RebuildFeed()
        {
            try
            {
                // Both lists are rebuilt in the cache's order, and a message marked as a mention
                // appears in both.
                DiscordFeed.Clear();
                DiscordMentions.Clear();
                if (_msgCache != null)
                {
                    foreach (var m in _msgCache.Messages)
                    {
                        DiscordFeed.Add(m);
                        if (m.IsMention) DiscordMentions.Add(m);
                    }
                }
                FeedEmpty = DiscordFeed.Count == 0;
                MentionsEmpty = DiscordMentions.Count == 0;
            }
            catch { }
        }

        private void RefreshRichPresenceStatus()
        {
            // Missing feature-gate state counts as enabled. Rich presence is on only when the
            // server allows both Discord and rich presence and the user preference is on.
            bool serverRp = (App.FeatureGate?.State?.IsDiscordEnabled ?? true)
                && (App.FeatureGate?.State?.IsDiscordRichPresenceEnabled ?? true);
            bool rp = serverRp && DiscordPreferences.RichPresenceEnabled;
            // For example, with everything enabled and a game running the line names the game;
            // enabled with no game gives "On"; anything disabled gives "Off".
            RichPresenceStatusText = (rp && IsAnyGameRunning && !string.IsNullOrEmpty(GameTitle))
                ? string.Format(LocalizationManager.Tr("Rich Presence: Broadcasting {0}"), GameTitle)
                : rp ? LocalizationManager.Tr("Rich Presence: On") : LocalizationManager.Tr("Rich Presence: Off");
        }

        private async Task RefreshLinkStatusAsync()
        {
            try
            {
                if (_linkClient == null) return;
                var result = await _linkClient.TryListAsync();
                if (!result.Ok) return;

                PlatformLinkClient.Connection discord = null;
                // Only a connection that is both "discord" and "active" counts, and the first
                // match wins, so an inactive connection reads as not linked.
                foreach (var c in result.Connections)
                    if (string.Equals(c.Provider, "discord", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(c.Status, "active", StringComparison.OrdinalIgnoreCase))
                    { discord = c; break; }

                OnUi(() =>
                {
                    if (discord != null)
                    {
                        DiscordLinked = true;
                        DiscordAvatarUrl = discord.ProviderAvatarUrl ?? string.Empty;
                        DiscordLinkStatusText = string.IsNullOrWhiteSpace(discord.ProviderUsername)
                            ? LocalizationManager.Tr("Discord linked")
                            : "Linked as " + discord.ProviderUsername;
                    }
                    else
                    {
                        DiscordLinked = false;
                        DiscordAvatarUrl = string.Empty;
                        DiscordLinkStatusText = LocalizationManager.Tr("Discord not linked");
                    }
                });
            }
            catch { }
        }

        private async Task SendReplyAsync()
        {
            // Whitespace-only text counts as empty, and nothing is sent or shown.
            string text = (ReplyText ?? string.Empty).Trim();
            if (text.Length == 0) return;
            if (_broadcastClient == null) { SocialStatusText = LocalizationManager.Tr("Posting unavailable."); return; }
            // The local cooldown blocks a send before any network call is made.
            if (_cooldownRemaining > 0) { SocialStatusText = string.Format(LocalizationManager.Tr("Send in {0}s"), _cooldownRemaining); return; }

            string channel = string.IsNullOrEmpty(SelectedChannelKey) ? "bragging" : SelectedChannelKey;
            string game = GameTitle;

            // The input is cleared before the post; only the signed_out and unknown-failure
            // branches put the text back so the user can retry.
            SocialStatusText = LocalizationManager.Tr("Posting…");
            ReplyText = string.Empty;

            // A null cover (no file, too large, or unreadable) still lets the post go ahead.
            string cover = await GetCurrentCoverBase64Async();

            var r = await _broadcastClient.BroadcastAsync(channel, text, game, cover);

            // The result is applied through OnUi because StartCooldown starts a dispatcher timer
            // and raises bound properties.
            OnUi(() =>
            {
                if (r.Posted)
                {
                    SocialStatusText = string.Format(LocalizationManager.Tr("Posted to {0}."), ChannelLabel(channel));
                    // A successful post starts a fixed 30-second local cooldown.
                    StartCooldown(30); 
                    return;
                }
                switch (r.Reason)
                {
                    case "cooldown":
                        SocialStatusText = string.Format(LocalizationManager.Tr("Wait {0}s before posting again."), r.RetryAfterSeconds);
                        // Uses the server's retry seconds when positive, otherwise 30. For
                        // example, RetryAfterSeconds 12 gives a 12-second countdown.
                        StartCooldown(r.RetryAfterSeconds > 0 ? r.RetryAfterSeconds : 30);
                        break;
                    case "pro_required":
                        SocialStatusText = LocalizationManager.Tr("That channel needs EvmeRen Pro.");
                        break;
                    case "too_long":
                        SocialStatusText = LocalizationManager.Tr("Message too long.");
                        break;
                    case "blocked":
                        SocialStatusText = LocalizationManager.Tr("That message can't be posted.");
                        break;
                    case "no_channel":
                        SocialStatusText = LocalizationManager.Tr("That channel isn't set up yet.");
                        break;
                    case "discord_not_linked":
                        SocialStatusText = LocalizationManager.Tr("Link Discord to post.");
                        break;
                    case "empty":
                        SocialStatusText = LocalizationManager.Tr("Type a message first.");
                        break;
                    case "signed_out":
                        SocialStatusText = LocalizationManager.Tr("Sign in to your EvmeRen account first.");
                        ReplyText = text; 
                        break;
                    default:
                        SocialStatusText = LocalizationManager.Tr("Couldn't post — try again shortly.");
                        ReplyText = text; 
                        break;
                }
            });
        }

        /// <summary>
        /// Sharing needs a completed PC library game and the completed-games client. Each failed
        /// check sets its own status message and returns.
        /// </summary>
        private void ShareToBragging()
        {
            try
            {
                var g = CurrentGame;
                if (g == null)
                {
                    SocialStatusText = LocalizationManager.Tr("Sharing is available for PC library games."); return;
                }
                if (!g.IsCompleted)
                {
                    SocialStatusText = LocalizationManager.Tr("Mark the game complete first to share it."); return;
                }
                if (_completedClient == null)
                {
                    SocialStatusText = LocalizationManager.Tr("Sharing unavailable."); return;
                }

                var dto = LibraryGameToCompletedMapper.FromGameData(g);
                _completedClient.PushOne(dto);
                // The success message is set as soon as PushOne returns without throwing; any
                // exception shows the failure text instead.
                SocialStatusText = LocalizationManager.Tr("Shared to #bragging-rights.");
            }
            catch { SocialStatusText = LocalizationManager.Tr("Couldn't share right now."); }
        }

        private async Task StartDiscordLinkAsync()
        {
            try
            {
                // A missing link client is reported as signed out.
                if (_linkClient == null) { SocialStatusText = LocalizationManager.Tr("Sign in to your EvmeRen account first."); return; }
                SocialStatusText = LocalizationManager.Tr("Opening Discord sign-in…");
                string url = await _linkClient.StartDiscordLinkAsync();
                if (string.IsNullOrEmpty(url)) { OnUi(() => SocialStatusText = LocalizationManager.Tr("Couldn't start Discord authorization.")); return; }
                // Only absolute http or https URLs are opened; any other value is reported as an
                // authorization failure.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var authUri)
                    || (authUri.Scheme != Uri.UriSchemeHttps && authUri.Scheme != Uri.UriSchemeHttp))
                {
                    OnUi(() => SocialStatusText = LocalizationManager.Tr("Couldn't start Discord authorization.")); return;
                }

                OnUi(() =>
                {
                    try
                    {
                        // With UseShellExecute the URL is handed to the system's default browser.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
                        SocialStatusText = LocalizationManager.Tr("Finish in your browser, then reopen the overlay.");
                    }
                    catch { SocialStatusText = LocalizationManager.Tr("Couldn't open the browser."); }
                });
            }
            catch { OnUi(() => SocialStatusText = LocalizationManager.Tr("Couldn't start Discord authorization.")); }
        }

        private BitmapImage _gameCoverImage;
        public BitmapImage GameCoverImage
        {
            get => _gameCoverImage;
            // Also raises HasGameCoverImage, which depends on this field.
            private set { _gameCoverImage = value; Raise(); Raise(nameof(HasGameCoverImage)); }
        }
        public bool HasGameCoverImage => _gameCoverImage != null;

        private void RefreshSpotlightArtAndMeta()
        {
            // Retro games and an empty spotlight clear the image at once, without a background
            // load.
            if (IsRetro || CurrentGame is not { } game)
            {
                GameCoverImage = null;
            }
            else
            {
                // The spotlight id is captured before the thread-pool work and compared again on
                // the UI thread. A cover resolved for a game that has left the spotlight is
                // therefore dropped.
                string token = _spotlightGameId;
                _ = Task.Run(() =>
                {
                    var cover = ResolvePcCoverImage(game);
                    OnUi(() =>
                    {

                        if (!string.Equals(_spotlightGameId, token, System.StringComparison.OrdinalIgnoreCase))
                            return;
                        GameCoverImage = cover;
                    });
                });
            }
        }

        private static BitmapImage ResolvePcCoverImage(Models.GameData game)
        {
            // Tries the custom cover, cover, row thumbnail and landscape image in that order and
            // takes the first that resolves; only the landscape image decodes at 600 wide.
            return ResolveAnyImage(game.CustomCoverImagePath, decodeWidth: 400)
                ?? ResolveAnyImage(game.CoverImagePath, decodeWidth: 400)
                ?? ResolveAnyImage(game.RowThumbnailPath, decodeWidth: 400)
                ?? ResolveAnyImage(game.LandscapeImagePath, decodeWidth: 600);
        }

        private static BitmapImage ResolveAnyImage(string pathOrUri, int decodeWidth)
        {
            if (string.IsNullOrWhiteSpace(pathOrUri)) return null;
            string val = pathOrUri.Trim();
            // Values starting with pack, http or https are loaded as URIs. Everything else is
            // treated as a file path, and relative paths are resolved against the application base
            // directory.
            if (val.StartsWith("pack://", System.StringComparison.OrdinalIgnoreCase)
                || val.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase)
                || val.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
                return GatedBitmap.FromUri(val, decodeWidth: decodeWidth);
            string full = System.IO.Path.IsPathRooted(val)
                ? val
                : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, val);
            return GatedBitmap.FromFile(full, decodeWidth: decodeWidth);
        }
    }
}
