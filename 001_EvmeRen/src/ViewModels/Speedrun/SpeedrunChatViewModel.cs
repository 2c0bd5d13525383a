/*
 * A WPF view model for one stream chat panel, fixed to YouTube or Twitch when it is constructed.
 * InitializeAsync loads the token store and refreshes the provider's token. If a usable token
 * exists, it creates a chat client, subscribes to its four events and starts it; otherwise it
 * shows a placeholder with a connect button. Client events are queued onto the UI dispatcher,
 * checked against _disposed, and then either change the status or append messages. Messages go
 * both into the bound Messages collection and into a locked backlog, each capped at MaxMessages,
 * which SnapshotRecent copies out. ConnectCommand runs the provider's sign-in and then re-runs
 * InitializeAsync; Dispose detaches and disposes the current client.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.ViewModels.Speedrun
{
    /// <summary>
    /// Панель чата стрима (Twitch/YouTube): принимает сообщения через клиенты
    /// <see cref="TwitchChatClient"/> / <see cref="YouTubeChatClient"/>, показывает их в списке
    /// и отправляет введённый текст. Если клиент не возвращает собственные отправки
    /// (<see cref="ISpeedrunChatClient.EchoesOwnMessages"/> = false), сообщение сразу
    /// добавляется локально.
    ///
    /// Подключение: кнопка «Connect» (<see cref="ConnectCommand"/>) → авторизация
    /// (<see cref="TwitchStreamAuth"/> / <see cref="YouTubeStreamAuth"/>) →
    /// <see cref="InitializeAsync"/> поднимает клиент по токенам из <see cref="SpeedrunStreamStore"/>.
    /// </summary>
    public sealed class SpeedrunChatViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly SpeedrunStreamStore _streamStore;
        private readonly TwitchStreamAuth _twitchAuth;
        private readonly YouTubeStreamAuth _youtubeAuth;

        // Бэклог последних сообщений в памяти для <see cref="SnapshotRecent"/>;
        // лимит тот же, что у списка в UI (см. TrimMessages).
        private const int MaxMessages = 200;
        /// <summary>
        /// Guards _recent, so SnapshotRecent can copy the backlog while additions run on the
        /// dispatcher; Messages itself is not locked.
        /// </summary>
        private readonly object _recentLock = new object();
        private readonly List<SpeedrunChatMessage> _recent = new List<SpeedrunChatMessage>();

        /// <summary>
        /// The client currently subscribed to; AttachClient always detaches the previous one first,
        /// so at most one client feeds this view model.
        /// </summary>
        private ISpeedrunChatClient? _client;
        private bool _disposed;
        /// <summary>
        /// True while ConnectAsync runs the sign-in flow; it disables ConnectCommand and stops a
        /// disconnect report from overwriting the status with Disconnected.
        /// </summary>
        private bool _connecting;
        private bool _isConnected;
        private bool _showConnectButton;
        private bool _ensureStarted;
        /// <summary>
        /// Captured at construction; when there is no Application, the constructing thread's
        /// dispatcher is used instead.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _ui =
            Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
        private StreamProvider _provider = StreamProvider.None;
        private string _selfName = string.Empty;
        private string _inputText = string.Empty;

        /// <summary>
        /// Selects which localized string StatusText returns; the initial value is Connecting.
        /// </summary>
        private enum ChatConnectionStatus
        {
            Connecting = 0,
            NeedConnect,
            NeedReconnect,
            WaitingBroadcast,
            Disconnected,
        }
        private ChatConnectionStatus _statusState = ChatConnectionStatus.Connecting;

        public ObservableCollection<SpeedrunChatMessage> Messages { get; } =
            new ObservableCollection<SpeedrunChatMessage>();

        public SpeedrunChatViewModel(StreamProvider provider)
        {
            // Any provider other than YouTube, including None, is treated as Twitch.
            _provider = provider == StreamProvider.YouTube ? StreamProvider.YouTube : StreamProvider.Twitch;
            // Services are taken with the null-forgiving operator, yet InitializeAsync and
            // ConnectAsync still check _streamStore for null.
            _streamStore = App.Services.GetService<SpeedrunStreamStore>()!;
            _twitchAuth = App.Services.GetService<TwitchStreamAuth>()!;
            _youtubeAuth = App.Services.GetService<YouTubeStreamAuth>()!;
            // Send is enabled only when connected with non-blank input; the IsConnected and
            // InputText setters call InvalidateRequerySuggested so WPF re-evaluates this.
            SendCommand = new RelayCommand(_ => Send(),
                _ => IsConnected && !string.IsNullOrWhiteSpace(InputText));
            ConnectCommand = new AsyncRelayCommand(_ => ConnectAsync(), _ => !_connecting);
            // An empty property name means all properties changed, so StatusText and ConnectLabel
            // are re-read in the new language.
            LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
        }

        /// <summary>Ключ бренда провайдера — «twitch»/«youtube».</summary>
        public string ProviderBrand => _provider == StreamProvider.YouTube ? "youtube" : "twitch";

        public string ProviderName => _provider == StreamProvider.YouTube ? "YouTube" : "Twitch";

        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                if (_isConnected == value) return;
                _isConnected = value;
                OnPropertyChanged(nameof(IsConnected));
                // ShowPlaceholder is derived from _isConnected, so it must be raised together with
                // IsConnected.
                OnPropertyChanged(nameof(ShowPlaceholder));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool ShowPlaceholder => !_isConnected;

        /// <summary>Строка статуса подключения чата.</summary>
        public string StatusText
        {
            get
            {
                // The default arm covers Connecting, the initial state.
                return _statusState switch
                {
                    ChatConnectionStatus.NeedConnect => NeedConnectText(),
                    ChatConnectionStatus.NeedReconnect => NeedReconnectText(),
                    ChatConnectionStatus.WaitingBroadcast => Tr("Speedrun_Chat_WaitingBroadcast"),
                    ChatConnectionStatus.Disconnected => Tr("Speedrun_Chat_Disconnected"),
                    _ => Tr("Speedrun_Chat_Connecting"),
                };
            }
        }

        private void SetStatusState(ChatConnectionStatus state)
        {
            _statusState = state;
            OnPropertyChanged(nameof(StatusText));
        }

        /// <summary>Показывать ли кнопку подключения.</summary>
        public bool ShowConnectButton
        {
            get => _showConnectButton;
            private set
            {
                if (_showConnectButton == value) return;
                _showConnectButton = value;
                OnPropertyChanged(nameof(ShowConnectButton));
            }
        }

        /// <summary>Текст кнопки подключения для текущего провайдера.</summary>
        public string ConnectLabel => ConnectLabelFor(_provider);

        public string InputText
        {
            get => _inputText;
            set
            {
                if (_inputText == value) return;
                _inputText = value;
                OnPropertyChanged(nameof(InputText));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public ICommand SendCommand { get; }

        public ICommand ConnectCommand { get; }

        /// <summary>
        /// Однократно за время жизни вью-модели запускает <see cref="InitializeAsync"/>.
        /// Дальнейшие подключения выполняются по <see cref="ConnectCommand"/>.
        /// </summary>
        public async Task EnsureInitializedAsync()
        {
            // The flag is set before the await, so a second call made while the first is still
            // running returns at once instead of starting a second client.
            if (_ensureStarted) return;
            _ensureStarted = true;
            await InitializeAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Проверяет хранилище токенов и при их наличии подключается к чату. При
        /// отсутствии токенов — кнопка Connect и плейсхолдер.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (_streamStore == null) { SetPlaceholder(ChatConnectionStatus.NeedConnect); return; }
            // A failure to load the store is ignored; the token checks below then decide between a
            // client and the placeholder.
            try { await _streamStore.EnsureLoadedAsync().ConfigureAwait(true); } catch { }

            if (_provider == StreamProvider.YouTube)
            {
                // A failed refresh is ignored, and whatever token is stored is still tried.
                try { if (_youtubeAuth != null) await _youtubeAuth.RefreshIfNeededAsync().ConfigureAwait(true); } catch { }
                var cfg = _streamStore.Current;
                if (string.IsNullOrEmpty(cfg?.YouTubeAccessToken)) { SetPlaceholder(ChatConnectionStatus.NeedConnect); return; }
                ShowConnectButton = false;
                // This name appears in the "connected to" system line; an empty channel title
                // falls back to "YouTube".
                _selfName = string.IsNullOrWhiteSpace(cfg.YouTubeChannelTitle) ? "YouTube" : cfg.YouTubeChannelTitle!;
                SetStatusState(ChatConnectionStatus.Connecting);
                // Dispose may have run during the awaits above, and a client started after that
                // would never be detached.
                if (_disposed) return;
                var yt = new YouTubeChatClient();
                // Handlers are attached before Start, so events raised while the client starts are
                // not missed.
                AttachClient(yt);
                yt.Start(cfg.YouTubeAccessToken!);
                return;
            }

            try { if (_twitchAuth != null) await _twitchAuth.RefreshIfNeededAsync().ConfigureAwait(true); } catch { }
            var tcfg = _streamStore.Current;
            // Twitch needs both the access token and the login; if either is missing, the connect
            // placeholder is shown.
            if (string.IsNullOrEmpty(tcfg?.TwitchAccessToken) || string.IsNullOrEmpty(tcfg?.TwitchLogin))
            {
                SetPlaceholder(ChatConnectionStatus.NeedConnect); return;
            }
            ShowConnectButton = false;
            _selfName = tcfg!.TwitchLogin!;
            SetStatusState(ChatConnectionStatus.Connecting);
            if (_disposed) return;
            var tw = new TwitchChatClient();
            AttachClient(tw);
            tw.Start(tcfg.TwitchAccessToken!, tcfg.TwitchLogin!, null);
        }

        private static string ConnectLabelFor(StreamProvider p)
            => p == StreamProvider.YouTube ? Tr("Speedrun_Chat_ConnectYouTube") : Tr("Speedrun_Chat_Connect");

        private string NeedConnectText()
            => _provider == StreamProvider.YouTube
                ? Tr("Speedrun_Chat_NeedConnectYouTube")
                : Tr("Speedrun_Chat_NeedConnect");

        private string NeedReconnectText()
            => _provider == StreamProvider.YouTube
                ? Tr("Speedrun_Chat_NeedReconnectYouTube")
                : Tr("Speedrun_Chat_NeedReconnect");

        /// <summary>
        /// Reconnecting through InitializeAsync reaches this method again, and the old client is
        /// disposed here before the new one is stored.
        /// </summary>
        private void AttachClient(ISpeedrunChatClient client)
        {
            DetachClient();
            _client = client;
            client.MessageReceived += OnMessageReceived;
            client.ConnectionChanged += OnConnectionChanged;
            client.AuthenticationFailed += OnAuthFailed;
            client.WaitingForBroadcast += OnWaitingForBroadcast;
        }

        private void DetachClient()
        {
            // _client is cleared before disposal, so Send, which checks for null, stops using the
            // old client. Each step has its own try, so one failure cannot skip Dispose.
            var c = _client;
            if (c == null) return;
            _client = null;
            try { c.MessageReceived -= OnMessageReceived; } catch { }
            try { c.ConnectionChanged -= OnConnectionChanged; } catch { }
            try { c.AuthenticationFailed -= OnAuthFailed; } catch { }
            try { c.WaitingForBroadcast -= OnWaitingForBroadcast; } catch { }
            try { c.Dispose(); } catch { }
        }

        /// <summary>
        /// Hides the chat, chooses the status text and, by default, offers the connect button
        /// again.
        /// </summary>
        private void SetPlaceholder(ChatConnectionStatus state, bool showConnect = true)
        {
            IsConnected = false;
            ShowConnectButton = showConnect;
            SetStatusState(state);
        }

        /// <summary>
        /// On connect, adds a system line naming _selfName; the status text is left as it is,
        /// because the placeholder is hidden. On disconnect, shows Disconnected unless ConnectAsync
        /// is in progress.
        /// </summary>
        private void OnConnectionChanged(bool connected) => _ui.BeginInvoke(() =>
        {
            if (_disposed) return;
            IsConnected = connected;
            if (connected) AddSystem(string.Format(Tr("Speedrun_Chat_ConnectedTo"), _selfName));
            else if (!_connecting) SetStatusState(ChatConnectionStatus.Disconnected);
        });

        /// <summary>
        /// A rejected token brings back the connect button with the reconnect wording.
        /// </summary>
        private void OnAuthFailed() => _ui.BeginInvoke(() =>
        {
            if (_disposed) return;
            SetPlaceholder(ChatConnectionStatus.NeedReconnect);
        });

        /// <summary>
        /// Трансляции пока нет — показываем статус ожидания без кнопки подключения.
        /// </summary>
        private void OnWaitingForBroadcast() => _ui.BeginInvoke(() =>
        {
            if (_disposed) return;
            SetPlaceholder(ChatConnectionStatus.WaitingBroadcast, showConnect: false);
        });

        /// <summary>
        /// Runs on the dispatcher because Messages is bound to the UI.
        /// </summary>
        private void OnMessageReceived(string author, string color, string text) => _ui.BeginInvoke(() =>
        {
            if (_disposed) return;
            AddMessage(author, color, text);
        });

        private void AddMessage(string author, string color, string text)
        {
            var msg = new SpeedrunChatMessage { Author = author, AuthorColorHex = ColorFor(author, color), Text = text };
            Messages.Add(msg);
            // The oldest entries are removed first: adding the 201st message drops index 0, so the
            // backlog keeps the latest 200.
            lock (_recentLock) { _recent.Add(msg); while (_recent.Count > MaxMessages) _recent.RemoveAt(0); }
            // Keeps the bound list at the same cap as the backlog.
            TrimMessages();
        }

        private void AddSystem(string text)
        {
            // System lines have an empty author and a fixed colour, and do not go through
            // ColorFor.
            var msg = new SpeedrunChatMessage { Author = string.Empty, Text = text, IsSystem = true, AuthorColorHex = "#FFADADB8" };
            Messages.Add(msg);
            lock (_recentLock) { _recent.Add(msg); while (_recent.Count > MaxMessages) _recent.RemoveAt(0); }
            TrimMessages();
        }

        private void TrimMessages()
        {
            while (Messages.Count > MaxMessages) Messages.RemoveAt(0);
        }

        /// <summary>
        /// Возвращает последние <paramref name="max"/> сообщений накопленного бэклога.
        /// </summary>
        public SpeedrunChatMessage[] SnapshotRecent(int max)
        {
            // Example: with 200 messages and max 50, skip is 150 and count is 50, so indices
            // 150–199 are copied. When max exceeds the count, everything is copied; when max is
            // zero or negative, count is zero or negative and an empty array is returned.
            lock (_recentLock)
            {
                var skip = Math.Max(0, _recent.Count - max);
                var count = _recent.Count - skip;
                if (count <= 0) return Array.Empty<SpeedrunChatMessage>();
                var snapshot = new SpeedrunChatMessage[count];
                _recent.CopyTo(skip, snapshot, 0, count);
                return snapshot;
            }
        }

        public bool IsChatConnected => IsConnected;

        private async void Send()
        {
            var text = InputText;
            // Conditions are checked again, because the command's CanExecute may be stale by the
            // time it runs.
            if (string.IsNullOrWhiteSpace(text) || !IsConnected || _client == null) return;
            InputText = string.Empty;
            // When the client does not echo the user's own messages, a local copy is added at once
            // under _selfName or the localized "You", in a fixed colour. That copy stays even if
            // SendAsync then fails.
            if (!_client.EchoesOwnMessages)
                AddMessage(string.IsNullOrEmpty(_selfName) ? Tr("Speedrun_Chat_You") : _selfName, "#FF9147FF", text);
            // In this async void method, send errors are swallowed, so none reaches the
            // dispatcher.
            try { await _client.SendAsync(text).ConfigureAwait(true); } catch { }
        }

        private async Task ConnectAsync()
        {
            // Guards against re-entry directly, in addition to the command's CanExecute.
            if (_connecting || _streamStore == null) return;
            _connecting = true;
            CommandManager.InvalidateRequerySuggested();
            SetStatusState(ChatConnectionStatus.Connecting);
            try
            {
                // The main window, possibly null, is passed as the owner of the sign-in UI.
                var owner = Application.Current?.MainWindow;
                StreamAuthResult? result;
                if (_provider == StreamProvider.YouTube && _youtubeAuth != null)
                {
                    result = await _youtubeAuth!.ConnectAsync(owner).ConfigureAwait(true);
                }
                else if (_twitchAuth != null)
                {
                    result = await _twitchAuth!.ConnectAsync(owner).ConfigureAwait(true);
                }
                else result = null;

                // On success, InitializeAsync reads the new tokens from the store and replaces the
                // client.
                if (result != null && result.IsConnected)
                {
                    // После подключения — поднимаем чат.
                    await InitializeAsync().ConfigureAwait(true);
                }
                else SetPlaceholder(ChatConnectionStatus.NeedConnect);
            }
            catch { SetPlaceholder(ChatConnectionStatus.NeedConnect); }
            finally
            {
                // Re-enables ConnectCommand whatever the outcome.
                _connecting = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private static string ColorFor(string name, string providerColor)
        {
            // A provider colour is used only if it starts with '#'; anything else falls back to
            // the palette.
            if (!string.IsNullOrWhiteSpace(providerColor) && providerColor.StartsWith("#", StringComparison.Ordinal))
                return providerColor;
            string[] palette = { "#FFFF0000", "#FF0000FF", "#FF008000", "#FFB22222", "#FFFF7F50", "#FF9ACD32",
                "#FFFF4500", "#FF2E8B57", "#FFDAA520", "#FFD2691E", "#FF5F9EA0", "#FF1E90FF", "#FFFF69B4",
                "#FF8A2BE2", "#FF00FF7F" };
            int h = 0;
            // The mask keeps h non-negative, so the modulo below is a valid index, and the same
            // name always gets the same colour. Example: for "ab", h becomes 97, then 97*31+98 =
            // 3105, and 3105 % 15 = 0; an empty name also gives 0.
            foreach (char c in name) h = (h * 31 + c) & 0x7fffffff;
            return palette[h % palette.Length];
        }

        public void Dispose()
        {
            // Repeated calls do nothing. _disposed is set first, so callbacks already queued on
            // the dispatcher return without touching the UI.
            if (_disposed) return;
            _disposed = true;
            DetachClient();
        }

        /// <summary>
        /// Reads the current language's string from the shared LocalizationManager instance.
        /// </summary>
        private static string Tr(string key) => LocalizationManager.Instance[key];

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
