/*
 * Drives a share dialog for one piece of content and reports each outcome through StatusText. It
 * builds a localized caption, asks ShareService to render a card, and exposes commands that copy
 * it, save it or hand it to a social platform. The commands work on the image and PNG path
 * produced by RenderAsync; before that they pass nulls to the service. The service is looked up
 * from App.Services on each use. When it is absent, the actions do nothing except set a status
 * message.
 */
#nullable enable
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;
using EvmeRen.Services;
using EvmeRen.Services.Social;

namespace EvmeRen.ViewModels.Social
{
    public sealed class ShareDialogViewModel : INotifyPropertyChanged
    {
        private readonly ShareContent _content;
        private ShareCardResult? _result;
        private BitmapSource? _cardImage;
        private string _caption;
        private string _statusText = string.Empty;
        private string _statusFallbackText = string.Empty;

        public ShareDialogViewModel(ShareContent content)
        {
            // A null content is replaced by an empty ShareContent, so later reads of its title,
            // kind and caption data do not dereference null.
            _content       = content ?? new ShareContent();
            Title          = _content.Title ?? string.Empty;
            Subtitle       = _content.Subtitle ?? string.Empty;
            _caption       = BuildCaption(_content);

            CopyImageCommand      = new RelayCommand(_ => DoCopy());
            SaveImageCommand      = new RelayCommand(_ => DoSave());
            ShareToXCommand       = new RelayCommand(_ => DoPlatform(SharePlatform.X));
            ShareToRedditCommand  = new RelayCommand(_ => DoPlatform(SharePlatform.Reddit));
            ShareToFacebookCommand= new RelayCommand(_ => DoPlatform(SharePlatform.Facebook));
            ShareToInstagramCommand=new RelayCommand(_ => DoPlatform(SharePlatform.Instagram));
            ShareToTikTokCommand  = new RelayCommand(_ => DoPlatform(SharePlatform.TikTok));
            ShareToDiscordCommand = new AsyncRelayCommand(DoDiscordAsync);
            CloseCommand          = new RelayCommand(_ => CloseRequested?.Invoke());
        }

        public event System.Action? CloseRequested;

        public string Title    { get; }
        public string Subtitle { get; }

        public BitmapSource? CardImage
        {
            get => _cardImage;
            private set { _cardImage = value; OnChanged(nameof(CardImage)); }
        }

        public string Caption
        {
            get => _caption;
            set { if (_caption != value) { _caption = value; OnChanged(nameof(Caption)); } }
        }

        public string StatusText
        {
            get => _statusText;
            private set { if (_statusText != value) { _statusText = value; OnChanged(nameof(StatusText)); } }
        }

        public string StatusFallbackText
        {
            get => _statusFallbackText;
            private set { if (_statusFallbackText != value) { _statusFallbackText = value; OnChanged(nameof(StatusFallbackText)); } }
        }

        public ICommand CopyImageCommand       { get; }
        public ICommand SaveImageCommand       { get; }
        public ICommand ShareToXCommand        { get; }
        public ICommand ShareToRedditCommand   { get; }
        public ICommand ShareToFacebookCommand { get; }
        public ICommand ShareToInstagramCommand{ get; }
        public ICommand ShareToTikTokCommand   { get; }
        public ICommand ShareToDiscordCommand  { get; }
        public ICommand CloseCommand           { get; }

        /// <summary>
        /// Renders synchronously on the caller and returns an already completed task. Any exception
        /// leaves both the result and CardImage null.
        /// </summary>
        public Task RenderAsync()
        {
            try { _result = Svc?.Render(_content); CardImage = _result?.Image; } catch { }
            return Task.CompletedTask;
        }

        private static ShareService? Svc => App.Services?.GetService<ShareService>();

        private void DoCopy()
        {
            // Reports failure when the service is missing or returns anything but true.
            var ok = Svc?.CopyImage(_result?.Image) == true;
            StatusFallbackText = string.Empty;
            StatusText = L(ok ? "Share_Copied" : "Share_CopyFailed");
        }

        private void DoSave()
        {
            var path = Svc?.SaveImage(_result?.PngPath);
            if (!string.IsNullOrEmpty(path))
            {
                // After a successful save, the file is revealed and the status shows the saved
                // path through the Share_Saved format, with a plain fallback sentence alongside
                // it.
                Svc?.Reveal(path);
                StatusFallbackText = L("Image saved on your PC.");
                StatusText = string.Format(L("Share_Saved"), path);
            }
            else
            {
                StatusFallbackText = string.Empty;
                StatusText = L("Share_SaveFailed");
            }
        }

        private void DoPlatform(SharePlatform p)
        {
            Svc?.OpenPlatform(p, _result?.Image, Caption);
            // Instagram and TikTok get a note that the image has to be attached by hand. Every
            // other platform shows the Share_Copied message.
            StatusText = p is SharePlatform.Instagram or SharePlatform.TikTok
                ? L("Share_ManualAttachNote")
                : L("Share_Copied");
        }

        /// <summary>
        /// Tries a direct Discord post first, passing the PNG path, the caption and the content
        /// kind name. If the service is missing or the post fails, it opens Discord the same way as
        /// the other platforms.
        /// </summary>
        private async Task DoDiscordAsync()
        {
            var svc = Svc;
            var posted = svc != null && await svc.ShareToDiscordAsync(
                _result?.PngPath, Caption, _content.Kind.ToString());
            if (posted)
            {
                StatusText = L("Share_PostedToDiscord");
                return;
            }

            svc?.OpenPlatform(SharePlatform.Discord, _result?.Image, Caption);
            StatusText = L("Share_Copied");
        }

        /// <summary>
        /// The localized caption key is formatted with CaptionArgs when there are any, then a fixed
        /// site suffix is appended. A format error, such as fewer arguments than placeholders,
        /// leaves the suffix alone.
        /// </summary>
        private static string BuildCaption(ShareContent c)
        {
            try
            {
                var key = L(c.CaptionKey);
                var body = c.CaptionArgs is { Count: > 0 } ? string.Format(key, c.CaptionArgs.ToArray()) : key;
                return (body + " playdeck.example").Trim();
            }
            catch { return "playdeck.example"; }
        }

        private static string L(string key) => LocalizationManager.Tr(key);

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
