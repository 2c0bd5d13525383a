/*
 * Gives the settings window feedback for a background backup, maps language codes to flag codes
 * and short labels, and rebuilds the membership and staff sections when their data changes.
 * Progress updates and the two change handlers marshal onto the window's dispatcher, so they can
 * be called from other threads. The change handlers only rebuild a section that is currently
 * visible. The nested row types hold the data for the colour swatch, non-game and focus-app lists.
 * The focus-app row writes its enabled state back to the saved preferences and formats each app's
 * memory use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Career;
using EvmeRen.Services.Server;
using WpfColor = System.Windows.Media.Color;

namespace EvmeRen.Views.Windows;

public partial class SettingsWindow : Window
{
    // ─── Background backup progress ─────────────────────────────────
    private void RunBackupNow()
    {
        // Sets only the green status colour and a localized message; the backup work and its
        // progress come through the methods below.
        BackupStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 83));
        BackupStatusText.Text = LocalizationManager.Tr("Creating backup...");
    }

    private void BackupPreSaveFailed()
        => BackupStatusText.Text = LocalizationManager.Tr("Couldn't save your latest changes before backing up - the backup may not include them.");

    private void BackupProgress(string status, int percent)
    {
        // Invoke runs synchronously on the UI thread, so the caller waits until the text and bar
        // are updated.
        Dispatcher.Invoke(() =>
        {
            SetBackupStatus(() =>
            {
                BackupStatusText.Text = status;
                BackupStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 83));
            });
            BackupProgressText.Text = $"{percent}%";
            // Scales percent onto a 338-wide bar: 50 gives 169 and 100 gives the full 338.
            BackupProgressBar.Width = percent / 100.0 * 338;
        });
    }

    private void BackupFailed()
    {
        BackupStatusText.Text = LocalizationManager.Tr("Backup failed. Check disk space and try again.");
        // Red, to set failure apart from the green used for progress.
        BackupStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 58, 58));
    }

    // ── Accent color settings ────────────────────────────────────────────────

    private static readonly string[] AutoManagedSwatchKeys = { "NavbarButtonTextColor", "NavbarButtonHoverColor", "NavbarButtonHoverBgColor" };

    // Language code -> (flag code, short label).
    internal static readonly System.Collections.Generic.Dictionary<string, (string code, string label)> LangFlag =
        new System.Collections.Generic.Dictionary<string, (string code, string label)>
        {
            // Keys are matched exactly and case-sensitively, so "en-us" finds nothing. Several
            // languages share one flag code, such as hi, ta and te all mapping to "in".
            ["en"] = ("us", "EN"), ["en-US"] = ("us", "US"), ["en-GB"] = ("gb", "GB"),
            ["es"] = ("es", "ES"), ["es-419"] = ("mx", "LA"), ["fr"] = ("fr", "FR"), ["de"] = ("de", "DE"),
            ["pt-BR"] = ("br", "BR"), ["pt-PT"] = ("pt", "PT"), ["it"] = ("it", "IT"), ["nl"] = ("nl", "NL"),
            ["ru"] = ("ru", "RU"), ["ja"] = ("jp", "JP"), ["ko"] = ("kr", "KR"), ["ar"] = ("sa", "SA"),
            ["fa"] = ("ir", "IR"), ["hi"] = ("in", "IN"), ["vi"] = ("vn", "VN"), ["zh-Hans"] = ("cn", "CN"),
            ["zh-Hant"] = ("tw", "TW"), ["tr"] = ("tr", "TR"), ["pl"] = ("pl", "PL"), ["uk"] = ("ua", "UA"),
            ["th"] = ("th", "TH"), ["id"] = ("id", "ID"), ["sv"] = ("se", "SE"), ["nb"] = ("no", "NO"),
            ["da"] = ("dk", "DK"), ["fi"] = ("fi", "FI"), ["cs"] = ("cz", "CZ"), ["hu"] = ("hu", "HU"),
            ["ro"] = ("ro", "RO"), ["el"] = ("gr", "GR"), ["bn"] = ("bd", "BD"), ["ur"] = ("pk", "PK"),
            ["ta"] = ("in", "IN"), ["te"] = ("in", "IN"), ["fil"] = ("ph", "PH"), ["ms"] = ("my", "MY"),
            ["he"] = ("il", "IL"), ["bg"] = ("bg", "BG")
        };

    // Rebuilds the membership panel when the cached membership data changes while it is shown.
    private void OnMembershipCacheChanged(L6DB2Cache.Snapshot snapshot)
    {
        try
        {
            // BeginInvoke queues the rebuild without blocking the notifying thread. Exceptions
            // raised while queuing are swallowed by the catch below.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A hidden panel is not rebuilt.
                if (MembershipContent != null && MembershipContent.Visibility == Visibility.Visible)
                    BuildMembershipPanel();
            }));
        }
        catch { }
    }

    internal static void ReportSettingChange(bool changed, string key)
    {
        // Nothing is reported for an unchanged value.
        if (changed) SettingsChangeReporter.Report(key);
    }

    // Adds the sidebar group by its header and the content panel that follows it.
    private void RegisterSidebarGroup(ToggleButton header, Panel panel)
    {
        // A null header or panel is skipped without error. Duplicates are not checked, so
        // registering a pair twice adds it twice.
        if (header == null || panel == null) return;
        _sidebarGroups.Add((header, panel));
    }

    // Re-evaluates the staff section whenever the signed-in account changes.
    private void OnStaffMembershipStateChanged()
    {
        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs before the visibility check, so the check sees the section's updated
                // visibility for the new account.
                RefreshStaffToolsVisibility();
                if (StaffToolsContent != null && StaffToolsContent.Visibility == Visibility.Visible)
                {
                    BuildStaffViewAsList();
                    InitStaffPrestigePreviewCombo();
                    BuildStaffDiagnostics();
                }
            }));
        }
        catch { }
    }

    // ---- The Color-swatch settings row (preset swatches + a "more colours" picker) ----
    private sealed class ColorSwatchRow
    {
        public Panel Host = null!;
        public string SettingKey = "";
        public string DefaultHex = "#FFFFFF";
        public string[] Presets = Array.Empty<string>();
        /// <summary>
        /// Defaults to a no-op, so calling Apply on a row that was never configured does nothing.
        /// </summary>
        public System.Action<WpfColor> Apply = _ => { };
    }

    private sealed class NotAGameRow
    {
        public string Title { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
        public ImageSource? Thumbnail { get; set; }
        public Helpers.LocalNonGameStore.Entry Entry { get; set; } = new();
    }

    public sealed class GsFocusAppRow : System.ComponentModel.INotifyPropertyChanged
    {
        public string ProcessName { get; init; } = string.Empty;
        public string AppName { get; init; } = string.Empty;
        public string Why { get; init; } = string.Empty;
        public bool IsCustom { get; init; }
        /// <summary>
        /// IsCustom is init-only, so this never changes after construction and needs no change
        /// notification.
        /// </summary>
        public Visibility RemoveVisibility => IsCustom ? Visibility.Visible : Visibility.Collapsed;

        private bool _isOn;
        public bool IsOn
        {
            get => _isOn;
            set
            {
                // Same-value assignments return early, so nothing is raised and nothing is saved.
                if (_isOn == value) return;
                _isOn = value;
                OnPropertyChanged(nameof(IsOn));
                // The preference is saved only for changes the user makes. Changes made through
                // LoadState are not written back.
                if (!_loading)
                    Helpers.GsFocusPreferences.SetAppEnabled(ProcessName, value);
            }
        }
        private bool _loading;

        private string _memory = string.Empty;
        public string Memory
        {
            get => _memory;
            private set { _memory = value; OnPropertyChanged(nameof(Memory)); }
        }

        public void LoadState(bool isOn)
        {
            // Suppresses the save in the IsOn setter while the row is filled from stored state.
            _loading = true;
            IsOn = isOn;
            _loading = false;
        }

        public void RefreshMemory(int fallbackMb, IReadOnlyDictionary<string, long>? runningApps = null)
        {
            try
            {
                long bytes = 0;
                // With a snapshot, the process name is looked up in it. A missing name leaves
                // bytes at 0.
                if (runningApps != null)
                {
                    runningApps.TryGetValue(ProcessName, out bytes);
                }
                else
                {
                    // Without a snapshot, the working sets of all processes with this name are
                    // summed, and each Process object is disposed.
                    var procs = Process.GetProcessesByName(ProcessName);
                    foreach (var p in procs)
                    {
                        try { bytes += p.WorkingSet64; } catch { }
                        finally { try { p.Dispose(); } catch { } }
                    }
                }
                // Uses binary units: 1,610,612,736 bytes is 1536 MB and shows as "1.5 GB", while
                // 314,572,800 bytes shows as "300 MB". The decimal separator follows the current
                // culture.
                if (bytes > 0)
                {
                    double mb = bytes / 1048576.0;
                    Memory = mb >= 1024 ? (mb / 1024.0).ToString("0.0", CultureInfo.CurrentCulture) + " GB"
                                        : mb.ToString("0", CultureInfo.CurrentCulture) + " MB";
                }
                else Memory = fallbackMb > 0 ? Tr("Not running") : string.Empty;
            }
            catch { Memory = string.Empty; }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n ?? string.Empty));
    }
}
