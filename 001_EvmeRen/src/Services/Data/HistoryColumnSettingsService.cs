/*
 * Saves a DataGrid's column widths and display order to an encrypted file under the data folder
 * and restores them later. The static constructor runs once before first use. If the current file
 * is absent, it moves an older settings file from the first of three candidate locations that has
 * one. Columns are identified by their position in the Columns collection, not by their header, so
 * a saved layout only fits a grid whose column count and order are unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Windows.Controls;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;


namespace EvmeRen.Services.Data;

public static class HistoryColumnSettingsService
{
    /// <summary>
    /// Recomputed on every access, so it follows the current data folder.
    /// </summary>
    private static string SettingsFilePath => Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "HC6LT.sysdat");

    static HistoryColumnSettingsService()
    {
        try
        {
            var legacyCandidates = new[]
            {
                Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "K56FTC.sysdat"),
                Path.Combine(EvmeRen.Services.Core.SettingsService.GetGlobalDataFolderPath(), "K56FTC.sysdat"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "K56FTC.sysdat"),
            };
            foreach (var legacy in legacyCandidates)
            {
                // Stops once the target exists, so a later candidate never replaces a moved file;
                // a failed move falls through to the next candidate.
                if (File.Exists(SettingsFilePath)) break;
                try { if (File.Exists(legacy)) { File.Move(legacy, SettingsFilePath); break; } } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Saves the current column widths and display indexes of the DataGrid.
    /// </summary>
    public static void SaveColumnSettings(DataGrid dataGrid)
    {
        try
        {
            var settings = new HistoryColumnSettings();
            for (int i = 0; i < dataGrid.Columns.Count; i++)
            {
                var col = dataGrid.Columns[i];
                // Width that cannot be measured (NaN, infinite or negative) is stored as 0, which
                // loading skips, so that column keeps its width.
                var w = col.Width.DisplayValue;
                if (double.IsNaN(w) || double.IsInfinity(w) || w < 0) w = 0;
                settings.Columns.Add(new ColumnInfo
                {
                    Header = i.ToString(CultureInfo.InvariantCulture),
                    DisplayIndex = col.DisplayIndex,
                    Width = w
                });
            }
            var json = JsonSerializer.Serialize(settings, JsonOptionsProvider.Indented);
            var encrypted = EncryptionService.EncryptString(json);
            var dir = Path.GetDirectoryName(SettingsFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsFilePath, encrypted);
        }
        catch { }
    }

    /// <summary>
    /// Loads and applies column width and display index from the encrypted settings file.
    /// </summary>
    public static void LoadColumnSettings(DataGrid dataGrid)
    {
        try
        {
            if (!File.Exists(SettingsFilePath)) return;
            var encrypted = File.ReadAllText(SettingsFilePath);
            var json = EncryptionService.DecryptString(encrypted);
            // A file that cannot be decrypted leaves the grid's current layout as it is.
            if (json == null) return;
            
            var settings = JsonSerializer.Deserialize<HistoryColumnSettings>(json);
            if (settings == null || settings.Columns.Count == 0) return;

            var colCount = dataGrid.Columns.Count;
            if (colCount == 0) return;
            // Any added or removed column discards the whole saved layout rather than applying it
            // partially.
            if (settings.Columns.Count != colCount) return;

            var parsed = new List<(int physical, double w, int display)>();
            foreach (var c in settings.Columns)
            {
                if (c == null) continue;
                if (!int.TryParse(c.Header, NumberStyles.Integer, CultureInfo.InvariantCulture, out var physical)) continue;
                if (physical < 0 || physical >= colCount) continue;
                parsed.Add((physical, c.Width, c.DisplayIndex));
            }

            if (parsed.Count == 0) return;

            foreach (var p in parsed)
            {
                var w = p.w;
                // Zero or invalid widths are skipped, and widths are capped at 10000, so a stored
                // 25000 is applied as 10000.
                if (double.IsNaN(w) || double.IsInfinity(w) || w <= 0) continue;
                if (w > 10000) w = 10000;
                var col = dataGrid.Columns[p.physical];
                // Columns the user cannot resize keep their width.
                if (!col.CanUserResize) continue;
                col.Width = new DataGridLength(w);
            }

            // Targets are applied in ascending order and clamped to the valid range. Setting
            // DisplayIndex shifts other columns, so placing the lowest target first keeps already
            // placed columns from being moved again.
            foreach (var p in parsed.OrderBy(r => r.display))
            {
                var target = p.display;
                if (target < 0) target = 0;
                if (target > colCount - 1) target = colCount - 1;
                dataGrid.Columns[p.physical].DisplayIndex = target;
            }
        }
        catch { }
    }
}
