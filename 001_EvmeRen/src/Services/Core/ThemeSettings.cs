using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Services.Profile;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Core;

public static class ThemeSettings
{
    public static Color DefaultBackgroundColor => Color.FromRgb(14, 14, 14);

    public const string CurrencySymbol = " CR";

    public const string DefaultBackgroundColorHex = "#0E0E0E";

    private const string ThemeConfigFileName = "TH6BQ.sysdat";
    private const string RetroConfigFileName = "RC5JN.sysdat";

    private static readonly object _themeFileLock = new object();
    private static readonly object _retroFileLock = new object();
    private static readonly string[] _themeMigrationKeys = new[]
    {
        "LoadingBackground", "AppBackground", "UseAppBackground", "UseSolidColor",
        "GradientColors", "CustomColors", "CustomGradients", "SelectedSolidColor", "SelectedBackgroundGradient"
    };
    private static readonly string[] _retroMigrationKeys = new[]
    {
        "SinglePlayerBacklogFilter", "MultiPlayerBacklogFilter", "BacklogViewMode",
        "BacklogBoardTagFilter", "BacklogSortKey", "BacklogStatusMigrated",
        "CompletedSelectedTab", "CompletedSelectedConsole", "PriceChartingToken",
        "CompletedHistoryBackfilled_v2", "CompletedDateHealRuns_v1", "CompletedSystemHealRuns_v1"
    };

    /// <summary>Folder where store files live — delegates to the central SettingsService path.</summary>
    private static string GetDataFolderPath() => SettingsService.GetDataFolderPath();

    /// <summary>Theme/background preferences store — still written as TH6BQ.sysdat. Migrates keys once on first use.</summary>
    private static bool _themeMigrated;
    private static bool _retroMigrated;

    private static string ThemeConfigPath()
    {
        var path = Path.Combine(GetDataFolderPath(), ThemeConfigFileName);
        lock (_themeFileLock)
        {
            if (!_themeMigrated)
            {
                // The flag is set before the migration runs, so a failing or partial migration is
                // not retried later in this process. The lock only covers this check, not later
                // reads or writes of the file.
                _themeMigrated = true;
                // Keys are copied from the shared legacy store only when the new store does not
                // exist yet. An existing theme file, even an empty one, is never overwritten by
                // legacy values.
                if (!File.Exists(path)) MigrateKeysFromLegacy(path, _themeMigrationKeys);
            }
        }

        return path;
    }

    /// <summary>Backlog/UI preferences store — still written as RC5JN.sysdat. Migrates keys once.</summary>
    private static string RetroConfigPath()
    {
        var path = Path.Combine(GetDataFolderPath(), RetroConfigFileName);
        lock (_retroFileLock)
        {
            if (!_retroMigrated)
            {
                _retroMigrated = true;
                if (!File.Exists(path)) MigrateKeysFromLegacy(path, _retroMigrationKeys);
            }
        }

        return path;
    }

    private static void MigrateKeysFromLegacy(string destPath, string[] keys)
    {
        try
        {
            var legacyPath = Path.Combine(GetDataFolderPath(), "QK3VN.sysdat");
            if (!File.Exists(legacyPath)) return;
            var content = SecureFileService.ReadDecryptedWithBackup(legacyPath);
            // An empty or unreadable legacy file leaves the new store absent, so readers fall back
            // to their built-in defaults.
            if (string.IsNullOrEmpty(content)) return;
            var subset = new Dictionary<string, object>();
            using (var doc = JsonDocument.Parse(content))
            {
                var root = doc.RootElement;
                foreach (var k in keys)
                    if (root.TryGetProperty(k, out var v)) subset[k] = v.Clone();
            }

            // When the legacy file holds none of the keys, no destination file is written. The
            // store is then created by its first save.
            if (subset.Count == 0) return;
            var json = JsonSerializer.Serialize(subset, EvmeRen.Helpers.JsonOptionsProvider.Indented);
            SecureFileService.AtomicWriteAllText(destPath, EncryptionService.EncryptString(json));
        }
        catch
        {
            // Migration is best-effort, not critical for operation
        }
    }

    /// <summary>
    /// Deletes the theme/backlog store files (and their .bak/.tmp companions) so the
    /// app falls back to built-in defaults. Used to recover from a corrupt store.
    /// </summary>
    public static void ResetThemeAndConfigStores()
    {
        lock (_themeFileLock)
        {
            TryDeleteStoreFile(Path.Combine(GetDataFolderPath(), ThemeConfigFileName));
            // Marking the store as migrated stops the next ThemeConfigPath call from copying
            // legacy keys back into the file that was just deleted.
            _themeMigrated = true; // don't re-migrate from legacy after an explicit reset
        }

        lock (_retroFileLock)
        {
            TryDeleteStoreFile(Path.Combine(GetDataFolderPath(), RetroConfigFileName));
            _retroMigrated = true; // don't re-migrate from legacy after an explicit reset
        }

        // The cached background tuple would otherwise keep returning values from the deleted file
        // until its stamp changed.
        lock (_bgCacheLock) _bgCache = null;
    }

    private static void TryDeleteStoreFile(string path)
    {
        // The .bak and .tmp companions are removed as well. Any of them left behind could be read
        // back in place of the deleted main file.
        foreach (var p in new[] { path, path + ".bak", path + ".tmp" })
        {
            try
            {
                if (File.Exists(p))
                {
                    // Clearing attributes first lets the delete go through on a file marked
                    // read-only.
                    File.SetAttributes(p, FileAttributes.Normal);
                    File.Delete(p);
                }
            }
            catch
            {
                // Ignored: clearing a corrupt store is best-effort
            }
        }
    }

    /// <summary>
    /// Saves background selections to the theme store
    /// </summary>
    public static void SaveBackgroundSelections(string loadingBackground, string appBackground,
        bool useAppBackground, bool useSolidColor)
    {
        try
        {
            var settingsFilePath = ThemeConfigPath();

            var wallpaperSettings = new Dictionary<string, object>();

            // Read existing settings if they exist
            if (File.Exists(settingsFilePath))
            {
                var existingContent = SecureFileService.ReadDecryptedWithBackup(settingsFilePath);
                if (!string.IsNullOrEmpty(existingContent))
                {
                    using var doc = JsonDocument.Parse(existingContent);
                    // Every key other than the four written below is carried over, so colours,
                    // gradients and the selected gradient survive a background save.
                    foreach (var prop in doc.RootElement.EnumerateObject())
                        if (prop.Name != "LoadingBackground" && prop.Name != "AppBackground" &&
                            prop.Name != "UseAppBackground" && prop.Name != "UseSolidColor")
                            // Clone so the element outlives the parsed document
                            wallpaperSettings[prop.Name] = prop.Value.Clone();
                }
            }

            // Update only the background-related properties
            wallpaperSettings["LoadingBackground"] = loadingBackground ?? "GEAR";
            // Unlike LoadingBackground, AppBackground has no fallback here, so a null argument is
            // stored as JSON null.
            wallpaperSettings["AppBackground"] = appBackground;
            wallpaperSettings["UseAppBackground"] = useAppBackground;
            wallpaperSettings["UseSolidColor"] = useSolidColor;

            var json = JsonSerializer.Serialize(wallpaperSettings, EvmeRen.Helpers.JsonOptionsProvider.Indented);
            var encrypted = EncryptionService.EncryptString(json);
            SecureFileService.AtomicWriteAllText(settingsFilePath, encrypted);
            // Clearing the cache after the write means the next LoadBackgroundSettings decrypts
            // the new file rather than relying on the file stamp having moved.
            lock (_bgCacheLock) _bgCache = null; // invalidate cached background settings
        }
        catch (Exception)
        {
            // Ignored: persisting background preference is best-effort
        }
    }

    /// <summary>
    /// Saves only the UseSolidColor and UseAppBackground flags to the theme store.
    /// Preserves all other settings including the user's AppBackground name.
    /// </summary>
    public static void SaveBackgroundModeFlags(bool useSolidColor, bool useAppBackground, string? appBackgroundName = null)
    {
        WriteBackgroundModeFlags(useSolidColor, useAppBackground, appBackgroundName);
    }

    /// <summary>
    /// Resolves a background name to its bundled image path, or null if the name doesn't map to a known image.
    /// Pure lookup against KnownBackgroundNames and the bundled img/bg pack — the input name itself is never stored.
    /// </summary>
    public static string? ResolveBackgroundImagePath(string backgroundName)
    {
        if (string.IsNullOrWhiteSpace(backgroundName)) return null;
        var extensions = new[] { ".jpg", ".png", ".jpeg" };
        foreach (var name in KnownBackgroundNames)
        {
            // The match ignores case, but the pack URI is built from the canonical casing in
            // KnownBackgroundNames. For example, "synthwave sunrise" resolves to
            // ".../img/bg/Synthwave Sunrise.jpg".
            if (!string.Equals(name, backgroundName, StringComparison.OrdinalIgnoreCase)) continue;
            // Extensions are probed in this order, and the first bundled resource found wins. A
            // .jpg therefore shadows a .png of the same name.
            foreach (var ext in extensions)
            {
                var packUri = $"pack://application:,,,/img/bg/{name}{ext}";
                if (IsPackUriValid(packUri))
                    return packUri;
            }
        }

        return null;
    }

    public static bool IsValidImagePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Pack URIs are accepted without probing the resource. Only file-system paths are checked
        // for existence.
        if (path.StartsWith("pack://", StringComparison.OrdinalIgnoreCase)) return true;
        return File.Exists(path);
    }

    private static bool IsPackUriValid(string packUri)
    {
        try
        {
            var uri = new Uri(packUri, UriKind.Absolute);
            // GetResourceStream either returns null or throws for a missing resource. Both cases
            // are treated as "not bundled".
            var resource = Application.GetResourceStream(uri);
            if (resource != null)
            {
                // The stream is only opened to test that the resource exists, so it is closed
                // straight away.
                resource.Stream.Dispose();
                return true;
            }
        }
        catch (Exception)
        {
            // Ignored: resource may not exist
        }

        return false;
    }

    // Memoize the on-disk read: each read would decrypt the theme store.
    // Invalidated on save/reset and when the file changes on disk.
    private static (string Loading, string App, bool UseAppBackground, bool UseSolidColor)? _bgCache;
    private static DateTime _bgCacheStampUtc;
    private static readonly object _bgCacheLock = new();

    /// <summary>
    /// Loads background settings from the theme store
    /// Returns (LoadingBackground, AppBackground, UseAppBackground, UseSolidColor)
    /// </summary>
    public static (string LoadingBackground, string AppBackground, bool UseAppBackground, bool UseSolidColor)
        LoadBackgroundSettings()
    {
        var settingsFilePath = ThemeConfigPath();
        lock (_bgCacheLock)
        {
            var stamp = DateTime.MinValue;
            try
            {
                if (File.Exists(settingsFilePath))
                    stamp = File.GetLastWriteTimeUtc(settingsFilePath);
            }
            catch
            {
                // File stamp unavailable — fall through to core read
            }

            // The cache is reused only while the file's last-write stamp is unchanged, so an edit
            // made by another process or by a save path that does not clear the cache is still
            // picked up. When the file is missing the stamp stays DateTime.MinValue, so a cached
            // result stays valid until the file appears.
            if (_bgCache.HasValue && stamp == _bgCacheStampUtc)
                return _bgCache.Value;

            var result = LoadBackgroundSettingsCore(settingsFilePath);
            _bgCache = result;
            _bgCacheStampUtc = stamp;
            return result;
        }
    }

    private static (string, string, bool, bool) LoadBackgroundSettingsCore(string settingsFilePath)
    {
        var loadingBackground = "GEAR";
        var appBackground = "GEAR";
        var useAppBackground = false;
        // With no stored file, the result is solid colour on and app image off.
        var useSolidColor = true; // default to solid color

        try
        {
            if (File.Exists(settingsFilePath))
            {
                var encryptedContent = SecureFileService.ReadDecryptedWithBackup(settingsFilePath);
                // Only null is guarded here. An empty string fails in Parse, and the catch keeps
                // the defaults.
                if (encryptedContent != null)
                {
                    using var doc = JsonDocument.Parse(encryptedContent);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("LoadingBackground", out var loadingBackgroundElement))
                        loadingBackground = loadingBackgroundElement.GetString();
                    if (root.TryGetProperty("AppBackground", out var appBackgroundElement))
                        appBackground = appBackgroundElement.GetString();
                    if (root.TryGetProperty("UseAppBackground", out var useAppBackgroundElement))
                        useAppBackground = useAppBackgroundElement.GetBoolean();
                    if (root.TryGetProperty("UseSolidColor", out var useSolidColorElement))
                        useSolidColor = useSolidColorElement.GetBoolean();
                }
            }
        }
        catch (Exception)
        {
            // Ignored: loading stored preference failed; defaults remain
        }

        return (loadingBackground, appBackground, useAppBackground, useSolidColor);
    }

    /// <summary>
    /// Applies a background image to a window
    /// </summary>
    public static void ApplyBackgroundToWindow(Window window, string backgroundName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(backgroundName))
                backgroundName = "GEAR";

            // Find the background image from embedded resources
            var imagePath = ResolveBackgroundImagePath(backgroundName);

            if (imagePath == null) return;

            // The loading and main windows receive the path directly. The main window also needs
            // its solid brush cleared, because a non-null brush would take precedence over the
            // image.
            if (window is Views.Windows.LoadingWindow loadingWindow)
                loadingWindow.BackgroundImagePath = imagePath;
            else if (window is MainWindow mainWindow)
            {
                mainWindow.ViewModel.BackgroundImagePath = imagePath;
                mainWindow.ViewModel.SolidColorBackground = null;
                mainWindow.UpdateBackgroundImage();
            }
            else
            {
                // Other windows may not have built their visual tree yet, so the lookup waits for
                // Loaded. If the window has already loaded, this handler never runs.
                window.Loaded += (s, e) =>
                {
                    try
                    {
                        // Other dialogs: find the BackgroundImage control
                        var bgImage = window.FindName("BackgroundImage") as Image;
                        // FindName only sees names in the window's own namescope. The visual-tree
                        // walk also finds an Image named inside templates or user controls.
                        if (bgImage == null)
                            bgImage = FindVisualChild<Image>(window, "BackgroundImage");
                        if (bgImage != null)
                        {
                            var bitmap = EvmeRen.Helpers.Imaging.GatedBitmap.FromUri(imagePath);
                            if (bitmap != null) bgImage.Source = bitmap;
                        }
                    }
                    catch (Exception)
                    {
                        // Ignored: applying loaded background failed; window will use default
                    }
                };
            }
        }
        catch (Exception)
        {
            // Ignored: applying background to window is best-effort
        }
    }

    private static T? FindVisualChild<T>(DependencyObject parent, string childName) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            // The match is depth-first in child order, and the first element of type T with that
            // name is returned.
            if (child is T typedChild &&
                typedChild is FrameworkElement element &&
                element.Name == childName)
                return typedChild;

            var foundChild = FindVisualChild<T>(child, childName);
            if (foundChild != null) return foundChild;
        }

        return null;
    }

    // Known background app names (keep in sync with img/bg)
    private static readonly string[] KnownBackgroundNames = new[]
    {
        "Amethyst Cosmos",
        "Angular Shadows",
        "Ashen Splatter",
        "Black Screen",
        "Brushed Ebony",
        "Celestial Threads",
        "Control Room",
        "Dark Canvas",
        "Faceted Obsidian",
        "GAMING",
        "Galactic Divide",
        "GEAR",
        "Graphite Mosaic",
        "Lara Icy Defiance",
        "Midnight Pinstripes",
        "Molten Path",
        "Moonlit Gorge",
        "Nested Chevrons",
        "Nocturnal Hollow",
        "Onyx Leather",
        "RETRO INVADERS",
        "Spectral Silk",
        "Stellar Cradle",
        "Synthwave Sunrise",
        "Ultraviolet Horizon"
    };

    /// <summary>
    /// Reapplies background settings to all open windows (helper method)
    /// </summary>
    public static void ApplyBackgroundsToOpenWindows(string loadingBackground, string appBackground,
        bool useSolidColor = false, Color? solidColor = null, bool useAppBackground = true)
    {
        try
        {
            var loadingImagePath = ResolveBackgroundImagePath(loadingBackground);

            // Apply to loading window if it's open
            var loadingWindow = Application.Current.Windows.OfType<Views.Windows.LoadingWindow>().FirstOrDefault();
            // An unresolvable loading name leaves the loading window's current image unchanged.
            if (loadingWindow != null && IsValidImagePath(loadingImagePath))
                loadingWindow.BackgroundImagePath = loadingImagePath;

            // Apply to main window if it's open
            var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (mainWindow != null)
            {
                if (useSolidColor)
                {
                    // Apply provided color or load from the theme store
                    var brush = solidColor.HasValue ? (Brush)new SolidColorBrush(solidColor.Value) : LoadSelectedBackgroundBrush();
                    mainWindow.ViewModel.SolidColorBackground = brush;
                    mainWindow.ViewModel.BackgroundImagePath = null;
                }
                else if (useAppBackground && !string.IsNullOrEmpty(appBackground))
                {
                    var appImagePath = ResolveBackgroundImagePath(appBackground);
                    // An app background name that does not resolve leaves both brush and image as
                    // they were. UpdateBackgroundImage below still runs.
                    if (IsValidImagePath(appImagePath))
                    {
                        mainWindow.ViewModel.BackgroundImagePath = appImagePath;
                        mainWindow.ViewModel.SolidColorBackground = null;
                    }
                }
                else
                {
                    mainWindow.ViewModel.SolidColorBackground = null;
                    // An empty string, rather than null, marks "no image and no colour".
                    mainWindow.ViewModel.BackgroundImagePath = string.Empty;
                }

                mainWindow.UpdateBackgroundImage();
            }
        }
        catch (Exception)
        {
            // Ignored: reapplying backgrounds to open windows is best-effort
        }
    }

    /// <summary>
    /// Determines if a background is premium (should show PREMIUM label)
    /// </summary>
    public static bool IsBackgroundPremium(string backgroundName)
    {
        // List of premium backgrounds
        var premiumBackgrounds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AMETHYST COSMOS",
            "ANGULAR SHADOWS",
            "ASHEN SPLATTER",
            "CELESTIAL THREADS",
            "CONTROL ROOM",
            "GALACTIC DIVIDE",
            "LARA ICY DEFIANCE",
            "MOLTEN PATH",
            "NESTED CHEVRONS",
            "NOCTURNAL HOLLOW",
            "ONYX LEATHER",
            "RETRO INVADERS",
            "STELLAR CRADLE",
            "SYNTHWAVE SUNRISE",
            "ULTRAVIOLET HORIZON",
            "GAMING",
        };

        // ToUpper uses the current culture. A null name becomes a null lookup key, which this
        // comparer hashes without throwing.
        var upperName = backgroundName?.ToUpper();
        return premiumBackgrounds.Contains(upperName!);
    }

    /// <summary>
    /// Returns the FeatureId for a background.
    /// </summary>
    public static string GetBackgroundFeatureId(string backgroundName)
    {
        // Stored FeatureId is the lower-cased form with spaces as underscores.
        return $"bg_{backgroundName.ToLowerInvariant().Replace(" ", "_")}";
    }

    /// <summary>
    /// Populates background dropdowns with hardcoded list
    /// </summary>
    public static void PopulateBackgroundDropdowns(ComboBox loadingComboBox, ComboBox appComboBox,
        HashSet<string>? purchasedFeatureIds = null, bool bundleUnlocked = false)
    {
        loadingComboBox.Items.Clear();
        appComboBox.Items.Clear();

        // Known backgrounds list (keep in sync with img/bg)
        var backgrounds = new List<string>(KnownBackgroundNames);

        foreach (var background in backgrounds)
        {
            // Items are upper-cased display names. Feature ids and the saved-name matching below
            // both rely on this form.
            var appName = background.ToUpper();

            // Every background is available for loading, regardless of licensing
            loadingComboBox.Items.Add(appName);

            // GEAR is loading-only. The bundle unlocks every background; otherwise the
            // user must own the background's feature to add it to the app dropdown.
            if (string.Equals(appName, "GEAR", StringComparison.OrdinalIgnoreCase))
                continue;
            // With the bundle off and no purchase set, the app dropdown ends up empty apart from
            // any caller-added items, which Clear above removed.
            if (bundleUnlocked)
            {
                appComboBox.Items.Add(appName);
            }
            else if (purchasedFeatureIds != null)
            {
                var featureId = GetBackgroundFeatureId(appName);
                if (purchasedFeatureIds.Contains(featureId)) appComboBox.Items.Add(appName);
            }
        }

        // Load saved selections
        var (savedLoadingBackground, savedAppBackground, _, _) = LoadBackgroundSettings();

        // Set selections
        if (!string.IsNullOrWhiteSpace(savedLoadingBackground))
            foreach (var item in loadingComboBox.Items)
                if (item.ToString() == savedLoadingBackground?.ToUpper())
                {
                    loadingComboBox.SelectedItem = item;
                    break;
                }

        // No GEAR fallback exists for the app dropdown, so an unowned or unknown saved name leaves
        // it unselected.
        if (!string.IsNullOrWhiteSpace(savedAppBackground))
            foreach (var item in appComboBox.Items)
                if (item.ToString() == savedAppBackground?.ToUpper())
                {
                    appComboBox.SelectedItem = item;
                    break;
                }

        // Default to GEAR if nothing selected
        if (loadingComboBox.SelectedItem == null)
            // Find GEAR in the dropdown
            foreach (var item in loadingComboBox.Items)
                if (item.ToString() == "GEAR")
                {
                    loadingComboBox.SelectedItem = item;
                    break;
                }
    }

    /// <summary>
    /// Saves gradient colors to the theme store
    /// </summary>
    public static void SaveGradientColors(List<System.Windows.Media.Color> gradientColors)
    {
        try
        {
            var settingsFilePath = ThemeConfigPath();

            // When the store does not exist yet, an empty object is used, so the gradient colours
            // still create the file.
            {
                var existingContent = File.Exists(settingsFilePath)
                    ? SecureFileService.ReadDecryptedWithBackup(settingsFilePath)
                    : "{}";

                if (existingContent != null)
                {
                    // Preserve existing settings
                    using var doc = JsonDocument.Parse(existingContent);
                    var wallpaperSettings = new Dictionary<string, object>();

                    foreach (var prop in doc.RootElement.EnumerateObject())
                        if (prop.Name != "GradientColors")
                            wallpaperSettings[prop.Name] = prop.Value;

                    // Add/update gradient colors
                    wallpaperSettings["GradientColors"] =
                        gradientColors.Select(c => c.ToString()).ToList();

                    var updatedJson = JsonSerializer.Serialize(wallpaperSettings, EvmeRen.Helpers.JsonOptionsProvider.Indented);

                    var encryptedUpdatedJson = EncryptionService.EncryptString(updatedJson);
                    SecureFileService.AtomicWriteAllText(settingsFilePath, encryptedUpdatedJson);
                }
            }
        }
        catch (Exception)
        {
            // Ignored: persisting gradient colours is best-effort
        }
    }

    /// <summary>
    /// Loads gradient colors from the theme store
    /// </summary>
    public static List<System.Windows.Media.Color> LoadGradientColors()
    {
        try
        {
            var settingsFilePath = ThemeConfigPath();

            if (File.Exists(settingsFilePath))
            {
                var encryptedContent = SecureFileService.ReadDecryptedWithBackup(settingsFilePath);

                if (encryptedContent != null)
                {
                    using var doc = JsonDocument.Parse(encryptedContent);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("GradientColors", out var colorsElement))
                    {
                        var hexColors = new List<System.Windows.Media.Color>();

                        foreach (var item in colorsElement.EnumerateArray())
                        {
                            var colorStr = item.GetString();
                            if (!string.IsNullOrWhiteSpace(colorStr))
                                hexColors.Add((System.Windows.Media.Color)
                                    System.Windows.Media.ColorConverter.ConvertFromString(colorStr));
                        }

                        return hexColors;
                    }
                }
            }

            // Return empty list when no gradient colors are stored
            return new List<System.Windows.Media.Color>();
        }
        catch (Exception)
        {
            return new List<System.Windows.Media.Color>();
        }
    }

    /// <summary>
    /// Saves custom colors (Full Color List) to the theme store
    /// </summary>
    public static void SaveCustomColors(List<System.Windows.Media.Color> customColors)
    {
        try
        {
            var settingsFilePath = ThemeConfigPath();

            // As with gradients, a missing theme file starts from an empty object.
            {
                var existingContent = File.Exists(settingsFilePath)
                    ? SecureFileService.ReadDecryptedWithBackup(settingsFilePath)
                    : "{}";

                if (existingContent != null)
                {
                    using var doc = JsonDocument.Parse(existingContent);
                    var wallpaperSettings = new Dictionary<string, object>();

                    foreach (var prop in doc.RootElement.EnumerateObject())
                        if (prop.Name != "CustomColors")
                            wallpaperSettings[prop.Name] = prop.Value;

                    wallpaperSettings["CustomColors"] = customColors.Select(c => c.ToString()).ToList();

                    var updatedJson = JsonSerializer.Serialize(wallpaperSettings, EvmeRen.Helpers.JsonOptionsProvider.Indented);
                    var encryptedUpdatedJson = EncryptionService.EncryptString(updatedJson);
                    SecureFileService.AtomicWriteAllText(settingsFilePath, encryptedUpdatedJson);
                }
            }
        }
        catch (Exception)
        {
            // Ignored: persisting custom colours is best-effort
        }
    }

    /// <summary>
    /// Saves custom gradients (Full Gradient List) to the theme store
    /// </summary>
    public static void SaveCustomGradients(List<List<System.Windows.Media.Color>> customGradients)
    {
        try
        {
            var settingsFilePath = ThemeConfigPath();

            {
                var existingContent = File.Exists(settingsFilePath)
                    ? SecureFileService.ReadDecryptedWithBackup(settingsFilePath)
                    : "{}";

                if (existingContent != null)
                {
                    using var doc = JsonDocument.Parse(existingContent);
                    var wallpaperSettings = new Dictionary<string, object>();

                    foreach (var prop in doc.RootElement.EnumerateObject())
                        if (prop.Name != "CustomGradients")
                            wallpaperSettings[prop.Name] = prop.Value;

                    var serialized = customGradients
                        .Select(g => g?.Select(c => c.ToString()).ToList())
                        .ToList();
                    wallpaperSettings["CustomGradients"] = serialized;

                    var updatedJson = JsonSerializer.Serialize(wallpaperSettings, EvmeRen.Helpers.JsonOptionsProvider.Indented);
                    var encryptedUpdatedJson = EncryptionService.EncryptString(updatedJson);
                    SecureFileService.AtomicWriteAllText(settingsFilePath, encryptedUpdatedJson);
                }
            }
        }
        catch (Exception)
        {
            // Ignored: persisting custom gradients is best-effort
        }
    }

    /// <summary>
    /// Loads custom colors (Full Color List) from the theme store
    /// </summary>
    public static List<System.Windows.Media.Color> LoadCustomColors()
    {
        try
        {
            var settingsFilePath = ThemeConfigPath();

            if (File.Exists(settingsFilePath))
            {
                var encryptedContent = SecureFileService.ReadDecryptedWithBackup(settingsFilePath);

                if (encryptedContent != null)
                {
                    using var doc = JsonDocument.Parse(encryptedContent);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("CustomColors", out var colorsElement))
                    {
                        var hexColors = new List<System.Windows.Media.Color>();

                        foreach (var item in colorsElement.EnumerateArray())
                        {
                            var colorStr = item.GetString();
                            if (!string.IsNullOrWhiteSpace(colorStr))
                                hexColors.Add((System.Windows.Media.Color)
                                    System.Windows.Media.ColorConverter.ConvertFromString(colorStr));
                        }

                        // Add default color if list is empty
                        if (hexColors.Count == 0)
                        {
                            hexColors.Add(DefaultBackgroundColor);
                        }

                        return hexColors;
                    }
                }
            }

            // Return default color when no custom colors are stored
            return new List<System.Windows.Media.Color> { DefaultBackgroundColor };
        }
        catch (Exception)
        {
            // Return default color on any error
            return new List<System.Windows.Media.Color> { DefaultBackgroundColor };
        }
    }

    /// <summary>
    /// Loads custom gradients (Full Gradient List) from the theme store
    /// </summary>
    public static List<List<System.Windows.Media.Color>> LoadCustomGradients()
    {
        try
        {
            var settingsFilePath = ThemeConfigPath();

            if (File.Exists(settingsFilePath))
            {
                var encryptedContent = SecureFileService.ReadDecryptedWithBackup(settingsFilePath);

                if (encryptedContent != null)
                {
                    using var doc = JsonDocument.Parse(encryptedContent);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("CustomGradients", out var gradientsElement))
                    {
                        var customGradients = new List<List<System.Windows.Media.Color>>();

                        foreach (var gradientArray in gradientsElement.EnumerateArray())
                        {
                            var gradient = new List<System.Windows.Media.Color>();
                            foreach (var item in gradientArray.EnumerateArray())
                            {
                                var colorStr = item.GetString();
                                if (!string.IsNullOrWhiteSpace(colorStr))
                                    gradient.Add((System.Windows.Media.Color)
                                        System.Windows.Media.ColorConverter.ConvertFromString(colorStr));
                            }

                            // A gradient whose entries are all blank is still added as an empty
                            // list, which keeps the positions of the other gradients.
                            customGradients.Add(gradient);
                        }

                        return customGradients;
                    }
                }
            }

            // Return empty list when no custom gradients are stored (will show only Select Gradient button)
            return new List<List<System.Windows.Media.Color>>();
        }
        catch (Exception)
        {
            // Return empty list on any error (will show only Select Gradient button)
            return new List<List<System.Windows.Media.Color>>();
        }
    }

    /// <summary>
    /// Saves selected solid color (background flag) to the theme store
    /// </summary>
    public static void SaveSelectedSolidColor(Color color)
    {
        try
        {
            var settingsFilePath = ThemeConfigPath();

            Dictionary<string, object> settings = new();

            // Load existing settings and merge
            if (File.Exists(settingsFilePath))
            {
                var existingContent = SecureFileService.ReadDecryptedWithBackup(settingsFilePath);

                // Deserializing into object values gives JsonElement values. They serialize back
                // unchanged, so other keys are preserved. This path writes compact, not indented,
                // JSON.
                if (!string.IsNullOrEmpty(existingContent))
                    settings = JsonSerializer.Deserialize<Dictionary<string, object>>(existingContent) ??
                               new Dictionary<string, object>();
            }

            settings["SelectedSolidColor"] = color.ToString();

            var json = JsonSerializer.Serialize(settings);
            var encrypted = EncryptionService.EncryptString(json);
            SecureFileService.AtomicWriteAllText(settingsFilePath, encrypted);
        }
        catch (Exception)
        {
            // Ignored: persisting selected solid colour is best-effort
        }
    }

    /// <summary>
    /// Loads selected solid color from the theme store
    /// </summary>
    public static Color LoadSelectedSolidColor()
    {
        try
        {
            var settingsFilePath = ThemeConfigPath();

            if (File.Exists(settingsFilePath))
            {
                var encryptedContent = SecureFileService.ReadDecryptedWithBackup(settingsFilePath);

                var settings = string.IsNullOrEmpty(encryptedContent)
                    ? null
                    : JsonSerializer.Deserialize<Dictionary<string, object>>(encryptedContent);

                if (settings != null && settings.ContainsKey("SelectedSolidColor"))
                {
                    // The stored value is a JsonElement whose ToString returns the raw string for
                    // JSON strings. An unparsable colour throws and falls back to the default.
                    var colorString = settings["SelectedSolidColor"].ToString();
                    var color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(colorString);
                    return color;
                }
            }

            // Return FF0E0E0E default if SelectedSolidColor is missing
            return DefaultBackgroundColor;
        }
        catch (Exception)
        {
            // Return FF0E0E0E default on any error
            return DefaultBackgroundColor;
        }
    }

    /// <summary>
    /// Saves the user's selected background gradient (preset or custom) so it can be
    /// re-applied on startup. Stored as a full gradient spec — colors, direction,
    /// and spread — under "SelectedBackgroundGradient": { "Colors": [...], "Direction": "...", "Spread": "..." }.
    /// No-op when fewer than 2 colors are supplied.
    /// </summary>
    public static void SaveSelectedGradient(List<Color> colors, string? direction, string? spread)
    {
        try
        {
            // One colour is not a gradient. Smaller lists are ignored and the previous selection
            // is kept.
            if (colors == null || colors.Count < 2) return;

            var settingsFilePath = ThemeConfigPath();

            var settings = new Dictionary<string, object>();
            if (File.Exists(settingsFilePath))
            {
                var existingContent = SecureFileService.ReadDecryptedWithBackup(settingsFilePath);
                if (existingContent != null)
                {
                    using var doc = JsonDocument.Parse(existingContent);
                    foreach (var prop in doc.RootElement.EnumerateObject())
                        if (prop.Name != "SelectedBackgroundGradient")
                            settings[prop.Name] = prop.Value.Clone();
                }
            }

            settings["SelectedBackgroundGradient"] = new Dictionary<string, object>
            {
                ["Colors"] = colors.Select(c => c.ToString()).ToList(),
                ["Direction"] = direction ?? "Horizontal",
                ["Spread"] = spread ?? "Pad"
            };

            var json = JsonSerializer.Serialize(settings, EvmeRen.Helpers.JsonOptionsProvider.Indented);
            SecureFileService.AtomicWriteAllText(settingsFilePath, EncryptionService.EncryptString(json));
        }
        catch (Exception)
        {
            // Ignored: persisting selected background gradient is best-effort
        }
    }

    /// <summary>
    /// Removes the saved selected background gradient so a stale gradient isn't re-applied next launch.
    /// </summary>
    public static void ClearSelectedGradient()
    {
        try
        {
            var settingsFilePath = ThemeConfigPath();
            if (!File.Exists(settingsFilePath)) return;
            var existingContent = SecureFileService.ReadDecryptedWithBackup(settingsFilePath);
            if (existingContent == null) return;

            var settings = new Dictionary<string, object>();
            var found = false;
            using (var doc = JsonDocument.Parse(existingContent))
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (prop.Name == "SelectedBackgroundGradient") { found = true; continue; }
                    settings[prop.Name] = prop.Value.Clone();
                }

            // Skipping the write when the key is absent avoids rewriting the file on every
            // solid-colour or image persist.
            if (!found) return;

            var json = JsonSerializer.Serialize(settings, EvmeRen.Helpers.JsonOptionsProvider.Indented);
            SecureFileService.AtomicWriteAllText(settingsFilePath, EncryptionService.EncryptString(json));
        }
        catch (Exception)
        {
            // Ignored: clearing selected gradient is best-effort
        }
    }

    /// <summary>
    /// Builds the startup background brush from the theme store's persisted state.
    /// Returns a gradient brush when SelectedBackgroundGradient holds at least two colors,
    /// otherwise a flat solid from SelectedSolidColor (or DefaultBackgroundColor).
    /// </summary>
    public static System.Windows.Media.Brush LoadSelectedBackgroundBrush()
    {
        try
        {
            var settingsFilePath = ThemeConfigPath();
            if (File.Exists(settingsFilePath))
            {
                var encryptedContent = SecureFileService.ReadDecryptedWithBackup(settingsFilePath);
                if (encryptedContent != null)
                {
                    using var doc = JsonDocument.Parse(encryptedContent);
                    if (doc.RootElement.TryGetProperty("SelectedBackgroundGradient", out var gradElem) &&
                        gradElem.ValueKind == JsonValueKind.Object &&
                        gradElem.TryGetProperty("Colors", out var colorsElem) && colorsElem.ValueKind == JsonValueKind.Array)
                    {
                        var colors = new List<System.Windows.Media.Color>();
                        foreach (var item in colorsElem.EnumerateArray())
                        {
                            var s = item.GetString();
                            if (!string.IsNullOrWhiteSpace(s))
                                colors.Add((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(s));
                        }

                        // A stored gradient with fewer than two parseable colours falls through to
                        // the solid colour rather than producing a gradient.
                        if (colors.Count >= 2)
                        {
                            var direction = gradElem.TryGetProperty("Direction", out var dirElem) ? dirElem.GetString() ?? "Horizontal" : "Horizontal";
                            var spread = gradElem.TryGetProperty("Spread", out var spreadElem) ? spreadElem.GetString() ?? "Pad" : "Pad";
                            return EvmeRen.Helpers.GradientPreviewBuilder.Build(colors, direction, spread);
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // Ignored: gradient load is best-effort; falls through to solid base colour.
        }

        // Reached on any failure or missing gradient. LoadSelectedSolidColor does its own read and
        // falls back to DefaultBackgroundColor.
        return new System.Windows.Media.SolidColorBrush(LoadSelectedSolidColor());
    }

    /// <summary>
    /// Snapshots the MainViewModel's current background state (solid colour, gradient, image, or clear)
    /// to the theme store.
    /// </summary>
    public static void PersistLiveBackground(ViewModels.MainViewModel? vm)
    {
        if (vm == null) return;
        try
        {
            var brush = vm.SolidColorBackground;
            var imagePath = vm.BackgroundImagePath;

            // A live gradient is already persisted through SaveSelectedGradient, so only the mode
            // flags are written and the stored gradient is left in place.
            if (brush is LinearGradientBrush)
            {
                WriteBackgroundModeFlags(useSolidColor: true, useAppBackground: false);
                return;
            }

            if (brush is SolidColorBrush solidColorBrush)
            {
                EvmeRen.Helpers.CustomColorPersistence.SaveSelectedBackgroundColor(solidColorBrush.Color);
                // Clearing the gradient is required because LoadSelectedBackgroundBrush prefers a
                // stored gradient over the solid colour.
                ClearSelectedGradient();
                WriteBackgroundModeFlags(useSolidColor: true, useAppBackground: false);
                return;
            }

            if (IsValidImagePath(imagePath))
            {
                // The name can be null for a file-system image. AppBackground is then left
                // unchanged while the image mode is still switched on.
                var name = ResolveBackgroundNameFromPath(imagePath);
                ClearSelectedGradient();
                WriteBackgroundModeFlags(useSolidColor: false, useAppBackground: true, appBackgroundName: name);
                return;
            }

            // Neither brush nor image means both modes are off. The stored names and colours are
            // kept.
            WriteBackgroundModeFlags(useSolidColor: false, useAppBackground: false);
        }
        catch (Exception)
        {
            // Ignored: persisting live background snapshot is best-effort
        }
    }

    /// <summary>
    /// Updates only UseSolidColor / UseAppBackground in the theme store, preserving the stored
    /// background image NAME. The name is the sole source of truth, resolved at load by
    /// <see cref="ResolveBackgroundImagePath"/>.
    /// </summary>
    private static void WriteBackgroundModeFlags(bool useSolidColor, bool useAppBackground, string? appBackgroundName = null)
    {
        try
        {
            var settingsFilePath = ThemeConfigPath();

            // Preserve existing settings from disk
            var wallpaperSettings = new Dictionary<string, object>();
            if (File.Exists(settingsFilePath))
            {
                var existingContent = SecureFileService.ReadDecryptedWithBackup(settingsFilePath);
                if (existingContent != null)
                {
                    using var doc = JsonDocument.Parse(existingContent);
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        if (prop.Name == "UseSolidColor" || prop.Name == "UseAppBackground") continue;
                        // AppBackground is replaced only when a new name is given. Otherwise the
                        // stored name is preserved.
                        if (appBackgroundName != null && prop.Name == "AppBackground") continue;
                        wallpaperSettings[prop.Name] = prop.Value.Clone();
                    }
                }
            }

            wallpaperSettings["UseSolidColor"] = useSolidColor;
            wallpaperSettings["UseAppBackground"] = useAppBackground;
            if (appBackgroundName != null)
                wallpaperSettings["AppBackground"] = appBackgroundName;

            var json = JsonSerializer.Serialize(wallpaperSettings, EvmeRen.Helpers.JsonOptionsProvider.Indented);
            var encrypted = EncryptionService.EncryptString(json);
            SecureFileService.AtomicWriteAllText(settingsFilePath, encrypted);
        }
        catch (Exception)
        {
            // Ignored: persisting background-mode flags is best-effort
        }
    }

    /// <summary>
    /// Derives the app background name (e.g. "SYNTHWAVE SUNRISE") from a resolved image path
    /// by matching its pack URI. Returns null when no known name matches.
    /// </summary>
    private static string? ResolveBackgroundNameFromPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var extensions = new[] { ".jpg", ".png", ".jpeg" };
        foreach (var name in KnownBackgroundNames)
        foreach (var ext in extensions)
            if (string.Equals(path, $"pack://application:,,,/img/bg/{name}{ext}", StringComparison.OrdinalIgnoreCase))
                return name.ToUpperInvariant();
        return null;
    }

    /// <summary>
    /// Saves backlog filter settings to the backlog store
    /// </summary>
    public static void SaveBacklogFilterSettings(string singlePlayerFilter, string multiPlayerFilter)
    {
        try
        {
            var retroFilePath = RetroConfigPath();

            Dictionary<string, object> settings = new();

            // Load existing settings and merge
            if (File.Exists(retroFilePath))
            {
                var existingContent = SecureFileService.ReadDecryptedWithBackup(retroFilePath);

                if (!string.IsNullOrEmpty(existingContent))
                    settings = JsonSerializer.Deserialize<Dictionary<string, object>>(existingContent) ??
                               new Dictionary<string, object>();
            }

            settings["SinglePlayerBacklogFilter"] = singlePlayerFilter;
            settings["MultiPlayerBacklogFilter"] = multiPlayerFilter;

            var filterJson = JsonSerializer.Serialize(settings);
            var filterEncrypted = EncryptionService.EncryptString(filterJson);
            SecureFileService.AtomicWriteAllText(retroFilePath, filterEncrypted);
        }
        catch (Exception)
        {
            // Ignored: persisting backlog filter preference is best-effort
        }
    }

    /// <summary>
    /// Loads backlog filter settings from the backlog store
    /// </summary>
    public static (string SinglePlayerFilter, string MultiPlayerFilter) LoadBacklogFilterSettings()
    {
        try
        {
            var retroFilePath = RetroConfigPath();

            if (File.Exists(retroFilePath))
            {
                var encryptedContent = SecureFileService.ReadDecryptedWithBackup(retroFilePath);

                var settings = string.IsNullOrEmpty(encryptedContent)
                    ? null
                    : JsonSerializer.Deserialize<Dictionary<string, object>>(encryptedContent);

                if (settings != null)
                {
                    var singlePlayerFilter = settings.ContainsKey("SinglePlayerBacklogFilter")
                        ? settings["SinglePlayerBacklogFilter"].ToString()!
                        : "All";
                    var multiPlayerFilter = settings.ContainsKey("MultiPlayerBacklogFilter")
                        ? settings["MultiPlayerBacklogFilter"].ToString()!
                        : "All";

                    return (singlePlayerFilter, multiPlayerFilter);
                }
            }

            // Default values if no stored settings
            return ("All", "All");
        }
        catch (Exception)
        {
            // Return default values on any error
            return ("All", "All");
        }
    }

    /// <summary>
    /// Reads a single string key from the backlog store. Returns <paramref name="defaultValue"/>
    /// when the file or key is absent. Thread-safety is the caller's responsibility.
    /// </summary>
    public static string GetBacklogConfigString(string key, string defaultValue)
    {
        try
        {
            var retroFilePath = RetroConfigPath();
            if (!File.Exists(retroFilePath)) return defaultValue;
            var content = SecureFileService.ReadDecryptedWithBackup(retroFilePath);
            var settings = string.IsNullOrEmpty(content)
                ? null
                : JsonSerializer.Deserialize<Dictionary<string, object>>(content);
            // A JSON null is deserialized as a non-null JsonElement, so this null check does not
            // catch it. Its ToString is empty, and that empty string is returned instead of the
            // default.
            if (settings != null && settings.ContainsKey(key) && settings[key] != null)
                return settings[key].ToString() ?? defaultValue;
        }
        catch (Exception)
        {
            // Ignored: reading stored preference failed; returning default
        }

        return defaultValue;
    }

    /// <summary>
    /// Reads a single bool key from the backlog store. Returns <paramref name="defaultValue"/>
    /// when the file, key, or stored value can't be parsed as a bool.
    /// </summary>
    public static bool GetBacklogConfigBool(string key, bool defaultValue)
    {
        var raw = GetBacklogConfigString(key, defaultValue ? "true" : "false");
        // Values written as the strings "true" or "false" and as JSON booleans both parse, because
        // the raw text is the same. Anything else gives the default.
        return bool.TryParse(raw, out var result) ? result : defaultValue;
    }

    public static void SaveBacklogViewMode(string mode)
        => SetBacklogConfigValue("BacklogViewMode", string.IsNullOrWhiteSpace(mode) ? "list" : mode);

    public static string LoadBacklogViewMode()
    {
        var mode = GetBacklogConfigString("BacklogViewMode", "list");
        // Only "board" and "list" are accepted, with case mattering. Anything else read back,
        // including a non-empty unknown mode saved above, becomes "list".
        return mode is "board" or "list" ? mode : "list";
    }

    /// <summary>
    /// Writes a single key into the backlog store, preserving all other existing keys.
    /// Thread-safety is the caller's responsibility — call only from the UI thread.
    /// </summary>
    public static void SetBacklogConfigValue(string key, object value)
    {
        try
        {
            var retroFilePath = RetroConfigPath();
            var settings = new Dictionary<string, object>();
            if (File.Exists(retroFilePath))
            {
                var content = SecureFileService.ReadDecryptedWithBackup(retroFilePath);
                if (!string.IsNullOrEmpty(content))
                    settings = JsonSerializer.Deserialize<Dictionary<string, object>>(content) ?? new Dictionary<string, object>();
            }

            settings[key] = value;
            var updatedContent = EncryptionService.EncryptString(JsonSerializer.Serialize(settings));
            SecureFileService.AtomicWriteAllText(retroFilePath, updatedContent);
        }
        catch (Exception)
        {
            // Ignored: persisting backlog config value is best-effort
        }
    }

    /// <summary>
    /// Persists the user's Completed-page tab + console selection in the backlog store so the
    /// view restores where they left off on next launch. Preserves every other key.
    /// </summary>
    public static void SaveCompletedPagePrefs(string tab, string console)
    {
        try
        {
            var retroFilePath = RetroConfigPath();
            var settings = new Dictionary<string, object>();
            if (File.Exists(retroFilePath))
            {
                var content = SecureFileService.ReadDecryptedWithBackup(retroFilePath);
                if (!string.IsNullOrEmpty(content))
                    settings = JsonSerializer.Deserialize<Dictionary<string, object>>(content) ?? new Dictionary<string, object>();
            }

            settings["CompletedSelectedTab"] = tab ?? "RECORDS";
            settings["CompletedSelectedConsole"] = console ?? "All Systems";
            var updatedContent = EncryptionService.EncryptString(JsonSerializer.Serialize(settings));
            SecureFileService.AtomicWriteAllText(retroFilePath, updatedContent);
        }
        catch (Exception)
        {
            // Ignored: persisting completed-page prefs is best-effort
        }
    }


    public static string GetPriceChartingToken()
    {
        try
        {
            var retroFilePath = RetroConfigPath();
            if (File.Exists(retroFilePath))
            {
                var content = SecureFileService.ReadDecryptedWithBackup(retroFilePath);
                var settings = string.IsNullOrEmpty(content)
                    ? null
                    : JsonSerializer.Deserialize<Dictionary<string, object>>(content);
                if (settings != null && settings.ContainsKey("PriceChartingToken"))
                    return settings["PriceChartingToken"].ToString() ?? string.Empty;
            }
        }
        catch (Exception)
        {
            // Ignored: reading PriceCharting token preference failed; returning empty
        }

        return string.Empty;
    }

    public static void SetPriceChartingToken(string token)
    {
        try
        {
            var retroFilePath = RetroConfigPath();
            var settings = new Dictionary<string, object>();
            if (File.Exists(retroFilePath))
            {
                var content = SecureFileService.ReadDecryptedWithBackup(retroFilePath);
                if (!string.IsNullOrEmpty(content))
                    settings = JsonSerializer.Deserialize<Dictionary<string, object>>(content) ?? new Dictionary<string, object>();
            }

            settings["PriceChartingToken"] = token ?? string.Empty;
            var updatedContent = EncryptionService.EncryptString(JsonSerializer.Serialize(settings));
            SecureFileService.AtomicWriteAllText(retroFilePath, updatedContent);
        }
        catch (Exception)
        {
            // Ignored: persisting PriceCharting token preference is best-effort
        }
    }

    /// <summary>
    /// One-shot migration marker: has the completed-history backfill (v2) already run?
    /// </summary>
    public static bool GetCompletedHistoryBackfilled()
    {
        try
        {
            var retroFilePath = RetroConfigPath();
            if (File.Exists(retroFilePath))
            {
                var content = SecureFileService.ReadDecryptedWithBackup(retroFilePath);
                var settings = string.IsNullOrEmpty(content)
                    ? null
                    : JsonSerializer.Deserialize<Dictionary<string, object>>(content);
                if (settings != null && settings.ContainsKey("CompletedHistoryBackfilled_v2"))
                    return string.Equals(settings["CompletedHistoryBackfilled_v2"].ToString(), "true", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (Exception)
        {
            // Ignored: reading backfill marker failed; returning false
        }

        return false;
    }

    public static void SetCompletedHistoryBackfilled(bool value)
    {
        try
        {
            var retroFilePath = RetroConfigPath();
            var settings = new Dictionary<string, object>();
            if (File.Exists(retroFilePath))
            {
                var content = SecureFileService.ReadDecryptedWithBackup(retroFilePath);
                if (!string.IsNullOrEmpty(content))
                    settings = JsonSerializer.Deserialize<Dictionary<string, object>>(content) ?? new Dictionary<string, object>();
            }

            // Stored as strings, not booleans, so the value round-trips through the object
            // dictionary as text.
            settings["CompletedHistoryBackfilled_v2"] = value ? "true" : "false";
            var updatedContent = EncryptionService.EncryptString(JsonSerializer.Serialize(settings));
            SecureFileService.AtomicWriteAllText(retroFilePath, updatedContent);
        }
        catch (Exception)
        {
            // Ignored: persisting backfill marker is best-effort
        }
    }

    /// <summary>
    /// Run counter for the completed-date heal. Returns 0 when no run has been recorded.
    /// </summary>
    public static int GetCompletedDateHealRuns()
    {
        try
        {
            var retroFilePath = RetroConfigPath();
            if (File.Exists(retroFilePath))
            {
                var content = SecureFileService.ReadDecryptedWithBackup(retroFilePath);
                var settings = string.IsNullOrEmpty(content)
                    ? null
                    : JsonSerializer.Deserialize<Dictionary<string, object>>(content);
                if (settings != null && settings.ContainsKey("CompletedDateHealRuns_v1") &&
                    int.TryParse(settings["CompletedDateHealRuns_v1"]?.ToString(), out var runs))
                    return runs;
            }
        }
        catch (Exception)
        {
            // Ignored: reading CompletedDateHealRuns_v1 preference failed; returning 0
        }

        return 0;
    }

    public static void SetCompletedDateHealRuns(int value)
    {
        try
        {
            var retroFilePath = RetroConfigPath();
            var settings = new Dictionary<string, object>();
            if (File.Exists(retroFilePath))
            {
                var content = SecureFileService.ReadDecryptedWithBackup(retroFilePath);
                if (!string.IsNullOrEmpty(content))
                    settings = JsonSerializer.Deserialize<Dictionary<string, object>>(content) ?? new Dictionary<string, object>();
            }

            // Invariant formatting keeps the counter free of culture-specific digits or signs, so
            // the getter can parse it.
            settings["CompletedDateHealRuns_v1"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var updatedContent = EncryptionService.EncryptString(JsonSerializer.Serialize(settings));
            SecureFileService.AtomicWriteAllText(retroFilePath, updatedContent);
        }
        catch (Exception)
        {
            // Ignored: persisting DateHealRuns preference is best-effort
        }
    }

    /// <summary>
    /// Run counter for the completed-system (console) heal. Returns 0 when no run has been recorded.
    /// </summary>
    public static int GetCompletedSystemHealRuns()
    {
        try
        {
            var retroFilePath = RetroConfigPath();
            if (File.Exists(retroFilePath))
            {
                var content = SecureFileService.ReadDecryptedWithBackup(retroFilePath);
                var settings = string.IsNullOrEmpty(content)
                    ? null
                    : JsonSerializer.Deserialize<Dictionary<string, object>>(content);
                if (settings != null && settings.ContainsKey("CompletedSystemHealRuns_v1") &&
                    int.TryParse(settings["CompletedSystemHealRuns_v1"]?.ToString(), out var runs))
                    return runs;
            }
        }
        catch (Exception)
        {
            // Ignored: reading CompletedSystemHealRuns_v1 preference failed; returning 0
        }

        return 0;
    }

    public static void SetCompletedSystemHealRuns(int value)
    {
        try
        {
            var retroFilePath = RetroConfigPath();
            var settings = new Dictionary<string, object>();
            if (File.Exists(retroFilePath))
            {
                var content = SecureFileService.ReadDecryptedWithBackup(retroFilePath);
                if (!string.IsNullOrEmpty(content))
                    settings = JsonSerializer.Deserialize<Dictionary<string, object>>(content) ?? new Dictionary<string, object>();
            }

            settings["CompletedSystemHealRuns_v1"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var updatedContent = EncryptionService.EncryptString(JsonSerializer.Serialize(settings));
            SecureFileService.AtomicWriteAllText(retroFilePath, updatedContent);
        }
        catch (Exception)
        {
            // Ignored: persisting CompletedSystemHealRuns preference is best-effort
        }
    }

    public static (string Tab, string Console) LoadCompletedPagePrefs()
    {
        try
        {
            var retroFilePath = RetroConfigPath();
            if (File.Exists(retroFilePath))
            {
                var content = SecureFileService.ReadDecryptedWithBackup(retroFilePath);
                var settings = string.IsNullOrEmpty(content)
                    ? null
                    : JsonSerializer.Deserialize<Dictionary<string, object>>(content);
                if (settings != null)
                {
                    var tab = settings.ContainsKey("CompletedSelectedTab")
                        ? settings["CompletedSelectedTab"].ToString()!
                        : "RECORDS";
                    var console = settings.ContainsKey("CompletedSelectedConsole")
                        ? settings["CompletedSelectedConsole"].ToString()!
                        : "All Systems";
                    // A blank stored tab or console is replaced by the same defaults used when the
                    // key is absent.
                    if (string.IsNullOrWhiteSpace(tab)) tab = "RECORDS";
                    if (string.IsNullOrWhiteSpace(console)) console = "All Systems";
                    return (tab, console);
                }
            }

            return ("RECORDS", "All Systems");
        }
        catch (Exception)
        {
            return ("RECORDS", "All Systems");
        }
    }
}
