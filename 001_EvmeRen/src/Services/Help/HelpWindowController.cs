using System;
using EvmeRen.Views.Windows;

namespace EvmeRen.Services.Help
{
    /// <summary>
    /// Singleton: one Help Center window; the active page key selects the scoped topic.
    /// </summary>
    public sealed class HelpWindowController
    {
        /// <summary>
        /// Process-wide, so at most one Help window exists at a time.
        /// </summary>
        public static HelpWindowController Instance { get; } = new();

        /// <summary>Optional provider for the active page key (e.g. ShellPage name); used when opened from header.</summary>
        public Func<string>? ActivePageKeyProvider { get; set; }

        private HelpCenterWindow? _window;

        private HelpWindowController()
        {
        }

        /// <summary>Open or focus Help. Optional article id opens a specific page.</summary>
        public void Open(string? articleId = null)
        {
            try
            {
                // Refresh remote help manifest best-effort before showing (never block UI).
                try { EvmeRen.Services.Server.HelpContentRemoteClient.Current?.RefreshAsync(); } catch { }
                if (_window is null)
                {
                    _window = new HelpCenterWindow();
                    // Owned by the main window when available.
                    try { _window.Owner = System.Windows.Application.Current?.MainWindow; } catch { }
                    _window.Closed += OnWindowClosed;
                    _window.Show();
                }
                else
                {
                    if (_window.WindowState == System.Windows.WindowState.Minimized)
                        _window.WindowState = System.Windows.WindowState.Normal;
                    _window.Activate();
                }

                var vm = _window.ViewModel;
                // An explicit article id wins over the page context; without one, the active page
                // picks the scoped topic.
                if (vm is null) return;

                if (!string.IsNullOrWhiteSpace(articleId))
                {
                    vm.OpenArticle(articleId);
                    return;
                }

                var contextRaw = ActivePageKeyProvider?.Invoke();
                vm.OpenScoped(ToContextKey(contextRaw));
            }
            catch (Exception ex)
            {
                try { EvmeRen.Helpers.CrashLogger.Breadcrumb("Help open failed: " + ex.Message); }
                catch { }
            }
        }

        /// <summary>Navigate to article when window already open.</summary>
        public void NavigateToArticle(string articleId)
        {
            if (string.IsNullOrWhiteSpace(articleId)) return;
            try
            {
                // Does nothing when no window is open, unlike Open, which creates one.
                if (_window is null) return;
                if (_window.WindowState == System.Windows.WindowState.Minimized)
                    _window.WindowState = System.Windows.WindowState.Normal;
                _window.ViewModel?.OpenArticle(articleId);
            }
            catch { }
        }

        private void OnWindowClosed(object? sender, EventArgs e)
        {
            try
            {
                if (_window is not null)
                    _window.Closed -= OnWindowClosed;
            }
            catch { }
            // Clearing the field makes the next Open build a new window, since a closed WPF window
            // cannot be shown again.
            _window = null;
        }

        /// <summary>Map page keys ("CareerProfile", "Career") into lower-case context hints.</summary>
        private static string? ToContextKey(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var s = raw.Trim();
            // Both career page names map to the same "career" topic; any other key is passed
            // through in lower case.
            if (s.Equals("CareerProfile", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("Career", StringComparison.OrdinalIgnoreCase))
                return "career";
            return s.ToLowerInvariant();
        }
    }
}
