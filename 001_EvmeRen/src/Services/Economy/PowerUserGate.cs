using System;
using System.IO;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Economy
{
    /// <summary>
    /// Locked paywall feature that grants keyboard control of the gamepad.
    /// The owner buys once to unlock; a free toggle turns keyboard control
    /// off and back on without repaying. The bought flag lives in the
    /// entitlement snapshot; the toggle is one small per-user local file, read
    /// synchronously.
    /// </summary>
    public class PowerUserGate
    {
        /// <summary>Paywall feature id.</summary>
        public const string FeatureId = "poweruser_kb_control";

        /// <summary>Store item FeatureFlagId.</summary>
        public const string FeatureFlagId = "poweruser_kb_control_unlocked";

        /// <summary>
        /// Relative to the app; not checked here.
        /// </summary>
        public const string PreviewImagePath = "img/Demo_Feature_PowerUserKB.jpg";

        private readonly EntitlementsService _entitlements;
        private readonly L6DB2Cache _cache;

        // Last observed bought state to turn entitlement-snapshot refreshes
        // into a single edge-triggered Changed.
        private bool _lastUnlocked;

        // Cached copy of the keyboard-control toggle; the value only changes
        // via the explicit setter.
        private bool? _enabledCache;

        private static string HintFilePath =>
            Path.Combine(SettingsService.GetDataFolderPath(), "PWK7G.sysdat");

        private static string EnabledFilePath =>
            Path.Combine(SettingsService.GetDataFolderPath(), "XQ4ZT.sysdat");

        public event Action? Changed;

        public event Action? UnlockHintRequested;

        private readonly object _hintLock = new object();
        private readonly object _enabledLock = new object();

        public PowerUserGate(EntitlementsService entitlements, L6DB2Cache cache)
        {
            _entitlements = entitlements ?? throw new ArgumentNullException(nameof(entitlements));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            // Seeded at construction so the first snapshot only raises Changed on a real ownership
            // change.
            _lastUnlocked = IsUnlocked;
            _cache.SnapshotChanged += OnSnapshotChanged;
        }

        /// <summary>True once the owner has bought the item (entitlement
        /// present in the snapshot).</summary>
        public bool IsUnlocked => _entitlements.IsOwned(FeatureId);

        /// <summary>
        /// Permanent ownership only.
        /// </summary>
        public bool IsPermanentlyOwned => _entitlements.IsPermanentlyOwned(FeatureId);

        /// <summary>The free keyboard-control toggle; the bought flag is
        /// untouched. Per-user local state, defaults to on.</summary>
        public bool IsKeyboardControlEnabled
        {
            get
            {
                lock (_enabledLock)
                {
                    // Read from disk at most once per instance; later reads use the cache.
                    _enabledCache ??= ReadEnabled();
                    return _enabledCache.Value;
                }
            }
            set
            {
                lock (_enabledLock)
                {
                    // No write or event when the value is unchanged.
                    if (_enabledCache == value) return;
                    _enabledCache = value;
                    WriteEnabled(value);
                }
                // Raised outside _enabledLock so handlers can read the property without
                // deadlocking.
                try
                {
                    Changed?.Invoke();
                }
                catch
                {
                    // swallow — subscribers must not fault the caller
                }
            }
        }

        /// <summary>Bought AND switched on.</summary>
        public bool IsActive => IsUnlocked && IsKeyboardControlEnabled;

        /// <summary>
        /// Edge-triggered: snapshot refreshes that don't change ownership raise nothing. Runs on
        /// the snapshot thread without a lock.
        /// </summary>
        private void OnSnapshotChanged(L6DB2Cache.Snapshot snap)
        {
            bool now = IsUnlocked;
            if (now == _lastUnlocked) return;
            _lastUnlocked = now;
            try
            {
                Changed?.Invoke();
            }
            catch
            {
                // swallow — bus subscribers must not fault the snapshot loop
            }
        }

        /// <summary>
        /// Raises the one-time unlock hint. The flag persists once shown, so
        /// it never repeats even across restarts. While simulating another
        /// account tier the flag is bypassed and the hint fires every time.
        /// </summary>
        public void ShowUnlockHintOnce()
        {
            var viewAs = App.Services?.GetService<ViewAsService>();
            // Previewing another tier bypasses and never writes the persisted flag, so previews
            // don't use up the real hint.
            if (viewAs?.IsSimulating == true)
            {
                try
                {
                    UnlockHintRequested?.Invoke();
                }
                catch
                {
                    // swallow — UI bus must not fault the controller
                }
                return;
            }

            // Read-then-write under the lock makes only one caller win; the flag is saved before
            // raising the event.
            lock (_hintLock)
            {
                if (ReadHintShown()) return;
                WriteHintShown();
            }

            try
            {
                UnlockHintRequested?.Invoke();
            }
            catch
            {
                // swallow — UI bus must not fault the controller
            }
        }

        private static bool ReadHintShown()
        {
            try
            {
                if (File.Exists(HintFilePath))
                {
                    string encrypted = File.ReadAllText(HintFilePath);
                    string json = EncryptionService.DecryptString(encrypted);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        var state = JsonSerializer.Deserialize<HintState>(json);
                        if (state != null) return state.Shown;
                    }
                }
            }
            catch
            {
                // corrupt file — treat as not shown, hint stays available
            }
            return false;
        }

        private static void WriteHintShown()
        {
            try
            {
                string? dir = Path.GetDirectoryName(HintFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var state = new HintState { Shown = true };
                string json = JsonSerializer.Serialize(state);
                File.WriteAllText(HintFilePath, EncryptionService.EncryptString(json));
            }
            catch
            {
                // best effort — worst case the hint shows once more
            }
        }

        private static bool ReadEnabled()
        {
            try
            {
                if (File.Exists(EnabledFilePath))
                {
                    string encrypted = File.ReadAllText(EnabledFilePath);
                    string json = EncryptionService.DecryptString(encrypted);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        var state = JsonSerializer.Deserialize<EnabledState>(json);
                        if (state != null) return state.Enabled;
                    }
                }
            }
            catch
            {
                // corrupt file — fall through to default-on
            }
            // Missing, empty or unreadable file means keyboard control is on.
            return true;
        }

        private static void WriteEnabled(bool enabled)
        {
            try
            {
                string? dir = Path.GetDirectoryName(EnabledFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var state = new EnabledState { Enabled = enabled };
                string json = JsonSerializer.Serialize(state);
                File.WriteAllText(EnabledFilePath, EncryptionService.EncryptString(json));
            }
            catch
            {
                // best effort — toggle still applies in-memory for this session
            }
        }

        private sealed class HintState
        {
            public bool Shown { get; set; }
        }

        private sealed class EnabledState
        {
            public bool Enabled { get; set; } = true;
        }
    }
}
