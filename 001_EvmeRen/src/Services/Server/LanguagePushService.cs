using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Services.Server
{
    /// <summary>
    /// Pushes the local UI language to the server profile.
    /// Triggers on snapshot install (covers startup + login hydration) and on
    /// <see cref="LocalizationManager.CurrentLanguage"/> changes. Avoids
    /// fire-and-forget spam by remembering the last user a push was issued for.
    /// </summary>
    public sealed class LanguagePushService
    {
        private readonly L6DB2Cache _cache;
        private readonly ProfileSelfEditClient _profileClient;
        private readonly ServerAuthBridge _auth;

        // Last userId for which a push was issued — gates re-pushing on every
        // snapshot change. Reset implicitly when the userId changes.
        private long _pushedUserId = -1;

        public LanguagePushService(
            L6DB2Cache cache,
            ProfileSelfEditClient profileClient,
            ServerAuthBridge auth)
        {
            // All three are required, because the handlers dereference them without null checks.
            _cache          = cache          ?? throw new ArgumentNullException(nameof(cache));
            _profileClient  = profileClient  ?? throw new ArgumentNullException(nameof(profileClient));
            _auth           = auth           ?? throw new ArgumentNullException(nameof(auth));

            // Watch for snapshot installs (they funnel through
            // L6DB2Cache.Update) and for language changes.
            _cache.SnapshotChanged += OnSnapshotChanged;
            LocalizationManager.Instance.PropertyChanged += OnLanguageChanged;

            // Seed from the current cached snapshot if there is one.
            var current = _cache.Current;
            // Covers a snapshot installed before this service existed, since that event has
            // already fired.
            if (current is not null) OnSnapshotChanged(current);
        }

        private void OnSnapshotChanged(L6DB2Cache.Snapshot snap)
        {
            try
            {
                // Gate on a server-proven snapshot, not raw UserId > 0
                // which can echo a locally hydrated identity.
                if (snap is null) return;
                // A disk-loaded identity never triggers a push. Only a snapshot confirmed by the
                // server does.
                if (!_cache.HasServerSnapshot) return;
                if (string.IsNullOrEmpty(_auth.AccessToken)) return;
                if (snap.UserId <= 0) return;

                // Atomically swap the sentinel; only push when the userId
                // actually changed (covers login + restore-after-logout).
                // Language changes are handled by the language handler.
                var prev = Interlocked.Exchange(ref _pushedUserId, snap.UserId);
                // A repeat snapshot for the same user is ignored, so routine refreshes do not send
                // the language again.
                if (prev == snap.UserId) return;

                // Not awaited. PushAsync handles its own failures, so nothing escapes the event
                // thread.
                _ = PushAsync(LocalizationManager.Instance.CurrentLanguage);
            }
            catch { }
        }

        private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
        {
            try
            {
                // PropertyChanged fires for every property. Only a language change should reach
                // the server.
                if (e.PropertyName != nameof(LocalizationManager.CurrentLanguage)) return;
                if (string.IsNullOrEmpty(_auth.AccessToken)) return;
                _ = PushAsync(LocalizationManager.Instance.CurrentLanguage);
            }
            catch { }
        }

        private async Task PushAsync(string? languageCode)
        {
            try
            {
                // An empty or whitespace language is never sent.
                if (string.IsNullOrWhiteSpace(languageCode)) return;
                await _profileClient.SaveLanguageAsync(languageCode, CancellationToken.None);
            }
            catch { /* best-effort; the next change will retry */ }
        }
    }
}
