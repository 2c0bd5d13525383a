using System;
using System.ComponentModel;
using System.Windows;

namespace EvmeRen.Helpers.Localization
{
    /// <summary>
    /// Lets code-built UI rebuild itself when the language changes, tied to the element's Loaded
    /// and Unloaded lifetime.
    /// </summary>
    public static class LocalizationRefresh
    {
        /// <summary>
        /// Rebuilds dynamic/code-created UI whenever LocalizationManager
        /// changes CurrentLanguage. The delegate is captured once; the
        /// subscription is removed when the element unloads and re-added on
        /// load (at once when the element is already loaded).
        /// </summary>
        public static void OnLanguageChanged(this FrameworkElement element, Action rebuild)
        {
            if (element == null || rebuild == null) return;
            // One handler instance is reused for every subscription, so the -= in attach and in
            // Unloaded can find it.
            PropertyChangedEventHandler handler = (s, e) =>
            {
                // SetLanguage raises four notifications per switch; filtering on one name makes
                // the rebuild run once instead of four times.
                if (e.PropertyName != nameof(LocalizationManager.CurrentLanguage)) return;
                try
                {
                    if (element.Dispatcher.CheckAccess()) rebuild();
                    else element.Dispatcher.BeginInvoke(rebuild);
                }
                catch { }
            };
            // Removing first makes a repeated Loaded, or Loaded after the IsLoaded call, leave
            // exactly one subscription.
            Action attach = () =>
            {
                LocalizationManager.Instance.PropertyChanged -= handler;
                LocalizationManager.Instance.PropertyChanged += handler;
                // Rebuilds on every attach, because a language change while the element was
                // unloaded had no handler to catch it.
                try { rebuild(); } catch { }
            };
            element.Loaded += (s, e) => attach();
            element.Unloaded += (s, e) => LocalizationManager.Instance.PropertyChanged -= handler;
            // Covers an element that is already loaded, which gets no further Loaded event.
            if (element.IsLoaded) attach();
        }
    }
}
