/*
 * Lists the career tab names and declares backup, data folder and share commands with private
 * setters.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>
    /// Profile commands.
    /// </summary>
    public sealed partial class CareerProfilePageViewModel
    {
        /// <summary>
        /// Ten tab names in display order. Each name has to match the tab keys the page uses.
        /// </summary>
        public IReadOnlyList<string> CareerTabOptions { get; } = new[]
        {
            "Overview", "Platforms", "Achievements", "Challenges", "Stats",
            "BacklogStats", "Milestones", "Rankings", "Activity", "Settings"
        };

        public ICommand ExportCareerBackupCommand { get; private set; } = null!;
        public ICommand ImportCareerBackupCommand { get; private set; } = null!;
        public ICommand OpenDataFolderCommand     { get; private set; } = null!;
        public ICommand ShareRankCommand      { get; private set; } = null!;
        public ICommand ShareProfileCommand   { get; private set; } = null!;
    }
}
