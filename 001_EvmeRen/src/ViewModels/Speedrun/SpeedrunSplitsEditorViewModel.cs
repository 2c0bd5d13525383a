/*
 * Edits the split categories of one speedrun target: it lists the target's categories from the
 * data store, loads the selected one into editable rows and fields, tracks unsaved changes, and
 * writes them back on save. LoadAsync stores the target and must run first, because reloading,
 * creating, applying a preset and importing all return early while no target is set. Selecting a
 * category goes through SelectedCategory, which refills the rows and fields inside LoadCategory
 * while the _loading flag is set, so those writes do not mark the editor dirty. Creating, applying
 * a preset, duplicating and importing all follow the same sequence: build a category and splits
 * with fresh GUID ids, save the category and then its splits, reload the list with the new id
 * selected, and raise DataChanged. File paths and the delete confirmation come from the parent
 * window through events, and the window answers through a callback or a public method.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.ViewModels.Speedrun
{
    public sealed class SpeedrunSplitsEditorViewModel : INotifyPropertyChanged
    {
        private readonly SpeedrunDataStore _dataStore;
        private readonly SpeedrunLssService _lss;

        /// <summary>
        /// Stays null until LoadAsync runs; import is disabled and the category-creating methods do
        /// nothing while it is null.
        /// </summary>
        private SpeedrunTarget? _target;
        private SpeedrunCategory? _selectedCategory;
        private SpeedrunSplitEditViewModel? _selectedSplit;
        private string _categoryName = string.Empty;
        private int _comparisonIndex;
        private bool _isGameTime;
        private bool _isDirty;
        /// <summary>
        /// Set only while LoadCategory fills the fields and rows, so the MarkDirty calls from the
        /// setters and row handlers have no effect during that time.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Used when a created category gets a blank name, and when an imported file has neither a
        /// category name nor a game name.
        /// </summary>
        private const string DefaultImportedCategoryName = "Imported";
        private const string DuplicateCopySuffix = " (copy)";

        public SpeedrunSplitsEditorViewModel(
            SpeedrunDataStore dataStore,
            SpeedrunLssService lss)
        {
            _dataStore = dataStore;
            _lss = lss;

            Categories = new ObservableCollection<SpeedrunCategory>();
            Splits = new ObservableCollection<SpeedrunSplitEditViewModel>();
            // Forward row additions / removals / moves to the summary line
            // so it always reflects the visible row count.
            Splits.CollectionChanged += (_, _) => OnPropertyChanged(nameof(SplitsSummaryText));
            // Positions must match ComparisonKeys, because ComparisonIndex indexes both lists: the
            // combo box shows this list and SaveAsync stores the key at the same index.
            ComparisonOptions = new ObservableCollection<string>
            {
                L("Speedrun_Comparison_PersonalBest"),
                L("Speedrun_Comparison_BestSegments"),
                L("Speedrun_Comparison_Average"),
                L("Speedrun_Comparison_BalancedPb"),
                L("Speedrun_Comparison_Latest")
            };

            AddSplitCommand = new RelayCommand(_ => AddSplit(), _ => _selectedCategory != null);
            // Acts on the row passed as the command parameter when it is a split row; otherwise it
            // falls back to the selected split. The same fallback decides whether the command is
            // enabled.
            RemoveSplitCommand = new RelayCommand(
                p => RemoveSplit(p as SpeedrunSplitEditViewModel ?? _selectedSplit),
                p => (p as SpeedrunSplitEditViewModel ?? _selectedSplit) != null);
            MoveSplitUpCommand = new RelayCommand(_ => MoveSplit(-1), _ => CanMove(-1));
            MoveSplitDownCommand = new RelayCommand(_ => MoveSplit(1), _ => CanMove(1));
            SaveCommand = new AsyncRelayCommand(_ => SaveAsync(), _ => _selectedCategory != null);
            DuplicateCategoryCommand = new AsyncRelayCommand(
                _ => DuplicateCategoryAsync(),
                _ => _selectedCategory != null);
            // Deletes nothing itself; it asks the window to confirm, and the window replies
            // through ConfirmDeleteCategoryAsync.
            DeleteCategoryCommand = new RelayCommand(
                _ => { if (_selectedCategory != null) DeleteCategoryConfirmRequested?.Invoke(); },
                _ => _selectedCategory != null);
            NewCategoryCommand = new RelayCommand(_ => NewSplitsRequested?.Invoke());
            // Needs only a target, not a selected category, because an import always creates a new
            // category.
            ImportLssCommand = new AsyncRelayCommand(_ => ImportLssAsync(), _ => _target != null);
            ExportLssCommand = new AsyncRelayCommand(_ => ExportLssAsync(), _ => _selectedCategory != null);
            BrowsePresetsCommand = new RelayCommand(_ => PresetsRequested?.Invoke());

            // Refresh the Comparison dropdown labels when the language flips.
            // The ObservableCollection itself doesn't know a language changed,
            // so we rewrite the visible entries in place — the ComboBox
            // ItemsSource is bound directly to this collection and reflows
            // on the per-item replace.
            Helpers.Localization.LanguageChangeListener.Attach(this, () =>
            {
                RefreshComparisonOptions();
                // The summary is built from a localized format string, so it is recomputed when
                // the language changes.
                OnPropertyChanged(nameof(SplitsSummaryText));
            });
        }

        /// <summary>
        /// Replaces each entry in place by index, so the collection must keep exactly the five
        /// entries the constructor added, in that order. Each indexed assignment raises a Replace
        /// notification, and the selected ComparisonIndex stays unchanged.
        /// </summary>
        private void RefreshComparisonOptions()
        {
            ComparisonOptions[0] = L("Speedrun_Comparison_PersonalBest");
            ComparisonOptions[1] = L("Speedrun_Comparison_BestSegments");
            ComparisonOptions[2] = L("Speedrun_Comparison_Average");
            ComparisonOptions[3] = L("Speedrun_Comparison_BalancedPb");
            ComparisonOptions[4] = L("Speedrun_Comparison_Latest");
        }

        // ---- bindable collections / state ----

        public ObservableCollection<SpeedrunCategory> Categories { get; }
        public ObservableCollection<SpeedrunSplitEditViewModel> Splits { get; }
        public ObservableCollection<string> ComparisonOptions { get; }

        /// <summary>True when the target has at least one splits
        /// category. Drives the empty-state visibility flip in the view.</summary>
        public bool HasCategories => Categories.Count > 0;
        /// <summary>
        /// Change notifications for these two properties are raised only in ReloadCategories, the
        /// only place where Categories is refilled.
        /// </summary>
        public bool HasNoCategories => Categories.Count == 0;

        /// <summary>True when there's a non-null SelectedCategory. Drives
        /// the editor sub-panel visibility.</summary>
        public bool HasSelectedCategory => _selectedCategory != null;
        public bool HasNoSelectedCategory => _selectedCategory == null;

        /// <summary>Live category name + split count footer text. Updates on
        /// every split row add / remove / move AND every category rename.</summary>
        public string SplitsSummaryText => _selectedCategory == null
            ? string.Empty
            : string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                L("Speedrun_P14_SplitsSummaryFormat"),
                string.IsNullOrWhiteSpace(CategoryName) ? _selectedCategory.Name : CategoryName,
                Splits.Count);

        /// <summary>
        /// The reference check means that assigning the current instance again does not reload it.
        /// Any other assignment, including null, reloads the rows from the data store through
        /// LoadCategory, which resets IsDirty and drops unsaved edits of the previous category.
        /// </summary>
        public SpeedrunCategory? SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                if (ReferenceEquals(_selectedCategory, value)) return;
                _selectedCategory = value;
                OnPropertyChanged(nameof(SelectedCategory));
                OnPropertyChanged(nameof(HasSelectedCategory));
                OnPropertyChanged(nameof(HasNoSelectedCategory));
                LoadCategory(value);
            }
        }

        public SpeedrunSplitEditViewModel? SelectedSplit
        {
            get => _selectedSplit;
            // Raises a change on every assignment, without an equality check. CanMove and the
            // remove fallback read the backing field directly.
            set { _selectedSplit = value; OnPropertyChanged(nameof(SelectedSplit)); }
        }

        public string CategoryName
        {
            get => _categoryName;
            set
            {
                if (_categoryName == value) return;
                // A null value is stored as an empty string. SaveAsync and the summary both fall
                // back to the stored category name when this is blank.
                _categoryName = value ?? string.Empty;
                OnPropertyChanged(nameof(CategoryName));
                OnPropertyChanged(nameof(SplitsSummaryText));
                MarkDirty();
            }
        }

        public int ComparisonIndex
        {
            get => _comparisonIndex;
            set
            {
                // No range check is done here; SaveAsync clamps the value. For example, a value of
                // -1 from a cleared combo box is saved as index 0, "PersonalBest".
                if (_comparisonIndex == value) return;
                _comparisonIndex = value;
                OnPropertyChanged(nameof(ComparisonIndex));
                MarkDirty();
            }
        }

        public bool IsGameTime
        {
            get => _isGameTime;
            set
            {
                if (_isGameTime == value) return;
                _isGameTime = value;
                OnPropertyChanged(nameof(IsGameTime));
                MarkDirty();
            }
        }

        /// <summary>
        /// Only LoadCategory and SaveAsync clear this flag; MarkDirty sets it outside of loading.
        /// </summary>
        public bool IsDirty
        {
            get => _isDirty;
            private set
            {
                if (_isDirty == value) return;
                _isDirty = value;
                OnPropertyChanged(nameof(IsDirty));
            }
        }

        public ICommand AddSplitCommand { get; }
        public ICommand RemoveSplitCommand { get; }
        public ICommand MoveSplitUpCommand { get; }
        public ICommand MoveSplitDownCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand DuplicateCategoryCommand { get; }
        public ICommand DeleteCategoryCommand { get; }
        public ICommand NewCategoryCommand { get; }
        public ICommand ImportLssCommand { get; }
        public ICommand ExportLssCommand { get; }
        public ICommand BrowsePresetsCommand { get; }

        // ---- events back to the window ----

        /// <summary>Fires after a category change, passes the affected category id
        /// (or null when there is none) so the parent window can
        /// re-render for the right target.</summary>
        public event Action<string?>? DataChanged;

        public event Action? NewSplitsRequested;
        public event Action? DeleteCategoryConfirmRequested;
        /// <summary>
        /// The arguments are a localized title and a localized message, in that order at every
        /// call.
        /// </summary>
        public event Action<string, string>? NotificationRequested;

        /// <summary>
        /// Sent to the parent window. The window calls back with the chosen
        /// path (or null when cancelled). The signal carries (isOpen, filter,
        /// suggestedFileName); callback carries the resulting path.
        /// </summary>
        public event Action<bool, string, string?, Action<string?>>? FilePathRequested;

        /// <summary>Parent window opens the local splits-preset picker;
        /// on Apply, window calls back into
        /// <see cref="ApplyPresetAsync"/> below.</summary>
        public event Action? PresetsRequested;

        // ---- public lifecycle ----

        public async System.Threading.Tasks.Task LoadAsync(SpeedrunTarget target)
        {
            // The target is stored before the await. ConfigureAwait(true) resumes on the captured
            // context, so the bound collections are changed on the thread that called this method.
            _target = target;
            await _dataStore.EnsureLoadedAsync().ConfigureAwait(true);
            // With selectFirst set, the first category is selected even if another category was
            // selected before.
            ReloadCategories(selectFirst: true);
        }

        public void ReloadCategories(bool selectFirst = false, string? selectId = null)
        {
            if (_target == null) return;
            // An explicit selectId takes priority over the current selection. The id is read
            // before the list is cleared and refilled.
            var keepId = selectId ?? _selectedCategory?.Id;
            Categories.Clear();
            foreach (var c in _dataStore.GetCategories(_target.Id)) Categories.Add(c);
            OnPropertyChanged(nameof(HasCategories));
            OnPropertyChanged(nameof(HasNoCategories));

            SpeedrunCategory? pick = null;
            // With selectFirst set, the kept id is ignored. An id that is no longer in the list,
            // such as a deleted category, falls through to the first entry; an empty list gives
            // null, which clears the editor.
            if (!selectFirst && keepId != null)
                pick = Categories.FirstOrDefault(c => c.Id == keepId);
            pick ??= Categories.FirstOrDefault();
            SelectedCategory = pick;
        }

        private void LoadCategory(SpeedrunCategory? cat)
        {
            _loading = true;
            try
            {
                // Handlers are detached before the rows are cleared, so discarded rows can no
                // longer mark the editor dirty.
                foreach (var row in Splits) row.PropertyChanged -= OnSplitRowChanged;
                Splits.Clear();
                if (cat != null)
                {
                    CategoryName = cat.Name;
                    // A missing key counts as "PersonalBest". IndexOf compares strings exactly, so
                    // an unknown key, or one with different casing such as "BalancedPb", returns
                    // -1 and falls back to index 0.
                    var compIdx = Array.IndexOf(ComparisonKeys, cat.ComparisonKey ?? "PersonalBest");
                    ComparisonIndex = compIdx < 0 ? 0 : compIdx;
                    IsGameTime = cat.TimingMethod == Models.Speedrun.SpeedrunTimingMethod.GameTime;

                    foreach (var s in _dataStore.GetSplits(cat.Id))
                    {
                        // Rows are built from the stored splits in the order the store returns
                        // them. BuildSplitModels later reuses each row's SourceId when it is
                        // present.
                        var row = new SpeedrunSplitEditViewModel(s);
                        row.PropertyChanged += OnSplitRowChanged;
                        Splits.Add(row);
                    }
                }
                else
                {
                    CategoryName = string.Empty;
                    ComparisonIndex = 0;
                    IsGameTime = false;
                }

                SelectedSplit = Splits.FirstOrDefault();
                // Clears any dirty state left over from the previous category. The field writes
                // above could not set the flag because _loading is true.
                IsDirty = false;
            }
            finally
            {
                // Resetting the flag in finally means that a failure while reading the store does
                // not leave MarkDirty disabled.
                _loading = false;
            }
            // Single recompute at the end covers both branches above.
            OnPropertyChanged(nameof(SplitsSummaryText));
        }

        private void MarkDirty()
        {
            if (_loading) return;
            IsDirty = true;
        }

        /// <summary>
        /// A change to any property of any row marks the category dirty.
        /// </summary>
        private void OnSplitRowChanged(object? sender, PropertyChangedEventArgs e) => MarkDirty();

        // ---- row ops ----

        private void AddSplit()
        {
            // The new row is numbered by the position it will take: with three rows present, it is
            // named "Split 4". If its SourceId stays empty, BuildSplitModels gives it a new GUID
            // at save time.
            var row = new SpeedrunSplitEditViewModel(null) { Name = DefaultSplitName(Splits.Count + 1) };
            row.PropertyChanged += OnSplitRowChanged;
            Splits.Add(row);
            SelectedSplit = row;
            MarkDirty();
        }

        private void RemoveSplit(SpeedrunSplitEditViewModel? row)
        {
            if (row == null) return;
            row.PropertyChanged -= OnSplitRowChanged;
            var idx = Splits.IndexOf(row);
            Splits.Remove(row);
            // Selection moves to the row that now occupies the removed index, or to the new last
            // row. For example, removing index 3 of 4 rows selects index 2. When the list becomes
            // empty, the selection is left as it was.
            if (Splits.Count > 0) SelectedSplit = Splits[Math.Min(idx, Splits.Count - 1)];
            MarkDirty();
        }

        /// <summary>
        /// dir is -1 for up and +1 for down. The method returns false when nothing is selected,
        /// when the selection is not in the list (index -1), or when the move would leave the
        /// list's bounds.
        /// </summary>
        private bool CanMove(int dir)
        {
            if (_selectedSplit == null) return false;
            var idx = Splits.IndexOf(_selectedSplit);
            var to = idx + dir;
            return idx >= 0 && to >= 0 && to < Splits.Count;
        }

        private void MoveSplit(int dir)
        {
            if (!CanMove(dir)) return;
            var idx = Splits.IndexOf(_selectedSplit!);
            // Move raises a Move collection change, which also recomputes the summary text.
            Splits.Move(idx, idx + dir);
            MarkDirty();
        }

        /// <summary>
        /// Move a row to a target index, bypassing <see cref="SelectedSplit"/>.
        /// Used by the splits editor list's drag-and-drop handler — the
        /// drop event knows the target row directly, no need to round-trip
        /// through the selected-row indirection. Marks the category dirty
        /// so the user can save the new order.
        /// </summary>
        public void MoveSplitTo(SpeedrunSplitEditViewModel? row, int targetIndex)
        {
            if (row == null) return;
            var fromIndex = Splits.IndexOf(row);
            if (fromIndex < 0) return;
            // The target is clamped to the list bounds: with 5 rows, 9 becomes 4 and -2 becomes 0.
            // A drop onto the row's own index does nothing and does not mark the category dirty.
            var clamped = Math.Max(0, Math.Min(targetIndex, Splits.Count - 1));
            if (fromIndex == clamped) return;
            Splits.Move(fromIndex, clamped);
            SelectedSplit = row;
            MarkDirty();
        }

        /// <summary>
        /// Turns the current rows into split models in display order. Order is the row's position,
        /// a blank name becomes "Split n" using its 1-based position (so row index 2 gives "Split
        /// 3"), and a blank subsplit section is stored as null.
        /// </summary>
        private List<SpeedrunSplit> BuildSplitModels(string categoryId)
        {
            var list = new List<SpeedrunSplit>();
            for (var i = 0; i < Splits.Count; i++)
            {
                var row = Splits[i];
                list.Add(new SpeedrunSplit
                {
                    Id = string.IsNullOrEmpty(row.SourceId) ? Guid.NewGuid().ToString("N") : row.SourceId,
                    CategoryId = categoryId,
                    Order = i,
                    Name = string.IsNullOrWhiteSpace(row.Name) ? DefaultSplitName(i + 1) : row.Name,
                    IsSubsplit = row.IsSubsplit,
                    SubsplitSection = string.IsNullOrWhiteSpace(row.SubsplitSection) ? null : row.SubsplitSection,
                    PbSplitMs = row.PbSplitMs,
                    BestSegmentMs = row.BestSegmentMs,
                    AverageSegmentMs = row.AverageSegmentMs
                });
            }
            return list;
        }

        private async System.Threading.Tasks.Task SaveAsync()
        {
            var cat = _selectedCategory;
            if (cat == null) return;

            // A blank edited name keeps the category's existing name.
            cat.Name = string.IsNullOrWhiteSpace(CategoryName) ? cat.Name : CategoryName;
            // The index is clamped to 0–4, so an out-of-range combo box value still maps to a
            // valid key.
            cat.ComparisonKey = ComparisonKeys[Math.Clamp(ComparisonIndex, 0, ComparisonKeys.Length - 1)];
            cat.TimingMethod = IsGameTime
                ? Models.Speedrun.SpeedrunTimingMethod.GameTime
                : Models.Speedrun.SpeedrunTimingMethod.Rta;

            var models = BuildSplitModels(cat.Id);
            // SplitIds is rebuilt in row order, so it matches the Order values in the models.
            cat.SplitIds = models.Select(s => s.Id).ToList();

            // The category is saved before its splits, and each save finishes before the next
            // starts.
            await _dataStore.SaveCategoryAsync(cat).ConfigureAwait(true);
            await _dataStore.SaveSplitsAsync(cat.Id, models).ConfigureAwait(true);

            IsDirty = false;
            // The category was changed in place and is already in Categories, so this notification
            // is the only signal to bindings that display its name.
            OnPropertyChanged(nameof(Categories));
            DataChanged?.Invoke(_selectedCategory?.Id);
            NotificationRequested?.Invoke(L("Speedrun_Splits_SavedTitle"), L("Speedrun_Splits_SavedMessage"));
        }

        /// <summary>
        /// Entry point used by the parent window's "new category" action.
        /// Persists a category with the caller-supplied name + split names,
        /// real-time timing and the personal-best comparison, then selects it.
        /// </summary>
        public async System.Threading.Tasks.Task CreateCategoryAsync(
            string name,
            IReadOnlyList<string> splitNames)
        {
            // Does nothing until LoadAsync has set a target.
            if (_target == null) return;

            var cat = new SpeedrunCategory
            {
                Id = Guid.NewGuid().ToString("N"),
                TargetId = _target.Id,
                Name = string.IsNullOrWhiteSpace(name) ? DefaultImportedCategoryName : name.Trim(),
                TimingMethod = Models.Speedrun.SpeedrunTimingMethod.Rta,
                ComparisonKey = "PersonalBest"
            };

            var splits = new List<SpeedrunSplit>();
            // A null list is treated as empty and creates a category with no splits. Blank names
            // become "Split n" and other names are trimmed.
            var src = splitNames ?? Array.Empty<string>();
            for (var i = 0; i < src.Count; i++)
            {
                splits.Add(new SpeedrunSplit
                {
                    Id = Guid.NewGuid().ToString("N"),
                    CategoryId = cat.Id,
                    Order = i,
                    Name = string.IsNullOrWhiteSpace(src[i]) ? DefaultSplitName(i + 1) : src[i].Trim()
                });
            }
            cat.SplitIds = splits.Select(s => s.Id).ToList();

            await _dataStore.SaveCategoryAsync(cat).ConfigureAwait(true);
            await _dataStore.SaveSplitsAsync(cat.Id, splits).ConfigureAwait(true);
            // Selecting the new category reloads the editor from the store, so unsaved edits to
            // the previously selected category are dropped.
            ReloadCategories(selectId: cat.Id);
            DataChanged?.Invoke(cat.Id);
        }

        /// <summary>
        /// Apply one of the local splits presets. Constructs a new category
        /// whose name folds the category title in (if present), with one split row
        /// per preset row carrying the per-split PB / Best segment / Avg
        /// segment milliseconds through. Saves and reloads the new category
        /// into the splits editor so the user can immediately tweak it.
        /// </summary>
        public async System.Threading.Tasks.Task ApplyPresetAsync(SpeedrunSplitPreset preset)
        {
            // A null preset is ignored silently; a missing target produces a notification instead.
            if (preset == null) return;
            if (_target == null)
            {
                NotificationRequested?.Invoke(
                    L("Speedrun_Presets_NoTargetTitle"),
                    L("Speedrun_Presets_NoTargetMessage"));
                return;
            }

            var cat = new SpeedrunCategory
            {
                Id = Guid.NewGuid().ToString("N"),
                TargetId = _target.Id,
                Name = string.IsNullOrWhiteSpace(preset.Category)
                    ? preset.Game
                    : $"{preset.Game} - {preset.Category}",
                TimingMethod = Models.Speedrun.SpeedrunTimingMethod.Rta,
                ComparisonKey = "PersonalBest"
            };

            var splits = new List<SpeedrunSplit>();
            // Each preset row keeps its PB split, best segment and average segment milliseconds,
            // and gets a new id with Order set to its position.
            for (var i = 0; i < preset.Splits.Count; i++)
            {
                var entry = preset.Splits[i];
                splits.Add(new SpeedrunSplit
                {
                    Id = Guid.NewGuid().ToString("N"),
                    CategoryId = cat.Id,
                    Order = i,
                    Name = string.IsNullOrWhiteSpace(entry.Name) ? DefaultSplitName(i + 1) : entry.Name.Trim(),
                    PbSplitMs = entry.PbSplitMs,
                    BestSegmentMs = entry.BestSegmentMs,
                    AverageSegmentMs = entry.AverageSegmentMs
                });
            }
            cat.SplitIds = splits.Select(s => s.Id).ToList();

            await _dataStore.SaveCategoryAsync(cat).ConfigureAwait(true);
            await _dataStore.SaveSplitsAsync(cat.Id, splits).ConfigureAwait(true);
            ReloadCategories(selectId: cat.Id);
            DataChanged?.Invoke(cat.Id);
            NotificationRequested?.Invoke(
                L("Speedrun_Presets_LoadedTitle"),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    L("Speedrun_Presets_LoadedMessage"), cat.Name, splits.Count));
        }

        /// <summary>
        /// Copies the splits as stored, not the editor rows, so unsaved edits to the source
        /// category are not carried into the copy.
        /// </summary>
        private async System.Threading.Tasks.Task DuplicateCategoryAsync()
        {
            var src = _selectedCategory;
            if (src == null || _target == null) return;

            var newCat = new SpeedrunCategory
            {
                Id = Guid.NewGuid().ToString("N"),
                TargetId = _target.Id,
                Name = src.Name + DuplicateCopySuffix,
                TimingMethod = src.TimingMethod,
                ComparisonKey = src.ComparisonKey
            };
            var srcSplits = _dataStore.GetSplits(src.Id);
            // Each copy gets a new id, and Order is renumbered from its position in the stored
            // sequence.
            var newSplits = srcSplits.Select((s, i) => new SpeedrunSplit
            {
                Id = Guid.NewGuid().ToString("N"),
                CategoryId = newCat.Id,
                Order = i,
                Name = s.Name,
                IsSubsplit = s.IsSubsplit,
                SubsplitSection = s.SubsplitSection,
                PbSplitMs = s.PbSplitMs,
                BestSegmentMs = s.BestSegmentMs,
                AverageSegmentMs = s.AverageSegmentMs
            }).ToList();
            newCat.SplitIds = newSplits.Select(s => s.Id).ToList();

            await _dataStore.SaveCategoryAsync(newCat).ConfigureAwait(true);
            await _dataStore.SaveSplitsAsync(newCat.Id, newSplits).ConfigureAwait(true);
            ReloadCategories(selectId: newCat.Id);
            DataChanged?.Invoke(newCat.Id);
        }

        /// <summary>
        /// The window calls this with the answer to DeleteCategoryConfirmRequested; false does
        /// nothing.
        /// </summary>
        public async System.Threading.Tasks.Task ConfirmDeleteCategoryAsync(bool confirmed)
        {
            if (!confirmed) return;
            var cat = _selectedCategory;
            if (cat == null) return;
            await _dataStore.DeleteCategoryAsync(cat.Id).ConfigureAwait(true);
            // After the delete, the first remaining category is selected, or none; DataChanged
            // then passes null because no specific category is affected.
            ReloadCategories(selectFirst: true);
            DataChanged?.Invoke(null);
        }

        private async System.Threading.Tasks.Task ImportLssAsync()
        {
            if (_target == null) return;

            // The TaskCompletionSource turns the window's path callback into an awaitable result.
            // With no subscriber, it completes at once with null and the import stops.
            var tcs = new System.Threading.Tasks.TaskCompletionSource<string?>();
            if (FilePathRequested == null)
                tcs.SetResult(null);
            else
                FilePathRequested.Invoke(true, "lss", null, p => tcs.SetResult(p));
            var path = await tcs.Task.ConfigureAwait(true);
            if (string.IsNullOrEmpty(path)) return;

            var res = await _lss.ImportAsync(path).ConfigureAwait(true);
            // A null result from the import service is treated as a failed import and reported
            // through a notification.
            if (res == null)
            {
                NotificationRequested?.Invoke(L("Speedrun_Lss_ImportFailedTitle"), L("Speedrun_Lss_ImportFailedMessage"));
                return;
            }

            var newCat = new SpeedrunCategory
            {
                Id = Guid.NewGuid().ToString("N"),
                TargetId = _target.Id,
                Name = !string.IsNullOrWhiteSpace(res.CategoryName)
                    ? res.CategoryName
                    : !string.IsNullOrWhiteSpace(res.GameName)
                        ? res.GameName
                        : DefaultImportedCategoryName,
                TimingMethod = Models.Speedrun.SpeedrunTimingMethod.Rta,
                ComparisonKey = "PersonalBest"
            };
            // The imported split objects are re-pointed to the new category and keep the ids that
            // the import service gave them.
            foreach (var s in res.Splits) s.CategoryId = newCat.Id;
            newCat.SplitIds = res.Splits.Select(s => s.Id).ToList();

            await _dataStore.SaveCategoryAsync(newCat).ConfigureAwait(true);
            await _dataStore.SaveSplitsAsync(newCat.Id, res.Splits).ConfigureAwait(true);
            ReloadCategories(selectId: newCat.Id);
            DataChanged?.Invoke(newCat.Id);
            NotificationRequested?.Invoke(
                L("Speedrun_Lss_ImportedTitle"),
                string.Format(System.Globalization.CultureInfo.CurrentCulture, L("Speedrun_Lss_ImportedMessage"), res.Splits.Count));
        }

        private async System.Threading.Tasks.Task ExportLssAsync()
        {
            var cat = _selectedCategory;
            if (cat == null || _target == null) return;

            // Prefers the edited name shown in the editor, falling back to the stored category
            // name.
            var suggested = BuildExportFileName(_target.Title, string.IsNullOrWhiteSpace(CategoryName) ? cat.Name : CategoryName);
            var tcs = new System.Threading.Tasks.TaskCompletionSource<string?>();
            if (FilePathRequested == null)
                tcs.SetResult(null);
            else
                FilePathRequested.Invoke(false, "lss", suggested, p => tcs.SetResult(p));
            var path = await tcs.Task.ConfigureAwait(true);
            if (string.IsNullOrEmpty(path)) return;

            // Exports the current editor rows, including unsaved changes, rather than the stored
            // splits. Rows without a SourceId get new ids on each export.
            var models = BuildSplitModels(cat.Id);
            // Counts the stored attempts for this target and category and passes that count to the
            // export.
            var attempts = _dataStore.GetAttempts(_target.Id, cat.Id).Count;

            try
            {
                await _lss.ExportAsync(_target.Title, cat, models, attempts, path).ConfigureAwait(true);
                NotificationRequested?.Invoke(L("Speedrun_Lss_ExportedTitle"), L("Speedrun_Lss_ExportedMessage"));
            }
            catch
            {
                NotificationRequested?.Invoke(L("Speedrun_Lss_ExportFailedTitle"), L("Speedrun_Lss_ExportFailedMessage"));
            }
        }

        /// <summary>
        /// Build the auto-suggested export filename from the localized
        /// game / category / date / time format, flattened to a single string
        /// the save dialog's FileName field can consume. The time portion uses
        /// an h-mm-ss AM/PM layout, which avoids filesystem-illegal ':'
        /// characters being baked into the suggestion.
        /// </summary>
        private static string BuildExportFileName(string? game, string? categoryName)
        {
            // Blank values become "Game" and "Splits"; other values are trimmed.
            var safeGame = string.IsNullOrWhiteSpace(game) ? "Game" : game!.Trim();
            var safeCat = string.IsNullOrWhiteSpace(categoryName) ? "Splits" : categoryName!.Trim();
            var now = DateTime.Now;
            var date = now.ToString("MM-dd-yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // Invariant culture keeps the digits and the AM/PM marker fixed whatever the current
            // culture. For example, 3:07:09 PM becomes "3-07-09 PM".
            var time = now.ToString("h-mm-ss tt", System.Globalization.CultureInfo.InvariantCulture);
            // The localized template receives game, category, date and time as arguments 0 to 3.
            var raw = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                L("Speedrun_Lss_ExportFileNameFormat"),
                safeGame, safeCat, date, time);
            // The extension is added after sanitizing, so it is never altered.
            return SanitizeFileName(raw) + ".lss";
        }

        private static string SanitizeFileName(string name)
        {
            // The set of invalid characters comes from the running platform.
            var arr = System.IO.Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder(name.Length);
            var lastWasSpace = false;
            foreach (var c in name)
            {
                // Each invalid character becomes a space, and a run of spaces collapses into one.
                // For example, "A: B" becomes "A B".
                var ch = Array.IndexOf(arr, c) >= 0 ? ' ' : c;
                if (ch == ' ')
                {
                    if (!lastWasSpace)
                    {
                        sb.Append(' ');
                        lastWasSpace = true;
                    }
                }
                else
                {
                    sb.Append(ch);
                    lastWasSpace = false;
                }
            }
            var result = sb.ToString().Trim();
            // A name made only of invalid characters or spaces trims down to empty and becomes
            // "Splits".
            return result.Length == 0 ? "Splits" : result;
        }

        /// <summary>
        /// Reads the localization manager's current string for the key on every call.
        /// </summary>
        private static string L(string key) => Helpers.Localization.LocalizationManager.Instance[key];

        // ---- helpers ----

        private static string DefaultSplitName(int number) => "Split " + number.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// These are the stored comparison values. Their order must match ComparisonOptions,
        /// because LoadCategory and SaveAsync convert between the two by index.
        /// </summary>
        private static readonly string[] ComparisonKeys =
        {
            "PersonalBest", "BestSegments", "Average", "BalancedPB", "Latest"
        };

        // ---- INotifyPropertyChanged ----

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name when no argument is given; every call in
        /// this class passes the name explicitly with nameof.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? n = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }
}
