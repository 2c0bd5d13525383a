/*
 * Holds the level shelf, the prestige rows, the prestige slots, the master icon slots and two
 * flags that pick which subview is shown. Both flags start true, so the levels shelf and the
 * ladder subtab show first. The collections are created at declaration.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Services.Career;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class CareerProfilePageViewModel
    {
        public ObservableCollection<LevelSlotItem> LevelSlots { get; } = new ObservableCollection<LevelSlotItem>();

        /// <summary>
        /// True shows levels on the shelf.
        /// </summary>
        private bool _shelfShowsLevels = true;

        public ObservableCollection<PrestigeSlotItem> PrestigeRowOne { get; } = new ObservableCollection<PrestigeSlotItem>();

        public ObservableCollection<PrestigeSlotItem> PrestigeRowTwo { get; } = new ObservableCollection<PrestigeSlotItem>();

        public ObservableCollection<MasterIconSlotItem> MasterIconSlots { get; } = new ObservableCollection<MasterIconSlotItem>();

        /// <summary>
        /// True shows the prestige ladder subtab.
        /// </summary>
        private bool _prestigeSubtabShowsLadder = true;

        public ObservableCollection<PrestigeSlotItem> PrestigeSlots { get; } = new ObservableCollection<PrestigeSlotItem>();
    }
}
