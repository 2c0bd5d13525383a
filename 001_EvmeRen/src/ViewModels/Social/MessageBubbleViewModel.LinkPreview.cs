using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers.Social;
using EvmeRen.Models.Social;

namespace EvmeRen.ViewModels.Social;

public sealed partial class MessageBubbleViewModel
{
    // Rich preview for a link in this message's content (title, description, site name).
    // Looked up lazily the first time the preview is asked for.
    private LinkPreview? _linkPreview;
    private bool _linkLookupStarted;

    /// <summary>First URL in this message's content - drives both the lookup and the
    /// click target.</summary>
    public string? PreviewUrl => LinkPreviewService.FindFirstUrl(Content);

    public bool HasLinkPreview
    {
        // Merely reading this property starts the network lookup, once per bubble; the getter has
        // that side effect.
        get { EnsureLookupStarted(); return _linkPreview is { HasContent: true }; }
    }

    public string LinkPreviewTitle => _linkPreview?.Title ?? "";
    public string LinkPreviewDescription => _linkPreview?.Description ?? "";
    public string LinkPreviewSite => _linkPreview?.SiteName ?? "";
    public bool HasLinkPreviewDescription => (_linkPreview?.Description.Length ?? 0) > 0;

    /// <summary>Opens the previewed URL through the shared direct-message link opener.</summary>
    public ICommand OpenLinkCommand => _openLinkCommand ??= new RelayCommand(() =>
    {
        // Falls back to the URL in the text when no preview has loaded yet.
        var url = _linkPreview?.Url ?? PreviewUrl;
        if (string.IsNullOrWhiteSpace(url)) return;
        // The one opener every DM/messaging surface shares, so link handling stays consistent.
        DirectMessageLinkOpener.Open(url);
    });
    private ICommand? _openLinkCommand;

    private void EnsureLookupStarted()
    {
        if (_linkLookupStarted) return;
        // Set before the guards, so a bubble with no URL, an image or an unsent message never
        // retries the lookup, even if its content changes later.
        _linkLookupStarted = true;

        var url = PreviewUrl;
        if (string.IsNullOrEmpty(url) || IsImage || IsUnsent) return;

        // Fire-and-forget; LoadPreviewAsync swallows every exception itself.
        _ = LoadPreviewAsync(url);
    }

    private async Task LoadPreviewAsync(string url)
    {
        try
        {
            var preview = await LinkPreviewService.GetAsync(url);
            // Previews without content are dropped, so HasLinkPreview stays false.
            if (preview is not { HasContent: true }) return;
            var apply = new Action(() =>
            {
                _linkPreview = preview;
                OnPropertyChanged(nameof(HasLinkPreview));
                OnPropertyChanged(nameof(LinkPreviewTitle));
                OnPropertyChanged(nameof(LinkPreviewDescription));
                OnPropertyChanged(nameof(HasLinkPreviewDescription));
                OnPropertyChanged(nameof(LinkPreviewSite));
            });
            var disp = System.Windows.Application.Current?.Dispatcher;
            // With no Application, such as in tests, the update is applied inline on the current
            // thread.
            if (disp is null || disp.CheckAccess()) apply();
            else disp.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { try { apply(); } catch { } }));
        }
        catch { }
    }
}
