using System.Net;

namespace EvmeRen.Services.Core;

/// <summary>
/// The local API listener that the program's companion tools call (http://127.0.0.1:PORT/, PORT
/// from the setting "LocalServerPort", 47800 by default); it answers GET /ping with the program's
/// version.
/// </summary>
public static class WinformLocalServer
{
    private static HttpListener? _listener;

    public static void Start()
    {
        if (_listener != null) return;
        int port = SettingsService.GetSetting("LocalServerPort", 47800);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _listener = listener;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
                catch { break; }
                try
                {
                    bool ping = ctx.Request.Url?.AbsolutePath.TrimEnd('/').Equals("/ping", StringComparison.OrdinalIgnoreCase) == true;
                    ctx.Response.StatusCode = ping ? 200 : 404;
                    if (ping)
                    {
                        var body = System.Text.Encoding.UTF8.GetBytes(typeof(WinformLocalServer).Assembly.GetName().Version?.ToString() ?? "");
                        await ctx.Response.OutputStream.WriteAsync(body).ConfigureAwait(false);
                    }
                }
                catch { }
                finally { try { ctx.Response.Close(); } catch { } }
            }
        });
    }
}
