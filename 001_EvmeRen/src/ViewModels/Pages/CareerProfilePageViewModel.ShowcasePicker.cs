/*
 * Holds the showcase picker dialog's title, empty-state text, entry list and slot kind, all on the
 * view model.
 */
using System.Collections.ObjectModel;
using EvmeRen.Models.Career;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>Showcase picker dialog.</summary>
    public sealed partial class CareerProfilePageViewModel
    {
        // -------- picker dialog state (vm-side only) --------
        private string _showcasePickerTitle = string.Empty;
        private string _showcasePickerEmptyText = string.Empty;

        public ObservableCollection<ShowcasePickerEntry> ShowcasePickerEntries { get; } = new();

        /// <summary>
        /// The picker starts on the achievement slot kind.
        /// </summary>
        private ShowcaseSlotKind _showcasePickerKind = ShowcaseSlotKind.Achievement;
    }
}
