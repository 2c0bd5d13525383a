using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Views.Dialogs;
using Microsoft.Win32;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Saves the History grid's rows as a CSV file the user picks, through the shared CsvExporter.
    /// </summary>
    public static class HistoryCsvExporter
    {
        public static void Export(ObservableCollection<GameData> games)
        {
            if (games == null) return;
            try
            {
                var dlg = new SaveFileDialog
                {
                    FileName = $"EvmeRen_{LocalizedFileName.Part("History", "EvmeRen")}_{DateTime.Now:yyyyMMdd-HHmm}.csv",
                    Filter = LocalizationManager.Tr("CSV Files") + " (*.csv)|*.csv",
                    AddExtension = true,
                };
                if (dlg.ShowDialog() != true) return;

                string[] headers =
                {
                    "Name", "Platform", "Status", "Date Installed", "Deleted On", "Why Uninstalled", "Release Date",
                    "Genre", "Developer", "Publisher", "Playtime (hours)", "Rating", "Price", "Completed", "Hall of Fame", "Tags"
                };
                var rows = games.Where(g => g != null).Select(g => new[]
                {
                    g.Name, g.Platform, g.Status, g.DateInstalled, g.DeletedOn, g.WhyUninstalled, g.ReleaseDate,
                    g.Genre, g.Developer, g.Publisher,
                    (g.EffectivePlaytimeMinutes / 60.0).ToString("0.0", CultureInfo.InvariantCulture),
                    g.PersonalRating, g.GamePrice, g.IsCompleted ? "Yes" : "No", g.IsHallOfFame ? "Yes" : "No", g.CustomTags
                });
                CsvExporter.WriteRows(dlg.FileName, headers, rows);
                DarkMessageBox.Show(LocalizationManager.Tr("History exported to:") + "\n" + dlg.FileName,
                    LocalizationManager.Tr("EXPORT CSV"), MessageBoxButton.OK, MessageBoxImage.None);
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(string.Format(LocalizationManager.Tr("Failed: {0}"), FriendlyError.For(ex)),
                    LocalizationManager.Tr("EXPORT CSV"), MessageBoxButton.OK, MessageBoxImage.None);
            }
        }
    }
}
