/*
 * Turns the view model's yearly recap into a Year-in-Review share card and passes it to a
 * ShareService taken from the app's service provider. Without recap data, a message box says there
 * is nothing to export. Labels come from localization keys, while the stat values are formatted
 * here.
 */
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;
using EvmeRen.Views.Dialogs;
using EvmeRen.ViewModels.Completed;

namespace EvmeRen.Views.Pages.Completed
{
    /// <summary>
    /// Recap tab ("Year in Review"): builds a shareable Year-in-Review card from the recap
    /// and hands it to the shared ShareService.
    /// </summary>
    public partial class CompletedRecapTab : System.Windows.Controls.UserControl
    {
        public CompletedRecapTab()
        {
            InitializeComponent();
        }

        private void ExportCard_Click(object sender, RoutedEventArgs e)
        {
            // A missing view model, a null recap and a recap without data all get the same
            // message.
            if (!(DataContext is CompletedRecapViewModel vm) || vm.Recap == null || !vm.Recap.HasData)
            {
                DarkMessageBox.Show(Tr("CompletedRecapTab_NothingToExport"), Tr("CompletedRecapTab_ShareCard"),
                    MessageBoxButton.OK, MessageBoxImage.Information, Window.GetWindow(this));
                return;
            }

            CompletionRecap r = vm.Recap;
            ShareContent content = new ShareContent
            {
                Kind = ShareCardKind.YearInReview,
                Title = string.Format(Tr("ShareCard_GamesFinishedIn"), r.Year),
                Subtitle = Tr("CompletedPage_TabYearInReview"),
                AccentColorHex = "#00C853",
                CaptionKey = "Share_Caption_YearInReview"
            };
            // Caption arguments use the invariant culture and are added in order: the count, then
            // the year.
            content.CaptionArgs.Add(r.GamesFinished.ToString(System.Globalization.CultureInfo.InvariantCulture));
            content.CaptionArgs.Add(r.Year.ToString(System.Globalization.CultureInfo.InvariantCulture));
            content.Stats.Add(new ShareStatLine(Tr("CompletedRecapTab_BusiestMonth"),
                r.BusiestMonth + " (" + r.BusiestMonthCount + ")"));
            content.Stats.Add(new ShareStatLine(Tr("CompletedRecapTab_TopGenre"),
                r.TopGenre + "  ·  " + r.TopGenreShare.ToString("0") + "%"));
            content.Stats.Add(new ShareStatLine(Tr("CompletedRecapTab_HoursPlayed"),
                r.TotalHoursPlayed.ToString("0.#") + "h"));
            content.Stats.Add(new ShareStatLine(Tr("CompletedRecapTab_FirstFinish"), r.FirstGameTitle));
            content.Stats.Add(new ShareStatLine(Tr("CompletedRecapTab_LastFinish"), r.LastGameTitle));

            // If there is no service provider or no ShareService, the click silently does nothing.
            ShareService share = App.Services?.GetService<ShareService>();
            share?.RequestShare(content);
        }

        internal static string Tr(string key) => LocalizationManager.Tr(key);
    }
}
