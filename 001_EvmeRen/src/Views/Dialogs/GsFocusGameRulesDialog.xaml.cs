using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.GsFocus;
using EvmeRen.Services.Core;

namespace EvmeRen.Views.Dialogs;

// Per-game rules dialog. It lists the catalog apps plus any custom apps the
// user added, each with a plain-language line and a three-way picker:
//     Use my normal setting   (the app's global default)
//     Always freeze it for this game
//     Never freeze it for this game
//
// Every change is persisted the instant it happens — picking a segment writes
// straight into the preferences store, so "Done" only closes the dialog.
public partial class GsFocusGameRulesDialog : Window
{
    /// <summary>
    /// One row per app. Its SelectedIndex maps to the stored override: 0 means no override (use the
    /// global default), 1 means "on", 2 means "off". The order of Choices must match that mapping.
    /// </summary>
    public sealed class RuleRow : INotifyPropertyChanged
    {
        private readonly string _gameId;
        private int _selectedIndex;

        public string ProcessName { get; init; } = string.Empty;
        public string AppName { get; init; } = string.Empty;
        public string Why { get; init; } = string.Empty;
        public Visibility WhyVisibility => string.IsNullOrWhiteSpace(Why) ? Visibility.Collapsed : Visibility.Visible;
        public string[] Choices { get; }

        /// <summary>
        /// globalOn only changes the wording of the first choice. It is never stored, so a later
        /// change to the global default leaves the override as it is.
        /// </summary>
        public RuleRow(string gameId, string processName, string appName, string why, bool globalOn)
        {
            _gameId = gameId ?? string.Empty;
            ProcessName = processName ?? string.Empty;
            AppName = appName ?? string.Empty;
            Why = why ?? string.Empty;

            // The first segment's wording reflects the app's true default so
            // the user understands what "normal" currently means for them.
            string normal = globalOn
                ? Tr("Use my normal setting (freeze it)")
                : Tr("Use my normal setting (leave it alone)");
            Choices = new[]
            {
                normal,
                Tr("Always freeze it for this game"),
                Tr("Never freeze it for this game"),
            };

            // Any stored value other than "on" or "off", including none at all, opens the row on
            // "Use my normal setting".
            string ov = GsFocusPreferences.GetOverride(_gameId, ProcessName);
            _selectedIndex = ov == "on" ? 1 : ov == "off" ? 2 : 0;
        }

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // Setting the same index again returns early, so it neither writes to the store
                // nor raises PropertyChanged. Reset relies on this for rows that are already at 0.
                if (_selectedIndex == value) return;
                _selectedIndex = value;
                // The value is saved before listeners are told about it. If saving fails, the
                // picker still shows the new choice, but the store keeps its old value.
                Persist();
                OnPropertyChanged();
            }
        }

        private void Persist()
        {
            try
            {
                // Every index other than 1 or 2 clears the override, so an out-of-range value
                // falls back to the global default instead of failing.
                switch (_selectedIndex)
                {
                    case 1: GsFocusPreferences.SetOverride(_gameId, ProcessName, "on"); break;
                    case 2: GsFocusPreferences.SetOverride(_gameId, ProcessName, "off"); break;
                    default: GsFocusPreferences.ClearOverride(_gameId, ProcessName); break;
                }
            }
            catch (Exception ex) { try { CrashLogger.Breadcrumb("GsFocusGameRules persist (suppressed): " + ex.Message); } catch { } }
        }

        private static string Tr(string key) => LocalizationManager.Tr(key);

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Rows keep their own copy of the game id. This field is used only when building them.
    /// </summary>
    private readonly string _gameId;
    private readonly ObservableCollection<RuleRow> _rows = new();

    // gameName is the friendly display name of the game, used only for the
    // dialog copy. gameId is the key every per-game override is stored under.
    public GsFocusGameRulesDialog(string gameId, string gameName)
    {
        InitializeComponent();

        _gameId = gameId ?? string.Empty;
        GameNameText.Text = string.IsNullOrWhiteSpace(gameName) ? Tr("This game") : gameName.Trim();

        BuildRows();
        RuleList.ItemsSource = _rows;

        // The empty state appears only when there are no rows at all. That happens when every app
        // is filtered out, or when building the rows failed early.
        if (_rows.Count == 0)
        {
            RuleScroller.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Visible;
        }
    }

    private static string Tr(string key) => LocalizationManager.Tr(key);

    // The catalog entries plus any user-added custom apps, never a blocked one.
    private void BuildRows()
    {
        // A failure partway through is logged and swallowed. Rows added before the failure stay in
        // the list, so the dialog may open with only some of the apps.
        try
        {
            foreach (GsFocusCatalogEntry entry in GsFocusCatalog.All)
            {
                if (entry is null || string.IsNullOrWhiteSpace(entry.ProcessName)) continue;
                if (GsFocusBlocklist.IsBlocked(entry.ProcessName)) continue;
                _rows.Add(new RuleRow(_gameId, entry.ProcessName, entry.DisplayName, entry.Why,
                    GsFocusPreferences.IsAppEnabled(entry.ProcessName, entry.DefaultOn)));
            }

            // Custom apps are checked after the catalog apps. Because of this order, a custom app
            // that matches a catalog entry is skipped rather than shown twice.
            foreach (string custom in GsFocusPreferences.CustomApps)
            {
                if (string.IsNullOrWhiteSpace(custom)) continue;
                if (GsFocusBlocklist.IsBlocked(custom)) continue;
                if (GsFocusBrowsers.IsBrowser(custom)) continue; // browsers are never offered
                // A custom app that duplicates a catalog entry already has the
                // catalog's own row, keyed to the same override store.
                if (GsFocusCatalog.Find(custom) is not null) continue;
                // A custom app has no entry of its own, so it uses its process name as its display
                // name and has no explanation line. It is treated as on by default.
                _rows.Add(new RuleRow(_gameId, custom, custom, string.Empty,
                    GsFocusPreferences.IsAppEnabled(custom, true)));
            }
        }
        catch (Exception ex) { try { CrashLogger.Breadcrumb("GsFocusGameRules build (suppressed): " + ex.Message); } catch { } }
    }

    // "Reset for this game": sets every row back to "Use my normal setting",
    // removing every per-game override for this game.
    private void ResetAll_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Each row is saved separately. If one write throws, the loop stops there, and rows
            // after it keep their overrides.
            foreach (RuleRow row in _rows)
                row.SelectedIndex = 0; // RuleRow.Persist -> ClearOverride
        }
        catch (Exception ex) { try { CrashLogger.Breadcrumb("GsFocusGameRules reset (suppressed): " + ex.Message); } catch { } }
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult throws when the window was opened with Show rather than ShowDialog.
        // Swallowing that lets Close still run.
        try { DialogResult = true; } catch { }
        Close();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        try { if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove(); }
        catch { }
    }
}
