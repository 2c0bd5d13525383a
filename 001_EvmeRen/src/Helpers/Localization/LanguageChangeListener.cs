using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvmeRen.Helpers.Localization
{
    /// <summary>
    /// Isolates a per-object subscription to <see cref="LocalizationManager.CurrentLanguage"/>
    /// changes so the binding's lifetime is tied to its owner (a Window/View), not the manager.
    ///
    /// The manager's PropertyChanged is hooked through PropertyChangedEventManager, a weak
    /// event manager, so the process-wide manager never pins the listener.
    ///
    /// Pattern at the call site:
    ///
    ///   LanguageChangeListener.Attach(this, UpdateStatusText);
    /// </summary>
    public sealed class LanguageChangeListener
    {
        private readonly Action _onChanged;

        /// <summary>Keeps each owner's listener alive exactly as long as the owner is reachable.</summary>
        private static readonly ConditionalWeakTable<object, LanguageChangeListener> _table = new();

        private LanguageChangeListener(Action onChanged)
        {
            _onChanged = onChanged;
            // Weak subscription — the manager doesn't pin the listener.
            System.ComponentModel.PropertyChangedEventManager.AddHandler(
                LocalizationManager.Instance, Handler, nameof(LocalizationManager.CurrentLanguage));
        }

        private void Handler(object? sender, PropertyChangedEventArgs e)
        {
            // A throwing callback is caught so one failing view does not stop the handlers after
            // it from running.
            try { _onChanged(); }
            catch { /* swallow per the project's fail-soft UI policy */ }
        }

        /// <summary>Subscribe `onChanged` to language switches for `owner`. The ConditionalWeakTable
        /// keyed on `owner` keeps the listener alive while the owner is reachable, and lets it be
        /// collected once the owner is.
        ///
        /// Idempotent: call multiple times, only one subscription is kept (the ConditionalWeakTable
        /// returns the existing listener for the same key).</summary>
        public static void Attach(object? owner, Action onChanged)
        {
            if (owner is null || onChanged is null) return;
            // GetValue only builds a listener the first time for an owner. A later Attach with a
            // different callback is ignored, and the first callback stays in place.
            _table.GetValue(owner, _ => new LanguageChangeListener(onChanged));
        }
    }
}
