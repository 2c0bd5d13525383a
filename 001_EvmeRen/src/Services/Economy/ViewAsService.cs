using System;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Economy
{
    /// <summary>
    /// Staff view-as simulation service.
    ///
    /// Staff can pick a simulated view mode and preview a Mastery tier
    /// (0-11) locally. Persists the simulation state to user settings so
    /// the chip survives restarts. Fires <see cref="Changed"/> on every
    /// state change so ViewModels can re-derive without polling.
    /// </summary>
    public class ViewAsService
    {
        /// <summary>
        /// Settings key for the persisted view mode, stored as the enum name. Renaming it drops
        /// every staff member's saved mode back to Normal.
        /// </summary>
        private const string SettingKey = "StaffViewAsMode";
        /// <summary>
        /// Separate key for the tier preview. The value is stored as a double, not an int; see
        /// LoadPrestigePreview.
        /// </summary>
        private const string SettingKeyPrestigePreview = "StaffViewAsPrestige";

        private readonly L6DB2Cache _cache;
        /// <summary>
        /// Raw persisted choice. It is kept even after the role loses staff, but Mode masks it to
        /// Normal until staff returns.
        /// </summary>
        private ViewAsMode _persisted;
        private int _persistedPrestige;
        /// <summary>
        /// Availability seen at the last snapshot, so Changed fires only when the staff gate flips,
        /// not on every snapshot.
        /// </summary>
        private bool _lastAvailable;

        /// <summary>
        /// Fires when the effective ViewAsMode changes — the user picked
        /// a new mode, or the cache snapshot changed whether the account
        /// is staff.
        /// </summary>
        public event Action? Changed;

        public ViewAsService(L6DB2Cache cache)
        {
            // Load before subscribing, so the first snapshot event compares against settled state.
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _persisted = Load();
            _persistedPrestige = LoadPrestigePreview();

            // Track availability transitions so we can fire Changed when the
            // gate flips (cache snapshot with a new role) even if the
            // persisted _persisted value stays the same.
            _lastAvailable = IsAvailable;
            // The handler stays subscribed for the cache's lifetime; there is no unsubscribe.
            _cache.SnapshotChanged += _ =>
            {
                bool nowAvailable = IsAvailable;
                // Snapshots that leave staff status unchanged, such as balance updates, are
                // ignored here.
                if (nowAvailable == _lastAvailable) return;
                _lastAvailable = nowAvailable;
                RaiseChanged();
            };
        }

        /// <summary>
        /// True when the local install's snapshot Role is staff. The UI uses
        /// this to gate the chip visibility.
        /// </summary>
        public bool IsAvailable => StaffRole.IsStaff(_cache.Current?.Role);

        /// <summary>
        /// Effective mode for the current snapshot. Returns Normal when the
        /// account is no longer staff, regardless of what's in persistence.
        /// </summary>
        public ViewAsMode Mode => IsAvailable ? _persisted : ViewAsMode.Normal;

        /// <summary>
        /// True when actively simulating (i.e. Mode != Normal AND available).
        /// </summary>
        public bool IsSimulating => Mode != ViewAsMode.Normal;

        /// <summary>
        /// True when the real pro status should be hidden. Equivalent to
        /// IsSimulating, named separately so the intent reads cleanly at the
        /// call site.
        /// </summary>
        public bool SuppressPro => IsSimulating;

        /// <summary>
        /// True when the owned-keys fetch should be skipped in favour of an
        /// empty owned list — used by FreeBrandNew so the entire catalogue
        /// renders fresh.
        /// </summary>
        public bool SuppressOwnedKeys => Mode == ViewAsMode.FreeBrandNew;

        /// <summary>
        /// Switch the simulation mode. No-op when the local install's
        /// role is no longer staff. Persists + fires Changed.
        /// </summary>
        public void SetMode(ViewAsMode mode)
        {
            // Non-staff callers cannot change the persisted mode, so a demoted account keeps its
            // old value hidden behind Mode.
            if (!IsAvailable) return;
            // Re-selecting the current mode neither writes settings nor raises Changed.
            if (_persisted == mode) return;
            _persisted = mode;
            // A failed write is swallowed; the in-memory mode still changes for this session.
            Save(mode);
            RaiseChanged();
        }

        /// <summary>
        /// Currently selected simulated Mastery tier.
        /// Range 0-11. Returns 0 when the account is not staff.
        /// </summary>
        public int PrestigePreview => IsAvailable ? _persistedPrestige : 0;

        /// <summary>True when the preview is set to anything other than Tier 0.</summary>
        public bool IsPreviewingPrestige => PrestigePreview >= 1;

        /// <summary>
        /// Set the simulated tier. Clamps to 0-11 silently.
        /// Persists + fires Changed.
        /// </summary>
        public void SetPrestigePreview(int tier)
        {
            if (!IsAvailable) return;
            // Out-of-range input is clamped, not rejected. For example, 15 becomes 11 and -3
            // becomes 0. Equality is checked after clamping, so 15 while already at 11 is a no-op.
            int clamped = tier < 0 ? 0 : (tier > 11 ? 11 : tier);
            if (_persistedPrestige == clamped) return;
            _persistedPrestige = clamped;
            SavePrestigePreview(clamped);
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            // Snapshot the delegate so subscribers that unsubscribe during the loop don't alter
            // this iteration.
            var handler = Changed;
            if (handler == null) return;
            // Each subscriber is invoked separately so one throwing handler doesn't stop the rest
            // from re-deriving.
            foreach (Action sub in handler.GetInvocationList())
            {
                try { sub(); }
                catch (Exception ex)
                {
                    // Only the message is logged; the exception is not rethrown.
                    CrashLogger.Breadcrumb("ViewAsService.Changed subscriber (suppressed): " + ex.Message);
                }
            }
        }

        private static ViewAsMode Load()
        {
            try
            {
                // A missing setting yields null, which falls through to Normal.
                string? raw = SettingsService.GetSetting<string?>(SettingKey, null);
                // Enum.TryParse also accepts numeric strings, and the match is case-insensitive,
                // so "freebrandnew" parses.
                if (!string.IsNullOrWhiteSpace(raw) &&
                    Enum.TryParse<ViewAsMode>(raw, ignoreCase: true, out var parsed))
                    return parsed;
                // Blank or unparseable values fall back to Normal rather than throwing.
                return ViewAsMode.Normal;
            }
            catch { return ViewAsMode.Normal; }
        }

        private static void Save(ViewAsMode mode)
        {
            // Write failures are swallowed so a settings error never interrupts the UI action.
            try { SettingsService.SetSetting(SettingKey, mode.ToString()); }
            catch { }
        }

        /// <summary>
        /// The Prestige preview is stored as double and clamped to 0-11 on
        /// read. Reads return 0 on any failure so a corrupted setting can't
        /// brick the chip.
        /// </summary>
        private static int LoadPrestigePreview()
        {
            try
            {
                // Missing setting defaults to tier 0.
                double raw = SettingsService.GetSetting<double>(SettingKeyPrestigePreview, 0d);
                // The cast truncates toward zero, so a stored 3.9 reads as tier 3.
                int asInt = (int)raw;
                // Same 0-11 clamp as SetPrestigePreview, so a hand-edited 20 reads as 11.
                return asInt < 0 ? 0 : (asInt > 11 ? 11 : asInt);
            }
            catch { return 0; }
        }

        private static void SavePrestigePreview(int tier)
        {
            // Stored as double to match the type LoadPrestigePreview reads back.
            try { SettingsService.SetSetting(SettingKeyPrestigePreview, (double)tier); }
            catch { }
        }
    }
}
