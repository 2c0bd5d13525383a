using EvmeRen.Services.Platform;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Core;

/// <summary>
/// The background renewal of platform tokens. App queues the providers it needs before the services
/// start (the retro site's credentials, the Xbox live refresh); Start then runs the live refresh
/// once an hour.
/// </summary>
public static class TokenRenewalService
{
    private static Func<ScreenScraperSession>? _retroCredentialProvider;
    private static Func<CancellationToken, Task<TokenRenewalOutcome>>? _liveRefreshProvider;
    private static Timer? _timer;

    public static ScreenScraperSession? CurrentRetroSession => _retroCredentialProvider?.Invoke();

    public static void QueueBootstrapRetroCredentialProvider(Func<ScreenScraperSession> provider) => _retroCredentialProvider = provider;

    public static void QueueBootstrapLiveRefreshProvider(Func<CancellationToken, Task<TokenRenewalOutcome>> provider) => _liveRefreshProvider = provider;

    public static void Start()
    {
        if (_timer != null) return;
        _timer = new Timer(async _ =>
        {
            var refresh = _liveRefreshProvider;
            if (refresh == null) return;
            try
            {
                var outcome = await refresh(CancellationToken.None).ConfigureAwait(false);
                EvmeRen.Helpers.Log.Debug($"[TokenRenewal] live refresh: {outcome}");
            }
            catch { }
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));
    }
}
