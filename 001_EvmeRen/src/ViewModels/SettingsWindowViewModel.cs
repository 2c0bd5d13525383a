/*
 * Holds the settings window's state and answers its questions about what the account owns. The
 * Initial* properties and InitialDirectories keep a baseline that callers fill in, and only the
 * directory list is compared against it here. Most unlock checks resolve a service from
 * App.Services on every call and turn a missing service or any exception into false, so a failed
 * lookup shows the feature as locked. Each price-line method reads a store price, keeps a fixed
 * amount when that read is unavailable, and formats the result through one shared localized
 * template.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;

namespace EvmeRen.ViewModels
{
    /// <summary>
    /// The only member that raises change notifications is OnPropertyChanged at the bottom. Every
    /// other property is an auto-property, so changes made to them later are not pushed to
    /// bindings.
    /// </summary>
    public class SettingsWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// A new UpdateService is created with every view model instance and is never shared
        /// between windows.
        /// </summary>
        public UpdateService UpdateService { get; } = new UpdateService();
        /// <summary>
        /// Nothing in this class reads these Initial* values. They are plain slots with defaults
        /// that the window's own code sets and reads.
        /// </summary>
        public bool InitialSkipExitConfirmation { get; set; }
        public string InitialDefaultWindow { get; set; } = "Home";
        /// <summary>
        /// Captured once, when the instance is constructed, from the machine's local time zone id.
        /// </summary>
        public string InitialTimezone { get; set; } = System.TimeZoneInfo.Local.Id;
        public bool InitialMinimizeToTaskiconOnClose { get; set; }
        public bool InitialShowSystemTrayIcon { get; set; } = true;
        public bool InitialLaunchWithWindows { get; set; } = true;
        public bool InitialMinimizeToTaskicon { get; set; }
        public bool InitialStartMinimizedToTaskicon { get; set; }
        public bool InitialUseAppBackground { get; set; }
        public string InitialMainWindowBackgroundImagePath { get; set; }
        public bool InitialUseSolidColor { get; set; } = true;
        public System.Windows.Media.Brush InitialMainWindowSolidColorBackground { get; set; }
        public bool InitialMainWindowSolidColorSet { get; set; }

        // Initial background presets, put back on cancel.
        public string InitialAppBackground { get; set; } = "GEAR";
        public string InitialLoadingBackground { get; set; } = "GEAR";

        /// <summary>
        /// Like the two flags below, this is only stored here and no method in this class reads it.
        /// </summary>
        public bool SuppressDirectoryEvents { get; set; }
        public bool DirectoriesChanged { get; set; }
        public bool GameAddingInitiated { get; set; }

        public string LatestRemoteVersion { get; set; }
        /// <summary>
        /// An ObservableCollection, so a bound list updates itself whenever paths are added or
        /// removed.
        /// </summary>
        public ObservableCollection<string> Directories { get; } = new ObservableCollection<string>();
        public bool OkWasClicked { get; set; }
        public string SelectedDirectory { get; set; }
        /// <summary>
        /// Compared item by item with Directories by AreDirectoriesDifferentFromInitial, and
        /// refilled by SyncInitialDirectoriesBaseline.
        /// </summary>
        public List<string> InitialDirectories { get; } = new();

        public string GetDataFolderPath() => SettingsService.GetDataFolderPath();
        /// <summary>
        /// The path is rebuilt on every call, so it follows whatever the data folder resolves to at
        /// that moment.
        /// </summary>
        public string GetSettingsFilePath() => Path.Combine(GetDataFolderPath(), "QK3VN.sysdat");

        // Returns true when the user's account owns the Premium Backgrounds unlock
        public bool IsPremiumBackgroundsUnlocked()
        {
            // A failure to resolve the service or an IsOwned call that throws both end in false,
            // so the feature shows as locked.
            try
            {
                var entitlements = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                // When the service isn't registered, the null-conditional call yields null and ??
                // turns that into false.
                return entitlements?.IsOwned("premium_backgrounds") ?? false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to check premium backgrounds unlock status: {ex.Message}");
                return false;
            }
        }

        // Bundle gate — same logic as plain premium-unlock.
        public bool IsPremiumBackgroundsBundleUnlocked()
        {
            // Checks the same premium_backgrounds entitlement, so this always returns exactly what
            // IsPremiumBackgroundsUnlocked returns.
            return IsPremiumBackgroundsUnlocked();
        }

        // The set of individual background feature IDs the user's account owns, so the
        // top-nav can compare each preset against the set without string-parsing every time.
        public HashSet<string> GetPurchasedBackgroundFeatureIds()
        {
            // Source of truth: every background feature the account actually owns, read
            // straight from EntitlementsService's loaded state.
            var result = new HashSet<string>();

            // If a lookup throws partway through the loop, the ids already added stay in the set
            // and are still returned.
            try
            {
                var entitlements = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                // With no entitlements service the caller gets an empty set, which
                // HasAnyPurchasedBackground reads as owning nothing.
                if (entitlements == null) return result;

                // Only background cards belong to "Your Backgrounds"; other owned flags
                // (games, unlocks) are filtered out by checking the background IDs only.
                foreach (var id in PremiumBackgroundFeatureIds)
                {
                    // One IsOwned call is made per id across all 24 ids, so the set holds only the
                    // ids in that list.
                    if (entitlements.IsOwned(id))
                    {
                        result.Add(id);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to get purchased backgrounds: {ex.Message}");
            }

            return result;
        }

        // The complete list of individually-purchasable premium background feature IDs.
        private static readonly string[] PremiumBackgroundFeatureIds = new[]
        {
            "bg_amethyst_cosmos", "bg_angular_shadows", "bg_ashen_splatter", "bg_black_screen",
            "bg_brushed_ebony", "bg_celestial_threads", "bg_control_room", "bg_dark_canvas",
            "bg_faceted_obsidian", "bg_gaming", "bg_galactic_divide", "bg_graphite_mosaic",
            "bg_lara_icy_defiance", "bg_midnight_pinstripes", "bg_molten_path", "bg_moonlit_gorge",
            "bg_nested_chevrons", "bg_nocturnal_hollow", "bg_onyx_leather", "bg_retro_invaders",
            "bg_spectral_silk", "bg_stellar_cradle", "bg_synthwave_sunrise", "bg_ultraviolet_horizon"
        };

        // True when the user owns the bundle or at least one individually-purchasable background.
        public bool HasAnyPurchasedBackground()
        {
            // Bundle owners return here early, which skips the 24 separate lookups below.
            if (IsPremiumBackgroundsBundleUnlocked()) return true;
            return GetPurchasedBackgroundFeatureIds().Count > 0;
        }

        // True once the account owns the theme_upgrade feature flag.
        public bool IsThemeUpgradeUnlocked()
        {
            try
            {
                var entitlements = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                return entitlements?.IsOwned("theme_upgrade") ?? false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to check theme upgrade unlock status: {ex.Message}");
                return false;
            }
        }

        // "Unlock All Themes for CR" price line, resolved from StoreInventoryService.
        // Falls back to 2500 CR when the inventory service isn't available.
        public string GetThemeUpgradePriceLine()
        {
            // Whatever the snapshot returns replaces this value, zero included. The 2500 only
            // survives when the service is missing or the call throws.
            int price = 2500;
            try
            {
                var inv = App.Services.GetService<EvmeRen.Services.Economy.StoreInventoryService>();
                if (inv != null)
                {
                    price = inv.GetPriceForFeatureFlagSnapshot("theme_upgrade");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to read theme upgrade price: {ex.Message}");
            }

            // The same template key is used for every price line in this class. With a format like
            // "{0} CR", a price of 2500 renders as "2,500 CR" under a culture that groups digits
            // with commas.
            var format = EvmeRen.Helpers.Localization.LocalizationManager.Instance["SettingsWindow_ThemeUpgradePrice"];
            // A null or malformed template makes string.Format throw, and the catch then falls
            // back to the plain "N0 CR" text.
            try { return string.Format(format, price.ToString("N0")); }
            catch { return $"{price:N0} CR"; }
        }

        // PowerUser keyboard control unlock. Prefers PowerUserGate.IsUnlocked and falls back
        // to the poweruser_kb_control entitlement.
        public bool IsPowerUserKBUnlocked()
        {
            try
            {
                var gate = App.Services.GetService<EvmeRen.Services.Economy.PowerUserGate>();
                // When the gate is registered its answer is final, and the entitlement below is
                // never consulted.
                if (gate != null) return gate.IsUnlocked;

                // Fallback when the gate isn't registered.
                var entitlements = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                return entitlements?.IsOwned("poweruser_kb_control") ?? false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to check PowerUser KB unlock status: {ex.Message}");
                return false;
            }
        }

        // PowerUser KB permanent-ownership flag. Prefers PowerUserGate.IsPermanentlyOwned and
        // falls back to the poweruser_kb_control entitlement.
        public bool IsPowerUserKBPermanentlyOwned()
        {
            try
            {
                var gate = App.Services.GetService<EvmeRen.Services.Economy.PowerUserGate>();
                if (gate != null) return gate.IsPermanentlyOwned;

                var entitlements = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                // Same fallback as IsPowerUserKBUnlocked, but here it asks for permanent ownership
                // instead of current access.
                return entitlements?.IsPermanentlyOwned("poweruser_kb_control") ?? false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to check PowerUser KB permanent-ownership status: {ex.Message}");
                return false;
            }
        }

        // PowerUser KB price line — same shape as GetThemeUpgradePriceLine.
        // Falls back to 1000 CR when the inventory has no positive price.
        public string GetPowerUserKBPriceLine()
        {
            int price = 1000;
            try
            {
                var inv = App.Services.GetService<EvmeRen.Services.Economy.StoreInventoryService>();
                if (inv != null)
                {
                    int snapshot = inv.GetPriceForFeatureFlagSnapshot("poweruser_kb_control_unlocked");
                    // Only a positive snapshot replaces the fallback; a snapshot of 0 still shows
                    // "1,000 CR".
                    if (snapshot > 0) price = snapshot;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to read PowerUser KB price: {ex.Message}");
            }

            var format = EvmeRen.Helpers.Localization.LocalizationManager.Instance["SettingsWindow_ThemeUpgradePrice"];
            try { return string.Format(format, price.ToString("N0")); }
            catch { return $"{price:N0} CR"; }
        }

        // Shares the theme-upgrade entitlement gate.
        public bool IsCustomColorsUnlocked()
        {
            // Custom colors have no key of their own and open together with the theme upgrade.
            return IsThemeUpgradeUnlocked();
        }

        // Loading-window custom-background gate, same gate as IsThemeUpgradeUnlocked.
        public bool IsLoadingWindowBackgroundUnlocked()
        {
            // Also tied to the theme_upgrade entitlement, so all three gates flip at the same
            // moment.
            return IsThemeUpgradeUnlocked();
        }

        // True once the user owns the GS Launcher, via GSLauncherAccess.
        public bool IsGSLauncherUnlocked()
        {
            // Ownership comes from a static helper rather than App.Services; any exception it
            // throws is logged and treated as not owned.
            try { return Helpers.GSLauncherAccess.IsOwned(); }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to check GS Launcher unlock status: {ex.Message}");
                return false;
            }
        }

        // GS Launcher price line, falling back to 3,000 CR.
        public string GetGSLauncherPriceLine()
        {
            // As with the theme price, any value the snapshot returns replaces 3000, zero
            // included.
            int price = 3000;
            try
            {
                var inv = App.Services.GetService<EvmeRen.Services.Economy.StoreInventoryService>();
                if (inv != null) price = inv.GetPriceForFeatureFlagSnapshot("gs_launcher");
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Failed to read GS Launcher price: {ex.Message}"); }
            var format = EvmeRen.Helpers.Localization.LocalizationManager.Instance["SettingsWindow_ThemeUpgradePrice"];
            try { return string.Format(format, price.ToString("N0")); } catch { return $"{price:N0} CR"; }
        }

        // Crosshair unlock — true once the user owns the Crosshair pack OR holds Pro.
        public bool IsCrosshairUnlocked()
        {
            try
            {
                var e = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                // Pro holders pass this check without owning the crosshair item; a missing service
                // gives false.
                return e != null && (e.IsOwned("crosshair") || e.IsPro);
            }
            catch { return false; }
        }

        /// <summary>
        /// Same shape as the other price lines, with 1250 as the fallback and the crosshair store
        /// key.
        /// </summary>
        public string GetCrosshairPriceLine()
        {
            int price = 1250;
            try
            {
                var inv = App.Services.GetService<EvmeRen.Services.Economy.StoreInventoryService>();
                if (inv != null) price = inv.GetPriceForFeatureFlagSnapshot("crosshair");
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Failed to read Crosshair price: {ex.Message}"); }
            var format = EvmeRen.Helpers.Localization.LocalizationManager.Instance["SettingsWindow_ThemeUpgradePrice"];
            try { return string.Format(format, price.ToString("N0")); } catch { return $"{price:N0} CR"; }
        }

        // Whether the user owns the custom-startup-page unlock OR holds Pro.
        public bool IsCustomStartupPageUnlocked()
        {
            try
            {
                var entitlements = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                // Either owning the item or holding Pro is enough; a missing service fails the
                // check.
                return entitlements != null && (entitlements.IsOwned("custom_startup_page") || entitlements.IsPro);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to check custom startup page unlock status: {ex.Message}");
                return false;
            }
        }

        // True while staff has "view as tier" active. Resolved live on each call.
        public bool IsPreviewingAccountTier()
        {
            try
            {
                var viewAs = App.Services.GetService<EvmeRen.Services.Economy.ViewAsService>();
                // Read fresh on each call, so a tier preview that starts or ends while the window
                // is open shows up on the next check.
                return viewAs?.IsSimulating ?? false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to check staff view-as preview state: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// After this call AreDirectoriesDifferentFromInitial returns false until Directories
        /// changes again.
        /// </summary>
        public void SyncInitialDirectoriesBaseline()
        {
            InitialDirectories.Clear();
            foreach (var d in Directories)
            {
                InitialDirectories.Add(d);
            }
        }

        /// <summary>
        /// The comparison depends on order and on exact text, so [A, B] against [B, A], or paths
        /// that differ only in letter case, count as changed.
        /// </summary>
        public bool AreDirectoriesDifferentFromInitial()
        {
            // A difference in count settles the answer before any element is compared.
            if (Directories.Count != InitialDirectories.Count)
                return true;
            for (var i = 0; i < Directories.Count; i++)
            {
                if (Directories[i] != InitialDirectories[i])
                    return true;
            }
            return false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Protected and not called from inside this class, so notifications only go out when a
        /// derived class or other code invokes it.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
