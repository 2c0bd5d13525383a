/*
 * Sends a run to speedrun.com through the user's browser instead. It builds a runs/new address for
 * the game and copies a localized summary of category, RTA time and any video, comment and verify
 * links to the clipboard. Only then does it ask the shell to open the address, so the text is
 * ready even if no browser starts. Clipboard and launch failures are swallowed.
 */
using System.Diagnostics;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// speedrun.com 浏览器提交兜底：按 web_link 直接跳到该游戏的 runs/new，并把本地算出的
/// 分类 / 时间等复制进剪贴板，方便玩家贴上去。
/// BestEffort：顶层 catch-all，浏览器拉不起来也绝不把调用方干崩。
/// </summary>
public static class SpeedrunComBrowserFallback
{
    /// <summary>打开对应游戏的 speedrun.com "new run" 页，并尽力复制建议片段到剪贴板。</summary>
    public static void Open(SubmissionPackage package, string? gameWebLink, string? abbreviation)
    {
        var url = BuildNewRunUrl(package, gameWebLink, abbreviation);
        CopyDetailsToClipboard(package);

        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* 浏览器不可用：剪贴板已就绪，玩家可手动粘贴 */ }
    }

    // 优先 web_link（真实 slug，如 /celeste/runs/new）；没有则回退缩写或站内搜索。
    private static string BuildNewRunUrl(SubmissionPackage package, string? gameWebLink, string? abbreviation)
    {
        if (!string.IsNullOrWhiteSpace(gameWebLink) && IsWebUrl(gameWebLink))
            return gameWebLink.TrimEnd('/') + "/runs/new";
        if (!string.IsNullOrWhiteSpace(abbreviation))
            return "https://www.speedrun.com/" + abbreviation.Trim() + "/runs/new";
        // Last resort is a site search for the escaped title, with an empty query when the title
        // is null.
        return "https://www.speedrun.com/search?q=" + Uri.EscapeDataString(package.GameTitle ?? string.Empty);
    }

    private static bool IsWebUrl(string link) =>
        Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    private static void CopyDetailsToClipboard(SubmissionPackage package)
    {
        try
        {
            var b = new System.Text.StringBuilder();
            b.Append(LocalizationManager.Instance["Speedrun_Submit_ClipCategory"]).Append(": ").AppendLine(package.CategoryName);
            // Only the RTA milliseconds are copied, formatted by SpeedrunTimeFormat; IGT is not
            // included.
            b.Append(LocalizationManager.Instance["Speedrun_Submit_ClipTime"]).Append(": ").AppendLine(SpeedrunTimeFormat.Format(package.FinalRtaMs));
            if (!string.IsNullOrEmpty(package.VideoUrl))
                b.Append(LocalizationManager.Instance["Speedrun_Submit_ClipVideo"]).Append(": ").AppendLine(package.VideoUrl);
            if (!string.IsNullOrEmpty(package.Comment))
                b.Append(LocalizationManager.Instance["Speedrun_Submit_ClipComment"]).Append(": ").AppendLine(package.Comment);
            if (!string.IsNullOrEmpty(package.VerifyUrl))
                b.Append(LocalizationManager.Instance["Speedrun_Submit_ClipVerify"]).Append(": ").AppendLine(package.VerifyUrl);

            var text = b.ToString();
            // The clipboard is set on the WPF dispatcher thread: from another thread the call is
            // marshalled synchronously through Invoke, and with no Application the current thread
            // is used.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
                dispatcher.Invoke(() => TrySetClipboard(text));
            else
                TrySetClipboard(text);
        }
        catch { /* 剪贴板不可用：打开兜底不应失败 */ }
    }

    private static void TrySetClipboard(string text)
    {
        // This inner catch keeps a clipboard failure inside the dispatcher callback from surfacing
        // through Invoke.
        try { System.Windows.Clipboard.SetText(text); } catch { }
    }
}
