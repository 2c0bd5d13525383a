using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels
{
    /// <summary>
    /// V0.7 update gate — view-model for the dismissible modal.
    /// 
    /// V0.7.3 revision: pulls "What's new" content from RemoteConfig's
    /// whatsnew.version + whatsnew.highlights_json keys instead of the
    /// hardcoded WhatsNewContent.Highlights list. Hardcoded list stays
    /// as the fallback for offline / pre-config-fetch / if either key
    /// is missing. This means future content refreshes ship server-
    /// side only — no app update needed for new bullet copy.
    /// </summary>
    public class WelcomeWindowViewModel : INotifyPropertyChanged
    {
        private readonly string _gateVersion;
        private readonly IRemoteConfigProvider? _config;
        private IReadOnlyList<WhatsNewItem> _whatsNewItems;
        private string _whatsNewVersion;
        private bool _hideUntilNextUpdate;

        public WelcomeWindowViewModel(string gateVersion)
        {
            _gateVersion = gateVersion ?? string.Empty;
            // Start from the built-in highlights so the dialog has content even when no config
            // provider is found or its read fails.
            _whatsNewItems = WhatsNewContent.Highlights;
            _whatsNewVersion = "0.7.3.0";

            // Try to source from RemoteConfig service.
            try { _config = App.Services?.GetService<IRemoteConfigProvider>(); }
            catch { _config = null; }

            // Resolve before subscribing, so a refresh during construction cannot run against a
            // half-set state.
            ResolveWhatsNew();

            // If config provider exists, listen for refreshes so we can
            // pick up newly-fetched whatsnew content without re-opening
            // the modal.
            if (_config != null)
            {
                try { _config.ConfigChanged += OnConfigChanged; }
                catch { /* subscription failed — use fallback */ }
            }
        }

        // XAML may instantiate parameterless ctor in designer scenarios.
        public WelcomeWindowViewModel() : this(string.Empty) { }

        /// <summary>
        /// This handler is never unsubscribed, so the provider keeps this instance alive and
        /// refreshes go on updating it after the dialog closes.
        /// </summary>
        private void OnConfigChanged()
        {
            // ConfigChanged may fire on a background thread — hop to UI.
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                // With no Application (designer, teardown) or already on the UI thread, apply
                // inline; otherwise Invoke blocks the raising thread until the UI has applied.
                if (dispatcher != null && !dispatcher.CheckAccess())
                    dispatcher.Invoke(ApplyResolvedWhatsNew);
                else
                    ApplyResolvedWhatsNew();
            }
            catch { /* tolerate teardown */ }
        }

        /// <summary>
        /// Decide what to display, in priority order:
        ///   1. Config says whatsnew.version matches current v and
        ///      whatsnew.highlights_json parses                    → use the config content
        ///   2. Otherwise                                          → compile-time fallback
        /// </summary>
        private void ResolveWhatsNew()
        {
            // Reset first, so a refresh that no longer matches drops earlier config content
            // instead of keeping it.
            _whatsNewItems = WhatsNewContent.Highlights;
            _whatsNewVersion = "0.7.3.0";

            if (_config == null) return;

            try
            {
                var cfgVersion = (_config.GetString("whatsnew.version", "") ?? "").Trim();
                if (cfgVersion.Length == 0) return;
                if (!string.Equals(cfgVersion, "0.7.3.0", System.StringComparison.Ordinal))
                    return; // version mismatch → hardcoded fallback

                var json = _config.GetString("whatsnew.highlights_json", "");
                var parsed = ParseHighlights(json);
                // A valid array whose entries are all skipped parses to an empty list, not null;
                // that empty list is used and HasWhatsNew turns false.
                if (parsed is null) return; // can't parse, hardcoded fallback

                _whatsNewItems = parsed;
                _whatsNewVersion = cfgVersion;
            }
            catch
            {
                // anything throws during the read → keep hardcoded content
            }
        }

        /// <summary>
        /// Parse a JSON array of {title, detail} objects into WhatsNewItem list.
        /// Tolerant of missing fields — produces empty strings for absent keys.
        /// Returns null when the input is obviously malformed.
        /// </summary>
        private static IReadOnlyList<WhatsNewItem>? ParseHighlights(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                // A top-level object or scalar is treated as malformed, so the built-in text is
                // kept.
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;

                var result = new List<WhatsNewItem>();
                foreach (var entry in doc.RootElement.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object) continue;
                    string title  = ReadString(entry, "title");
                    string detail = ReadString(entry, "detail");
                    // Entries with only a title or only a detail are kept; the missing side
                    // becomes an empty string.
                    if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(detail)) continue;
                    result.Add(new WhatsNewItem(title, detail, null));
                }
                return result;
            }
            catch { return null; }
        }

        private static string ReadString(JsonElement obj, string name)
        {
            // Case-insensitive property match — JSON authors may write
            // Title / title / TITLE.
            foreach (var prop in obj.EnumerateObject())
            {
                // The first name match that holds a string wins; a non-string value (number, null)
                // under that name is skipped, giving an empty string if nothing else matches.
                if (string.Equals(prop.Name, name, System.StringComparison.OrdinalIgnoreCase)
                    && prop.Value.ValueKind == JsonValueKind.String)
                    return prop.Value.GetString() ?? string.Empty;
            }
            return string.Empty;
        }

        public IReadOnlyList<WhatsNewItem> WhatsNewItems => _whatsNewItems;
        public bool HasWhatsNew => _whatsNewItems != null && _whatsNewItems.Count > 0;
        public string WhatsNewHeader => $"NEW IN THIS UPDATE — v{_whatsNewVersion}";

        public bool HideUntilNextUpdate
        {
            get => _hideUntilNextUpdate;
            set
            {
                // Only a real change notifies and persists, so rebinding the same value does not
                // rewrite the store.
                if (_hideUntilNextUpdate != value)
                {
                    _hideUntilNextUpdate = value;
                    OnPropertyChanged(nameof(HideUntilNextUpdate));
                    PersistHideChoice(value);
                }
            }
        }

        private void PersistHideChoice(bool hide)
        {
            try
            {
                // Unticking, or a gate version that is empty (designer ctor), stores an empty
                // last-seen version rather than this one.
                if (hide && !string.IsNullOrEmpty(_gateVersion))
                    WelcomeGateStore.SetLastSeenVersion(_gateVersion);
                else
                    WelcomeGateStore.SetLastSeenVersion("");
            }
            catch { /* tolerate */ }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private void ApplyResolvedWhatsNew()
        {
            ResolveWhatsNew();
            OnPropertyChanged(nameof(WhatsNewItems));
            OnPropertyChanged(nameof(HasWhatsNew));
            OnPropertyChanged(nameof(WhatsNewHeader));
        }
    }
}
