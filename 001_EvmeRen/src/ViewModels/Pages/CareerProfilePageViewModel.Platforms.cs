/*
 * Holds status text, the chosen platforms view mode, and the platform card collections that the
 * Platforms section binds to. The view mode is read from settings when the instance is created.
 * The collections are created at declaration, before the constructor starts the platform loads.
 */
using System.Collections.ObjectModel;
using System.Windows;
using EvmeRen.Commands;
using EvmeRen.Helpers.Platform;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Server;
using Microsoft.Win32;
using Application = System.Windows.Application;
using AppServices = EvmeRen.Services;
using CancellationTokenSource = System.Threading.CancellationTokenSource;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>
    /// Platforms section of <see cref="CareerProfilePageViewModel"/>:
    /// gamertag/account ids, platform catalogue + Profile hub state and the link/unlink flows
    /// (Steam, Epic, PSN, Xbox, RetroAchievements, Valdemex, Ryujinx, Riot).
    /// </summary>
    public sealed partial class CareerProfilePageViewModel
    {
        /// <summary>
        /// Both status strings start empty rather than null.
        /// </summary>
        private string _claimStatus = string.Empty;
        private string _platformStatus = string.Empty;

        /// <summary>
        /// Read from settings at construction. SetPlatformsViewModeCommand replaces it only with
        /// non-empty strings.
        /// </summary>
        private string _platformsViewMode = SettingsService.LoadCareerPlatformsViewModeFromSettings();

        /// <summary>
        /// Linkable, store, connection and coming-soon platforms are kept in separate collections.
        /// </summary>
        public ObservableCollection<PlatformCard> LinkablePlatforms { get; } = new ObservableCollection<PlatformCard>();

        public ObservableCollection<PlatformCard> StorePlatforms { get; } = new ObservableCollection<PlatformCard>();

        public ObservableCollection<PlatformCard> ConnectionPlatforms { get; } = new ObservableCollection<PlatformCard>();

        public ObservableCollection<PlatformCard> ComingSoonPlatforms { get; } = new ObservableCollection<PlatformCard>();

        /// <summary>
        /// An empty WPF dash collection draws a solid stroke until a dash pattern is assigned.
        /// </summary>
        public System.Windows.Media.DoubleCollection RingDash { get; private set; } = new System.Windows.Media.DoubleCollection();
    }
}
