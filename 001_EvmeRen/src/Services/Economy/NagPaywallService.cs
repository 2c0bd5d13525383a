/*
 * Keeps a reminder timer for each feature and uses it to ask the UI, from time to time, to show a
 * purchase paywall for features the user does not own. Settings for each feature id (enabled flag,
 * interval, last shown time) live in one dictionary. They are loaded from an encrypted file in the
 * constructor and written back after each change, and each enabled entry has a DispatcherTimer
 * under the same id. Server catalog data, entitlement grant and revoke events, and timer ticks all
 * go through SetNagPaywall, which starts or stops the timer to match the Enabled flag. A tick
 * checks ownership and the time since the last showing before it raises ShowNagPaywallRequested on
 * the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Services.Security;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Economy
{
    public class NagPaywallService
    {
        /// <summary>
        /// Static, so every instance shares this one lock. SetNagPaywall, StartTimer and StopTimer
        /// take it while already holding it, which works because a C# lock is reentrant on the same
        /// thread.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// Current encrypted store; the path is rebuilt from the settings data folder on each
        /// access.
        /// </summary>
        private static string DataPath => Path.Combine(Core.SettingsService.GetDataFolderPath(), "QN5TF.sysdat");
        /// <summary>
        /// Older plain-JSON file. LoadSettings reads it only when the encrypted file is absent,
        /// then deletes it and saves its contents in encrypted form.
        /// </summary>
        private static string LegacyDataPath => Path.Combine(Core.SettingsService.GetDataFolderPath(), "NagPaywall.sysdat");

        private readonly EntitlementsService _entitlementsService;
        private readonly StoreInventoryService _storeInventoryService;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        /// <summary>
        /// Optional. When null, this class never receives grant or revoke events, and it learns of
        /// ownership changes only through ticks and ApplyServerCatalogAsync.
        /// </summary>
        private readonly Server.PendingActionsApplier? _pendingActionsApplier;
        
        /// <summary>
        /// Event raised when nag timer ticks and item is not owned.
        /// Parameters: featureId, itemName, itemDescription, previewImage
        /// </summary>
        public event Action<string, string, string, string>? ShowNagPaywallRequested;
        
        /// <summary>
        /// Event raised when paywall should be dismissed (e.g., on purchase)
        /// Parameters: featureId
        /// </summary>
        public event Action<string>? DismissNagPaywallRequested;

        /// <summary>
        /// Serialized with JsonSerializer under each feature id. LastShownUtc is saved too, so the
        /// interval check in OnTimerTick carries across restarts.
        /// </summary>
        private class NagSettings
        {
            public string FeatureId { get; set; } = "";
            public bool Enabled { get; set; }
            public DateTime? LastShownUtc { get; set; }
            public int IntervalSeconds { get; set; } = 300;
        }

        private readonly Dictionary<string, NagSettings> _settings = new();
        private readonly Dictionary<string, DispatcherTimer> _timers = new();

        public NagPaywallService(
            EntitlementsService entitlementsService,
            StoreInventoryService storeInventoryService,
            Server.PendingActionsApplier? pendingActionsApplier = null)
        {
            _entitlementsService = entitlementsService;
            _storeInventoryService = storeInventoryService;
            _pendingActionsApplier = pendingActionsApplier;
            // Requires a running WPF Application; constructing this service before
            // Application.Current exists throws here.
            _dispatcher = Application.Current.Dispatcher;

            // Loading happens before the event subscriptions, and it starts timers at once for
            // features that were enabled in the saved file.
            LoadSettings();

            if (_pendingActionsApplier != null)
            {
                _pendingActionsApplier.EntitlementGranted += OnEntitlementGranted;
                _pendingActionsApplier.EntitlementRevoked += OnEntitlementRevoked;
            }
        }

        /// <summary>
        /// Turns the nag off for the granted item key, which is used as the feature id, saves that,
        /// and tells listeners to close any paywall open for it. A payload with no non-empty
        /// itemKey is ignored, and any exception (for example a non-string itemKey) is only logged.
        /// </summary>
        private void OnEntitlementGranted(JsonElement payload)
        {
            try
            {
                if (payload.TryGetProperty("itemKey", out var itemKeyProp))
                {
                    string? itemKey = itemKeyProp.GetString();
                    if (!string.IsNullOrEmpty(itemKey))
                    {
                        // Invoke runs synchronously on the UI thread, so the settings change, the
                        // save and the dismiss event all finish, in that order, before this
                        // handler returns.
                        _dispatcher.Invoke(() =>
                        {
                            // The 300-second interval is stored even though the timer stops; a
                            // later ApplyServerCatalogAsync replaces it with the catalog value.
                            SetNagPaywall(itemKey, false, 300);
                            SaveSettings();
                            DismissNagPaywallRequested?.Invoke(itemKey);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"NagPaywallService.OnEntitlementGranted error: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns the nag back on for the revoked item key. If the user is on the page that key
        /// guards, it also switches that page's paywall flag back on.
        /// </summary>
        private void OnEntitlementRevoked(JsonElement payload)
        {
            try
            {
                if (payload.TryGetProperty("itemKey", out var itemKeyProp))
                {
                    string? itemKey = itemKeyProp.GetString();
                    if (!string.IsNullOrEmpty(itemKey))
                    {
                        _dispatcher.Invoke(() =>
                        {
                            // Refresh the UI paywall state if the user is currently on this page
                            if (Application.Current.MainWindow is MainWindow mainWindow)
                            {
                                string activePage = mainWindow.ViewModel.ActivePage;
                                bool shouldReactivatePaywall = false;

                                // Maps item keys to page names; page.career matches both Career
                                // and CareerProfile. A key not in this list still gets its nag
                                // turned back on below, but no page flag changes.
                                if (itemKey == "page.retro" && activePage == "Retro") shouldReactivatePaywall = true;
                                else if (itemKey == "page.history" && activePage == "History") shouldReactivatePaywall = true;
                                else if (itemKey == "page.journal" && activePage == "Journal") shouldReactivatePaywall = true;
                                else if (itemKey == "page.completed" && activePage == "Completed") shouldReactivatePaywall = true;
                                else if (itemKey == "page.backlog" && activePage == "Backlog") shouldReactivatePaywall = true;
                                else if (itemKey == "page.spotlight" && activePage == "Spotlight") shouldReactivatePaywall = true;
                                else if (itemKey == "page.career" && (activePage == "Career" || activePage == "CareerProfile")) shouldReactivatePaywall = true;
                                else if (itemKey == "page.pulse" && activePage == "Pulse") shouldReactivatePaywall = true;

                                // Runs whatever the active page is, so each revoked key gets a
                                // 300-second nag timer again whenever the main window is a
                                // MainWindow.
                                SetNagPaywall(itemKey, true, 300);
                                SaveSettings();

                                if (shouldReactivatePaywall)
                                {
                                    // page.career and page.pulse match a page above but set no
                                    // view-model flag here.
                                    switch (itemKey)
                                    {
                                        case "page.retro":
                                            mainWindow.ViewModel.IsRetroPaywallActive = true;
                                            break;
                                        case "page.history":
                                            mainWindow.ViewModel.IsHistoryPaywallActive = true;
                                            break;
                                        case "page.journal":
                                            mainWindow.ViewModel.IsJournalPaywallActive = true;
                                            break;
                                        case "page.completed":
                                            mainWindow.ViewModel.IsCompletedPaywallActive = true;
                                            break;
                                        case "page.backlog":
                                            mainWindow.ViewModel.IsBacklogPaywallActive = true;
                                            break;
                                        case "page.spotlight":
                                            mainWindow.ViewModel.IsSpotlightPaywallActive = true;
                                            break;
                                        case "page.career":
                                            break;
                                        case "page.pulse":
                                            break;
                                    }
                                }
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"NagPaywallService.OnEntitlementRevoked error: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the store catalog and copies each item's nag settings from it, forcing the nag off
        /// for items the user already owns. A null catalog leaves everything unchanged and unsaved;
        /// errors are only logged.
        /// </summary>
        public async System.Threading.Tasks.Task ApplyServerCatalogAsync()
        {
            try
            {
                var catalog = await _storeInventoryService.GetCatalogAsync();
                if (catalog == null) return;

                foreach (var item in catalog)
                {
                    // Items without a FeatureFlagId have no nag to drive, so they are skipped.
                    if (string.IsNullOrEmpty(item.FeatureFlagId)) continue;

                    string featureId = item.FeatureFlagId;
                    bool enabled = item.IsNagPaywallEnabled;
                    int interval = item.NagIntervalSeconds;

                    // Disable the nag if item is already owned
                    bool isOwned = _entitlementsService.IsOwned(featureId);
                    if (isOwned)
                    {
                        // Owned items keep the server interval in their settings, but their timer
                        // is stopped.
                        SetNagPaywall(featureId, false, interval);
                    }
                    else
                    {
                        SetNagPaywall(featureId, enabled, interval);
                    }
                }
                // Saves once after the whole loop rather than once per item.
                SaveSettings();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"NagPaywallService.ApplyServerCatalogAsync error: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates the settings entry on first use, updates it, and starts or stops the timer to
        /// match. After this call, Enabled is true exactly when a timer exists for the id.
        /// </summary>
        private void SetNagPaywall(string featureId, bool enabled, int intervalSeconds)
        {
            lock (_lock)
            {
                if (!_settings.ContainsKey(featureId))
                {
                    _settings[featureId] = new NagSettings { FeatureId = featureId };
                }

                _settings[featureId].Enabled = enabled;
                _settings[featureId].IntervalSeconds = intervalSeconds;

                if (enabled)
                {
                    // Every enable restarts the countdown. For example, a catalog refresh with
                    // interval 300 puts the next tick 300 seconds away, even if one was due
                    // sooner.
                    StartTimer(featureId, intervalSeconds);
                }
                else
                {
                    StopTimer(featureId);
                }
            }
        }

        private void StartTimer(string featureId, int intervalSeconds)
        {
            lock (_lock)
            {
                // Stopping any existing timer first means repeated enables never leave two timers
                // firing for the same feature.
                StopTimer(featureId);

                var interval = TimeSpan.FromSeconds(intervalSeconds);
                // The callback captures only featureId, so each tick reads the current settings
                // rather than the ones in force when this timer was created.
                var timer = Helpers.UiTimer.Create(
                    interval,
                    (_, _) => OnTimerTick(featureId),
                    DispatcherPriority.Normal);
                timer.Start();
                _timers[featureId] = timer;
            }
        }

        private void StopTimer(string featureId)
        {
            lock (_lock)
            {
                if (_timers.TryGetValue(featureId, out var timer))
                {
                    timer.Stop();
                    _timers.Remove(featureId);
                }
            }
        }

        /// <summary>
        /// async void because it is a timer callback; all its work sits inside try so no exception
        /// reaches the dispatcher.
        /// </summary>
        private async void OnTimerTick(string featureId)
        {
            try
            {
                // Until the entitlement snapshot has loaded, ownership is unknown. The tick then
                // does nothing and the timer keeps running.
                if (!_entitlementsService.IsSnapshotLoaded) return;

                bool isOwned = _entitlementsService.IsOwned(featureId);
                if (isOwned)
                {
                    // An owned feature stops its own timer from inside the tick, and its disabled
                    // state is saved to disk.
                    SetNagPaywall(featureId, false, 300); // Disable
                    SaveSettings();
                    return;
                }

                lock (_lock)
                {
                    if (_settings.TryGetValue(featureId, out var settings))
                    {
                        // Treats the interval as the minimum gap since the last showing, which
                        // also holds across restarts. With IntervalSeconds 300 and LastShownUtc
                        // 120 seconds ago, elapsed is 120 < 300, so the tick returns without
                        // showing. A feature with no settings entry skips this check.
                        if (settings.LastShownUtc.HasValue)
                        {
                            var elapsed = DateTime.UtcNow - settings.LastShownUtc.Value;
                            if (elapsed.TotalSeconds < settings.IntervalSeconds)
                            {
                                return;
                            }
                        }
                        // The time is stamped and saved before the catalog lookup and the
                        // feature-gate check, so a tick that stops at either of those still counts
                        // as a showing.
                        settings.LastShownUtc = DateTime.UtcNow;
                        SaveSettings();
                    }
                }

                // The catalog is fetched on each tick to supply the name, description and preview
                // image for the paywall.
                var catalog = await _storeInventoryService.GetCatalogAsync();
                var item = catalog?.FirstOrDefault(i => i.FeatureFlagId == featureId);
                if (item != null)
                {
                    // The global feature gate can suppress every nag; when App.FeatureGate is
                    // null, the nag is shown.
                    if (App.FeatureGate != null && !App.FeatureGate.IsEnabled("feature.nag_paywall")) return;

                    // Raise event to show nag paywall at application level
                    // This is non-blocking and allows users to continue using their current page
                    _dispatcher.Invoke(() =>
                    {
                        ShowNagPaywallRequested?.Invoke(featureId, item.Name, item.Description, item.PreviewImagePath);
                    });
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"NagPaywallService.OnTimerTick error: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the encrypted file if it exists. Otherwise it reads the legacy plain file, deletes
        /// it (ignoring delete failures) and marks it for rewriting in encrypted form. A missing or
        /// empty result leaves the dictionary empty, and any error is logged and stops loading
        /// where it failed.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                string? json = null;
                bool needsMigration = false;

                if (File.Exists(DataPath))
                {
                    json = EncryptionService.DecryptString(File.ReadAllText(DataPath));
                }
                else if (File.Exists(LegacyDataPath))
                {
                    json = File.ReadAllText(LegacyDataPath);
                    needsMigration = true;
                    try { File.Delete(LegacyDataPath); } catch { }
                }

                if (string.IsNullOrEmpty(json)) return;

                var loaded = JsonSerializer.Deserialize<Dictionary<string, NagSettings>>(json);
                if (loaded != null)
                {
                    foreach (var kvp in loaded)
                    {
                        _settings[kvp.Key] = kvp.Value;
                        if (kvp.Value.Enabled)
                        {
                            // Enabled entries get their timers here with the stored interval;
                            // disabled ones are kept only as data.
                            StartTimer(kvp.Key, kvp.Value.IntervalSeconds);
                        }
                    }
                    // Only after a legacy read: writing the encrypted file here means the next
                    // start reads the encrypted file instead.
                    if (needsMigration) SaveSettings();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"NagPaywallService.LoadSettings error: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the file with the whole dictionary, encrypted. A failure is only logged, and
        /// the in-memory state stays as it is.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                string json = JsonSerializer.Serialize(_settings, Helpers.JsonOptionsProvider.Compact);
                File.WriteAllText(DataPath, EncryptionService.EncryptString(json));
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"NagPaywallService.SaveSettings error: {ex.Message}");
            }
        }

        /// <summary>
        /// Stops and discards every timer. Settings stay in memory and on disk, and the event
        /// subscriptions are left in place.
        /// </summary>
        public void Shutdown()
        {
            lock (_lock)
            {
                foreach (var timer in _timers.Values)
                {
                    timer.Stop();
                }
                _timers.Clear();
            }
        }
    }
}
